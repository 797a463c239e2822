/*
 * Avalonia window that focuses its key text box on opening and lets callers raise AuthSucceeded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace WireGuardVpn.Views;

public partial class AuthWindow : Window
{
    public event EventHandler? AuthSucceeded;

    public AuthWindow()
    {
        InitializeComponent();
        // Focus waits until the window has opened and its XAML-loaded controls are shown.
        Opened += (_, _) => KeyTextBox.Focus();
    }

    public void RaiseAuthSucceeded() => AuthSucceeded?.Invoke(this, EventArgs.Empty);
}
