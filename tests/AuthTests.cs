/*
 * Drives the real sign-in window, built by the app's start-window factory, against the local test
 * server. It checks the key store, any handed-over main window and window visibility. The theory
 * covers an empty key, a refused key, and a good key with the server unreachable; the fact covers
 * a successful handover.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using WireGuardVpn.Services;
using WireGuardVpn.Views;
using Xunit;

namespace WireGuardVpn.Tests;

public class AuthTests
{
    [AvaloniaTheory]
    [InlineData("", false)]
    [InlineData("wrong-key", false)]
    [InlineData("good-key", true)]
    public async Task Refused_sign_in_shows_an_error_and_saves_nothing(string key, bool serverDown)
    {
        // Only the good-key row points the app at a dead port, so that key fails by connection
        // error rather than by refusal.
        using var down = serverDown ? new TestApp.ServerDown() : null;
        // Tests share one config folder, so a key left by another test is removed; otherwise the
        // factory would return the settings window.
        KeyStore.Delete();
        var mainWindows = new List<Window>();
        var window = Assert.IsType<AuthWindow>(App.CreateStartWindow(mainWindows.Add));
        window.Show();
        window.FindControl<TextBox>("KeyTextBox")!.Text = key;

        await TestApp.Press(window, "Войти");

        Assert.True(window.FindControl<TextBox>("KeyTextBox")!.IsEnabled);
        Assert.NotEmpty(((ViewModels.AuthViewModel)window.DataContext!).ErrorMessage!);
        Assert.Null(KeyStore.Load());
        Assert.Empty(mainWindows);
        Assert.True(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Right_key_is_saved_and_hands_over_to_the_settings_window()
    {
        KeyStore.Delete();
        var mainWindows = new List<Window>();
        var window = Assert.IsType<AuthWindow>(App.CreateStartWindow(mainWindows.Add));
        bool succeeded = false;
        window.AuthSucceeded += (_, _) => succeeded = true;
        window.Show();
        var box = window.FindControl<TextBox>("KeyTextBox")!;
        box.Text = "good-key";

        var login = TestApp.Press(window, "Войти");
        // Checked before awaiting: the box must be disabled while the request is in flight.
        Assert.False(box.IsEnabled);
        await login;

        Assert.True(succeeded);
        Assert.Equal("good-key", KeyStore.Load());
        Assert.True(Assert.IsType<SettingsWindow>(Assert.Single(mainWindows)).IsVisible);
        Assert.False(window.IsVisible);
        // The saved key now makes the factory skip the sign-in window.
        Assert.IsType<SettingsWindow>(App.CreateStartWindow(_ => { }));
    }
}
