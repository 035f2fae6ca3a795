// A small working replacement for the bakery server, which is not in this repository, written from the client's calls.
// This file is its storage: one SQLite file, bakery.db, in the data folder, plus pictures/ (and backups/, updates/) beside it.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BakeryManager.Data;
using Microsoft.Data.Sqlite;

namespace BakeryServer;

/// <summary>An answer other than success: the status, and the body that goes with it (usually {"detail": ...}).</summary>
public class Fail(int status, object? body = null) : Exception((body as Problem)?.Detail ?? $"HTTP {status}")
{
  public int Status { get; } = status;
  public object? Body { get; } = body;
  public static Fail Detail(int status, string detail) => new(status, new Problem(detail));
}

public record Problem(string Detail);

/// <summary>The bakery's clock: times are local and travel without an offset.</summary>
public static class Clock
{
  public static DateTime Now => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
  public static DateTime Local(DateTime v) => DateTime.SpecifyKind(v.Kind == DateTimeKind.Utc ? v.ToLocalTime() : v, DateTimeKind.Unspecified);
  /// <summary>Fixed width, so stored times compare as text.</summary>
  public static string Text(DateTime v) => Local(v).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);
}

/// <summary>Reads a time with or without an offset as the bakery's local time, and writes it without one.</summary>
public class LocalTime : JsonConverter<DateTime>
{
  public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => Clock.Local(reader.GetDateTime());
  public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) => writer.WriteStringValue(Clock.Text(value));
}

public class Db
{
  /// <summary>ApiJson.Options with local times, for the wire and for the stored rows alike.</summary>
  public static JsonSerializerOptions Configure(JsonSerializerOptions options)
  {
    ApiJson.Configure(options);
    options.Converters.Add(new LocalTime());
    return options;
  }

