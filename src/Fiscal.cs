namespace Orderly;

/// <summary>
/// Stores the fiscal settings in force when the invoice was issued together with its hash.
/// </summary>
public record FiscalRecord(string Id, string Number, DateTimeOffset Date, FiscalSettings Settings, string Hash);
public record FiscalEventRecord(string Kind, string Hash);
