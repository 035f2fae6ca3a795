using System.IO;
using System.Net.Http;

namespace BakeryManager.Services;

/// <summary>Starts the bundled server when the configured address is on this machine and
/// nothing answers there yet.</summary>
public static class LocalServer
{
    /// <summary>The bundled server executable, in a <c>server</c> folder beside the app.</summary>
    private static string Program => Path.Combine(AppContext.BaseDirectory, "server", "BakeryServer.exe");

    /// <summary>Whether a base URL is one this machine serves.</summary>
    public static bool IsLocal(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback;

    /// <summary>A server that already answers is used as it is; otherwise the bundled one is
    /// started on the URL and given up to ten seconds. Returns whether a server is on the other
    /// end.</summary>
    public static async Task<bool> EnsureRunningAsync(string url)
    {
        if (!IsLocal(url)) return false;
        if (await AnswersAsync(url)) return true;
        if (!File.Exists(Program)) return false;
        var start = new System.Diagnostics.ProcessStartInfo(Program)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Program),
        };
        start.Environment["ASPNETCORE_URLS"] = url;
        var data = Environment.GetEnvironmentVariable("BAKERY_DATA_DIR");
        // The server keeps its data in a "server" subfolder of the app's data folder when one is
        // set.
        if (!string.IsNullOrEmpty(data)) start.Environment["DataFolder"] = Path.Combine(data, "server");
        System.Diagnostics.Process.Start(start);
        // 40 tries with 250 ms pauses give about ten seconds, plus up to two seconds for each
        // request that hangs.
        for (var i = 0; i < 40; i++)
        {
            await Task.Delay(250);
            if (await AnswersAsync(url)) return true;
        }
        return false;
    }

    private static async Task<bool> AnswersAsync(string url)
    {
        // The two-second timeout keeps one attempt from eating into the startup wait; a timeout
        // surfaces as TaskCanceledException and counts as no answer.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            using var response = await http.GetAsync(url.TrimEnd('/') + "/api/status");
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }
}
