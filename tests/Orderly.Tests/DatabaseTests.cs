/*
 * Checks the Database rules through its public calls, under the es-ES culture set before any test.
 * Fixture builds the shared starting point: 2 × 10,95 of a kitchen product and 1 × 2,20 of a bar
 * drink, a draft worth 2 410 cents that most tests confirm into an order. Each test makes its own
 * Database and passes the fixed instant At, so results do not depend on the clock. Amounts are
 * integer cents, and tax rates are hundredths of a percent.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Xunit;

namespace Orderly.Tests;

/// <summary>
/// A module initializer runs when the test assembly loads, before any test, and the default-thread
/// settings also reach xUnit's worker threads; under es-ES, Money groups thousands with a period
/// and uses a decimal comma.
/// </summary>
static class Culture
{
    // App.Main sets the Spanish culture before anything else; the tests do the same.
    [ModuleInitializer]
    internal static void Spanish() => CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
}

public class DatabaseTests
{
    /// <summary>
    /// 20:00 UTC, which the first session places on business day 2026-10-05.
    /// </summary>
    internal static readonly DateTimeOffset At = DateTimeOffset.Parse("2026-10-05T20:00:00Z");

    /// <summary>A catalogue of a kitchen and a bar product, and a delivery draft of both.</summary>
    internal static (Database, Draft) Fixture()
    {
        var d = new Database();
        d.SaveProduct(new Product { Name = "Margarita", Cents = 1_095, TaxRate = 1_000 });
        // Copy gives the product its own copy of Bebidas, the second default category and a bar
        // category.
        d.SaveProduct(new Product { Name = "Refresco de cola", Cents = 220, Category = Util.Copy(d.Categories[1]), TaxRate = 2_100 });
        // Line.From takes each product's current price, so once the first quantity is set to 2 the
        // draft is 2 × 1 095 + 220 = 2 410 cents.
        var draft = new Draft { Mode = "Domicilio", Name = "Cliente", Phone = "600000001", Address = "Calle ficticia 1", Lines = [.. d.Products.Select(Line.From)] };
        draft.Lines[0].Quantity = 2;
        return (d, draft);
    }

    [Fact]
    public void AmountsPhonesAndNames()
    {
        // Comma and point both work as the decimal separator, and spaces are trimmed, so "0,5" is
        // 50 cents. Three decimals, signs, NaN, exponents, grouping, empty text and 9999999 are
        // all rejected.
        Assert.Equal([1_095L, 1L, 1_200L, 50L], new[] { "10,95", "0.01", " 12 ", "0,5" }.Select(Util.Parse));
        foreach (var bad in new[] { "1.001", "-2", "NaN", "1e6", "1,000.22", "", "9999999" })
            Assert.Throws<InvalidOperationException>(() => Util.Parse(bad));
        // Money formats cents in the current culture, while Decimal gives 1 000 cents as "10.00",
        // with a point even under es-ES.
        Assert.Equal("-0,01 EUR", Util.Money(-1, "EUR"));
        Assert.Equal("2.410,00 USD", Util.Money(241_000, "USD"));
        Assert.Equal("10.00", Util.Decimal(1_000));
        // Phone drops a +34 or 0034 prefix and all separators; text with no digits becomes empty.
        Assert.Equal(["600123456", "600123456", "600123456", ""], new[] { "+34 600 123 456", "0034 600-123-456", "600 12 34 56", "abc" }.Select(Util.Phone));
        // Fold ignores case, accents and surrounding spaces, and it is the comparison used for
        // names.
        Assert.Equal(Util.Fold("Pizzas"), Util.Fold(" PÍZZAS "));
    }

    [Fact]
    public void CustomersAreUniqueByPhoneAndFoundByThreeFilters()
    {
        var d = new Database();
        var lucia = new Customer { Name = "Lucía Prueba", Phone = "600123456", Address = "Rúa Mayor 1" };
        d.SaveCustomer(lucia);
        d.SaveCustomer(new Customer { Name = "Ana", Phone = "611000000", Address = "Plaza Nueva" });
        // Phones are compared after normalising, so +34 600 123 456 collides with Lucía's, and a
        // five-digit phone is too short. Saving lucia again with the same Id updates her record.
        Assert.Throws<InvalidOperationException>(() => d.SaveCustomer(new Customer { Name = "Otro", Phone = "+34 600 123 456" }));
        Assert.Throws<InvalidOperationException>(() => d.SaveCustomer(new Customer { Name = "Corto", Phone = "12345" }));
        lucia.Notes = "Sin cebolla";
        d.SaveCustomer(lucia);
        Assert.Equal("Sin cebolla", d.Customers.Single(c => c.Id == lucia.Id).Notes);
        // All three filters must match: the name ignores accents, the phone is normalised and the
        // address is matched as a substring.
        Assert.Equal("Lucía Prueba", d.CustomersMatching("lucia", "+34 600 123 456", "mayor").Single().Name);
        // Empty filters return every customer, ordered by name rather than by insertion.
        Assert.Equal(["Ana", "Lucía Prueba"], d.CustomersMatching("", "", "").Select(c => c.Name));
        // 457 does not occur in her phone, so a matching name alone is not enough.
        Assert.Empty(d.CustomersMatching("Lucía", "457", ""));
        // A phone filter that normalises to nothing matches nobody rather than everyone.
        Assert.Empty(d.CustomersMatching("", "abc", ""));
        // Neither address contains "nueva mayor", so the words of an address filter are not
        // matched separately with OR.
        Assert.Empty(d.CustomersMatching("", "", "nueva mayor"));
    }

    [Fact]
    public void ConfirmChecksModesAndCatalogueAndIsIdempotent()
    {
        var (d, draft) = Fixture();
        // Domicilio needs an address; switching to Recoger removes that requirement.
        draft.Address = "";
        Assert.Throws<InvalidOperationException>(() => d.Confirm(draft, At));
        draft.Mode = "Recoger";
        var o = d.Confirm(draft, At);
        // Confirming the same draft Id again returns the existing order instead of creating a
        // second one.
        Assert.Same(o, d.Confirm(draft, At));
        // The first confirm opens a session, takes number 1 and advances NextNumber to 2.
        Assert.Equal((1, 2, 2_410L, "En preparación"), (o.Number, d.NextNumber, o.Total, o.Preparation));
        Assert.Equal(d.Sessions.Single().Id, o.SessionID);
        // The database's own Draft is emptied, while the passed draft keeps its lines for reuse
        // below.
        Assert.Empty(d.Draft.Lines);
        draft.Id = Util.Id(); draft.Mode = "Comer en local";
        Assert.Equal(2, d.Confirm(draft, At).Number);
        // With a fresh Id, the draft line still holds 1 095 while the catalogue now says 1 096, so
        // the confirm is rejected; a draft with no lines is rejected too.
        draft.Id = Util.Id(); d.Products[0].Cents += 1;
        Assert.Throws<InvalidOperationException>(() => d.Confirm(draft, At));
        Assert.Throws<InvalidOperationException>(() => d.Confirm(new Draft(), At));
        // The confirmed order keeps its own total after the price change.
        Assert.Equal(2_410, o.Total);
    }

    [Fact]
    public void PaymentsGiveChangeAndOnlyTheFirstCounts()
    {
        var (d, draft) = Fixture();
        var cash = d.Confirm(draft, At);
        draft.Id = Util.Id();
        var card = d.Confirm(draft, At);
        // Cash below the 2 410 total is refused, and so is Bizum.
        Assert.Throws<InvalidOperationException>(() => d.Pay(cash.Id, "Efectivo", 1, At));
        Assert.Throws<InvalidOperationException>(() => d.Pay(cash.Id, "Bizum", null, At));
        // 3 000 in cash gives 590 change, and the later card payment for the same order is
        // ignored.
        d.Pay(cash.Id, "Efectivo", 3_000, At);
        d.Pay(cash.Id, "Tarjeta", null, At);
        // For card, the received amount passed in (99) is replaced by the total, with no change.
        d.Pay(card.Id, "Tarjeta", 99, At);
        Assert.Equal([("Efectivo", 2_410L, 3_000L, 590L), ("Tarjeta", 2_410L, 2_410L, 0L)], d.Payments.Select(p => (p.Method, p.Cents, p.Received, p.Change)));
        var session = d.Sessions.Single();
        // Receipts sums the session's payments, optionally filtered by method, and nothing remains
        // unpaid.
        Assert.Equal((4_820L, 2_410L, 0L), (d.Receipts(session), d.Receipts(session, "Tarjeta"), d.Unpaid));
    }

    [Fact]
    public void PreparationMovesThroughItsStatesUntilCancelled()
    {
        var (d, draft) = Fixture();
        var o = d.Confirm(draft, At);
        // The order moves to Listo and then Entregado. Anulado cannot be set through Prepare, only
        // through Cancel, and after a cancel Prepare is refused.
        d.Prepare(o.Id, "Listo");
        d.Prepare(o.Id, "Entregado");
        Assert.Equal("Entregado", o.Preparation);
        Assert.Throws<InvalidOperationException>(() => d.Prepare(o.Id, "Anulado"));
        d.Cancel(o.Id, "Duplicado", At);
        Assert.Throws<InvalidOperationException>(() => d.Prepare(o.Id, "Listo"));
    }

    [Fact]
    public void CancellingNeedsAnUnpaidOrderOfTheOpenSession()
    {
        var (d, draft) = Fixture();
        var o = d.Confirm(draft, At);
        // A blank reason is refused.
        Assert.Throws<InvalidOperationException>(() => d.Cancel(o.Id, " ", At));
        d.Cancel(o.Id, "Duplicado", At);
        // A cancelled order counts neither as unpaid nor as a sale.
        Assert.Equal(("Anulado", "Duplicado", 0L, 0L), (o.Preparation, o.CancellationReason, d.Unpaid, d.Sales(d.Sessions[0])));
        Assert.Throws<InvalidOperationException>(() => d.Pay(o.Id, "Efectivo", null, At));
        draft.Id = Util.Id(); var paid = d.Confirm(draft, At); d.Pay(paid.Id, "Tarjeta", null, At);
        // Paid orders cannot be cancelled, and neither can orders once the session's scheduled end
        // has been reached.
        Assert.Throws<InvalidOperationException>(() => d.Cancel(paid.Id, "Tarde", At));
        draft.Id = Util.Id(); var late = d.Confirm(draft, At);
        Assert.Throws<InvalidOperationException>(() => d.Cancel(late.Id, "Tarde", d.Sessions[0].ScheduledEnd));
    }

    [Fact]
    public void RepeatTakesCurrentPricesAndNamesMissingProducts()
    {
        var (d, draft) = Fixture();
        // Same phone as the fixture draft; once saved, its Id is linked to the draft.
        var customer = new Customer { Name = "Nuevo nombre", Phone = "600000001", Address = "Nueva dirección", Notes = "Habitual" };
        d.SaveCustomer(customer);
        draft.CustomerID = customer.Id;
        var o = d.Confirm(draft, At);
        d.Products[0].Cents = 2_000;
        // Repeat prices at the current catalogue, 2 × 2 000 + 220 = 4 220, under a new Id, and
        // takes the customer's current name, address and notes instead of the draft's.
        var (repeat, missing) = d.Repeat(o);
        Assert.Equal((4_220L, 0), (repeat.Total, missing.Count));
        Assert.NotEqual(o.Id, repeat.Id);
        Assert.Equal(("Nuevo nombre", "Nueva dirección", "Habitual"), (repeat.Name, repeat.Address, repeat.CustomerNotes));
        // An inactive product is dropped from the repeat and reported by name.
        d.Products[1].Active = false;
        (repeat, missing) = d.Repeat(o);
        Assert.Equal(["Refresco de cola"], missing);
        Assert.Equal([2], repeat.Lines.Select(l => l.Quantity));
        Assert.Equal(2_410, o.Total);
    }

    [Fact]
    public void CategoriesRenameMoveAndDelete()
    {
        var d = new Database();
        // A new Database starts with Pizzas and Bebidas, and only Bebidas is marked bar.
        Assert.Equal([("Pizzas", false), ("Bebidas", true)], d.Categories.Take(2).Select(c => (c.RawValue, c.Bar)));
        var c = new Category { RawValue = "Postres" };
        d.SaveCategory(c);
        var p = new Product { Name = "Tarta", Category = c, Cents = 450 };
        d.SaveProduct(p);
        d.Draft.Lines = [Line.From(p)];
        var o = d.Confirm(d.Draft, At);
        d.Draft.Lines = [Line.From(p)];
        c.RawValue = "Dulces"; c.Bar = true;
        d.SaveCategory(c);
        // The rename and the bar flag reach products and the working draft, while the confirmed
        // order keeps its snapshot name, Postres.
        Assert.Equal(("Dulces", true, true, "Postres"), (d.Products[0].Category.RawValue, d.Products[0].Category.Bar, d.Draft.Lines[0].Category.Bar, o.Draft.Lines[0].Category.RawValue));
        // The names clash after Fold.
        Assert.Throws<InvalidOperationException>(() => d.SaveCategory(new Category { RawValue = " PÍZZAS " }));
        // A product whose category copy carries a stale name for an existing Id is refused.
        Assert.Throws<InvalidOperationException>(() => d.SaveProduct(new Product { Name = "Vieja", Category = new Category { Id = c.Id, RawValue = "Postres" } }));
        // A category that has products cannot be deleted or moved onto itself; once its products
        // and the draft line are moved to another category, it can be deleted.
        Assert.Throws<InvalidOperationException>(() => d.DeleteCategory(c));
        Assert.Throws<InvalidOperationException>(() => d.MoveProducts(c, c));
        d.MoveProducts(c, d.Categories[2]);
        d.DeleteCategory(c);
        Assert.Equal(d.Categories[2].Id, d.Products[0].Category.Id);
        Assert.Equal(d.Categories[2].Id, d.Draft.Lines[0].Category.Id);
        Assert.DoesNotContain(d.Categories, x => x.Id == c.Id);
        // last has no products, so the refusal to delete Pizzas after RemoveRange(1, 2) does not
        // come from products in use.
        var last = new Database();
        last.Categories.RemoveRange(1, 2);
        Assert.Throws<InvalidOperationException>(() => last.DeleteCategory(last.Categories[0]));
    }

    [Fact]
    public void BusinessDayClosesAtItsEndAndFollowsLocalTime()
    {
        var (d, draft) = Fixture();
        d.Confirm(draft, At);
        var first = d.Sessions[0];
        Assert.Equal("2026-10-05", first.BusinessDay);
        // Reconciling three days late, twice, closes the first session at its ScheduledEnd rather
        // than at the reconcile time. It records sales and unpaid of 2 410 each and opens only one
        // new session.
        d.Reconcile(first.ScheduledEnd.AddDays(3));
        d.Reconcile(first.ScheduledEnd.AddDays(3));
        Assert.Equal((2, first.ScheduledEnd, "Automático", 2_410L, 2_410L), (d.Sessions.Count, first.Closed, first.Reason, first.SalesAtClose, first.UnpaidAtClose));
        var open = d.Sessions[1];
        var now = open.Opened.AddMinutes(5);
        // Repeated manual closing is idempotent: there is one close at now, plus a new open
        // session.
        d.CloseManually(open.Id, now);
        d.CloseManually(open.Id, now);
        Assert.Equal((3, now, "Manual"), (d.Sessions.Count, open.Closed, open.Reason));
        Assert.Null(d.Sessions[2].Closed);
        var settings = new Settings();
        var spring = DateTimeOffset.Parse("2026-03-28T03:00:00Z");
        var autumn = DateTimeOffset.Parse("2026-10-24T02:00:00Z");
        // The 23 and 25 hours across the spring and autumn clock changes show that Next works in
        // local time rather than adding 24 hours.
        Assert.Equal(23, (BusinessClock.Next(spring, settings) - spring).TotalHours);
        Assert.Equal(25, (BusinessClock.Next(autumn, settings) - autumn).TotalHours);
        // 01:59 UTC still belongs to the previous business day.
        Assert.Equal("2026-10-04", BusinessClock.Day(DateTimeOffset.Parse("2026-10-05T01:59:00Z"), settings));
    }

    [Fact]
    public void FiscalSettingsAndProposalsAreSavedWithoutIssuing()
    {
        var d = new Database();
        // A simple-invoice series on its own, or an empty rate list, is refused.
        Assert.Throws<InvalidOperationException>(() => d.SaveFiscalSettings(new FiscalSettings { SimpleSeries = "F" }));
        Assert.Throws<InvalidOperationException>(() => d.SaveFiscalSettings(new FiscalSettings { Rates = [] }));
        d.SaveFiscalSettings(new FiscalSettings { Currency = "USD", IssuerName = "Emisor" });
        Assert.Equal(("USD", "Emisor"), (d.Settings.CurrencyCode, d.Fiscal!.Settings.IssuerName));
        var (shop, draft) = Fixture();
        var proposal = shop.InvoiceProposal(shop.Confirm(draft, At));
        // Net adds 2 190 / 1,10 ≈ 1 990,9 → 1 991 and 220 / 1,21 ≈ 181,8 → 182, each rounded to
        // whole cents.
        Assert.Equal((2_410L, 1_991L + 182L), (proposal.Gross, proposal.Net));
        d.SaveProposal(proposal);
        // Saving the same proposal twice keeps one copy. An empty proposal, or a correction that
        // points to an unknown Id, is refused.
        d.SaveProposal(proposal);
        Assert.Throws<InvalidOperationException>(() => d.SaveProposal(new Proposal()));
        Assert.Throws<InvalidOperationException>(() => d.SaveProposal(new Proposal { Kind = "R4", CorrectionOf = Util.Id(), Reason = "Error", Lines = proposal.Lines }));
        var loaded = Repository.Decode(Repository.Encode(d));
        // After an Encode/Decode round trip the proposal survives and no invoice number has been
        // taken; NextNumber stays 1 because d has no orders.
        Assert.Equal((1, 0, 1), (loaded.Fiscal!.Proposals.Count, loaded.Fiscal.NextNumbers.Count, loaded.NextNumber));
    }
}
