using System.Net.Http;
using Velopack;

namespace BakeryManager.Services;

/// <summary>New versions, through Velopack, from the bakery server's updates/ folder (where
/// version-history.json lives too).</summary>
public static class Updates
{
    static UpdateManager Manager => new(Api.ServerUrl + "/updates");

    /// <summary>What the last check found, for RestartIntoNewVersionAsync to download.</summary>
    static UpdateInfo? _found;

    /// <summary>The installed version, or the program's own when Velopack didn't install it (run from a
    /// build folder).</summary>
    public static string CurrentVersion =>
        Manager.CurrentVersion?.ToString() ?? typeof(Updates).Assembly.GetName().Version!.ToString(3);

    /// <summary>The newer version on the server and its release notes; null when this copy wasn't
    /// installed by Velopack, nothing newer is there, or the server can't be reached.</summary>
    public static async Task<(string Version, string? Notes)?> CheckWhileRunningAsync()
    {
        var manager = Manager;
        if (!manager.IsInstalled) return null;
        try { _found = await manager.CheckForUpdatesAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
        if (_found is null) return null;
        return (_found.TargetFullRelease.Version.ToString(), _found.TargetFullRelease.NotesMarkdown);
    }

    /// <summary>Downloads what the last check found, reporting 0 to 100, then closes the program, installs
    /// it and starts the new version.</summary>
    public static async Task RestartIntoNewVersionAsync(Action<int> percent)
    {
        if (_found is not { } found) return;
        var manager = Manager;
        percent(0);
        await manager.DownloadUpdatesAsync(found, percent);
        percent(100);
        manager.ApplyUpdatesAndRestart(found.TargetFullRelease);
    }
}
