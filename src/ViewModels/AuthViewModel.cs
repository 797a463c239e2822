/*
 * Backs the sign-in window. LoginAsync trims the entered key and asks the server whether it is
 * valid. It stores an accepted key and calls the success callback; otherwise it sets ErrorMessage.
 * IsBusy stays true for the whole round trip.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WireGuardVpn.Services;

namespace WireGuardVpn.ViewModels;

public partial class AuthViewModel(Action authSucceeded) : ObservableObject
{
    public string Title => "RALDARIO VPN — Авторизация";

    [ObservableProperty] private string _apiKey = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    [RelayCommand]
    private async Task LoginAsync()
    {
        string key = ApiKey.Trim();
        if (key.Length == 0)
        {
            ErrorMessage = "Введите ключ";
            return;
        }

        // Set before the first await, so the window can react while the request is in flight; the
        // tests expect the key box to be disabled then.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (await ApiClient.IsKeyValidAsync(key))
            {
                // The trimmed key is saved, not the raw text.
                KeyStore.Save(key);
                DiagLog.Write("Вход выполнен");
                authSucceeded();
            }
            else
            {
                ErrorMessage = "Неверный ключ";
                DiagLog.Write("Вход отклонён: неверный ключ");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Сервер недоступен: " + ex.Message;
            DiagLog.Write("Ошибка входа: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
