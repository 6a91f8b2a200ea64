using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace MelsaLio.DatabaseConverter;

internal sealed record ConnectionSettings(string Database, string Host, int Port, string User, string Password, string Charset, string? Role);

internal sealed record ColumnDefinition(string Name, string FirebirdType);

internal sealed record TableDefinition(IReadOnlyList<ColumnDefinition> Columns);

internal sealed class FirebirdSource : IAsyncDisposable
{
    private readonly FbConnection _connection;

    public FirebirdSource(ConnectionSettings s) => _connection = new FbConnection(new FbConnectionStringBuilder
    {
        Database = s.Database, DataSource = s.Host, Port = s.Port, UserID = s.User, Password = s.Password, Charset = s.Charset, Role = s.Role ?? ""
    }.ToString());

    public Task OpenAsync(CancellationToken token) => _connection.OpenAsync(token);

    public async Task<IReadOnlyList<string>> GetUserTablesAsync(CancellationToken token)
    {
        var tables = new List<string>();
        await using var reader = await Command("SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND RDB$VIEW_BLR IS NULL ORDER BY 1").ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token)) tables.Add(reader.GetString(0));
        return tables;
    }

    public async Task<TableDefinition> GetTableDefinitionAsync(string table, CancellationToken token)
    {
        var command = Command("SELECT TRIM(RF.RDB$FIELD_NAME), F.RDB$FIELD_TYPE, COALESCE(F.RDB$FIELD_SUB_TYPE, 0), COALESCE(F.RDB$FIELD_PRECISION, 0), " +
            "COALESCE(F.RDB$FIELD_SCALE, 0), COALESCE(F.RDB$CHARACTER_LENGTH, F.RDB$FIELD_LENGTH) FROM RDB$RELATION_FIELDS RF " +
            "JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE WHERE RF.RDB$RELATION_NAME = @table ORDER BY RF.RDB$FIELD_POSITION");
        command.Parameters.AddWithValue("@table", table);
        var columns = new List<ColumnDefinition>();
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            var n = Enumerable.Range(1, 5).Select(i => Convert.ToInt32(reader.GetValue(i))).ToArray();
            columns.Add(new ColumnDefinition(reader.GetString(0), TypeName(n[0], n[1], n[2], -n[3], n[4])));
        }
        return new TableDefinition(columns);
    }

    public async Task<long> CountRowsAsync(string table, CancellationToken token) =>
        Convert.ToInt64(await Command($"SELECT COUNT(*) FROM {Q(table)}").ExecuteScalarAsync(token));

    public async Task<DbDataReader> ReadTableAsync(string table, CancellationToken token) =>
        await Command($"SELECT * FROM {Q(table)}").ExecuteReaderAsync(token);

    public ValueTask DisposeAsync()
    {
        _connection.Dispose();
        return default;
    }

    private FbCommand Command(string sql) => new(sql, _connection);

    private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private static string TypeName(int type, int subType, int precision, int scale, int length) => type switch
    {
        7 or 8 or 16 when subType == 2 => $"DECIMAL({precision},{scale})",
        7 or 8 or 16 when subType == 1 || scale > 0 => $"NUMERIC({precision},{scale})",
        7 => "SMALLINT",
        8 => "INTEGER",
        16 => "BIGINT",
        10 => "FLOAT",
        27 => "DOUBLE PRECISION",
        12 => "DATE",
        13 => "TIME",
        35 => "TIMESTAMP",
        14 => $"CHAR({length})",
        37 => $"VARCHAR({length})",
        23 => "BOOLEAN",
        261 when subType == 1 => "BLOB SUB_TYPE TEXT",
        _ => "BLOB"
    };
}
