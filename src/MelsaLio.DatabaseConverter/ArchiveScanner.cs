using System.Security.Cryptography;
using System.Text;

namespace MelsaLio.DatabaseConverter;

internal sealed record ArchiveInfo(string Path, DateTime LastWrite, string ConversionId, string User, string Password)
{
    public bool IsReadable { get; init; }
    public int TableCount { get; init; }
    public long RecordCount { get; init; }
    public long MemberCount { get; init; }
    public string LatestMember { get; init; } = "-";
}

internal static class ArchiveScanner
{
    public static Task<List<ArchiveInfo>> ScanAsync(IProgress<string> progress, CancellationToken token) =>
        ScanAsync(Environment.GetLogicalDrives().Select(d => Path.Combine(d, "ForFit")), progress, token);

    internal static async Task<List<ArchiveInfo>> ScanAsync(IEnumerable<string> folders, IProgress<string> progress, CancellationToken token)
    {
        var files = folders.Where(Directory.Exists)
            .SelectMany(f => Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories))
            .Where(f => f.EndsWith(".fdb", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFullPath).Distinct().ToList();
        var found = new List<ArchiveInfo>();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var archive = new ArchiveInfo(file, File.GetLastWriteTime(file), ConversionId(file), "SYSDBA", "masterkey");
            try { archive = await ReadAsync(archive, token); progress.Report($"Archivio {Path.GetFileName(file)}: {archive.TableCount} tabelle, {archive.RecordCount:N0} record"); }
            catch (Exception ex) when (ex is not OperationCanceledException) { progress.Report($"Archivio {Path.GetFileName(file)}: verifica tecnica necessaria"); }
            found.Add(archive);
        }
        return found;
    }

    private static async Task<ArchiveInfo> ReadAsync(ArchiveInfo archive, CancellationToken token)
    {
        await using var source = new FirebirdSource(new ConnectionSettings(archive.Path, "localhost", 3050, archive.User, archive.Password, "NONE", null));
        await source.OpenAsync(token);
        var tables = await source.GetUserTablesAsync(token);
        long records = 0, members = 0;
        foreach (var table in tables) records += await source.CountRowsAsync(table, token);
        decimal? latestId = null;
        var latest = "-";
        if (tables.Contains("SOCI"))
        {
            await using var reader = await source.ReadTableAsync("SOCI", token);
            while (await reader.ReadAsync(token))
            {
                members++;
                if (reader["ID"] is DBNull || Convert.ToDecimal(reader["ID"]) <= latestId) continue;
                latestId = Convert.ToDecimal(reader["ID"]);
                latest = $"{reader["COGNOME"]}".Trim() + " " + $"{reader["NOME"]}".Trim();
            }
        }
        return archive with { IsReadable = true, TableCount = tables.Count, RecordCount = records, MemberCount = members, LatestMember = latest.Trim() };
    }

    private static string ConversionId(string path)
    {
        using var sha = SHA256.Create();
        var hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + path))).Replace("-", "").Substring(0, 20);
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
