/*
 * Runs the work under the wait cursor and returns its result; finally restores the normal cursor,
 * even after an exception.
 */
using System.Windows.Forms;

namespace Pdf;

/// <summary>
/// Toont de wachtcursor zolang een taak loopt.
/// </summary>
public static class Bezig
{
    public static T Doe<T>(IWin32Window? eigenaar, string wat, Func<T> werk)
    {
        Cursor.Current = Cursors.WaitCursor;
        try { return werk(); }
        finally { Cursor.Current = Cursors.Default; }
    }
}
