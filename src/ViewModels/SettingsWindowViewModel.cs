/*
 * Backs the settings window: update check and install, changelog, launch at login, the diagnostics
 * log and sign-out. The window is kept for dialogs and the clipboard. CheckUpdatesAsync stores the
 * installer URL that ApplyUpdateAsync later downloads, so a check has to come first. Installing
 * and signing out both end by shutting down the desktop lifetime.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WireGuardVpn.Services;
using WireGuardVpn.Views;

namespace WireGuardVpn.ViewModels;

public partial class SettingsWindowViewModel : ObservableObject
{
    /// <summary>
    /// This is also the label CopyDiagAsync restores two seconds after a copy.
    /// </summary>
    private const string CopyLabel = "Копировать";

    // Three parts, so that 1.0.0 and the server's 1.0.0 compare equal.
    private static readonly Version Current =
        Version.Parse(typeof(SettingsWindowViewModel).Assembly.GetName().Version!.ToString(3));

    private readonly Window _window;
    /// <summary>
    /// Null until a check succeeds; a failed check keeps the previous value.
    /// </summary>
    private string? _installerUrl;

    public SettingsWindowViewModel(Window window)
    {
        _window = window;
        // Written to the field, not the property, so reading the current state does not run
        // OnHasStartupEntryChanged and rewrite the entry.
        _hasStartupEntry = StartupEntry.Exists();
        // The log is loaded once here; later lines appear only after RefreshDiag runs again.
        RefreshDiag();
    }

    public string VersionText => "v" + Current;
    public string AppVersion => "Версия " + Current;

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private string _updateStatus = "Нажмите «Проверить», чтобы узнать о новой версии";
    [ObservableProperty] private bool _isCheckingUpdates;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private bool _hasStartupEntry;
    [ObservableProperty] private string _diagText = "";
    [ObservableProperty] private string _copyDiagLabel = CopyLabel;

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        IsCheckingUpdates = true;
        UpdateStatus = "Проверка обновлений...";
        try
        {
            var release = await ApiClient.GetLatestReleaseAsync();
            // The URL is stored even when the server's version is not newer.
            _installerUrl = release.Url;
            // E.g. a server version of 1.1.0 against a running 1.0.0 gives true, and an equal
            // version gives false; a malformed version string throws into the catch below.
            IsUpdateAvailable = Version.Parse(release.Version) > Current;
            UpdateStatus = IsUpdateAvailable
                ? $"Доступна новая версия {release.Version}"
                : "У вас последняя версия";
        }
        catch (Exception ex)
        {
            IsUpdateAvailable = false;
            UpdateStatus = "Не удалось проверить обновления: " + ex.Message;
            DiagLog.Write("Ошибка проверки обновлений: " + ex.Message);
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        try
        {
            // The downloaded installer is opened with the desktop handler, and the app quits only
            // if the download and the open both succeeded.
            AppPaths.OpenInShell(await ApiClient.DownloadAsync(_installerUrl!));
            Shutdown();
        }
        catch (Exception ex)
        {
            DiagLog.Write("Ошибка установки обновления: " + ex.Message);
            // Retry runs this command again, and its own catch handles a repeat failure, so the
            // dialog's action does not throw.
            ErrorDialog.Show(_window, "Не удалось установить обновление", ex.Message, "Повторить",
                () => ApplyUpdateCommand.Execute(null));
        }
    }

    [RelayCommand]
    private void ShowChangelog() => ChangelogDialog.Show(_window);

    /// <summary>
    /// Runs on every change of the toggle. A failure is only logged.
    /// </summary>
    partial void OnHasStartupEntryChanged(bool value)
    {
        try
        {
            StartupEntry.Set(value);
        }
        catch (Exception ex)
        {
            DiagLog.Write("Ошибка автозапуска: " + ex.Message);
        }
    }

    [RelayCommand]
    private void RefreshDiag()
    {
        string log = DiagLog.Read();
        // For an empty log, the placeholder is shown, and CopyDiagAsync copies it as shown.
        DiagText = log.Length == 0 ? "Журнал пуст" : log;
    }

    [RelayCommand]
    private async Task CopyDiagAsync()
    {
        await _window.Clipboard!.SetTextAsync(DiagText);
        CopyDiagLabel = "Скопировано";
        // The command's task ends only after the label is back, which the diagnostics test awaits.
        await Task.Delay(TimeSpan.FromSeconds(2));
        CopyDiagLabel = CopyLabel;
    }

    [RelayCommand]
    private void OpenDiagFolder()
    {
        // The folder is created first, so the shell always gets an existing folder to open.
        Directory.CreateDirectory(AppPaths.Folder);
        AppPaths.OpenInShell(AppPaths.Folder);
    }

    [RelayCommand]
    private void SignOut()
    {
        // With the key deleted, the next start shows the sign-in window.
        KeyStore.Delete();
        DiagLog.Write("Выход из аккаунта");
        Shutdown();
    }

    [RelayCommand]
    private void OpenWebsite() => AppPaths.OpenInShell("https://vpn.raldario.example");

    /// <summary>
    /// Does nothing when there is no application or its lifetime is not a classic desktop one.
    /// </summary>
    private static void Shutdown() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}
