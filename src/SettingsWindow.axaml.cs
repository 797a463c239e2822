/*
 * Code-behind for the settings window: it gives its view model a reference to the window, closes
 * on click, drags from a left-pressed title bar, and turns tab buttons' Tags into the view model's
 * SelectedTab.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WireGuardVpn.ViewModels;

namespace WireGuardVpn.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = new SettingsWindowViewModel(this);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnTabClick(object? sender, RoutedEventArgs e)
    {
        // A tab's Tag must be a numeric string, so Tag "2" selects tab 2; anything else is
        // ignored.
        if (sender is RadioButton rb && rb.Tag is string s && int.TryParse(s, out int tab))
        {
            if (DataContext is SettingsWindowViewModel vm)
                vm.SelectedTab = tab;
        }
    }
}
