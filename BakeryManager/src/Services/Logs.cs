using System.IO;
using System.Net.Http;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>This PC's activity log: a text file beside its other files, newest lines at the end, sent
/// to the server at each start so the owner can read it in Settings → Server.</summary>
public static class Logs
{
    static string LogFile => Path.Combine(LocalFiles.DataFolder, "log.txt");

    // Errors arrive from any thread (the AppDomain handler included).
    static readonly object Gate = new();

    public static void Error(Exception ex) => Append(ex.ToString());

    public static void Note(string text) => Append(text);

    static void Append(string text)
    {
        lock (Gate)
        {
            // The log is the last resort for what went wrong, so failing to write it must not throw
            // from inside an exception handler.
            try
            {
                Directory.CreateDirectory(LocalFiles.DataFolder);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }

    /// <summary>POST api/logs with this PC's log; the server keeps the latest one per PC. A server that
    /// can't be reached or refuses is left for the next start.</summary>
    public static async Task SendAsync()
    {
        string text;
        lock (Gate)
        {
            try { text = File.ReadAllText(LogFile); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { text = ""; }
        }
        try
        {
            await Api.SendAsync<object>(HttpMethod.Post, "api/logs", new PcLog(Environment.MachineName,
                    Api.Me?.DisplayName ?? "", Updates.CurrentVersion, DateTime.Now, text));
        }
        catch (ApiException) { }
    }
}
