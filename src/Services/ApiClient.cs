/*
 * Calls the service's HTTP endpoints for key checks, releases, the changelog and installer
 * downloads. All calls share one HttpClient, and the base address is read from VPN_API_URL again
 * on every call, so changing the variable redirects later requests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace WireGuardVpn.Services;

public record ReleaseInfo(string Version, string Url);

// The VPN service's API; its base address comes from VPN_API_URL.
public static class ApiClient
{
    private static readonly HttpClient Http = new();

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("VPN_API_URL") ?? "https://vpn.raldario.example/api").TrimEnd('/');

    public static async Task<bool> IsKeyValidAsync(string key)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/auth");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Http.SendAsync(request);
        // A 401 means the key was refused and gives false; any other non-success status throws.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return false;
        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// A JSON null body becomes InvalidDataException; the web defaults match the lowercase version
    /// and url fields.
    /// </summary>
    public static async Task<ReleaseInfo> GetLatestReleaseAsync() =>
        await Http.GetFromJsonAsync<ReleaseInfo>(BaseUrl + "/version")
        ?? throw new InvalidDataException("Пустой ответ сервера");

    public static Task<string> GetChangelogAsync() => Http.GetStringAsync(BaseUrl + "/changelog");

    // Saves the file at the address into the temp folder and returns its path.
    public static async Task<string> DownloadAsync(string url)
    {
        // The file is named after the URL's last decoded path segment, e.g.
        // .../releases/Setup-1.1.0.exe becomes Setup-1.1.0.exe in the temp folder; an existing
        // file is overwritten.
        string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
        await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(url));
        return path;
    }
}
