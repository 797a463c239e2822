/*
 * Reads and toggles start-at-login under one fixed name. Both platforms judge the entry by its
 * presence alone, not by the command it holds.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace WireGuardVpn.Services;

// Launch at login: a Run value in the Windows registry, an XDG autostart file elsewhere.
public static class StartupEntry
{
    private const string Name = "RaldarioVpn";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The executable path is quoted, so a path containing spaces stays one argument.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    private static string DesktopFile => Path.Combine(AppPaths.UserData, "autostart", Name + ".desktop");

    public static bool Exists()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing Run key counts as no entry.
            return key?.GetValue(Name) is not null;
        }
        return File.Exists(DesktopFile);
    }

    public static void Set(bool enabled)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Disabling removes the value; the false argument stops that from throwing when the
            // value is already gone.
            if (enabled) key.SetValue(Name, Command);
            else key.DeleteValue(Name, false);
        }
        else if (enabled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile)!);
            File.WriteAllText(DesktopFile, $"[Desktop Entry]\nType=Application\nName=RALDARIO VPN\nExec={Command}\n");
        }
        else
        {
            // File.Delete accepts a missing file, but a missing autostart folder throws
            // DirectoryNotFoundException, which the settings view model catches and logs.
            File.Delete(DesktopFile);
        }
    }
}
