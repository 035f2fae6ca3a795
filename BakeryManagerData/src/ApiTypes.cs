using System;

namespace BakeryManager.Data;

/// <summary>
/// Status of the server, shown on the setup screen.
/// </summary>
/// <param name="Version">The server's version text.</param>
/// <param name="StartedAt">When the API process started.</param>
/// <param name="Database">The database in use.</param>
/// <param name="DatabaseBytes">How big the database file is. 0 when it can't be read.</param>
/// <param name="Orders">Orders ever taken.</param>
/// <param name="Pictures">Pictures ever uploaded.</param>
/// <param name="People">How many user accounts exist.</param>
/// <param name="Backups">How many backup files exist.</param>
/// <param name="LastBackupAt">When the newest finished backup was written. Null when there is none.</param>
/// <param name="FreeDiskBytes">Free space on the server's drive.</param>
/// <param name="SheetCopiedAt">
/// When the spreadsheet copy last succeeded. Null if it has never run, or when
/// spreadsheet copying is off.
/// </param>
/// <param name="SheetProblem">Words for the last copy that didn't work. Empty when all is well.</param>
public record ServerInfo(
    string Version,
    DateTime StartedAt,
    string Database,
    long DatabaseBytes,
    int Orders,
    int Pictures,
    int People,
    int Backups,
    DateTime? LastBackupAt,
    long? FreeDiskBytes,
    DateTime? SheetCopiedAt = null,
    string? SheetProblem = null);

/// <summary>
/// Diagnostics from a pc, given to the server team when something goes wrong.
/// </summary>
/// <param name="Pc">The pc's name.</param>
/// <param name="User">Who was signed in.</param>
/// <param name="SentAt">When the pc wrote it.</param>
/// <param name="Text">The pc's own log.</param>
public record PcLog(string Pc, string User, string Version, DateTime SentAt, string Text);

/// <summary>
/// One entry from the server's version history: what changed in a version.
/// </summary>
/// <param name="Version">A version number.</param>
/// <param name="Date">When the version came out.</param>
/// <param name="Notes">The notes for this version.</param>
public record VersionNote(string Version, DateTime Date, string Notes);

/// <summary>Body of a create-user request.</summary>
public record NewUserRequest(string DisplayName, string Username, string Password, Role Role);

/// <summary>Body of an update-user request.</summary>
public record UpdateUserRequest(string? DisplayName, Role Role, bool IsActive, string? NewPassword);

/// <summary>Body of a change-password request. The user supplies their own login key.</summary>
public record ChangePasswordRequest(string CurrentPassword, string NewPassword);
