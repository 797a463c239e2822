/*
 * Exercises the settings window headlessly against the test server. It covers update check and
 * install, the changelog and error dialogs, the autostart file, diagnostics, the shell opener,
 * sign-out and the close buttons. Most tests save the good key and build the window through the
 * app's factory. They then press buttons by caption, which runs the bound command directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Shape = Avalonia.Controls.Shapes.Path;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using WireGuardVpn.Services;
using WireGuardVpn.ViewModels;
using WireGuardVpn.Views;
using Xunit;

namespace WireGuardVpn.Tests;

public class SettingsTests
{
    private static SettingsWindowViewModel Model(Window window) => (SettingsWindowViewModel)window.DataContext!;

    /// <summary>
    /// Raises Click for buttons found some other way than by their caption, such as the dialog's
    /// primary button or a close button.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The rows need the running version to be at least 1.0.0 and below 1.1.0. A null latest means
    /// the server is down, and the failure text is expected.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("1.1.0", true, "1.1.0")]
    [InlineData("1.0.0", false, "последняя")]
    [InlineData(null, false, "Не удалось")]
    public async Task Update_check_compares_the_servers_version_with_the_running_one(string? latest, bool newer, string status)
    {
        // The server keeps a single release; with the server down, which one does not matter.
        TestApp.Release(latest ?? "1.1.0");
        using var down = latest is null ? new TestApp.ServerDown() : null;
        var window = TestApp.SignedIn();

        await TestApp.Press(window, "Проверить");

        Assert.Equal(newer, Model(window).IsUpdateAvailable);
        Assert.Contains(status, Model(window).UpdateStatus);
        // VersionText must match the app assembly's version cut to three parts.
        Assert.Equal("v" + typeof(App).Assembly.GetName().Version!.ToString(3), Model(window).VersionText);
    }

    [AvaloniaFact]
    public async Task Failed_install_opens_the_error_dialog_whose_button_downloads_and_runs_it()
    {
        // The download lands under this temp name; deleting it first keeps a leftover file from
        // passing the final check.
        string installer = Path.Combine(Path.GetTempPath(), "Setup-1.1.0.exe");
        File.Delete(installer);
        TestApp.Release("1.1.0");
        var window = TestApp.SignedIn();
        // The check records the 1.1.0 installer URL. Replacing the release with 1.0.0 then makes
        // that URL answer 404, so the install fails with "404" in the message.
        await TestApp.Press(window, "Проверить");
        TestApp.Release("1.0.0");

        await TestApp.Press(window, "Установить");

        // The error dialog must be owned by the settings window.
        var dialog = Assert.IsType<ErrorDialog>(Assert.Single(window.OwnedWindows));
        Assert.Contains("404", dialog.FindControl<TextBlock>("MessageText")!.Text);
        // With the release restored, the retry downloads the file and hands it to the recording
        // opener.
        TestApp.Release("1.1.0");
        Click((Button)dialog.FindControl<TextBlock>("PrimaryButtonText")!.Parent!);
        // Polled, because the retry is started through a plain Execute and runs on asynchronously.
        await TestApp.Until(() => TestApp.Opened().Contains(installer));
        Assert.Equal("installer 1.1.0", File.ReadAllText(installer));
        // The dialog is expected to close once its action has run without throwing.
        Assert.False(dialog.IsVisible);
    }

    [AvaloniaTheory]
    [InlineData(false, "# 1.1.0\n- Новое")]
    [InlineData(true, "Не удалось загрузить список изменений")]
    public async Task Whats_new_shows_the_servers_changelog_or_why_not(bool serverDown, string shown)
    {
        using var down = serverDown ? new TestApp.ServerDown() : null;
        var window = TestApp.SignedIn();

        await TestApp.Press(window, "Что нового");

        var dialog = Assert.IsType<ChangelogDialog>(Assert.Single(window.OwnedWindows));
        var text = dialog.FindControl<TextBox>("ContentText")!;
        // Polled, because the text is not required to be present when Press returns; the second
        // row expects ChangelogService's failure text.
        await TestApp.Until(() => text.Text!.StartsWith(shown));
    }

    [AvaloniaFact]
    public void Error_dialog_stays_open_with_the_failure_when_its_action_throws()
    {
        var owner = new Window();
        owner.Show();
        bool ran = false;

        // A throwing action: the dialog must show the exception's message and stay open.
        ErrorDialog.Show(owner, "Заголовок", "Причина", "Повторить", () =>
        {
            ran = true;
            throw new InvalidOperationException("Сбой");
        });

        var dialog = Assert.IsType<ErrorDialog>(Assert.Single(owner.OwnedWindows));
        Assert.Equal("Причина", dialog.FindControl<TextBlock>("MessageText")!.Text);
        Click((Button)dialog.FindControl<TextBlock>("PrimaryButtonText")!.Parent!);
        Assert.True(ran);
        Assert.Equal("Сбой", dialog.FindControl<TextBlock>("MessageText")!.Text);
        Assert.True(dialog.IsVisible);
    }

    [AvaloniaFact]
    public void Launch_at_login_toggle_adds_and_removes_the_autostart_file()
    {
        // The path follows the XDG_CONFIG_HOME set by TestApp, so this test checks the non-Windows
        // branch of StartupEntry.
        string file = Path.Combine(TestApp.ConfigDir, "autostart", "RaldarioVpn.desktop");
        var window = TestApp.SignedIn();
        var toggle = window.GetLogicalDescendants().OfType<ToggleSwitch>().Single();
        // No entry exists at first, and the window reads that state when it is built.
        Assert.False(toggle.IsChecked);

        // The switch change reaches OnHasStartupEntryChanged, which writes the file before the
        // next line reads it.
        toggle.IsChecked = true;
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\"", File.ReadAllText(file));
        // A fresh window reads the entry back from disk.
        Assert.True(Model(TestApp.SignedIn()).HasStartupEntry);

        toggle.IsChecked = false;
        Assert.False(File.Exists(file));
    }

    [AvaloniaFact]
    public async Task Diagnostics_show_a_refused_sign_in_and_copy_it()
    {
        var window = TestApp.SignedIn();
        // With the key deleted after the settings window opened, the factory returns a sign-in
        // window, and the refused key writes a log line.
        KeyStore.Delete();
        var auth = TestApp.Start<AuthWindow>();
        auth.FindControl<TextBox>("KeyTextBox")!.Text = "wrong-key";
        await TestApp.Press(auth, "Войти");

        // A refresh is needed, because the settings window read the log only when it was built.
        await TestApp.Press(window, "Обновить");
        // The last non-empty line is the newest entry.
        Assert.Contains("неверный ключ", Model(window).DiagText.Split('\n').Last(l => l != ""));

        // Started but not awaited: the label changes right away and is restored only after the
        // two-second delay, when the task ends.
        var copy = TestApp.Press(window, "Копировать");
        await TestApp.Until(() => Model(window).CopyDiagLabel != "Копировать");
        Assert.Equal(Model(window).DiagText, await window.Clipboard!.TryGetTextAsync());
        await copy;
        Assert.Equal("Копировать", Model(window).CopyDiagLabel);
    }

    [AvaloniaFact]
    public async Task Folder_and_website_buttons_reach_the_opener()
    {
        var window = TestApp.SignedIn();

        await TestApp.Press(window, "Открыть папку");
        await TestApp.Press(window, "vpn.raldario.example");

        // The fake xdg-open writes each target on its own line, so each target is matched together
        // with its newline.
        await TestApp.Until(() => TestApp.Opened().Contains(AppPaths.Folder + "\n")
            && TestApp.Opened().Contains("https://vpn.raldario.example\n"));
    }

    [AvaloniaFact]
    public async Task Sign_out_deletes_the_key_so_the_next_start_asks_for_it()
    {
        var window = TestApp.SignedIn();

        await TestApp.Press(window, "Выйти");

        Assert.Null(KeyStore.Load());
        // With no key stored, the factory falls back to the sign-in window.
        Assert.IsType<AuthWindow>(App.CreateStartWindow(_ => { }));
    }

    [AvaloniaFact]
    public void Close_buttons_close_the_chromeless_windows()
    {
        // The dialogs are created bare, without their Show helpers.
        foreach (var window in new Window[] { new SettingsWindow(), new ChangelogDialog(), new ErrorDialog() })
        {
            window.Show();
            // The first button whose content is a drawn Path is taken as the window's close
            // button.
            Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is Shape));
            Assert.False(window.IsVisible);
        }
    }
}
