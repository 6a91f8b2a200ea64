namespace MelsaLio.DatabaseConverter;

internal static class Exporters
{
    public static async Task ExportAsync(FirebirdSource source, ExportFormat format, string destination,
        IProgress<ExportProgress> progress, CancellationToken token)
    {
        var tables = await source.GetUserTablesAsync(token);
        // Any other format value exports nothing.
        switch (format)
        {
            case ExportFormat.Sqlite: await Sqlite(source, tables, destination, progress, token); break;
            case ExportFormat.Sql: await Sql(source, tables, destination, progress, token); break;
            case ExportFormat.Csv: await Csv(source, tables, destination, progress, token); break;
            case ExportFormat.Json: await Json(source, tables, destination, progress, token); break;
        }
    }

    private static async Task Sqlite(FirebirdSource source, IReadOnlyList<string> tables, string path,
        IProgress<ExportProgress> progress, CancellationToken token)
    {
        // The file is removed first because opening an existing file keeps its tables, and CREATE
        // TABLE would then fail.
        if (File.Exists(path)) File.Delete(path);
        await using var sqlite = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path}");
        await sqlite.OpenAsync(token);
        for (int t = 0; t < tables.Count; t++)
        {
            var table = tables[t];
            var def = await source.GetTableDefinitionAsync(table, token);
            var create = $"CREATE TABLE {Q(table)} ({string.Join(", ", def.Columns.Select(c => $"{Q(c.Name)} {ToSqlite(c.FirebirdType)}"))})";
            await using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(create, sqlite))
                await cmd.ExecuteNonQueryAsync(token);

