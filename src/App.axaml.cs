/*
 * Picks the first desktop window. If a key is already stored, it opens the settings window.
 * Otherwise it opens the sign-in window, whose success event swaps the main window for a new
 * settings window. CreateStartWindow receives a setter instead of the lifetime, which lets the
 * tests pass a list's Add to record the handover.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WireGuardVpn.Services;
using WireGuardVpn.ViewModels;
using WireGuardVpn.Views;

namespace WireGuardVpn;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateStartWindow(w => desktop.MainWindow = w);
        base.OnFrameworkInitializationCompleted();
    }

    // A saved key opens the settings directly; else the sign-in window hands over to them on success.
    public static Window CreateStartWindow(Action<Window> setMainWindow)
    {
        // Only the key file's presence counts here; the stored key is not checked against the
        // server again.
        if (KeyStore.Load() is not null)
            return new SettingsWindow();

        var auth = new AuthWindow();
        // The window's raiser is the view model's success callback, so an accepted key fires the
        // AuthSucceeded handler below.
        auth.DataContext = new AuthViewModel(auth.RaiseAuthSucceeded);
        auth.AuthSucceeded += (_, _) =>
        {
            // The order matters: the settings window becomes main and is shown before the sign-in
            // window closes, so there is always an open window.
            var settings = new SettingsWindow();
            setMainWindow(settings);
            settings.Show();
            auth.Close();
        };
        return auth;
    }
}