  public static readonly JsonSerializerOptions Json = Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));
  public static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Json)!;
  public static string Write<T>(T value) => JsonSerializer.Serialize(value, Json);

  /// <summary>The names the server files pictures under, and the only ones it serves.</summary>
  public static readonly Regex PictureName = new(@"^[A-Za-z0-9-]{1,80}\.(jpg|jpeg|png|gif|webp|bmp)$");

  public string Folder { get; }
  public string DbFile => Path.Combine(Folder, "bakery.db");
  public string Pictures => Path.Combine(Folder, "pictures");
  public string Backups => Path.Combine(Folder, "backups");
  public string Updates => Path.Combine(Folder, "updates");

  private SqliteConnection _c = null!;

  public Db(string folder)
  {
    Folder = folder;
    foreach (var dir in new[] { Folder, Pictures, Backups, Updates }) Directory.CreateDirectory(dir);
    Open();
  }

  private const string Schema = """
    CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS orders(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, changed_at TEXT NOT NULL DEFAULT '',
      customer_id INTEGER NOT NULL DEFAULT 0, import_key TEXT, quote_number INTEGER, invoice_number INTEGER, invoiced_on TEXT);
    CREATE TABLE IF NOT EXISTS customers(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, changed_at TEXT NOT NULL DEFAULT '');
    CREATE TABLE IF NOT EXISTS documents(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, changed_at TEXT NOT NULL DEFAULT '',
      number TEXT, payment_id INTEGER);
    CREATE TABLE IF NOT EXISTS activity(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, order_id INTEGER NOT NULL DEFAULT 0, at TEXT NOT NULL DEFAULT '');
    CREATE TABLE IF NOT EXISTS tombstones(kind TEXT NOT NULL, id INTEGER NOT NULL, deleted_at TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS prices(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS items(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS giveaways(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS lessons(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS expenses(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, date TEXT NOT NULL DEFAULT '');
    CREATE TABLE IF NOT EXISTS cafes(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS cafe_days(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, cafe_id INTEGER NOT NULL DEFAULT 0, day TEXT NOT NULL DEFAULT '');
    CREATE TABLE IF NOT EXISTS cafe_payments(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, cafe_id INTEGER NOT NULL DEFAULT 0);
    CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL, username TEXT NOT NULL DEFAULT '', hash TEXT NOT NULL DEFAULT '');
    CREATE TABLE IF NOT EXISTS tokens(token TEXT PRIMARY KEY, user_id INTEGER NOT NULL, created TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS pc_logs(pc TEXT PRIMARY KEY, json TEXT NOT NULL);
    """;

  private static SqliteConnection Connect(string file) => new(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());

  private void Open()
  {
    _c = Connect(DbFile);
    _c.Open();
    Exec(Schema);
    if (Meta("shared_changed_at") is null) SetMeta("shared_changed_at", Clock.Text(Clock.Now));
  }

  private SqliteCommand Command(string sql, object?[] args)
  {
    var command = _c.CreateCommand();
    command.CommandText = sql;
    for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
    return command;
  }

  public int Exec(string sql, params object?[] args) { using var c = Command(sql, args); return c.ExecuteNonQuery(); }
  public object? Scalar(string sql, params object?[] args) { using var c = Command(sql, args); return c.ExecuteScalar() is var v && v is DBNull ? null : v; }

  public List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
  {
    using var c = Command(sql, args);
    using var r = c.ExecuteReader();
    var list = new List<T>();
    while (r.Read()) list.Add(read(r));
    return list;
  }

  /// <summary>The first column of each row, read as a stored object.</summary>
  public List<T> Rows<T>(string sql, params object?[] args) => Query(sql, r => Read<T>(r.GetString(0)), args);
  public List<T> All<T>(string table) => Rows<T>($"SELECT json FROM {table} ORDER BY id");
  public T? Get<T>(string table, int id) where T : class => Rows<T>($"SELECT json FROM {table} WHERE id = @p0", id).FirstOrDefault();
  public void Delete(string table, int id) => Exec($"DELETE FROM {table} WHERE id = @p0", id);

  /// <summary>Stores an object under its Id, giving it a new one first when it has none. Extra columns are
  /// the values the server looks rows up by.</summary>
  public T Save<T>(string table, T item, params (string Column, object? Value)[] extra) where T : class
  {
    var idProperty = typeof(T).GetProperty("Id")!;
    if ((int)idProperty.GetValue(item)! == 0)
    {
      Exec($"INSERT INTO {table}(json) VALUES('{{}}')");
      idProperty.SetValue(item, (int)(long)Scalar("SELECT last_insert_rowid()")!);
    }
    var columns = extra.Select(e => e.Column).Prepend("json").Prepend("id").ToArray();
    var values = extra.Select(e => e.Value).Prepend(Write(item)).Prepend(idProperty.GetValue(item)).ToArray();
    Exec($"INSERT INTO {table}({string.Join(", ", columns)}) VALUES({string.Join(", ", columns.Select((_, i) => "@p" + i))}) " +
      $"ON CONFLICT(id) DO UPDATE SET {string.Join(", ", columns.Skip(1).Select(c => $"{c} = excluded.{c}"))}", values);
    return item;
  }

  public string? Meta(string key) => Scalar("SELECT value FROM meta WHERE key = @p0", key) as string;
  public void SetMeta(string key, string value) =>
    Exec("INSERT INTO meta(key, value) VALUES(@p0, @p1) ON CONFLICT(key) DO UPDATE SET value = excluded.value", key, value);
  public DateTime? MetaTime(string key) => Meta(key) is { } v ? DateTime.Parse(v, CultureInfo.InvariantCulture) : null;

  /// <summary>A new id for a line inside an order (items, payments, pictures), never given twice.</summary>
  public int Next(string name)
  {
    var next = int.Parse(Meta("next:" + name) ?? "1", CultureInfo.InvariantCulture);
    SetMeta("next:" + name, (next + 1).ToString(CultureInfo.InvariantCulture));
    return next;
  }

  public DateTime SharedChangedAt => MetaTime("shared_changed_at") ?? DateTime.MinValue;
  /// <summary>Shared data (settings, prices, items, giveaways, lessons) changed: every PC reloads it.</summary>
  public void TouchShared() => SetMeta("shared_changed_at", Clock.Text(Clock.Now));

  /// <summary>A consistent zip of the data: bakery.db at its root (through SQLite's backup) and pictures/. It is
  /// kept in backups/, where old ones are removed while the disk runs short.</summary>
  public string Backup()
  {
    var path = Path.Combine(Backups, $"bakery-{DateTime.Now:yyyy-MM-dd-HHmmss-fff}.zip");
    var copy = path + ".db";
    lock (this)
    {
      using var to = Connect(copy);
      to.Open();
      _c.BackupDatabase(to);
    }
    using (var zip = ZipFile.Open(path + ".partial", ZipArchiveMode.Create))
    {
      zip.CreateEntryFromFile(copy, "bakery.db");
      foreach (var picture in Directory.GetFiles(Pictures))
        zip.CreateEntryFromFile(picture, "pictures/" + Path.GetFileName(picture));
    }
    File.Delete(copy);
    File.Move(path + ".partial", path);
    var kept = BackupFiles().OrderBy(f => f.LastWriteTime).ToList();
    while (kept.Count > 1 && FreeDiskBytes() < 10L << 30) { kept[0].Delete(); kept.RemoveAt(0); }
    return path;
  }

  public List<FileInfo> BackupFiles() => [.. new DirectoryInfo(Backups).GetFiles("*.zip")];
  public long? FreeDiskBytes() { try { return new DriveInfo(Path.GetPathRoot(Folder)!).AvailableFreeSpace; } catch (Exception) { return null; } }

  /// <summary>Replaces bakery.db and the pictures with a backup zip's. Whoever is signed in stays signed in
  /// where the restored data has the same account, and the next sync of every PC is a full one.</summary>
  public void Restore(string zipFile)
  {
    ZipArchive zip;
    try { zip = ZipFile.OpenRead(zipFile); }
    catch (InvalidDataException) { throw Fail.Detail(400, "That file isn't a zip, so it can't be a Bakery Manager backup."); }
    using (zip)
    {
      var entry = zip.GetEntry("bakery.db") ?? throw Fail.Detail(400, "That file isn't a Bakery Manager backup (it has no bakery.db inside).");
      var restored = DbFile + ".restore";
      entry.ExtractToFile(restored, overwrite: true);
      try
      {
        using var check = Connect(restored);
        check.Open();
        using var command = check.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master";
        command.ExecuteScalar();
      }
      catch (SqliteException) { File.Delete(restored); throw Fail.Detail(400, "The bakery.db in that backup can't be read."); }

      lock (this)
      {
        var tokens = Query("SELECT t.token, t.user_id, t.created, u.username FROM tokens t JOIN users u ON u.id = t.user_id",
          r => (Token: r.GetString(0), UserId: r.GetInt32(1), Created: r.GetString(2), Username: r.GetString(3)));
        _c.Close();
        try
        {
          File.Move(restored, DbFile, overwrite: true);
          foreach (var picture in Directory.GetFiles(Pictures)) File.Delete(picture);
          foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("pictures/") && PictureName.IsMatch(e.Name)))
            e.ExtractToFile(Path.Combine(Pictures, e.Name), overwrite: true);
        }
        finally { Open(); }
        foreach (var t in tokens)
          Exec("INSERT OR IGNORE INTO tokens(token, user_id, created) SELECT @p0, id, @p2 FROM users WHERE id = @p1 AND username = @p3",
            t.Token, t.UserId, t.Created, t.Username);
        SetMeta("restored_at", Clock.Text(Clock.Now));
        TouchShared();
      }
    }
  }
}
