/*
 * Stores each channel configuration as JSON text in a SQLite table keyed by channel id, opening a
 * new connection for every operation. Reads return rows in rowid order, so channels come back in
 * the order they were first inserted. Export writes all rows into a versioned backup document.
 * Validation and restore both use ReadBackupAsync, which rejects a bad shape, another schema
 * version, a missing id or name, or a repeated id before the database is touched. Restore replaces
 * the whole table in one transaction. InitializeAsync creates the table and has to run before any
 * other database call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using Microsoft.Data.Sqlite;

namespace IPVideoTranscoder.Data;

/// <summary>Keeps each channel's configuration as one JSON row of channels.db, in the order channels were added.</summary>
public sealed class SqliteChannelRepository : IChannelRepository
{
    /// <summary>
    /// Written into every export and required to match exactly on restore; a backup with any other
    /// value is refused.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Web defaults give camelCase property names, which ReadBackupAsync relies on when it looks
    /// for "schemaVersion" and "channels"; enums are written as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
    private readonly string _connectionString;

    public SqliteChannelRepository(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        // The database file is channels.db inside the given directory, which the line above
        // creates if it is missing.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDirectory, "channels.db") }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(cancellationToken);
        await ExecuteAsync(connection, null, "CREATE TABLE IF NOT EXISTS channels (id TEXT PRIMARY KEY, json TEXT NOT NULL)", cancellationToken);
    }

    public async Task<IReadOnlyList<TranscodeChannel>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // Updating an existing id keeps its rowid, so an edited channel keeps its place and new
        // channels go to the end.
        command.CommandText = "SELECT json FROM channels ORDER BY rowid";
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var channels = new List<TranscodeChannel>();
        while (await reader.ReadAsync(cancellationToken))
            channels.Add(JsonSerializer.Deserialize<TranscodeChannel>(reader.GetString(0), Json)!);
        return channels;
    }

    public async Task UpsertAsync(TranscodeChannel channel, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(cancellationToken);
        await InsertAsync(connection, null, channel, cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(cancellationToken);
        await ExecuteAsync(connection, null, "DELETE FROM channels WHERE id = $id", cancellationToken, ("$id", id.ToString()));
    }

    public async Task ExportAsync(string path, CancellationToken cancellationToken = default)
    {
        // Channels are read first and then serialized, so the file lists them in the same rowid
        // order as GetAllAsync.
        var document = new ChannelDataDocument { SchemaVersion = SchemaVersion, Channels = [.. await GetAllAsync(cancellationToken)] };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(document, Json), cancellationToken);
    }

    /// <summary>
    /// Runs every check a restore would run, but never touches the database; the result is the
    /// number of channels the backup holds.
    /// </summary>
    public async Task<int> ValidateBackupAsync(string path, CancellationToken cancellationToken = default) =>
        (await ReadBackupAsync(path, cancellationToken)).Channels.Count;

    public async Task<IReadOnlyList<TranscodeChannel>> RestoreAsync(string path, CancellationToken cancellationToken = default)
    {
        // The whole backup is validated before the connection opens, so a bad file never clears
        // the table.
        var document = await ReadBackupAsync(path, cancellationToken);
        using var connection = await OpenAsync(cancellationToken);
        // The delete and all inserts share this transaction, so an exception before Commit
        // disposes it uncommitted and the previous rows remain.
        using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction, "DELETE FROM channels", cancellationToken);
        foreach (var channel in document.Channels) await InsertAsync(connection, transaction, channel, cancellationToken);
        transaction.Commit();
        return document.Channels;
    }

    private static async Task<ChannelDataDocument> ReadBackupAsync(string path, CancellationToken cancellationToken)
    {
        ChannelDataDocument? document;
        try
        {
            var text = await File.ReadAllTextAsync(path, cancellationToken);
            using (var parsed = JsonDocument.Parse(text))
            {
                var root = parsed.RootElement;
                // Checks the shape before full deserialization: the root must be an object with a
                // "schemaVersion" property and a "channels" property that is an array, with names
                // matched exactly as written.
                if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Any(p => p.NameEquals("schemaVersion"))
                    || !root.EnumerateObject().Any(p => p.NameEquals("channels") && p.Value.ValueKind == JsonValueKind.Array))
                    throw new InvalidDataException("The file is not an IP Video Transcoder Pro channel backup.");
            }
            // Type mismatches found here also raise JsonException and end in the same
            // InvalidDataException as unparsable text.
            document = JsonSerializer.Deserialize<ChannelDataDocument>(text, Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The file is not a readable channel backup ({ex.Message}).", ex);
        }
        if (document is null) throw new InvalidDataException("The file is not an IP Video Transcoder Pro channel backup.");
        if (document.SchemaVersion != SchemaVersion)
            throw new InvalidDataException($"The backup has schema version {document.SchemaVersion}; this version reads schema version {SchemaVersion}. Use a backup made by this version.");
        var seen = new HashSet<Guid>();
        // Entry numbers in the messages are 1-based, so the third element in "channels" is
        // reported as "Channel 3".
        for (var i = 0; i < document.Channels.Count; i++)
        {
            var channel = document.Channels[i];
            if (channel is null || channel.Id == Guid.Empty || string.IsNullOrWhiteSpace(channel.Name))
                throw new InvalidDataException($"Channel {i + 1} in the backup has no id or name. The backup cannot be restored.");
            // HashSet.Add returns false on a repeated id, so the second entry with an id already
            // seen stops the restore.
            if (!seen.Add(channel.Id))
                throw new InvalidDataException($"The backup holds channel id {channel.Id} more than once (\"{channel.Name}\"). The backup cannot be restored.");
        }
        return document;
    }

    /// <summary>
    /// Returns an open connection that the caller owns and disposes.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// A new id adds a row at the end; an existing id only has its JSON replaced, keeping its
    /// rowid.
    /// </summary>
    private static Task InsertAsync(SqliteConnection connection, SqliteTransaction? transaction, TranscodeChannel channel, CancellationToken cancellationToken) =>
        ExecuteAsync(connection, transaction, "INSERT INTO channels (id, json) VALUES ($id, $json) ON CONFLICT(id) DO UPDATE SET json = excluded.json",
            cancellationToken, ("$id", channel.Id.ToString()), ("$json", JsonSerializer.Serialize(channel, Json)));

    /// <summary>
    /// Values are bound as named parameters rather than placed in the SQL text; a null transaction
    /// runs the statement on its own.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
