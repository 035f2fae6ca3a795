using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BakeryManager.Data;

/// <summary>This PC's own files: JSON in a per-user folder, and the offline copy protected for this
/// Windows account.</summary>
public static class LocalFiles
{
    /// <summary>BAKERY_DATA_DIR when it is set (the same folder LocalServer gives the bundled server a
    /// subfolder of), else BakeryManager in the user's local application data.</summary>
    public static string DataFolder { get; } =
        Environment.GetEnvironmentVariable("BAKERY_DATA_DIR") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BakeryManager");

    public static string ThisPc => Path.Combine(DataFolder, "this-pc.json");
    public static string Connection => Path.Combine(DataFolder, "connection.json");
    public static string Outbox => Path.Combine(DataFolder, "outbox.json");
    public static string OfflineCopy => Path.Combine(DataFolder, "offline-copy.bin");
    public static string Reminded => Path.Combine(DataFolder, "reminded.json");
    public static string PictureCache => Path.Combine(DataFolder, "pictures");

    /// <summary>Null when the file isn't there or isn't the JSON expected.</summary>
    public static T? Read<T>(string file) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file), ApiJson.Options); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException) { return null; }
    }

    public static void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(value, ApiJson.Options));
    }

    /// <summary>Null when the file isn't there or another Windows account protected it.</summary>
    public static byte[]? ReadProtected(string file)
    {
        try { return ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or CryptographicException) { return null; }
    }

    public static void WriteProtected(string file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }
}
