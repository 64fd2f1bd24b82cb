/*
 * Runs a fixed battery of self-checks over the ordering, session, persistence, fiscal, printing
 * and UI code, each wrapped by Test so that one failure does not stop the rest. Each check builds
 * its own Database, usually through Fixture, and drives it with the fixed instant At. The checks
 * assert through Check and Throws, and Test records the outcome as a PASS or FAIL line in the
 * shared results list. Run first resolves the output folder, where PDFs, XML and screenshots are
 * also written. It then runs every check in order, writes results.txt and returns 1 if any line
 * failed.
 */
using System.IO;
using System.Text;
namespace Orderly;

public static class SelfTests
{
    /// <summary>
    /// Shared by every Test call and written out as results.txt at the end of Run; each entry
    /// starts with "PASS " or "FAIL ".
    /// </summary>
    static readonly List<string> results = [];
    /// <summary>
    /// Absolute output folder set at the start of Run; the checks that write files depend on it
    /// being set first.
    /// </summary>
    static string output = "";

    static void Check(bool ok, string message = "Resultado inesperado") { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Passes if the action throws any exception at all, whatever its type; if the action completes
    /// normally, it throws so that the enclosing Test records a failure.
    /// </summary>
    static void Throws(Action a) { try { a(); } catch { return; } throw new Exception("La operación debía rechazarse"); }
    /// <summary>
    /// Catches every exception, including those from Check and Throws, and stores the full
    /// exception text after the test name, so later tests still run.
    /// </summary>
    static void Test(string name, Action action)
    {
        try { action(); results.Add("PASS " + name); }
        catch (Exception e) { results.Add("FAIL " + name + ": " + e); }
    }
    /// <summary>
    /// Fixed instant used as the confirmation and payment time, so session boundaries and totals
    /// are reproducible.
    /// </summary>
    static DateTimeOffset At => DateTimeOffset.Parse("2026-10-05T20:00:00Z");
    /// <summary>
    /// Builds a database with two products and a home-delivery draft holding one line per product.
    /// The first line is set to quantity 2, so the draft total is 2 × 1_095 + 220 = 2_410 cents,
    /// the figure many checks expect.
    /// </summary>
    public static (Database Database, Draft Draft) Fixture()
    {
        var d = new Database();
        d.SaveProduct(new Product { Name = "Margarita", Cents = 1_095, TaxRate = 1_000 });
        d.SaveProduct(new Product { Name = "Refresco de cola", Cents = 220, Category = Util.Copy(d.Categories[1]), TaxRate = 2_100 });
        var draft = new Draft
        {
            Mode = "Domicilio", Name = "Cliente de prueba", Phone = "600000001",
            Address = "Calle ficticia 1", CustomerNotes = "Llamar al llegar", Notes = "Entregar a las 22:30",
            Lines = [.. d.Products.Select(Line.From)]
        };
        draft.Lines[0].Quantity = 2; draft.Lines[0].Notes = "Sin aceitunas";
        return (d, draft);
    }

    /// <summary>Ejecuta todas las comprobaciones. Devuelve 1 si falla alguna.</summary>
    public static int Run()
    {
        // ORDERLY_TEST_OUTPUT overrides the default test-results folder under the application
        // directory; GetFullPath turns a relative override into an absolute path.
        output = Path.GetFullPath(Environment.GetEnvironmentVariable("ORDERLY_TEST_OUTPUT")
                                  ?? Path.Combine(AppContext.BaseDirectory, "test-results"));
        Directory.CreateDirectory(output);
        Test("Importes y teléfonos", () =>
        {
            // Parse returns cents and accepts a comma or a dot as decimal separator: "10,95" gives
            // 1_095, "0.01" gives 1 and "12" gives 1_200.
            Check(Util.Parse("10,95") == 1_095 && Util.Parse("0.01") == 1 && Util.Parse("12") == 1_200);
            // Each of these inputs must be rejected: three decimals, a negative sign, NaN, an
            // exponent, a thousands separator, an empty string and 9999999.
            foreach (var bad in new[] { "1.001", "-2", "NaN", "1e6", "1,000.22", "", "9999999" })
                Throws(() => Util.Parse(bad));
            // The +34 and 0034 prefixes, spaces and dashes are all stripped to the same nine-digit
            // number.
            Check(Util.Phone("+34 600 123 456") == "600123456" && Util.Phone("0034 600-123-456") == "600123456");
            Check(Util.Money(-1, "EUR") == "-0,01 EUR");
        });
        Test("Clientes: duplicados y tres filtros combinados", () =>
        {
            var d = new Database();
            var c = new Customer { Name = "Lucía Prueba", Phone = "600123456", Address = "Rúa Mayor 1" };
            d.SaveCustomer(c);
            // The second customer's phone only equals the first one after normalisation, yet
            // saving it is refused as a duplicate.
            Throws(() => d.SaveCustomer(new Customer { Name = "Otro", Phone = "+34 600 123 456" }));
            // Name matching ignores case and accents, the phone filter is normalised, and the
            // address filter matches a fragment.
            Check(d.CustomersMatching("lucia", "+34 600 123 456", "mayor").Count() == 1);
            // The filters combine: a matching name with a phone fragment absent from the stored
            // number yields nothing, and a non-digit phone filter matches no customer.
            Check(!d.CustomersMatching("Lucía", "457", "").Any() && !d.CustomersMatching("", "abc", "").Any());
        });
        Test("Confirmación idempotente e históricos", () =>
        {
            var (d, draft) = Fixture();
            var o = d.Confirm(draft, At);
            // Confirming the same draft twice returns the existing order, so there is still one
            // order and the number counter has advanced only once, to 2.
            Check(d.Confirm(draft, At).Id == o.Id && d.Orders.Count == 1 && d.NextNumber == 2 && o.Total == 2_410);
            d.Products[0].Cents = 2_000; d.Products[0].Name = "Nueva margarita"; draft.Address = "Otra";
            // The order keeps its own copy of the draft, so later edits to the catalog or to the
            // draft leave its address, line name and total unchanged.
            Check(o.Draft.Address == "Calle ficticia 1" && o.Total == 2_410 && o.Draft.Lines[0].Name == "Margarita");
            var (rep, notes) = d.Repeat(o);
            // Repeat prices from the current catalog: 2 × 2_000 + 220 = 4_220, under a new Id and
            // with no notes.
            Check(rep.Total == 4_220 && notes.Count == 0 && rep.Id != o.Id);
            d.Products.RemoveAt(0);
            // Once the product is removed, Repeat reports its old name as a note instead of adding
            // the line.
            Check(d.Repeat(o).Item2.SequenceEqual(["Margarita"]));
        });
        Test("Modalidades y catálogo modificado", () =>
        {
            var (d, draft) = Fixture();
            draft.Address = "";
            // Delivery mode without an address is refused, while the pickup and dine-in modes
            // below accept the same empty address.
            Throws(() => d.Confirm(draft, At));
            draft.Mode = "Recoger"; d.Confirm(draft, At);
            // A fresh Id is needed each time, otherwise Confirm would return the earlier order.
            draft.Id = Util.Id(); draft.Mode = "Comer en local"; d.Confirm(draft, At);
            // The draft lines still carry the old price, and that mismatch with the catalog makes
            // Confirm refuse the order.
            draft.Id = Util.Id(); d.Products[0].Cents += 1;
            Throws(() => d.Confirm(draft, At));
        });
        Test("Cobros únicos, cambio y cierre manual", () =>
        {
            var (d, draft) = Fixture();
            var o = d.Confirm(draft, At);
            var first = d.Sessions.Last();
            // 1 cent in cash is less than the 2_410 total, so the payment is refused.
            Throws(() => d.Pay(o.Id, "Efectivo", 1, At));
            d.CloseManually(first.Id, At.AddMinutes(1));
            // A second manual close of the same session has no further effect, as the session
            // count of 2 below shows.
            d.CloseManually(first.Id, At.AddMinutes(2));
            // The closed session stores its figures at closing time: 2_410 sold, nothing received,
            // 2_410 outstanding.
            Check(d.Sessions.Count == 2 && first.SalesAtClose == 2_410 && first.ReceiptsAtClose == 0 && first.UnpaidAtClose == 2_410);
            d.Pay(o.Id, "Efectivo", 3_000, At.AddMinutes(3));
            d.Pay(o.Id, "Tarjeta", null, At.AddMinutes(4));
            // Cash of 3_000 leaves 3_000 − 2_410 = 590 change. The later card payment adds no
            // second payment. The receipt counts in the new session, while the sale stays in the
            // session where the order was made, and the preparation state is unaffected.
            Check(d.Payments.Count == 1 && d.Payments[0].Change == 590 && d.Unpaid == 0
                  && d.Receipts(d.Sessions.Last()) == 2_410 && d.Sales(d.Sessions.Last()) == 0
                  && o.Preparation == "En preparación");
        });
        Test("Cierre tras apagado y cambios de horario", () =>
        {
            var (d, draft) = Fixture();
            d.Confirm(draft, At);
            var boundary = d.Sessions[0].ScheduledEnd;
            // Reconciling three days late, and again at the same instant, closes the first session
            // at its scheduled end, not at the reconcile time. It opens exactly one new session
            // and keeps the order unpaid.
            d.Reconcile(boundary.AddDays(3));
            d.Reconcile(boundary.AddDays(3));
            Check(d.Sessions.Count == 2 && d.Sessions[0].Closed == boundary && d.Unpaid == 2_410,
                "Resultado inesperado");
            // DST: la jornada puede durar 23 o 25 horas y el corte se calcula por hora local.
            var settings = new Settings();
            var springStart = DateTimeOffset.Parse("2026-03-28T03:00:00Z");
            var autumnStart = DateTimeOffset.Parse("2026-10-24T02:00:00Z");
            // The 04:00 local cut falls 23 hours apart across the night the clock moves forward
            // and 25 hours apart across the night it moves back.
            Check((BusinessClock.Next(springStart, settings) - springStart).TotalHours == 23);
            Check((BusinessClock.Next(autumnStart, settings) - autumnStart).TotalHours == 25);
            // At these instants the configured zone is two hours ahead of UTC. So 01:59Z is 03:59
            // local and still belongs to the previous business day, while 02:00Z is the 04:00 cut.
            Check(BusinessClock.Day(DateTimeOffset.Parse("2026-10-05T01:59:00Z"), settings) == "2026-10-04");
            Check(BusinessClock.Day(DateTimeOffset.Parse("2026-10-05T02:00:00Z"), settings) == "2026-10-05");
            // También el corte en medio de las 2:00, en la transición primavera y otoño.
            settings.ClosingHour = 2; settings.ClosingMinute = 30;
            // On the spring night, 02:30 local does not exist and the boundary lands at 01:00Z. At
            // the new offset of two hours that is 03:00 local, just after the gap.
            var spring = BusinessClock.Boundary(new DateTime(2026, 3, 29), settings);
            Check(spring.ToUniversalTime() == DateTimeOffset.Parse("2026-03-29T01:00:00Z"));
            // On the autumn night, 02:30 local occurs twice and the boundary is 00:30Z. That is
            // the first occurrence, still at the two-hour offset.
            var autumn = BusinessClock.Boundary(new DateTime(2026, 10, 25), settings);
            Check(autumn.ToUniversalTime() == DateTimeOffset.Parse("2026-10-25T00:30:00Z"));
        });
        Test("Cambiar corte no reescribe tramo abierto", () =>
        {
            var d = new Database();
            d.Reconcile(At);
            var boundary = d.Sessions[0].ScheduledEnd; // jornada inicial de 4 a 4
            d.Settings.ClosingHour = 6;
            // Raising the closing hour to 6 while a session is open keeps that session's scheduled
            // end; the new hour applies only from the next session.
            d.Reconcile(At.AddMinutes(1));             // ajustar ahora no cierra antes de tiempo
            Check(d.Sessions[0].ScheduledEnd == boundary);
            // Reconciling exactly at the boundary closes the first session there, and the
            // following session ends at 06:00 in the configured time zone.
            d.Reconcile(boundary);
            Check(d.Sessions[0].Closed == boundary &&
                  TimeZoneInfo.ConvertTime(d.Sessions[1].ScheduledEnd,
                      TimeZoneInfo.FindSystemTimeZoneById(d.Settings.TimeZone)).Hour == 6);
        });
        Test("Anulación conserva histórico y protege ventas cerradas", () =>
        {
            var (d, draft) = Fixture();
            var o = d.Confirm(draft, At);
            d.Cancel(o.Id, "Duplicado", At);
            // A cancelled order is kept in the list but no longer counts as sales or as
            // outstanding.
            Check(d.Orders.Count == 1 && d.Unpaid == 0 && d.Sales(d.Sessions[0]) == 0);
            Throws(() => d.Pay(o.Id, "Efectivo", null, At));
            draft.Id = Util.Id(); var o2 = d.Confirm(draft, At);
            var end = d.Sessions.Last().ScheduledEnd;
            // At the session's scheduled end the order can no longer be cancelled.
            Throws(() => d.Cancel(o2.Id, "Tarde", end));
            // A received amount of 0 is recorded as the full 2_410, and the payment is booked to a
            // later session than the order.
            d.Pay(o2.Id, "Tarjeta", 0, end);
            Check(d.Payments[0].Received == 2_410 && d.Payments[0].SessionID != o2.SessionID);
        });
        Test("Categorías, traslado y fotos sin alterar pedidos", () =>
        {
            var d = new Database();
            var c = new Category { RawValue = "Postres" };
            d.SaveCategory(c);
            var p = new Product { Name = "Tarta", Category = c, Cents = 450, Image = [1, 2, 3] };
            d.SaveProduct(p);
            d.Draft.Lines = [Line.From(p)];
            var o = d.Confirm(d.Draft, At);
            d.Draft.Lines = [Line.From(p)];
            // Renombrar y cambiar Cocina/Barra queda como una sola edición: no afecta a pedidos ya emitidos.
            c.RawValue = "Dulces"; c.Bar = true; d.SaveCategory(c);
            Check(d.Products[0].Category.RawValue == "Dulces" &&
                  d.Draft.Lines[0].Category.Bar &&
                  o.Draft.Lines[0].Category.RawValue == "Postres" &&
                  !o.Draft.Lines[0].Category.Bar);
            // A category that still has products cannot be deleted until MoveProducts empties it.
            Throws(() => d.DeleteCategory(c));
            d.MoveProducts(c, d.Categories[2]);
            d.DeleteCategory(c);
            // A full encode and decode round trip must keep the product image bytes intact.
            var loaded = Repository.Decode(Repository.Encode(d));
            Check(loaded.Products[0].Image!.SequenceEqual(new byte[] { 1, 2, 3 }));
            Throws(() => d.SaveCategory(new Category { RawValue = " PÍZZAS " }));
            // An image of 2_000_001 bytes makes SaveProduct refuse the product.
            p.Category = d.Categories[0]; p.Image = new byte[2_000_001];
            Throws(() => d.SaveProduct(p));
        });
        Test("Historial y pago habitual con teléfono normalizado", () =>
        {
            var (d, draft) = Fixture();
            var c = new Customer { Name = draft.Name, Phone = draft.Phone };
            d.SaveCustomer(c);
            draft.CustomerID = c.Id;
            var o = d.Confirm(draft, At);
            // With no payments yet, the usual payment is reported as having no data.
            Check(d.UsualPayment(c) == "Sin datos");
            d.Pay(o.Id, "Efectivo", null, At);
            Check(d.UsualPayment(c) == "Efectivo");
            // The second order has no CustomerID and is linked to the customer only through the
            // same phone number.
            draft.Id = Util.Id(); draft.CustomerID = null;
            var o2 = d.Confirm(draft, At); d.Pay(o2.Id, "Tarjeta", null, At);
            // One cash payment and one card payment give the "Mixto" result.
            Check(d.CustomerOrders(c).Count == 2 && d.UsualPayment(c) == "Mixto");
            // After the customer's phone changes, only the order linked by CustomerID still counts
            // as theirs.
            c.Phone = "699000000"; d.SaveCustomer(c);
            Check(d.CustomerOrders(c).Count == 1);
        });
        Test("Persistencia, reinicio, bloqueo y restauración", () =>
        {
            var folder = Path.Combine(output, "repository-" + Guid.NewGuid());
            var (d, draft) = Fixture();
            d.Confirm(draft, At); d.Draft = draft;
            using (var first = new Repository(folder))
            {
                first.Save(d);
                // While the first repository is open, opening a second one on the same folder must
                // throw.
                Throws(() => { using var second = new Repository(folder); });
                // The saved data must encode to exactly the same text after loading.
                Check(Encoding.UTF8.GetString(Repository.Encode(first.Load()))
                      == Encoding.UTF8.GetString(Repository.Encode(d)));
            }
            // Once the first repository is disposed, the folder can be opened again.
            using (var restart = new Repository(folder))
            {
                var backup = Path.Combine(folder, "backup.orderlybackup");
                Repository.Atomic(backup, Repository.Encode(d));
                d.Products[0].Cents = 1_500; d.NextNumber = 40;
                restart.Save(d);
                // The restore brings back the backed-up price of 1_095 but keeps the current
                // NextNumber of 40. It also writes exactly one "Antes-de-restaurar-" file
                // alongside the data.
                var restored = restart.Restore(backup, d);
                Check(restored.Products[0].Cents == 1_095 && restored.NextNumber == 40 &&
                      Directory.GetFiles(folder, "Antes-de-restaurar-*").Length == 1);
            }
        });
        Test("Corrupción nunca sobrescrita y checksum", () =>
        {
            var folder = Path.Combine(output, "corrupt-" + Guid.NewGuid());
            using (var r = new Repository(folder))
            {
                File.WriteAllText(r.FilePath, "archivo roto a preservar");
                // An unreadable data file makes both Load and Save throw, and its bytes stay
                // exactly as written.
                Throws(() => r.Load());
                Throws(() => r.Save(new Database()));
                Check(File.ReadAllText(r.FilePath) == "archivo roto a preservar");
                var json = System.Text.Json.Nodes.JsonNode.Parse(Repository.Encode(new Database()))!;
                // Changing the stored sha256 value makes Decode reject the otherwise valid data.
                json["sha256"] = "alterado";
                Throws(() => Repository.Decode(Encoding.UTF8.GetBytes(json.ToJsonString())));
                var unsupported = new Database { SchemaVersion = 2 };
                // Encode refuses a SchemaVersion of 2.
                Throws(() => Repository.Encode(unsupported));
            }
        });
        Test("Redondeo fiscal, negativos y validación", () =>
        {
            var line = new FiscalLine { Description = "Prueba", UnitGross = 1_095, Rate = 1_000, Quantity = 2 };
            // The rate is in hundredths of a percent, so 1_000 means 10%. The gross of 2 × 1_095 =
            // 2_190 gives a net of 2_190 / 1.10 ≈ 1_990.9, rounded to 1_991, and tax of 2_190 −
            // 1_991 = 199.
            Check(line.Net == 1_991 && line.Tax == 199);
            line.Quantity = -2;
            // A negative quantity gives exactly the negated net and tax.
            Check(line.Net == -1_991 && line.Tax == -199);
            var proposal = new Proposal { Lines = [line] };
            // Negative lines are refused by default but accepted as an R4 correction that has
            // CorrectionOf and Reason set; a negative rate is refused in every case.
            Throws(() => FiscalRules.Validate(proposal));
            proposal.Kind = "R4"; proposal.CorrectionOf = Util.Id(); proposal.Reason = "Devolución";
            FiscalRules.Validate(proposal);
            line.Rate = -1;
            Throws(() => FiscalRules.Validate(proposal));
        });
        Test("Propuestas no emiten ni consumen números", () =>
        {
            var d = new Database();
            // La moneda fiscal es independiente de la moneda del ticket restaurante.
            d.SaveFiscalSettings(new FiscalSettings { Currency = "USD" });
            var proposal = new Proposal { Lines = [new FiscalLine { Description = "Prueba", UnitGross = 121, Rate = 2_100 }] };
            d.SaveProposal(proposal);
            // Saving a proposal creates no invoice, uses no fiscal series number and leaves the
            // ticket number at 1.
            Check(d.Fiscal.Invoices.Count == 0 && d.Fiscal.NextNumbers.Count == 0 &&
                  d.NextNumber == 1 && d.Settings.CurrencyCode == "USD");
            // La operación persistida debe conservarse junto a la propuesta.
            var loaded = Repository.Decode(Repository.Encode(d));
            Check(loaded.Fiscal.Proposals.Count == 1);
            d.Fiscal.Invoices.Add(System.Text.Json.JsonDocument.Parse("{}").RootElement);
            // Encode throws once Fiscal.Invoices holds an empty JSON element.
            Throws(() => Repository.Encode(d));
        });
        Test("Tickets A4/58/80: destinos, privacidad, copia y tamaños", () =>
        {
            var (d, draft) = Fixture();
            var o = d.Confirm(draft, At);
            foreach (var paper in new[] { "A4", "58 mm", "80 mm" })
            {
                var settings = new Settings { Paper = paper, Bar = true };
                var doc = DocumentLayout.Ticket(o, settings, null, true);
                // With the bar enabled, each paper size yields three pages: kitchen, bar and the
                // customer copy.
                Check(doc.Pages.Count == 3);
                static string Text(DocPage p) => string.Join(" ", p.Text.Select(t => t.Text));
                // The kitchen page lists only the pizza and never shows the customer's phone; the
                // bar page lists only the drink.
                Check(Text(doc.Pages[0]).Contains("Margarita") && !Text(doc.Pages[0]).Contains("cola")
                      && !Text(doc.Pages[0]).Contains(draft.Phone));
                Check(Text(doc.Pages[1]).Contains("cola") && !Text(doc.Pages[1]).Contains("Margarita"));
                // The copy page carries the address, the 24,10 total, the COPIA mark and the "No
                // es factura" notice.
                Check(Text(doc.Pages[2]).Contains("Calle ficticia") && Text(doc.Pages[2]).Contains("24,10")
                      && Text(doc.Pages[2]).Contains("COPIA") && Text(doc.Pages[2]).Contains("No es factura"));
                var bytes = doc.Pdf(); File.WriteAllBytes(Path.Combine(output, "Ticket-" + paper + ".pdf"), bytes);
                // Abrir el PDF real confirma que la salida es válida.
                using var reader = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes),
                    PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                Check(reader.PageCount == 3);
                // Widths are in points at 72 per inch: A4 is 595.28, 58 mm is 58 / 25.4 × 72 ≈
                // 164.41, and 80 mm is about 226.77.
                Check(Math.Abs(reader.Pages[0].Width.Point - (paper == "A4" ? 595.28
                    : paper == "58 mm" ? 164.41 : 226.77)) < .1);
            }
        });
        Test("Notas largas paginadas sin recorte", () =>
        {
            var (d, draft) = Fixture();
            // The note repeats the same sentence 200 times and ends in a marker, so a missing
            // marker would show the text was cut.
            draft.Lines[0].Notes = string.Concat(Enumerable.Repeat("Nota larga de preparación y entrega. ", 200)) + "FINNOTA";
            // With the kitchen disabled, all text goes onto the 58 mm copy, which must span more
            // than two pages.
            var doc = DocumentLayout.Ticket(d.Confirm(draft, At), new Settings { Paper = "58 mm", Kitchen = false }, null, false);
            Check(doc.Pages.Count > 2 && doc.Pages.SelectMany(p => p.Text).Any(t => t.Text.Contains("FINNOTA")));
            Check(doc.Pages.All(p => p.Text.All(t => t.Y + t.Size < p.Height))); // nada se sale de la hoja
            File.WriteAllBytes(Path.Combine(output, "Ticket-largo.pdf"), doc.Pdf());
        });
        Test("PDF de propuesta con tipos mixtos", () =>
        {
            var proposal = new Proposal { RecipientName = "Destinatario de prueba", Lines = [
                new FiscalLine { Description = "Uno", UnitGross = 110, Rate = 1_000 },
                new FiscalLine { Description = "Dos", UnitGross = 121, Rate = 2_100 }] };
            // At 10%, 110 splits into 100 net and 10 tax; at 21%, 121 splits into 100 net and 21
            // tax. Totals: 200 net, 31 tax, 231 gross.
            Check(proposal.Net == 200 && proposal.Tax == 31 && proposal.Gross == 231);
            var doc = DocumentLayout.Invoice(proposal, new FiscalSettings { IssuerName = "Emisor de prueba" });
            var text = string.Join(" ", doc.Pages.SelectMany(p => p.Text).Select(t => t.Text));
            // The amount uses a decimal comma with the currency code, and the rates use a dot with
            // two decimals.
            Check(text.Contains("SIN VALIDEZ FISCAL") && text.Contains("2,31 EUR") && text.Contains("10.00 %") && text.Contains("21.00 %"));
            File.WriteAllBytes(Path.Combine(output, "Propuesta-prueba.pdf"), doc.Pdf());
        });
        Test("Importación real del archivo Swift y fechas 2001", () =>
        {
            var fixture = Environment.GetEnvironmentVariable("ORDERLY_ORIGINAL_FIXTURE");
            // If the environment variable is not set, the test fails on purpose rather than
            // passing silently.
            if (string.IsNullOrEmpty(fixture))
                throw new Exception("Falta ORDERLY_ORIGINAL_FIXTURE para probar compatibilidad real");
            var imported = Repository.Decode(File.ReadAllBytes(fixture));
            Check(imported.Orders.Count > 0);
            // Every imported order's creation year must equal the expected year, which checks how
            // stored timestamps are decoded.
            Check(imported.Orders.All(o => o.Created.Year == 2026));
            // Re-encoding the imported data must keep the order count and the first order's date
            // and total.
            var roundTrip = Repository.Decode(Repository.Encode(imported));
            Check(roundTrip.Orders.Count == imported.Orders.Count &&
                  roundTrip.Orders[0].Created == imported.Orders[0].Created &&
                  roundTrip.Orders[0].Total == imported.Orders[0].Total);
        });
        Test("Huella oficial y firma XAdES local con certificado efímero", () =>
        {
            // The hash from the given fields must equal the fixed expected digest.
            Check(FiscalRecords.AltaHash("89890001K", "12345678/G33", "01-01-2024", "F1", "12.35",
                                         "123.45", "", "2024-01-01T19:20:30+01:00") ==
                  "3C464DAF61ACB827C65FDA19F352A4E3BDC2C640E9E9FC4CC058073F38F12F60");
            using var key = System.Security.Cryptography.RSA.Create(2048);
            var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
                "CN=Orderly prueba efimera", key,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            // The certificate is self-signed and created only for this run, valid from five
            // minutes ago until one day ahead.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(1));
            var settings = new FiscalSettings { IssuerName = "EMISOR DE PRUEBA", IssuerTaxID = "89890001K",
                IssuerAddress = "Direccion ficticia", ProducerName = "PRODUCTOR DE PRUEBA", ProducerTaxID = "89890001K" };
            var proposal = new Proposal
            {
                RecipientName = "CLIENTE DE PRUEBA", RecipientTaxID = "89890002E", RecipientAddress = "Direccion ficticia",
                Lines = [new FiscalLine { Description = "PRUEBA SIN VALIDEZ", Rate = 1_000, UnitGross = 1_200 }]
            };
            var timestamp = "2026-10-06T12:00:00+02:00";
            var (document, _) = FiscalRecords.Alta(proposal, settings, "TEST-1", "06-10-2026", timestamp);
            var signed = FiscalSignature.Sign(document, key, certificate, timestamp);
            FiscalSignature.Verify(signed);
            // Verificación independiente con SignedXml.
            var xml = new System.Xml.XmlDocument { PreserveWhitespace = true };
            xml.LoadXml(Encoding.UTF8.GetString(signed));
            var signedDom = new System.Security.Cryptography.Xml.SignedXml(xml);
            signedDom.LoadXml(((System.Xml.XmlElement)xml.GetElementsByTagName("Signature",
                "http://www.w3.org/2000/09/xmldsig#")[0])!);
            Check(signedDom.CheckSignature(certificate, true), "Verificación independiente SignedXml");
            // Changing the 12.00 amount in the signed text must make Verify fail.
            Throws(() => FiscalSignature.Verify(Encoding.UTF8.GetBytes(
                Encoding.UTF8.GetString(signed).Replace("12.00", "99.00"))));
            File.WriteAllBytes(Path.Combine(output, "signed-test.xml"), signed);
            var eventDocument = FiscalRecords.Event(settings, "01", timestamp, "PRUEBA SIN VALIDEZ").Item1;
            var signedEvent = FiscalSignature.Sign(eventDocument, key, certificate, timestamp);
            FiscalSignature.Verify(signedEvent);
            File.WriteAllBytes(Path.Combine(output, "signed-event-test.xml"), signedEvent);
            // El QR público conserva las reglas de la Sede para serie, número y código.
            Check(FiscalRecords.QrURL("89890001K", "F/1", "06-10-2026", 1_200, true).AbsoluteUri.Contains("F%2F1"));
            // Event accepts type "01" but rejects "03".
            Throws(() => FiscalRecords.Event(settings, "03", timestamp, "No admitido"));
        });
        Test("Interfaz: seis pantallas y flujo de confirmación", () =>
        {
            var dataFolder = Path.Combine(output, "ui-data-" + Guid.NewGuid());
            var (d, draft) = Fixture();
            d.Settings.Business = "DEMO · Datos ficticios"; d.Draft = draft;
            d.SaveCustomer(new Customer { Name = draft.Name, Phone = draft.Phone, Address = draft.Address });
            // A copy of the draft is confirmed, and the open draft then gets a new Id. That leaves
            // a confirmed order and an unconfirmed draft for the screens.
            d.Confirm(Util.Copy(draft), At);
            draft.Id = Util.Id(); d.Draft = draft;
            using (var repository = new Repository(dataFolder)) repository.Save(d);
            // ORDERLY_DATA_DIR is pointed at the saved folder before MainWindow is constructed.
            Environment.SetEnvironmentVariable("ORDERLY_DATA_DIR", dataFolder);
            var window = new MainWindow();
            window.Show();
            window.UpdateLayout();
            // The window is closed even if the capture throws.
            try { window.SmokeCapture(output); }
            finally { window.Close(); }
        });
        // Writes every result line, then returns 1 if any line starts with FAIL and 0 otherwise.
        File.WriteAllLines(Path.Combine(output, "results.txt"), results);
        return results.Any(r => r.StartsWith("FAIL")) ? 1 : 0;
    }
}
