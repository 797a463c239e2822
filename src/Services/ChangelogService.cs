using System;
using System.Threading.Tasks;

namespace WireGuardVpn.Services;

public static class ChangelogService
{
    // Never throws: a failure comes back as a readable text for the dialog.
    public static async Task<string> GetAsync()
    {
        try
        {
            return await ApiClient.GetChangelogAsync();
        }
        catch (Exception ex)
        {
            DiagLog.Write("Ошибка загрузки списка изменений: " + ex.Message);
            return "Не удалось загрузить список изменений: " + ex.Message;
        }
    }
}