            var total = await source.CountRowsAsync(table, token);
            // One transaction per table, committed after the last row, so the inserts are not each
            // committed on their own by SQLite autocommit.
            await using var tx = await sqlite.BeginTransactionAsync(token);
            await using var reader = await source.ReadTableAsync(table, token);
            var names = Enumerable.Range(0, reader.FieldCount).Select(i => $"@p{i}").ToArray();
            // There is no column list, so the reader's field order must match the order of
            // def.Columns used in CREATE TABLE.
            var insert = $"INSERT INTO {Q(table)} VALUES ({string.Join(",", names)})";
            // The insert command and its parameters are built once per table and reused for every
            // row; only the values change. The cast is needed because SqliteCommand takes a
            // SqliteTransaction.
            await using var command = new Microsoft.Data.Sqlite.SqliteCommand(insert, sqlite, (Microsoft.Data.Sqlite.SqliteTransaction)tx);
            foreach (var n in names) command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter(n, DBNull.Value));
            long row = 0;
            while (await reader.ReadAsync(token))
            {
                for (int i = 0; i < reader.FieldCount; i++) command.Parameters[i].Value = Normalize(reader.GetValue(i));
                await command.ExecuteNonQueryAsync(token);
                // Progress is reported every 2000 rows. The total is counted before reading and is
                // used only for reporting.
                if (++row % 2000 == 0) progress.Report(new ExportProgress("SQLite", table, row, total, "Copia record"));
            }
            await tx.CommitAsync(token);
            // The final report passes total for both counts, so the table shows as complete.
            progress.Report(new ExportProgress("SQLite", table, total, total, $"Tabella {t + 1}/{tables.Count} completata"));
        }
    }

    private static async Task Sql(FirebirdSource source, IReadOnlyList<string> tables, string path,
        IProgress<ExportProgress> progress, CancellationToken token)
    {
        await using var sw = new StreamWriter(path, false, new System.Text.UTF8Encoding(false), 1024 * 1024);
        await sw.WriteLineAsync("-- Dump generato da MelsaLio Database Converter");
        // The whole dump runs as one transaction. DROP TABLE IF EXISTS lets the script be run
        // again over an earlier import.
        await sw.WriteLineAsync("BEGIN TRANSACTION;");
        foreach (var table in tables)
        {
            var def = await source.GetTableDefinitionAsync(table, token);
            await sw.WriteLineAsync($"DROP TABLE IF EXISTS {Q(table)};");
            await sw.WriteLineAsync($"CREATE TABLE {Q(table)} ({string.Join(", ", def.Columns.Select(c => $"{Q(c.Name)} {ToSqlite(c.FirebirdType)}"))});");
            var total = await source.CountRowsAsync(table, token);
            await using var reader = await source.ReadTableAsync(table, token);
            var names = Enumerable.Range(0, reader.FieldCount).Select(i => Q(reader.GetName(i))).ToArray();
            long row = 0;
            while (await reader.ReadAsync(token))
            {
                var vals = Enumerable.Range(0, reader.FieldCount).Select(i => Literal(reader.GetValue(i)));
                await sw.WriteLineAsync($"INSERT INTO {Q(table)} ({string.Join(",", names)}) VALUES ({string.Join(",", vals)});");
                if (++row % 5000 == 0) progress.Report(new ExportProgress("SQL", table, row, total, "Scrittura record"));
            }
        }
        await sw.WriteLineAsync("COMMIT;");
    }

    private static async Task Csv(FirebirdSource source, IReadOnlyList<string> tables, string dir,
        IProgress<ExportProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(dir);
        foreach (var table in tables)
        {
            var total = await source.CountRowsAsync(table, token);
            // This file is written with a BOM, unlike the SQL dump. Fields are separated by ';'
            // and every value is quoted.
            await using var sw = new StreamWriter(Path.Combine(dir, Safe(table) + ".csv"), false, new System.Text.UTF8Encoding(true), 1024 * 1024);
            await using var reader = await source.ReadTableAsync(table, token);
            await sw.WriteLineAsync(string.Join(";", Enumerable.Range(0, reader.FieldCount).Select(i => CsvVal(reader.GetName(i)))));
            long row = 0;
            while (await reader.ReadAsync(token))
            {
                await sw.WriteLineAsync(string.Join(";", Enumerable.Range(0, reader.FieldCount).Select(i => CsvVal(Format(reader.GetValue(i))))));
                if (++row % 5000 == 0) progress.Report(new ExportProgress("CSV", table, row, total, "Scrittura record"));
            }
        }
    }

    private static async Task Json(FirebirdSource source, IReadOnlyList<string> tables, string dir,
        IProgress<ExportProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(dir);
        foreach (var table in tables)
        {
            var total = await source.CountRowsAsync(table, token);
            await using var fs = File.Create(Path.Combine(dir, Safe(table) + ".json"));
            await using var jw = new System.Text.Json.Utf8JsonWriter(fs, new System.Text.Json.JsonWriterOptions { Indented = false });
            jw.WriteStartArray();
            await using var reader = await source.ReadTableAsync(table, token);
            long row = 0;
            while (await reader.ReadAsync(token))
            {
                jw.WriteStartObject();
                for (int i = 0; i < reader.FieldCount; i++) WriteJson(jw, reader.GetName(i), reader.GetValue(i));
                jw.WriteEndObject();
                // Flushing every 5000 rows keeps the writer's buffer from holding the whole table
                // before it reaches the file.
                if (++row % 5000 == 0) { await jw.FlushAsync(token); progress.Report(new ExportProgress("JSON", table, row, total, "Scrittura record")); }
            }
            jw.WriteEndArray();
            await jw.FlushAsync(token);
        }
    }

    private static void WriteJson(System.Text.Json.Utf8JsonWriter w, string name, object v)
    {
        if (v is DBNull) { w.WriteNull(name); return; }
        if (v is byte[] raw) { w.WriteBase64String(name, raw); return; }
        if (v is bool b) { w.WriteBoolean(name, b); return; }
        if (v is short n16) { w.WriteNumber(name, n16); return; }
        if (v is int i) { w.WriteNumber(name, i); return; }
        if (v is long l) { w.WriteNumber(name, l); return; }
        if (v is float f) { w.WriteNumber(name, f); return; }
        if (v is double d) { w.WriteNumber(name, d); return; }
        if (v is decimal m) { w.WriteNumber(name, m); return; }
        // Utf8JsonWriter writes DateTime in ISO 8601 form.
        if (v is DateTime dt) { w.WriteString(name, dt); return; }
        w.WriteString(name, Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
    }

    private static object Normalize(object v) => v is DBNull ? DBNull.Value : v is byte[] b ? b : v;

    /// <summary>
    /// DBNull becomes an empty field, and dates are cut to whole seconds.
    /// </summary>
    private static string Format(object v) => v switch
    {
        DBNull => "",
        byte[] b => Convert.ToBase64String(b),
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss"),
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };

    private static string CsvVal(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Quotes an identifier by doubling inner quotes, e.g. my"tab becomes "my""tab".
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Every character not allowed in a file name becomes '_', e.g. "A/B" becomes "A_B".
    /// </summary>
    private static string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// Order matters: INT is tested first, so BIGINT and SMALLINT become INTEGER. "BLOB SUB_TYPE
    /// TEXT" falls through to TEXT. Anything unmatched is TEXT.
    /// </summary>
    private static string ToSqlite(string t)
    {
        t = t.ToUpperInvariant();
        if (t.Contains("INT")) return "INTEGER";
        if (t.Contains("NUMERIC") || t.Contains("DECIMAL") || t.Contains("DOUBLE") || t.Contains("FLOAT")) return "REAL";
        if (t.Contains("BLOB") && !t.Contains("TEXT")) return "BLOB";
        return "TEXT";
    }

    /// <summary>
    /// Numbers use the invariant culture so the decimal separator is always '.'. Bytes { 0x0A, 0xFF
    /// } become X'0AFF', true becomes 1, and quotes in text are doubled.
    /// </summary>
    private static string Literal(object v) => v switch
    {
        DBNull => "NULL",
        byte[] b => "X'" + BitConverter.ToString(b).Replace("-", "") + "'",
        DateTime dt => "'" + dt.ToString("yyyy-MM-dd HH:mm:ss").Replace("'", "''") + "'",
        bool b => b ? "1" : "0",
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal =>
            Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "NULL",
        _ => "'" + (Convert.ToString(v) ?? "").Replace("'", "''") + "'"
    };
}
