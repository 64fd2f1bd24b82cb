/*
 * Tests the file Repository in a separate temporary folder for each test, removed on dispose. The
 * tests cover the save and load cycle, the folder lock, the previous copy, refusal of corrupt or
 * tampered data, restoring from a backup, and a bundled backup file.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Orderly.Tests;

public class RepositoryTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "orderly-" + Guid.NewGuid());

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void SaveLoadLockAndPreviousCopy()
    {
        var (d, draft) = DatabaseTests.Fixture();
        d.Confirm(draft, DatabaseTests.At);
        using (var first = new Repository(folder))
        {
            // An empty folder loads a fresh Database.
            var fresh = first.Load();
            first.Save(fresh);
            // While first is open, a second Repository on the same folder is refused; after first
            // is disposed, again can open it.
            Assert.Throws<InvalidOperationException>(() => new Repository(folder));
            first.Save(d);
            Assert.Equal(Repository.Encode(d), Repository.Encode(first.Load()));
            // Saving d put the previous content, fresh, into Orderly.previous.json byte for byte.
            Assert.Equal(Repository.Encode(fresh), File.ReadAllBytes(Path.Combine(folder, "Orderly.previous.json")));
        }
        using var again = new Repository(folder);
        var loaded = again.Load();
        Assert.Equal((1, 2_410L, 2), (loaded.Orders.Count, loaded.Orders[0].Total, loaded.NextNumber));
        Assert.Equal(DatabaseTests.At, loaded.Orders[0].Created);
    }

    [Fact]
    public void CorruptFilesAreNeverOverwrittenAndTheChecksumIsChecked()
    {
        using var r = new Repository(folder);
        // An unreadable file makes both Load and Save throw, and the file stays exactly as
        // written.
        File.WriteAllText(r.FilePath, "archivo roto a preservar");
        Assert.ThrowsAny<Exception>(() => r.Load());
        Assert.ThrowsAny<Exception>(() => r.Save(new Database()));
        Assert.Equal("archivo roto a preservar", File.ReadAllText(r.FilePath));
        var json = JsonNode.Parse(Repository.Encode(new Database()))!;
        json["sha256"] = "alterado";
        // Decode checks the sha256 field, and Encode refuses schema version 2.
        Assert.Throws<InvalidOperationException>(() => Repository.Decode(Encoding.UTF8.GetBytes(json.ToJsonString())));
        Assert.Throws<InvalidOperationException>(() => Repository.Encode(new Database { SchemaVersion = 2 }));
    }

    [Fact]
    public void RestoreKeepsTheHigherOrderNumberAndASnapshot()
    {
        var (d, _) = DatabaseTests.Fixture();
        using var r = new Repository(folder);
        var backup = Path.Combine(folder, "copia.orderlybackup");
        Repository.Atomic(backup, Repository.Encode(d));
        d.Products[0].Cents = 1_500; d.NextNumber = 40;
        r.Save(d);
        // Products come from the backup (1 095), but NextNumber keeps the higher 40 rather than
        // the backup's 1. One snapshot of the state before the restore is written, and the
        // restored database is saved.
        var restored = r.Restore(backup, d);
        Assert.Equal((1_095L, 40), (restored.Products[0].Cents, restored.NextNumber));
        Assert.Single(Directory.GetFiles(folder, "Antes-de-restaurar-*"));
        Assert.Equal(Repository.Encode(restored), File.ReadAllBytes(r.FilePath));
    }

    [Fact]
    public void SwiftFileImportsWithItsDatesAndSavesTheSameBytesTwice()
    {
        // Read from the test output directory.
        var imported = Repository.Decode(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "SwiftOriginal.orderlybackup")));
        Assert.Equal(3, imported.Orders.Count);
        Assert.All(imported.Orders, o => Assert.Equal(2026, o.Created.Year));
        Assert.Equal(DateTimeOffset.Parse("2026-03-14T12:30:15.25Z"), imported.Orders[0].Created);
        Assert.Equal((310L, "Domicilio", 1_850L), (imported.Payments[0].Change, imported.Orders[1].Draft.Mode, imported.Unpaid));
        var saved = Repository.Encode(imported);
        // Encoding, decoding and encoding again yields identical bytes, and the date with
        // fractional seconds survives the round trip.
        Assert.Equal(saved, Repository.Encode(Repository.Decode(saved)));
        Assert.Equal(imported.Orders[0].Created, Repository.Decode(saved).Orders[0].Created);
    }
}
