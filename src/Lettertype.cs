/*
 * Maps a font name from a PDF to an installed Windows TrueType font and cuts that font down to a
 * small file that can be embedded. Sleutel turns names into lowercase keys. Lijst reads the
 * registry's font entries once into a cached key table, which Kandidaten searches first for the
 * exact key and then for fallback families in the wanted bold/italic style. Scherm walks those
 * candidates until a GDI+ FontFamily with that style exists. Maak reads each candidate file and
 * hands it to Klein, moving on when Klein returns null or a listed exception is thrown. Klein
 * copies the font's tables, keeps only the glyphs the characters need, and rebuilds cmap, loca,
 * hmtx and the file directory through Cmap and Bestand.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Text;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Pdf;

/// <summary>Vind een op het scherm geïnstalleerd TrueType-lettertype voor een PDF-lettertype-naam.</summary>
public static class Lettertype {
    /// <summary>
    /// Cache from key to (file path, index inside a .ttc, registry name), filled once by Lijst and
    /// reused afterwards, so fonts installed later are not seen.
    /// </summary>
    static Dictionary<string, (string, int, string)>? _lijst;

    /// <summary>
    /// Builds the key: letters and digits only, PostScript and weight-neutral suffixes removed,
    /// lowercase, oblique read as italic, and the PDF standard names mapped to Windows fonts.
    /// Example: "ABCDEF+Helvetica-Oblique" becomes "HelveticaOblique", then "helveticaitalic", then
    /// "arialitalic".
    /// </summary>
    public static string Sleutel(string naam) {
        if (naam.IndexOf('+') == 6) naam = naam[7..]; // subset-voorvoegsel (ABCDEF+)
        var ruim = new string([.. naam.Where(char.IsLetterOrDigit)]);
        // The removals are case-sensitive and run before lowercasing, so "TimesNewRomanPSMT" loses
        // "PSMT" but a lowercase "regular" stays in the key.
        foreach (var w in new[] { "PSMT", "PS", "MT", "Regular", "Normal" }) ruim = ruim.Replace(w, "");
        ruim = ruim.ToLowerInvariant().Replace("oblique", "italic");
        return ruim switch {
            "helvetica" => "arial", "helveticabold" => "arialbold", "helveticaitalic" => "arialitalic",
            "helveticabolditalic" => "arialbolditalic", "timesroman" or "times" => "timesnewroman",
            "timesbold" => "timesnewromanbold", "timesitalic" => "timesnewromanitalic",
            "timesbolditalic" => "timesnewromanbolditalic", "courier" => "couriernew",
            "courierbold" => "couriernewbold", "courieritalic" => "couriernewitalic",
            "courierbolditalic" => "couriernewbolditalic", _ => ruim
        };
    }

    /// <summary>
    /// Machine-wide entries are read before per-user ones, and TryAdd keeps the first entry for a
    /// key, so a machine font wins over a user font with the same key.
    /// </summary>
    static Dictionary<string, (string Pad, int Index, string Naam)> Lijst() {
        if (_lijst != null) return _lijst;
        var gevonden = new Dictionary<string, (string Pad, int Index, string Naam)>();
        var fontmap = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            using (var sleutel = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts")) {
                if (sleutel == null) continue;
                foreach (var vn in sleutel.GetValueNames()) {
                    if (sleutel.GetValue(vn) is not string file) continue;
                    // Values hold either a bare file name in the Windows Fonts folder or a full
                    // path.
                    var pad = Path.IsPathRooted(file) ? file : Path.Combine(fontmap, file);
                    if (Path.GetExtension(pad).ToLowerInvariant() is not (".ttf" or ".ttc")) continue; // geen .fon/.otf
                    // A value name such as "A & B (TrueType)" gives "A" at index 0 and "B" at
                    // index 1, and that index later picks the font inside a .ttc collection.
                    var namen = vn.Split(" (")[0].Split(" & ");
                    for (int i = 0; i < namen.Length; i++) gevonden.TryAdd(Sleutel(namen[i]), (pad, i, namen[i]));
                }
            }
        return _lijst = gevonden;
    }

    /// <summary>Lettertypen in de volgorde waarin één filterde: naam, vlaggen, gewicht.</summary>
    static IEnumerable<(string, int, string)> Kandidaten(string naam, int vlaggen, int gewicht) {
        var lijst = Lijst();
        var ruim = Sleutel(naam);
        // The exact match comes first; the fallback loop can yield the same font again.
        if (lijst.TryGetValue(ruim, out var exact)) yield return exact;
        // Bold and italic come from the key, from a weight of 600 or more, and from PDF font flag
        // 64 (italic).
        var vet = ruim.Contains("bold") || ruim.Contains("black") || ruim.Contains("heavy") || gewicht >= 600;
        var schuin = ruim.Contains("italic") || (vlaggen & 64) != 0;
        // Famille uit het lettertype zelf (serif-/vaste-breedte-vlaggen), anders de PDF-naam.
        var familie = (vlaggen & 1) != 0 || ruim.Contains("mono") || ruim.Contains("courier") ? "couriernew"
            : (vlaggen & 2) != 0 && !ruim.Contains("sans") || ruim.Contains("times") ? "timesnewroman" : "arial";
        // && binds tighter than ||, so a key containing "times" picks Times even when flag 2 is
        // clear. The style is appended to a family key, e.g. "timesnewroman" + "bolditalic". When
        // that variant is missing, the plain family key is tried, and the fixed fallback families
        // follow.
        var stijl = (vet ? "bold" : "") + (schuin ? "italic" : "");
        foreach (var basis in new[] { familie, "arial", "segoeui", "segoeuisymbol" })
            if (lijst.TryGetValue(basis + stijl, out var gezocht) || lijst.TryGetValue(basis, out gezocht)) yield return gezocht;
    }

    /// <summary>
    /// True only for an exact key match, without the fallbacks that Kandidaten adds.
    /// </summary>
    public static bool Bekend(string naam) => Lijst().ContainsKey(Sleutel(naam));

    /// <summary>Het scherm-lettertype en stijl voor deze naam.</summary>
    public static (string Familie, FontStyle Stijl) Scherm(string naam, int vlaggen, int gewicht) {
        // Bold here comes only from "bold" in the key or from the weight, not from "black" or
        // "heavy" as in Kandidaten.
        var stijl = (Sleutel(naam).Contains("bold") || gewicht >= 600 ? FontStyle.Bold : FontStyle.Regular)
            | (Sleutel(naam).Contains("italic") || (vlaggen & 64) != 0 ? FontStyle.Italic : FontStyle.Regular);
        foreach (var (pad, _, gezin) in Kandidaten(naam, vlaggen, gewicht)) {
            var uit = gezin;
            // Registry names carry the style, e.g. "X Bold Italic", while FontFamily wants the
            // bare family name "X".
            foreach (var stuk in new[] { " Bold", " Italic", " Regular" }) uit = uit.Replace(stuk, "");
            // FontFamily throws ArgumentException for a family that is not installed, and that
            // candidate is then skipped.
            try { using var ontwerp = new FontFamily(uit); if (ontwerp.IsStyleAvailable(stijl)) return (uit, stijl); }
            catch (ArgumentException) { }
        }
        // When no candidate offers the style, Arial with the computed style is returned without a
        // check.
        return ("Arial", stijl);
    }

    /// <summary>Sub­set-lettertypebestand met precies <paramref name="letters"/> (en de spatie), of <c>null</c>.
    /// Eisen zie <see cref="Klein"/>.</summary>
    public static byte[]? Maak(string naam, int vlaggen, int gewicht, IEnumerable<char> letters) {
        // The space is always added; deduplicating and sorting gives Klein's glyph map and Cmap's
        // segments ascending character codes.
        var set = letters.Append(' ').Distinct().OrderBy(c => c).ToList();
        // A null from Klein or one of the caught exceptions, from an unreadable file or a
        // malformed table, moves on to the next candidate.
        foreach (var (pad, index, _) in Kandidaten(naam, vlaggen, gewicht)) {
            try {
                var nieuw = Klein(File.ReadAllBytes(pad), index, set);
                if (nieuw != null) return nieuw;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                              or IndexOutOfRangeException or KeyNotFoundException) { /* volgende kandidaat */ }
        }
        return null;
    }

    /// <summary>
    /// TrueType stores numbers big-endian; these helpers read at byte offset i.
    /// </summary>
    static ushort U16(ReadOnlySpan<byte> b, int i) => BinaryPrimitives.ReadUInt16BigEndian(b[i..]);
    static short I16(ReadOnlySpan<byte> b, int i) => BinaryPrimitives.ReadInt16BigEndian(b[i..]);
    static uint U32(ReadOnlySpan<byte> b, int i) => BinaryPrimitives.ReadUInt32BigEndian(b[i..]);

    /// <summary>Het bestand (eventueel uit een .ttc) met alleen de nodige glyfen. Ontbrekende glyf- of cmap-tafel,
    /// insluitrechten die geen subset toestaan, geen Unicode-cmap (3,1, formaat 4) of een ontbrekende letter
    /// geven null: de volgende kandidaat.</summary>
    static byte[]? Klein(byte[] f, int index, List<char> letters) {
        int van = 0;
        // A .ttc starts with "ttcf", and its per-font offsets begin at byte 12. These offsets,
        // like the table offsets, count from the start of the whole file.
        if (Encoding.ASCII.GetString(f, 0, 4) == "ttcf") van = (int)U32(f, 12 + 4 * index);
        var tafels = new Dictionary<string, byte[]>();
        int aantal = U16(f, van + 4);
        // Each 16-byte record holds tag, checksum, offset and length, and each table is copied out
        // so that it can be edited without changing f.
        for (int i = 0; i < aantal; i++) { int rij = van + 12 + i * 16; tafels[Encoding.ASCII.GetString(f, rij, 4)] = f.AsSpan((int)U32(f, rij + 8), (int)U32(f, rij + 12)).ToArray(); }
        // glyf en cmap vereist; de insluitrechten (OS/2 fsType) moeten een subset toestaan:
        if (!tafels.ContainsKey("glyf") || !tafels.TryGetValue("cmap", out var cm)) return null;
        // fsType sits at byte 8 of OS/2. A low nibble of 2 marks restricted embedding, 0x100
        // forbids subsetting and 0x200 allows bitmaps only; any of these rejects the font.
        if (tafels.TryGetValue("OS/2", out var os2) && (U16(os2, 8) & 0xf) == 2 || tafels.TryGetValue("OS/2", out os2) && (U16(os2, 8) & 0x300) != 0) return null;
        int unicode = -1;
        // Encoding records start at byte 4, 8 bytes each (platform, encoding, 32-bit offset). Only
        // platform 3, encoding 1 with a format-4 subtable counts, and the last such record wins.
        for (int i = 0; i < U16(cm, 2); i++) { int ir = (int)U32(cm, 4 + i * 8 + 4); if (U16(cm, 4 + i * 8) == 3 && U16(cm, 4 + i * 8 + 2) == 1 && U16(cm, ir) == 4) unicode = ir; }
        if (unicode < 0) return null;
        var gids = new SortedDictionary<char, int>();
        // One character with no glyph (id 0) rejects the whole font.
        foreach (var c in letters) { var id = Glyph(cm, unicode, c); if (id == 0) return null; gids[c] = id; }
        // indexToLocFormat at byte 50 of head: 1 means 32-bit loca offsets, 0 means 16-bit offsets
        // stored halved, which L doubles.
        var loca = tafels["loca"]; var glyf = tafels["glyf"]; bool lang = I16(tafels["head"], 50) == 1;
        // Glyph 0, the missing-glyph outline, is always kept.
        var houden = new SortedSet<int> { 0 };
        int L(int ic) => lang ? (int)U32(loca, ic * 4) : U16(loca, ic * 2) * 2;
        // Neem keeps a glyph. For a composite glyph (negative contour count) it walks the
        // component records after the 10-byte header and recurses into each component. Each record
        // has flags and glyph index (4 bytes), then 2 or 4 argument bytes by flag 0x1, then 2, 4
        // or 8 transform bytes by 0x8, 0x40 or 0x80, or none. Flag 0x20 means another record
        // follows. Empty glyphs, and already kept ones other than 0, stop early.
        void Neem(int id) { if (!houden.Add(id) && id != 0) return; int a = L(id); if (L(id + 1) <= a || I16(glyf, a) >= 0) return; int k = a + 10; ushort v; do { v = U16(glyf, k); Neem(U16(glyf, k + 2)); k += 4 + ((v & 1) != 0 ? 4 : 2) + ((v & 8) != 0 ? 2 : (v & 0x40) != 0 ? 4 : (v & 0x80) != 0 ? 8 : 0); } while ((v & 0x20) != 0); } // ARGS_ARE_WORDS, WE_HAVE_A_SCALE/…, MORE_COMPONENTS
        foreach (var id in gids.Values) Neem(id);
        // Glyph ids are not renumbered; dropped glyphs get zero-length loca entries. Example:
        // keeping 0, 3 and 36 gives 37 glyphs and a loca of 38 four-byte offsets.
        int aantalGlyfen = houden.Max + 1; var glyfNieuw = new MemoryStream(); var lus = new byte[(aantalGlyfen + 1) * 4];
        // Each kept glyph is padded to a multiple of 4 bytes so that every offset stays aligned.
        for (int id = 0; id < aantalGlyfen; id++) { BinaryPrimitives.WriteUInt32BigEndian(lus.AsSpan(id * 4), (uint)glyfNieuw.Length); if (houden.Contains(id)) glyfNieuw.Write(glyf, L(id), L(id + 1) - L(id)); while (glyfNieuw.Length % 4 != 0) glyfNieuw.WriteByte(0); }
        BinaryPrimitives.WriteUInt32BigEndian(lus.AsSpan(aantalGlyfen * 4), (uint)glyfNieuw.Length);
        // loca is always written long, so head must say so. checkSumAdjustment is zeroed because
        // Bestand computes it over the finished file. lang was read before this write.
        var hoofd = tafels["head"]; BinaryPrimitives.WriteInt16BigEndian(hoofd.AsSpan(50), 1); BinaryPrimitives.WriteUInt32BigEndian(hoofd.AsSpan(8), 0); // loca lang
        var maxp = tafels["maxp"]; BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)aantalGlyfen);
        var hhea = tafels["hhea"]; var lmtx = tafels["hmtx"];
        // hmtx holds numberOfHMetrics 4-byte pairs followed by 2-byte bearings, and both parts are
        // cut to the new glyph count. Example: 50 metrics and 37 glyphs give lm 37 and 148 bytes.
        int lm = Math.Min(U16(hhea, 34), aantalGlyfen);
        var hmtx = lmtx.AsSpan(0, Math.Min(lmtx.Length, lm * 4 + (aantalGlyfen - lm) * 2)).ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)lm);
        // Ordinal sorting puts the tags in the byte order the table directory needs, with "OS/2"
        // before the lowercase tags.
        var uit = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { ["cmap"] = Cmap(gids), ["glyf"] = glyfNieuw.ToArray(), ["head"] = hoofd, ["hhea"] = hhea, ["hmtx"] = hmtx, ["loca"] = lus, ["maxp"] = maxp };
        // post versie 3.0 (zonder glyfnamen), de overige kopvelden uit het origineel:
        var pos = new List<byte> { 0, 3, 0, 0 }; foreach (var x in tafels["post"].AsSpan(4, 28)) pos.Add(x); uit["post"] = [.. pos];
        // The hinting tables, OS/2 and name are copied unchanged when present.
        foreach (var naam in new[] { "cvt ", "fpgm", "prep", "OS/2", "name" })
            if (tafels.TryGetValue(naam, out var b)) uit[naam] = b;
        return Bestand(uit);

        // Reads the format-4 subtable at o: segCountX2 at o+6, then the endCode array, a 2-byte
        // pad, and the startCode, idDelta and idRangeOffset arrays, whose starts are computed in
        // that order. The first segment whose end code is at least the letter is the only one that
        // can hold it.
        static int Glyph(byte[] c, int o, char letter) {
            int rijen = U16(c, o + 6) / 2, eind = o + 14, begin = eind + rijen * 2 + 2, idelta = begin + rijen * 2, glyphIndexArray = idelta + rijen * 2;
            for (int r = 0; r < rijen; r++) {
                if (letter <= U16(c, eind + r * 2)) {
                    int start = U16(c, begin + r * 2);
                    if (letter < start) return 0;
                    int ro = U16(c, glyphIndexArray + r * 2);
                    // With no range offset, the glyph is (letter + idDelta) mod 65536, since +
                    // binds before &. Example: 'A' (65) with idDelta 0xFFE3 gives 36.
                    if (ro == 0) return letter + U16(c, idelta + r * 2) & 0xffff;
                    // A nonzero range offset counts in bytes from its own slot into the glyph id
                    // array that follows it.
                    int id = U16(c, glyphIndexArray + r * 2 + ro + (letter - start) * 2);
                    return id == 0 ? 0 : id + U16(c, idelta + r * 2) & 0xffff;
                }
            }
            return 0;
        }

        // Writes one encoding record (platform 3, encoding 1, offset 12) and a format-4 subtable
        // with a single-character segment per letter plus the closing 0xFFFF segment.
        // idRangeOffset stays zero, so each glyph is the letter plus idDelta.
        static byte[] Cmap(SortedDictionary<char, int> gids) {
            int rijen = gids.Count + 1, mapl = 16 + rijen * 8;
            var m = new byte[12 + mapl];
            void W(int n, int v) => BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(n), (ushort)v);
            W(2, 1); W(4, 3); W(6, 1); W(10, 12);
            int o = 12, seg = 1, sl = 0;
            // seg becomes the largest power of two not above the segment count, and sl becomes its
            // log2. Example: 3 letters give 4 segments, seg 4 and sl 2, so searchRange is 8 and
            // rangeShift 0.
            while (seg * 2 <= rijen) { seg *= 2; sl++; }
            W(o, 4); W(o + 2, mapl); W(o + 6, rijen * 2);  // formaat 4, rijen rijen*2
            W(o + 8, seg * 2); W(o + 10, sl); W(o + 12, (rijen - seg) * 2);
            int k = 0;
            foreach (var (letter, gid) in gids.Append(new KeyValuePair<char, int>('\uffff', 0))) {
                // idDelta is gid minus letter wrapped to 16 bits, e.g. 36 − 65 becomes 0xFFE3. For
                // the closing segment, 0 − 0xFFFF becomes 1, which maps 0xFFFF to glyph 0.
                W(o + 14 + k * 2, letter); W(o + 16 + rijen * 2 + k * 2, letter); W(o + 16 + rijen * 4 + k * 2, gid - letter); k++;
            }
            return m;
        }

        // TrueType-bestand (versie 1.0) met gesorteerde tafels, hun controlesommen en de
        // checkSumAdjustment in head:
        static byte[] Bestand(SortedDictionary<string, byte[]> t) {
            // Search fields come from the largest power of two not above n. Example: 13 tables
            // give searchRange 128, entrySelector 3 and rangeShift 80.
            int n = t.Count, aantalVelden = 1, zs = 0;
            while (aantalVelden * 2 <= n) { aantalVelden *= 2; zs++; }
            // Tables are padded to multiples of 4 in a zero-filled array, so the padding is zeros
            // and Som sums whole words. Example: a 13-byte table takes 16 bytes.
            int ruimte = 12 + n * 16; foreach (var v in t.Values) ruimte += v.Length + 3 & ~3;
            var ruimten = new byte[ruimte];
            BinaryPrimitives.WriteUInt32BigEndian(ruimten, 0x00010000);
            BinaryPrimitives.WriteUInt16BigEndian(ruimten.AsSpan(4), (ushort)n);
            BinaryPrimitives.WriteUInt16BigEndian(ruimten.AsSpan(6), (ushort)(aantalVelden * 16));
            BinaryPrimitives.WriteUInt16BigEndian(ruimten.AsSpan(8), (ushort)zs);
            BinaryPrimitives.WriteUInt16BigEndian(ruimten.AsSpan(10), (ushort)((n - aantalVelden) * 16));
            int rij = 12, doel = 12 + n * 16, hoofdeel = 0;
            foreach (var (naam, b) in t) {
                b.CopyTo(ruimten, doel);
                if (naam == "head") hoofdeel = doel;
                Encoding.ASCII.GetBytes(naam).CopyTo(ruimten, rij);
                // The checksum covers the padded table; head's is taken while checkSumAdjustment
                // is still zero.
                BinaryPrimitives.WriteUInt32BigEndian(ruimten.AsSpan(rij + 4), Som(ruimten, doel, b.Length + 3 & ~3));
                BinaryPrimitives.WriteUInt32BigEndian(ruimten.AsSpan(rij + 8), (uint)doel);
                BinaryPrimitives.WriteUInt32BigEndian(ruimten.AsSpan(rij + 12), (uint)b.Length);
                rij += 16; doel += b.Length + 3 & ~3;
            }
            // The adjustment is the fixed TrueType constant minus the whole-file sum, so that the
            // finished file sums to exactly that constant.
            BinaryPrimitives.WriteUInt32BigEndian(ruimten.AsSpan(hoofdeel + 8), 0xb1b0afba - Som(ruimten, 0, ruimten.Length));
            return ruimten;
        }

        // Adds big-endian 32-bit words, wrapping on overflow as unchecked C# arithmetic does by
        // default; lengte must be a multiple of 4.
        static uint Som(byte[] b, int van, int lengte) { uint s = 0; for (int i = 0; i < lengte; i += 4) s += U32(b, van + i); return s; }
    }
}
