// The script's calls to the licence server, whose address is the [Auth] SERVER_URL setting.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

public static class ApiClient
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Posts the fields as a form; a 2xx answer is success and the body is the server's message.
    /// </summary>
    public static async Task<(bool success, string message)> Post(string path, Dictionary<string, string> fields)
    {
        var url = Config.Auth.ServerUrl.TrimEnd('/') + path;
        using (var response = await Http.PostAsync(url, new FormUrlEncodedContent(fields)).ConfigureAwait(false))
        {
            string body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            return (response.IsSuccessStatusCode, body.Length > 0 ? body : response.ReasonPhrase);
        }
    }

    public static Task<(bool success, string message)> Authenticate(string email) =>
        Post("/api/auth", new Dictionary<string, string> { ["email"] = email });

    public static async Task<bool> Heartbeat()
    {
        try
        {
            return (await Post("/api/heartbeat", new Dictionary<string, string> { ["email"] = Config.Auth.Email }).ConfigureAwait(false)).success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async Task<bool> ErrorReport(string message) =>
        (await Post("/api/error", new Dictionary<string, string> { ["email"] = Config.Auth.Email, ["error"] = message }).ConfigureAwait(false)).success;
}
