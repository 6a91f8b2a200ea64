using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelsaLio.DatabaseConverter.Tests;

public sealed class ArchiveFixture : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per fixture keeps repeated or parallel runs from sharing database files.
    /// </summary>
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ForFit_" + Guid.NewGuid().ToString("N"))).FullName;
    public string Archive => Path.Combine(Folder, "FORFIT.FDB");

    public ArchiveFixture()
    {
        // The tests need a Firebird server listening on localhost:3050.
        var cs = $"Database={Archive};DataSource=localhost;Port=3050;User=SYSDBA;Password=masterkey;Charset=NONE";
        FbConnection.CreateDatabase(cs);
        using var connection = new FbConnection(cs);
        connection.Open();
        // SOCI rows go in out of ID order, and the expected latest member is the highest ID (10),
        // not the last row inserted. Three SOCI rows plus one Corsi row give the four records the
        // scan expects.
        foreach (var sql in new[] {
            "CREATE TABLE SOCI (ID INTEGER NOT NULL PRIMARY KEY, COGNOME VARCHAR(40), NOME VARCHAR(40), NATO DATE, QUOTA NUMERIC(9,2), NOTE BLOB SUB_TYPE TEXT, FOTO BLOB, ATTIVO BOOLEAN, ISCRITTO TIMESTAMP)",
            "CREATE TABLE \"Corsi\" (ID SMALLINT, \"Nome\" CHAR(10))",
            "INSERT INTO SOCI VALUES (2, 'VERDI', 'ANNA', '1990-05-01', 45.5, 'nota \"lunga\"', x'CAFE', TRUE, '2024-01-02 10:30:00')",
            "INSERT INTO SOCI VALUES (10, 'ROSSI', 'MARIO', NULL, NULL, NULL, NULL, FALSE, NULL)",
            "INSERT INTO SOCI VALUES (3, 'BIANCHI', 'LUCA', NULL, 12, NULL, NULL, NULL, NULL)",
            "INSERT INTO \"Corsi\" VALUES (1, 'Yoga')" })
            using (var command = new FbCommand(sql, connection)) command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make the folder delete
        // fail.
        FbConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

public sealed class ArchiveTests(ArchiveFixture fixture) : IClassFixture<ArchiveFixture>
{
    private static readonly IProgress<ExportProgress> NoProgress = new Progress<ExportProgress>();

    [Fact]
    public async Task ScanListsReadableArchiveAndFlagsGarbage()
    {
        var folder = Directory.CreateDirectory(Path.Combine(fixture.Folder, "scan", "sub")).FullName;
        File.Copy(fixture.Archive, Path.Combine(folder, "Copia.fdb"));
        // Cycling bytes that are not a database. The file must still be listed, but as unreadable.
        File.WriteAllBytes(Path.Combine(folder, "ROTTO.FDB"), Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray());
        // Scanning the parent of "sub" checks that subfolders are searched. The fixture's own
        // FORFIT.FDB lies outside "scan", so exactly two files are found.
        var found = await ArchiveScanner.ScanAsync(new[] { Path.Combine(fixture.Folder, "scan") }, new Progress<string>(), CancellationToken.None);

        Assert.Equal(2, found.Count);
        var archive = found.Single(a => a.Path.EndsWith("Copia.fdb"));
        Assert.True(archive.IsReadable);
        Assert.Equal((2, 4L, 3L, "ROSSI MARIO"), (archive.TableCount, archive.RecordCount, archive.MemberCount, archive.LatestMember));
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", archive.ConversionId);
        Assert.False(found.Single(a => a.Path.EndsWith("ROTTO.FDB")).IsReadable);
    }

    [Fact]
    public async Task ScanStopsOnCancel()
    {
        using var cts = new CancellationTokenSource();
        // The token is already cancelled, so the scan must throw before reading anything.
        // ThrowsAny also accepts derived types such as TaskCanceledException.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ArchiveScanner.ScanAsync(new[] { fixture.Folder }, new Progress<string>(), cts.Token));
    }

    private async Task<string> ExportAsync(ExportFormat format, string name)
    {
        var path = Path.Combine(fixture.Folder, name);
        await using var source = new FirebirdSource(new ConnectionSettings(fixture.Archive, "localhost", 3050, "SYSDBA", "masterkey", "NONE", null));
        await source.OpenAsync(CancellationToken.None);
        await Exporters.ExportAsync(source, format, path, NoProgress, CancellationToken.None);
        return path;
    }

    [Fact]
    public async Task ExportsSqlite()
    {
        using var sqlite = new SqliteConnection($"Data Source={await ExportAsync(ExportFormat.Sqlite, "out.sqlite")}");
        sqlite.Open();
        using var command = sqlite.CreateCommand();
        command.CommandText = "SELECT group_concat(name || ' ' || type, ', ') FROM pragma_table_info('SOCI')";
        // DATE, TIMESTAMP and BOOLEAN become TEXT columns, and NUMERIC becomes REAL, so 45.50
        // reads back as 45.5.
        Assert.Equal("ID INTEGER, COGNOME TEXT, NOME TEXT, NATO TEXT, QUOTA REAL, NOTE TEXT, FOTO BLOB, ATTIVO TEXT, ISCRITTO TEXT", command.ExecuteScalar());
        command.CommandText = "SELECT COGNOME || '|' || QUOTA || '|' || NOTE || '|' || hex(FOTO) || '|' || ATTIVO FROM SOCI WHERE ID = 2";
        Assert.Equal("VERDI|45.5|nota \"lunga\"|CAFE|1", command.ExecuteScalar());
        command.CommandText = "SELECT Nome FROM Corsi";
        Assert.Equal("Yoga", ((string)command.ExecuteScalar()!).Trim());
    }

    [Fact]
    public async Task ExportsSqlDump()
    {
        var sql = File.ReadAllText(await ExportAsync(ExportFormat.Sql, "out.sql"));
        Assert.Contains("CREATE TABLE \"Corsi\" (\"ID\" INTEGER, \"Nome\" TEXT);", sql);
        // A DATE gains a midnight time part, a blob becomes an X'..' hex literal, and a boolean
        // becomes 1.
        Assert.Contains("INSERT INTO \"SOCI\" (\"ID\",\"COGNOME\",\"NOME\",\"NATO\",\"QUOTA\",\"NOTE\",\"FOTO\",\"ATTIVO\",\"ISCRITTO\") VALUES (2,'VERDI','ANNA','1990-05-01 00:00:00',45.5,'nota \"lunga\"',X'CAFE',1,'2024-01-02 10:30:00');", sql);
        Assert.EndsWith("COMMIT;" + Environment.NewLine, sql);
    }

    [Fact]
    public async Task ExportsCsv()
    {
        var lines = File.ReadAllLines(Path.Combine(await ExportAsync(ExportFormat.Csv, "csv"), "SOCI.csv"));
        Assert.Equal("\"ID\";\"COGNOME\";\"NOME\";\"NATO\";\"QUOTA\";\"NOTE\";\"FOTO\";\"ATTIVO\";\"ISCRITTO\"", lines[0]);
        // Every field is quoted and separated by ';', inner quotes are doubled, and blobs are
        // written as Base64.
        Assert.Contains("\"2\";\"VERDI\";\"ANNA\";\"1990-05-01 00:00:00\";\"45.5\";\"nota \"\"lunga\"\"\";\"yv4=\";\"True\";\"2024-01-02 10:30:00\"", lines);
        // One header line plus the three SOCI rows.
        Assert.Equal(4, lines.Length);
    }

    [Fact]
    public async Task ExportsJson()
    {
        var dir = await ExportAsync(ExportFormat.Json, "json");
        using var soci = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "SOCI.json")));
        var verdi = soci.RootElement.EnumerateArray().Single(r => r.GetProperty("ID").GetInt32() == 2);
        Assert.Equal(("VERDI", 45.50m, "yv4=", true), (verdi.GetProperty("COGNOME").GetString(), verdi.GetProperty("QUOTA").GetDecimal(), verdi.GetProperty("FOTO").GetString(), verdi.GetProperty("ATTIVO").GetBoolean()));
        // Both rows other than ID 2 have a null NATO, so this holds whichever one comes second.
        Assert.Equal(JsonValueKind.Null, soci.RootElement[1].GetProperty("NATO").ValueKind);
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "Corsi.json"))).RootElement.GetArrayLength());
    }
}
