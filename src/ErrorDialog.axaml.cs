using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;

namespace WireGuardVpn.Views;

public partial class ErrorDialog : Window
{
    /// <summary>
    /// Set only by Show; when null, the primary button just closes the window.
    /// </summary>
    private Action? _primaryAction;

    public ErrorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds a new dialog on each call and does not await ShowDialog, so it returns before the
    /// user answers.
    /// </summary>
    public static void Show(
        Window? owner,
        string title,
        string message,
        string primaryButtonText = "Закрыть",
        Action? primaryAction = null)
    {
        var dlg = new ErrorDialog();
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        dlg.PrimaryButtonText.Text = primaryButtonText;
        dlg._primaryAction = primaryAction;

        // With an owner, the dialog is modal to that window; without one, it opens as a separate
        // window.
        if (owner != null)
            dlg.ShowDialog(owner);
        else
            dlg.Show();
    }

    private void OnPrimaryClick(object? sender, RoutedEventArgs e)
    {
        // A failing action leaves the window open with the failure in place of the message.
        try { _primaryAction?.Invoke(); }
        catch (Exception ex) { MessageText.Text = ex.Message; return; }
        // Reached only when there is no action or the action returns without throwing.
        Close();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the title bar starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
