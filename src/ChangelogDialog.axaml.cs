/*
 * Displays changelog text from ChangelogService in a window, with a loading placeholder until it
 * arrives, and provides closing and dragging by the title bar.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using WireGuardVpn.Services;

namespace WireGuardVpn.Views;

public partial class ChangelogDialog : Window
{
    public ChangelogDialog()
    {
        InitializeComponent();
        ContentText.Text = "Загрузка списка изменений...";
        // A constructor cannot await, so loading runs detached and the placeholder stays until it
        // completes.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        string md = await ChangelogService.GetAsync();
        ContentText.Text = md;
    }

    public static void Show(Window? owner)
    {
        var win = new ChangelogDialog();
        // Modal over the owner, but not awaited, so Show returns immediately.
        if (owner is not null) win.ShowDialog(owner);
        else win.Show();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
