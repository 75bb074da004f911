/*
 * The per-user install: the program and what it loads go to a folder in the user's profile,
 * with the version beside it and a shortcut in the start menu and, if wanted, on the desktop. No
 * administrator rights are needed. On Linux under mono the shortcuts are .desktop files, and
 * running copies are found through /proc.
 */
using System.Diagnostics;

namespace Pdf;

public static class Installatie
{
    static bool Unix => Environment.OSVersion.Platform == PlatformID.Unix;

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PDF");
    public static string Exe => Path.Combine(Dir, "PDF.exe");
    static string VersieBestand => Path.Combine(Dir, "versie.txt");

    public static bool IsInstalled => File.Exists(Exe);
    public static string? InstalledVersion => File.Exists(VersieBestand) ? File.ReadAllText(VersieBestand).Trim() : null;

    static string StartMenu => Unix
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications")
        : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    static string Bureaublad => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    static string Koppeling(string map) => Path.Combine(map, Unix ? "PDF.desktop" : "PDF.url");

    public static bool HasDesktopLink => File.Exists(Koppeling(Bureaublad));

    /// <summary>Zet <paramref name="exe"/> met zijn dll's en de mappen met pdfium in Dir, als PDF.exe; wat er niet naast staat, komt uit de exe.</summary>
    public static void Install(string exe, string version, bool desktopLink)
    {
        string bron = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        Directory.CreateDirectory(Dir);
        if (!string.Equals(bron, Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(exe, Exe, true);
            if (File.Exists(exe + ".config")) File.Copy(exe + ".config", Exe + ".config", true);
            else Uitpakken("PDF.exe.config", Exe + ".config");
            foreach (var dll in Directory.GetFiles(bron, "*.dll"))
                File.Copy(dll, Path.Combine(Dir, Path.GetFileName(dll)), true);
            foreach (var cpu in new[] { "x64", "x86", "arm", "arm64" })
            {
                Directory.CreateDirectory(Path.Combine(Dir, cpu));
                if (!File.Exists(Path.Combine(bron, cpu, "libpdfium.so")))
                    Uitpakken(cpu + "/libpdfium.so", Path.Combine(Dir, cpu, "libpdfium.so"));
                else foreach (var f in Directory.GetFiles(Path.Combine(bron, cpu)))
                    File.Copy(f, Path.Combine(Dir, cpu, Path.GetFileName(f)), true);
            }
        }
        File.WriteAllText(VersieBestand, version);
        MaakKoppeling(StartMenu);
        if (desktopLink) MaakKoppeling(Bureaublad);
        else File.Delete(Koppeling(Bureaublad));
    }

    /// <summary>Schrijft wat PDF.exe in zich draagt (zie PDF.csproj) naar <paramref name="doel"/>: een setup-exe alleen heeft niets naast zich.</summary>
    static void Uitpakken(string naam, string doel)
    {
        using var bron = typeof(Installatie).Assembly.GetManifestResourceStream(naam)!;
        using var uit = File.Create(doel);
        bron.CopyTo(uit);
    }

    static void MaakKoppeling(string map)
    {
        Directory.CreateDirectory(map);
        File.WriteAllText(Koppeling(map), Unix
            ? $"[Desktop Entry]\nType=Application\nName=PDF\nExec=mono \"{Exe}\" %F\nMimeType=application/pdf;\nTerminal=false\n"
            : $"[InternetShortcut]\r\nURL=file:///{Exe.Replace('\\', '/')}\r\nIconFile={Exe}\r\nIconIndex=0\r\n");
    }

    /// <summary>Haalt PDF weg, met <paramref name="instellingen"/> ook de instellingen.</summary>
    public static void Uninstall(bool instellingen)
    {
        File.Delete(Koppeling(StartMenu));
        File.Delete(Koppeling(Bureaublad));
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        if (instellingen && Directory.Exists(Instellingen.Map)) Directory.Delete(Instellingen.Map, true);
    }

    /// <summary>Vraagt de lopende PDF's uit Dir te sluiten en wacht; true als er geen meer loopt.</summary>
    public static bool CloseRunning(TimeSpan wachten)
    {
        foreach (var p in RunningInstances())
            try { p.CloseMainWindow(); } catch (InvalidOperationException) { }
        var klok = Stopwatch.StartNew();
        while (RunningInstances().Count > 0)
        {
            if (klok.Elapsed >= wachten) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    /// <summary>De processen die PDF uit Dir draaien, dit proces niet meegeteld.</summary>
    public static List<Process> RunningInstances()
    {
        int zelf = Process.GetCurrentProcess().Id;
        if (!Unix)
            return [.. Process.GetProcessesByName("PDF").Where(p =>
            {
                try { return p.Id != zelf && string.Equals(p.MainModule?.FileName, Exe, StringComparison.OrdinalIgnoreCase); }
                catch (System.ComponentModel.Win32Exception) { return false; }
            })];
        // Onder mono is het proces mono zelf; de exe staat in de opdrachtregel.
        var lopend = new List<Process>();
        foreach (var map in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(map), out int id) || id == zelf) continue;
            try
            {
                if (File.ReadAllText(Path.Combine(map, "cmdline")).Split('\0').Contains(Exe))
                    lopend.Add(Process.GetProcessById(id));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return lopend;
    }
}
