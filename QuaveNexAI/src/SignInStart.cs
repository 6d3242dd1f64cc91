/*
 * Controls whether QuaveNexAI starts at sign-in, through a machine-wide Startup shortcut or a
 * per-user Run registry value, with the user's choice also stored in the database. Set records the
 * choice and writes or removes the Run value. IsOn and TurnedOff read the stored choice back.
 */
using Microsoft.Win32;
using QuaveNex.Data;

namespace QuaveNex;

/// <summary>Starting QuaveNexAI with Windows.</summary>
internal static class SignInStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "QuaveNexAI";

    // A machine-wide startup shortcut; when it is there, no per-user Run entry is written.
    private const string ShortcutName = "QuaveNexAI.lnk";

    private static string AllUsersShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), ShortcutName);

    private static bool RunEntryExists()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue) != null;
    }

    public static bool IsOn
    {
        get
        {
            try
            {
                // The shortcut counts only when the stored choice is not false, so a null (never
                // chosen) counts as on; any registry or database error reads as off.
                if (File.Exists(AllUsersShortcut) && DatabaseManager.Instance.GetStartAtSignIn() != false) return true;
                return RunEntryExists();
            }
            catch { return false; }
        }
    }

    /// <summary>Turns it on or off.</summary>
    public static void Set(bool on)
    {
        DatabaseManager.Instance.SetStartAtSignIn(on);

        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The Run value is written only when no machine-wide shortcut exists, which avoids a
        // second launch. Otherwise it is removed, and a missing value is ignored.
        if (on && !File.Exists(AllUsersShortcut)) key.SetValue(RunValue, $"\"{Application.ExecutablePath}\" --minimized");
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    /// <summary>True when the user turned it off.</summary>
    public static bool TurnedOff()
    {
        // A null (never set) choice or an error both read as not turned off.
        try { return DatabaseManager.Instance.GetStartAtSignIn() == false; }
        catch { return false; }
    }
}
