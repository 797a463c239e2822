/*
 * Sets up the headless test application that the assembly attribute registers. Before Avalonia
 * starts, it fills a temp folder with the server's data and starts the server on a free loopback
 * port. It then points VPN_API_URL and XDG_CONFIG_HOME into that folder and puts a recording
 * xdg-open first on PATH. Helpers build windows through the real factory, swap the served release,
 * cut off the server and press buttons. Tests run one at a time because they all share these
 * variables and files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using WireGuardVpn.Services;
using WireGuardVpn.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WireGuardVpn.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WireGuardVpn.Tests;

// The real App, headless, against the stand-in server; the user's folders and the opener are temporary ones.
public static class TestApp
{
    /// <summary>
    /// One temp folder per run holds the server data, the config folder and the opener.
    /// </summary>
    public static readonly string Dir = Directory.CreateTempSubdirectory("vpn-tests").FullName;
    public static readonly string ConfigDir = Path.Combine(Dir, "config");
    private static readonly string OpenerLog = Path.Combine(Dir, "opened.txt");
    /// <summary>
    /// The live server address, kept so that ServerDown can restore it.
    /// </summary>
    private static string _apiUrl = "";

    public static AppBuilder BuildAvaloniaApp()
    {
        // The only key the server accepts.
        File.WriteAllText(Path.Combine(Dir, "keys.txt"), "good-key\n");
        File.WriteAllText(Path.Combine(Dir, "CHANGELOG.md"), "# 1.1.0\n- Новое");
        Release("1.1.0");
        string opener = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName, "xdg-open");
        // Instead of opening anything, the script appends each target and a newline to the log.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{OpenerLog}'\n");
        // The shell needs the execute bit to run the script; SetUnixFileMode throws on Windows, so
        // the suite runs on Unix only.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Binding port 0 lets the system choose an unused port; the listener is stopped to free it
        // for the server.
        int port = FreePort();
        ApiServer.Program.Start(Dir, port);
        _apiUrl = $"http://127.0.0.1:{port}/api";
        Environment.SetEnvironmentVariable("VPN_API_URL", _apiUrl);
        // Set before any path is read: AppPaths.UserData then resolves to ConfigDir, so the key,
        // the log and the autostart file stay in the temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
        Directory.CreateDirectory(AppPaths.Folder);
        // Prepended with a colon separator, so this xdg-open is found before the system's.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + Environment.GetEnvironmentVariable("PATH"));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Leaves one release on the server.
    public static void Release(string version)
    {
        string releases = Path.Combine(Dir, "releases");
        // The whole folder is deleted, so /api/version can only report the release written here.
        if (Directory.Exists(releases)) Directory.Delete(releases, true);
        Directory.CreateDirectory(releases);
        // E.g. Release("1.1.0") serves Setup-1.1.0.exe containing "installer 1.1.0", which the
        // install test compares.
        File.WriteAllText(Path.Combine(releases, $"Setup-{version}.exe"), "installer " + version);
    }

    // Points the app at a port where nothing listens, until disposed.
    public sealed class ServerDown : IDisposable
    {
        /// <summary>
        /// Nothing listens on a port that was just freed, so requests fail with a connection error.
        /// </summary>
        public ServerDown() => Environment.SetEnvironmentVariable("VPN_API_URL", $"http://127.0.0.1:{FreePort()}/api");
        /// <summary>
        /// Restores the live server, so a using block limits the outage to one test.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("VPN_API_URL", _apiUrl);
    }

    public static string Opened() => File.Exists(OpenerLog) ? File.ReadAllText(OpenerLog) : "";

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for up to 100 tries, about five seconds, then asserts once more so
        // that a timeout fails the test.
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public static T Start<T>() where T : Window
    {
        // Goes through the factory, so whether a key is stored decides which window comes back.
        var window = Assert.IsType<T>(App.CreateStartWindow(_ => { }));
        window.Show();
        return window;
    }

    public static SettingsWindow SignedIn()
    {
        // The saved key makes the factory return the settings window.
        KeyStore.Save("good-key");
        return Start<SettingsWindow>();
    }

    // Runs the command of the button whose text is given, as a click does.
    public static Task Press(Window window, string text)
    {
        // Only buttons whose content is a TextBlock count; Single throws when no button or several
        // buttons carry the caption.
        var button = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is TextBlock t && t.Text == text);
        // Async commands are returned for the caller to await; other commands run to completion
        // before the call returns.
        if (button.Command is IAsyncRelayCommand command) return command.ExecuteAsync(null);
        button.Command!.Execute(null);
        return Task.CompletedTask;
    }
}
