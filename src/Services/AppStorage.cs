using System;
using System.Diagnostics;
using System.IO;

namespace WireGuardVpn.Services;

public static class AppPaths
{
    // The user's application-data folder: $XDG_CONFIG_HOME, else ~/.config, off Windows; it may not exist yet.
    public static string UserData =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    // The app's own folder in it.
    public static string Folder => Path.Combine(UserData, "RaldarioVpn");

    // Opens an address, file or folder with the desktop's own handler.
    public static void OpenInShell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
}

public static class KeyStore
{
    private static string FilePath => Path.Combine(AppPaths.Folder, "api.key");

    public static string? Load() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    public static void Save(string key)
    {
        Directory.CreateDirectory(AppPaths.Folder);
        File.WriteAllText(FilePath, key);
    }

    public static void Delete() => File.Delete(FilePath);
}

public static class DiagLog
{
    private static string FilePath => Path.Combine(AppPaths.Folder, "diagnostics.log");

    public static void Write(string message)
    {
        Directory.CreateDirectory(AppPaths.Folder);
        File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
    }

    public static string Read() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
}
