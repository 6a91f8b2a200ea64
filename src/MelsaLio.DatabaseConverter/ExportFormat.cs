namespace MelsaLio.DatabaseConverter;

internal enum ExportFormat { Sqlite, Sql, Csv, Json }

internal sealed record ExportProgress(string Stage, string? Table, long Current, long Total, string Message);
