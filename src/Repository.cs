/*
 * Stores a Database as a JSON envelope holding a base64 payload, a format tag, a version and the
 * payload's lowercase SHA-256 hex, in a directory locked for the lifetime of the instance. Encode
 * and Decode both run Validate, so inconsistent data is never written and never loaded. Save
 * encodes first, checks the current file by decoding it, copies it to Orderly.previous.json, then
 * replaces the main file through Atomic. Restore decodes a backup, snapshots the current data and
 * keeps order numbering from going backwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Orderly;

public sealed class Repository : IDisposable {
    /// <summary>
    /// Opened with FileShare.None and held until Dispose. A second Repository on the same directory
    /// gets an IOException here and receives an InvalidOperationException instead.
    /// </summary>
    readonly FileStream fileLock;
    public string DirectoryPath { get; }
    public string FilePath => Path.Combine(DirectoryPath, "Orderly.json");

    public Repository(string path) {
        DirectoryPath = Path.GetFullPath(path); Directory.CreateDirectory(path);
        try { fileLock = new FileStream(Path.Combine(path, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new InvalidOperationException("Orderly ya está abierto con estos datos. Usa una sola instancia."); }
    }

    public void Dispose() => fileLock.Dispose();

    public static byte[] Encode(Database db) {
        Validate(db); var payload = JsonSerializer.SerializeToUtf8Bytes(db, Util.Json);
        // payload is a byte[], which System.Text.Json writes as a base64 string. Decode reads it
        // back with GetBytesFromBase64 and hashes those same bytes.
        return JsonSerializer.SerializeToUtf8Bytes(new { format = "Orderly", version = 1, payload, sha256 = Convert.ToHexStringLower(SHA256.HashData(payload)) }, Util.Json);
    }

    public static Database Decode(byte[] data) {
        using var document = JsonDocument.Parse(data); var root = document.RootElement;
        var payload = root.GetProperty("payload").GetBytesFromBase64();
        // A missing property makes GetProperty throw before this check runs, so malformed files
        // are rejected as well.
        Util.Require(root.GetProperty("format").GetString() == "Orderly" && root.GetProperty("version").GetInt32() == 1 && root.GetProperty("sha256").GetString() == Convert.ToHexStringLower(SHA256.HashData(payload)), "La copia no es válida o su integridad no coincide. No se han sustituido los datos.");
        // Validate runs after deserializing, so a file with a correct hash but inconsistent
        // content is still refused.
        var db = JsonSerializer.Deserialize<Database>(payload, Util.Json)!; Validate(db); return db;
    }

    /// <summary>
    /// A missing file yields a new empty Database rather than an error.
    /// </summary>
    public Database Load() => File.Exists(FilePath) ? Decode(File.ReadAllBytes(FilePath)) : new Database();

    public void Save(Database db) {
        byte[] data = Encode(db);
        // The old file is decoded only to verify it. If it is corrupt, Decode fails before any
        // write, so a damaged file never overwrites the previous copy, and the new data is not
        // written either.
        if (File.Exists(FilePath)) { byte[] previous = File.ReadAllBytes(FilePath); Decode(previous); Atomic(Path.Combine(DirectoryPath, "Orderly.previous.json"), previous); }
        Atomic(FilePath, data);
    }

    public static void Atomic(string path, byte[] data) {
        // The temp file sits next to the target, so the move stays within one directory. The
        // random name with CreateNew avoids reusing an existing file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // Flush(true) pushes the bytes to disk before the rename replaces the target.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); }
            File.Move(temp, path, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public Database Restore(string path, Database current) {
        var db = Decode(File.ReadAllBytes(path));
        // The snapshot is written before the fiscal check, so a refused restore still leaves a
        // snapshot file behind.
        Atomic(Path.Combine(DirectoryPath, $"Antes-de-restaurar-{Util.Id()}.orderlybackup"), Encode(current));
        Util.Require(current.Fiscal == null || (current.Fiscal.Invoices.Count == 0 && current.Fiscal.Events.Count == 0), "No se puede reemplazar un archivo fiscal activo con una copia.");
        // With current 120 and backup 80 this keeps 120, so numbers already issued are not handed
        // out again.
        db.NextNumber = Math.Max(current.NextNumber, db.NextNumber);
        // db.Record runs before Save, so whatever it adds to db is saved with the restored data.
        db.Record("Restauración de copia; numeración mínima conservada: " + db.NextNumber, Path.GetFileName(path)); Save(db); return db;
    }

    public static void Validate(Database d) {
        Util.Require(d.SchemaVersion == 1, "Formato de datos no compatible. Actualiza Orderly; los datos originales se conservan.");
        if (d.Fiscal != null) {
            FiscalRules.ValidateSettings(d.Fiscal.Settings);
            foreach (var proposal in d.Fiscal.Proposals) FiscalRules.Validate(proposal);
            // Any stored invoice or event makes the data invalid, so proposals are the only fiscal
            // records accepted.
            Util.Require(d.Fiscal.Proposals.Select(p => p.Id).Distinct().Count() == d.Fiscal.Proposals.Count && d.Fiscal.Invoices.Count == 0 && d.Fiscal.Events.Count == 0, "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        }
        // Category names are compared after Util.Fold, so names that fold to the same value count
        // as duplicates.
        Util.Require(d.Categories.Count > 0 && d.Categories.Select(c => c.Id).Distinct().Count() == d.Categories.Count && d.Categories.Select(c => Util.Fold(c.RawValue)).Distinct().Count() == d.Categories.Count && d.Categories.All(c => !string.IsNullOrWhiteSpace(c.RawValue)), "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        // A product's category must match a stored one on Id, RawValue and Bar, not only on Id.
        Util.Require(d.Products.All(p => d.Categories.Any(c => c.Id == p.Category.Id && c.RawValue == p.Category.RawValue && c.Bar == p.Category.Bar) && (p.Image?.Length ?? 0) <= 2_000_000 && p.TaxRate is null or >= 0 and <= 10000 && p.Cents >= 0 && p.Cents <= 99_999_999), "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        // With a highest order number of 41, NextNumber must be at least 42. With no orders, it
        // must be at least 1.
        Util.Require(d.NextNumber > (d.Orders.Count == 0 ? 0 : d.Orders.Max(o => o.Number)) && d.Settings.ClosingHour is >= 0 and <= 23 && d.Settings.ClosingMinute is >= 0 and <= 59, "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        // An unknown id makes this throw, so an invalid time zone also rejects the data.
        TimeZoneInfo.FindSystemTimeZoneById(d.Settings.TimeZone);
        Util.Require(d.Settings.Paper is "A4" or "58 mm" or "80 mm" && d.Sessions.Count(s => s.Closed is null) <= 1, "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        // Keying payments by OrderID allows at most one payment per order. Customer phones are
        // compared after Util.Phone.
        foreach (var seq in new[] { d.Customers.Select(c => c.Id), d.Products.Select(p => p.Id), d.Orders.Select(o => o.Id), d.Sessions.Select(s => s.Id), d.Payments.Select(p => p.OrderID), d.Customers.Select(c => Util.Phone(c.Phone)) }) Util.Require(seq.Distinct().Count() == seq.Count(), "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        Util.Require(d.Orders.Select(o => o.Number).Distinct().Count() == d.Orders.Count, "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        // Shared by the pending draft and every order's draft, and it allows an empty line list.
        // Orders add the non-empty rule below.
        static bool ValidDraft(Draft draft) => draft.Mode is "Recoger" or "Comer en local" or "Domicilio" && draft.Lines.Count <= 1000 && draft.Lines.All(l => l.Cents is >= 0 and <= 99_999_999 && l.Quantity is >= 1 and <= 999 && l.TaxRate is null or >= 0 and <= 10000);
        Util.Require(ValidDraft(d.Draft), "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        foreach (var o in d.Orders) Util.Require(o.Draft.Lines.Count > 0 && ValidDraft(o.Draft) && o.Total <= 99_999_999 && d.Sessions.Any(s => s.Id == o.SessionID) && o.Preparation is "En preparación" or "Listo" or "Entregado" or "Anulado", "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        // The payment must equal its order's total exactly and cannot belong to an "Anulado"
        // order. For example, cents 1250 with received 2000 passes, while received 1000 fails.
        foreach (var p in d.Payments) Util.Require(d.Orders.Any(o => o.Id == p.OrderID && o.Total == p.Cents && o.Preparation != "Anulado") && d.Sessions.Any(s => s.Id == p.SessionID) && p.Received >= p.Cents && p.Received <= 99_999_999 && p.Method is "Efectivo" or "Tarjeta", "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
    }
}
