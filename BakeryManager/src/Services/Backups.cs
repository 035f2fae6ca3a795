using System.IO;
using System.IO.Compression;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// Backups run on the Server, which owns the database file. Restoring also asks it to reopen the
/// database, so every connected PC starts to see the restored data within a few seconds.
public static class Backups
{
    /// <summary>
    /// Only files with the automatic prefix are counted and removed; backups taken before a restore
    /// are never deleted here.
    /// </summary>
    private const int KeepAutomatic = 14;
    private const string AutoPrefix = "bakery-auto-";

    /// In OneDrive when it is set up, otherwise in Documents.
    public static string DefaultFolder
    {
        get
        {
            var onedrive = Environment.GetEnvironmentVariable("OneDrive");
            // OneDrive counts only when the variable is set and the folder exists.
            return Path.Combine(!string.IsNullOrEmpty(onedrive) && Directory.Exists(onedrive)
                ? onedrive : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bakery Backups");
        }
    }

    public static string Folder => string.IsNullOrWhiteSpace(Prefs.Current.BackupFolder) ? DefaultFolder : Prefs.Current.BackupFolder;

    private static readonly System.Windows.Threading.DispatcherTimer Timer = new() { Interval = TimeSpan.FromHours(1) };

    /// Checks every hour whether a backup is due. Only the owner PC makes them.
    public static void StartAutomatic()
    {
        // Ticks come on the UI thread, which is also the thread the prefs and toasts are used on.
        Timer.Tick += async (_, _) => await AutoBackupIfDueAsync();
        Timer.Start();

        // And once ten seconds after this PC opens.
        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            await AutoBackupIfDueAsync();
        });
    }

    private static async Task AutoBackupIfDueAsync()
    {
        if (!Api.IsOwner || !Prefs.Current.AutoBackup) return;
        // Twenty-three hours rather than twenty-four, so a backup made at a slightly later time of
        // day does not skip a whole day.
        if (Prefs.Current.LastBackupAt is { } last && DateTime.Now - last < TimeSpan.FromHours(23)) return;
        try
        {
            var folder = Folder;
            Directory.CreateDirectory(folder);
            // The name holds the date and time as yyyy-MM-dd-HHmm, so sorting the names also sorts
            // by time.
            await CreateAsync(Path.Combine(folder, $"{AutoPrefix}{DateTime.Now:yyyy-MM-dd-HHmm}.zip"));
            // Newest first; everything after the fourteenth is deleted.
            foreach (var old in Directory.GetFiles(folder, AutoPrefix + "*.zip").OrderByDescending(f => f).Skip(KeepAutomatic))
                File.Delete(old);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ApiException)
        { Ui.Toast("Automatic backup failed: " + exception.Message); }
    }

    /// Asks the Server for a complete backup and stores it where this PC can see it.
    public static async Task CreateAsync(string zipPath)
    {
        // LastBackupAt is saved only after the download succeeds, so a failed backup is tried
        // again within the hour.
        await Api.DownloadAsync("api/backup", zipPath);
        Prefs.SaveMine(settings => settings.LastBackupAt = DateTime.Now);
    }

    /// Replaces the database on the Server. The Server reopens it, so every PC shows the restored data
    /// within the sync interval, and no PC has to copy the file.
    public static async Task<bool> RestoreAsync(string zipPath)
    {
        // Checked before anything changes, so a wrong file never replaces the database or makes a
        // safety copy.
        if (!IsBackup(zipPath))
        {
            Ui.Info("That file isn't a Bakery Manager backup (it has no bakery.db inside).");
            return false;
        }
        Directory.CreateDirectory(Folder);
        var safety = Path.Combine(Folder, $"bakery-before-restore-{DateTime.Now:yyyy-MM-dd-HHmm}.zip");
        // The current data is saved first; if that fails, nothing is uploaded.
        await CreateAsync(safety);
        await using (var file = File.OpenRead(zipPath))
            await Api.UploadAsync<object>("api/restore", file, "application/zip");
        // Reloaded so this PC shows the restored data at once, without waiting for a sync.
        await Store.LoadAsync();
        Prefs.Load();
        Ui.Info($"Backup restored. Every PC will show it within a few seconds.\n\nThe data from just before the restore was saved to:\n{safety}");
        return true;
    }

    private static bool IsBackup(string zipPath)
    {
        // A file that is not a zip throws InvalidDataException and counts as no backup.
        try { using var zip = ZipFile.OpenRead(zipPath); return zip.GetEntry("bakery.db") != null; }
        catch (InvalidDataException) { return false; }
    }

    /// Sends the spreadsheet to the Server for import, then syncs this PC.
    public static async Task<ImportResult> ImportSpreadsheetAsync(string path)
    {
        // ReadWrite sharing lets the spreadsheet be read while it is still open in another
        // program.
        await using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var result = await Api.UploadAsync<ImportResult>("api/import", file, "application/octet-stream");
        await Store.SyncAsync();
        return result;
    }
}
