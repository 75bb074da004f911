/*
 * Stand-in for Environment.ProcessPath, which .NET Framework 4.8 lacks. Polyfill's version gives
 * the main module of the process, which under mono is the mono runtime; here it is the path of
 * the program's own exe, as on .NET for Windows.
 */
using System.Reflection;

namespace Pdf;

public static class Omgeving
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
