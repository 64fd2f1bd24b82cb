/*
 * Defines the data of an order-taking and billing file: settings, catalogue, customers, the
 * current draft, confirmed orders, payments, business-day sessions, an audit trail and optional
 * fiscal records, all serialized with System.Text.Json. Database is the root object and holds the
 * operations that change it. Most mutating methods first call Util.Require to reject bad input,
 * then change the lists, and finally append an Audit entry through Record. Several operations call
 * Reconcile first so that the session they touch is the one open at that moment. Money is kept as
 * whole cents in long values, and tax rates are kept in hundredths of a percent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orderly;

public class Settings
{
    public string Business { get; set; } = "Mi restaurante";
    [JsonIgnore]
    public string CurrencyCode => Currency ?? "EUR";
    public string TaxID { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Footer { get; set; } = "Gracias por tu pedido";
    public byte[]? Logo { get; set; }
    public string Paper { get; set; } = "A4";
    public bool Kitchen { get; set; } = true;
    public bool Bar { get; set; }
    public bool Customer { get; set; } = true;
    public bool FullCopies { get; set; }
    /// <summary>
    /// Together with ClosingMinute and TimeZone, this sets the local time at which one business day
    /// ends and the next begins; BusinessClock reads all three.
    /// </summary>
    public int ClosingHour { get; set; } = 4;
    public int ClosingMinute { get; set; }
    public string TimeZone { get; set; } = "Europe/Madrid";
    public string Printer { get; set; } = "";
    public string? Currency { get; set; }
    [JsonIgnore]
    public string[] Recipients => new string?[] { Kitchen ? "Cocina" : null, Bar ? "Barra" : null, Customer ? "Cliente / reparto" : null }.OfType<string>().ToArray();
}
/// <summary>
/// Products and lines hold copies of a category rather than references, so Database compares Id,
/// RawValue and Bar together to tell whether a copy is still current.
/// </summary>
public class Category { public string Id { get; set; } = Util.Id(); public string RawValue { get; set; } = ""; public bool Bar { get; set; } }
public class Customer { public string Id { get; set; } = Util.Id(); public string Name { get; set; } = ""; public string Phone { get; set; } = ""; public string Address { get; set; } = ""; public string Notes { get; set; } = ""; }

public class Product
{
    public string Id { get; set; } = Util.Id();
    public string Name { get; set; } = "";
    /// <summary>A new product starts in the first default category.</summary>
    public Category Category { get; set; } = Database.DefaultCategories()[0];
    /// <summary>
    /// Price in cents, which SaveProduct limits to 0 through 99,999,999. A TaxRate of 2100, for
    /// example, means 21%.
    /// </summary>
    public long Cents { get; set; }
    /// <summary>Hundredths of a percent; null means no tax rate is set.</summary>
    public int? TaxRate { get; set; }
    public byte[]? Image { get; set; }
    public bool Active { get; set; } = true;
}

/// <summary>
/// A line keeps its own copy of the product's name, category, price and rate as they were when it
/// was added, so later catalogue edits do not change it.
/// </summary>
public class Line
{
    public string ProductID { get; set; } = "";
    public string Name { get; set; } = "";
    public Category Category { get; set; } = new();
    public long Cents { get; set; }
    public int? TaxRate { get; set; }
    public int Quantity { get; set; } = 1;
    public string Notes { get; set; } = "";
    /// <summary>
    /// Line price times quantity: 350 cents × 3 gives 1050.
    /// </summary>
    [JsonIgnore] public long Total => Cents * Quantity;
    /// <summary>
    /// The category is copied, so a later SaveCategory or MoveProducts replaces the line's category
    /// object instead of editing the product's.
    /// </summary>
    public static Line From(Product p) => new() { ProductID = p.Id, Name = p.Name, Category = Util.Copy(p.Category), Cents = p.Cents, TaxRate = p.TaxRate };
}

public class Draft
{
    public string Id { get; set; } = Util.Id();
    /// <summary>
    /// Delivery mode. Confirm requires a name, a 7–15 digit phone and an address only when this is
    /// "Domicilio".
    /// </summary>
    public string Mode { get; set; } = "Recoger";
    /// <summary>
    /// When set, CustomerOrders and Repeat link the draft to a stored customer by Id; when null,
    /// CustomerOrders falls back to matching by phone.
    /// </summary>
    public string? CustomerID { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string CustomerNotes { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<Line> Lines { get; set; } = [];
    [JsonIgnore] public long Total => Lines.Sum(l => l.Total);
}

public class Order
{
    public string Id { get; set; } = Util.Id();
    /// <summary>
    /// Sequential order number taken from Database.NextNumber at confirmation; it is distinct from
    /// Id, which keeps the draft's Id.
    /// </summary>
    public int Number { get; set; }
    public DateTimeOffset Created { get; set; }
    public string SessionID { get; set; } = "";
    /// <summary>
    /// Snapshot of the draft at confirmation. The order total is always computed from these copied
    /// lines.
    /// </summary>
    public Draft Draft { get; set; } = new();
    /// <summary>
    /// Prepare only accepts "En preparación", "Listo" or "Entregado". "Anulado" is set only by
    /// Cancel and locks the order against further state changes and payment.
    /// </summary>
    public string Preparation { get; set; } = "En preparación";
    public string? CancellationReason { get; set; }
    [JsonIgnore] public long Total => Draft.Total;
}

public class Payment
{
    public string OrderID { get; set; } = "";
    public string SessionID { get; set; } = "";
    public DateTimeOffset Date { get; set; }
    public string Method { get; set; } = "";
    public long Cents { get; set; }
    /// <summary>
    /// Amount handed over. For card payments Pay sets this equal to Cents, so Change is zero.
    /// </summary>
    public long Received { get; set; }
    /// <summary>
    /// For a 1250 cent order paid with 2000, Change is 750.
    /// </summary>
    [JsonIgnore] public long Change => Received - Cents;
}

public class Session
{
    public string Id { get; set; } = Util.Id();
    /// <summary>
    /// Label in yyyy-MM-dd form, from BusinessClock.Day at opening time, so a session opened after
    /// midnight but before closing time carries the previous date.
    /// </summary>
    public string BusinessDay { get; set; } = "";
    public DateTimeOffset Opened { get; set; }
    public DateTimeOffset ScheduledEnd { get; set; }
    public DateTimeOffset? Closed { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// These three totals are frozen by Close; Sales and Receipts can still be recomputed live from
    /// the lists, but these values do not change afterwards.
    /// </summary>
    public long SalesAtClose { get; set; }
    public long ReceiptsAtClose { get; set; }
    public long UnpaidAtClose { get; set; }
}

public class Audit { public string Id { get; set; } = Util.Id(); public DateTimeOffset Date { get; set; } public string Action { get; set; } = ""; public string Reference { get; set; } = ""; }

public class FiscalSettings
{
    public string? Country { get; set; } = "ES";
    public string? Territory { get; set; } = "";
    public string? Currency { get; set; } = "EUR";
    public string? TaxName { get; set; } = "IVA";
    /// <summary>
    /// Allowed rates, in the same hundredths-of-a-percent units as Product.TaxRate: 4%, 10% and
    /// 21%.
    /// </summary>
    public List<int>? Rates { get; set; } = [400, 1000, 2100];
    public string? IssuerName { get; set; } = "";
    public string? IssuerTaxID { get; set; } = "";
    public string? IssuerAddress { get; set; } = "";
    public string? FullSeries { get; set; } = "F";
    public string? SimpleSeries { get; set; } = "S";
    public string? CorrectionSeries { get; set; } = "R";
    public string? ProducerName { get; set; } = "";
    public string? ProducerTaxID { get; set; } = "";
    public string? Installation { get; set; } = "";
    public string? CertificateFingerprint { get; set; } = "";
    public byte[]? Declaration { get; set; }
}

public class FiscalLine
{
    public string Id { get; set; } = Util.Id();
    public string Description { get; set; } = "";
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// Rate in hundredths of a percent. A negative value, the default, means the line has no rate,
    /// so Net equals Gross and Tax is zero.
    /// </summary>
    public int Rate { get; set; } = -1;
    public long UnitGross { get; set; }
    [JsonIgnore] public long Gross => UnitGross * Quantity;
    [JsonIgnore] public long Tax => Gross - Net;
    /// <summary>
    /// Extracts the net from a tax-inclusive amount, rounding to the nearest cent with halves going
    /// toward zero magnitude after the sign is set aside. For Gross 1000 at Rate 1000: (10,000,000
    /// + 5500) / 11000 = 909, so Tax is 91. For Gross -1000 the same magnitude is computed and
    /// negated to -909.
    /// </summary>
    [JsonIgnore] public long Net => Rate < 0 ? Gross : Math.Sign(Gross) * ((Math.Abs(Gross * 10000) + (10000 + Rate) / 2) / (10000 + Rate));
}

public class Proposal
{
    public string Id { get; set; } = Util.Id();
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset OperationDate { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// F1 is a full invoice and F2 a simplified one; R4 and R5 are the rectifying kinds that
    /// require CorrectionOf to point at a stored invoice.
    /// </summary>
    public string Kind { get; set; } = "F1";
    public string? OrderID { get; set; }
    public string? CorrectionOf { get; set; }
    public string RecipientName { get; set; } = "";
    public string RecipientTaxID { get; set; } = "";
    public string RecipientAddress { get; set; } = "";
    public string RecipientCountry { get; set; } = "ES";
    public List<FiscalLine> Lines { get; set; } = [];
    public string Reason { get; set; } = "";
    [JsonIgnore] public long Gross => Lines.Sum(l => l.Gross);
    /// <summary>
    /// Summed from per-line rounded nets rather than computed once from the total, so Tax here is
    /// the sum of each line's tax.
    /// </summary>
    [JsonIgnore] public long Net => Lines.Sum(l => l.Net);
    [JsonIgnore] public long Tax => Gross - Net;
    [JsonIgnore] public bool Rectifies => Kind is "R4" or "R5";
    /// <summary>
    /// Any kind other than F2, R4 or R5, including F1, gets the full-invoice title.
    /// </summary>
    [JsonIgnore] public string Title => Kind switch { "F2" => "Factura simplificada", "R4" => "Factura rectificativa", "R5" => "Rectificativa simplificada", _ => "Factura completa" };
}

public class FiscalState
{
    public FiscalSettings Settings { get; set; } = new();
    public List<Proposal> Proposals { get; set; } = [];
    /// <summary>
    /// Issued invoices and events are kept as raw JSON elements. SaveProposal reads only each
    /// invoice's "id" property.
    /// </summary>
    public List<JsonElement> Invoices { get; set; } = [];
    public List<JsonElement> Events { get; set; } = [];
    /// <summary>
    /// Numbering counters keyed by string. These are separate from Database.NextNumber, which
    /// numbers orders.
    /// </summary>
    public Dictionary<string, int> NextNumbers { get; set; } = new();
}

public class Database
{
    /// <summary>
    /// Null until SaveFiscalSettings or SaveProposal first creates it.
    /// </summary>
    public FiscalState? Fiscal { get; set; }
    public int SchemaVersion { get; set; } = 1;
    public Settings Settings { get; set; } = new();
    public List<Category> Categories { get; set; } = DefaultCategories();
    public List<Customer> Customers { get; set; } = [];
    public List<Product> Products { get; set; } = [];
    public Draft Draft { get; set; } = new();
    /// <summary>
    /// Order number handed to the next confirmed order; Confirm increments it after use.
    /// </summary>
    public int NextNumber { get; set; } = 1;
    public List<Order> Orders { get; set; } = [];
    public List<Payment> Payments { get; set; } = [];
    public List<Session> Sessions { get; set; } = [];
    public List<Audit> Audit { get; set; } = [];
    /// <summary>
    /// When Fiscal is null, this returns a fresh empty state that is not stored, so any changes
    /// made to it are lost.
    /// </summary>
    [JsonIgnore] public FiscalState FiscalState => Fiscal ?? new();
    /// <summary>
    /// The categories of a new file. Their Ids are fixed so that a new Product's default category
    /// matches the first one.
    /// </summary>
    internal static List<Category> DefaultCategories() => [new() { Id = "00000000-0000-4000-8000-000000000001", RawValue = "Pizzas" }, new() { Id = "00000000-0000-4000-8000-000000000002", RawValue = "Bebidas", Bar = true }, new() { Id = "00000000-0000-4000-8000-000000000003", RawValue = "Entrantes" }];
    /// <summary>
    /// First payment found for the order. Pay refuses to add a second one, so at most one exists
    /// per order.
    /// </summary>
    public Payment? Payment(Order o) => Payments.FirstOrDefault(p => p.OrderID == o.Id);
    /// <summary>
    /// Total of the session's orders, excluding cancelled ones.
    /// </summary>
    public long Sales(Session s) => Orders.Where(o => o.SessionID == s.Id && o.Preparation != "Anulado").Sum(o => o.Total);
    /// <summary>
    /// Payments received in the session, optionally filtered to one method such as "Efectivo".
    /// </summary>
    public long Receipts(Session s, string? method = null) => Payments.Where(p => p.SessionID == s.Id && (method == null || p.Method == method)).Sum(p => p.Cents);
    /// <summary>
    /// Spans every non-cancelled order without a payment, across all sessions, not only the current
    /// one.
    /// </summary>
    [JsonIgnore] public long Unpaid => Orders.Where(o => o.Preparation != "Anulado" && Payment(o) == null).Sum(o => o.Total);
    public void Record(string action, string reference = "", DateTimeOffset? now = null) => Audit.Add(new Audit { Action = action, Reference = reference, Date = now ?? DateTimeOffset.Now });
    /// <summary>
    /// Keeps at most one session open. An open session whose scheduled end has passed is closed
    /// with "Automático" and stamped at that scheduled end, not at the current time. Then, if no
    /// session is open, a new one starts at now and ends at the next boundary. Only the first open
    /// session found is checked.
    /// </summary>
    public void Reconcile(DateTimeOffset? time = null)
    {
        var now = time ?? DateTimeOffset.Now;
        var open = Sessions.FirstOrDefault(s => s.Closed == null);
        if (open != null && open.ScheduledEnd <= now) Close(open, open.ScheduledEnd, "Automático");
        if (!Sessions.Any(s => s.Closed == null))
        {
            var s = new Session { BusinessDay = BusinessClock.Day(now, Settings), Opened = now, ScheduledEnd = BusinessClock.Next(now, Settings) };
            Sessions.Add(s); Record("Apertura", s.Id, now);
        }
    }

    /// <summary>
    /// Freezes the sales, receipts and unpaid figures before marking the session closed. Unpaid is
    /// global, so it also includes earlier sessions' outstanding orders.
    /// </summary>
    private void Close(Session s, DateTimeOffset now, string reason)
    {
        s.SalesAtClose = Sales(s);
        s.ReceiptsAtClose = Receipts(s);
        s.UnpaidAtClose = Unpaid;
        s.Closed = now;
        s.Reason = reason;
        Record("Cierre " + reason, s.Id, now);
    }

    /// <summary>
    /// Reconcile runs first, so an overdue session is closed automatically at its scheduled end.
    /// The manual close then applies only if the expected session is still open, which guards
    /// against closing a session the caller did not see. The second Reconcile opens a new session
    /// straight away.
    /// </summary>
    public void CloseManually(string expected, DateTimeOffset? time = null)
    {
        var now = time ?? DateTimeOffset.Now;
        Reconcile(now);
        var s = Sessions.FirstOrDefault(s => s.Id == expected && s.Closed == null);
        if (s == null) return;
        Close(s, now, "Manual");
        Reconcile(now);
    }

    public void SaveCustomer(Customer c)
    {
        // Phones are compared after Util.Phone normalization; the normalized phone must have 7 to
        // 15 characters.
        Util.Require(!string.IsNullOrWhiteSpace(c.Name) && Util.Phone(c.Phone).Length is >= 7 and <= 15, "Indica nombre y un teléfono válido (7–15 cifras).");
        Util.Require(!Customers.Any(x => x.Id != c.Id && Util.Phone(x.Phone) == Util.Phone(c.Phone)), "Ese teléfono ya pertenece a otro cliente.");
        // Saving works as an upsert by Id. A stored copy replaces any earlier entry, so later
        // edits to the caller's object do not reach the list.
        Customers.RemoveAll(x => x.Id == c.Id);
        Customers.Add(Util.Copy(c));
        Record("Guardar cliente", c.Id);
    }

    public void SaveProduct(Product p)
    {
        // The product's category copy must still match a current category in Id, name and Bar
        // flag. The image is limited to 2,000,000 bytes, the price to 0–99,999,999 cents, and a
        // tax rate, when given, to 0–10000 (0–100%).
        Util.Require(Categories.Any(c => SameCategory(c, p.Category)) && (p.Image?.Length ?? 0) <= 2_000_000 && !string.IsNullOrWhiteSpace(p.Name) && p.Cents is >= 0 and <= 99_999_999 && (p.TaxRate == null || p.TaxRate is >= 0 and <= 10000), "Revisa nombre y precio del producto.");
        Products.RemoveAll(x => x.Id == p.Id);
        Products.Add(Util.Copy(p));
        Record("Guardar producto", p.Id);
    }

    static bool SameCategory(Category a, Category b) => a.Id == b.Id && a.RawValue == b.RawValue && a.Bar == b.Bar;

    public void SaveCategory(Category c)
    {
        // The caller's object is copied before trimming, so the caller's instance is not modified.
        c = Util.Copy(c);
        c.RawValue = c.RawValue.Trim();
        // Names are compared through Util.Fold, and a category may keep its own name when
        // re-saved.
        Util.Require(c.RawValue.Length > 0 && !Categories.Any(x => x.Id != c.Id && Util.Fold(x.RawValue) == Util.Fold(c.RawValue)), "Escribe un nombre de categoría único.");
        var i = Categories.FindIndex(x => x.Id == c.Id);
        if (i < 0) Categories.Add(c); else Categories[i] = c;
        // Pushes the new copy into every product and draft line of this category so they keep
        // matching SameCategory. Confirmed orders keep their old copy.
        foreach (var p in Products.Where(p => p.Category.Id == c.Id)) p.Category = Util.Copy(c);
        foreach (var l in Draft.Lines.Where(l => l.Category.Id == c.Id)) l.Category = Util.Copy(c);
        Record("Guardar categoría", c.RawValue);
    }

    public void MoveProducts(Category from, Category to)
    {
        // Both categories must be current, unmodified copies and must be different.
        Util.Require(from.Id != to.Id && Categories.Any(c => SameCategory(c, from)) && Categories.Any(c => SameCategory(c, to)), "Elige otra categoría de destino.");
        foreach (var p in Products.Where(p => p.Category.Id == from.Id)) p.Category = Util.Copy(to);
        foreach (var l in Draft.Lines.Where(l => l.Category.Id == from.Id)) l.Category = Util.Copy(to);
        Record("Trasladar productos", from.RawValue + " → " + to.RawValue);
    }

    public void DeleteCategory(Category c)
    {
        // The count check runs before removal and does not confirm that c is in the list.
        Util.Require(Categories.Count > 1, "Conserva al menos una categoría.");
        Util.Require(!Products.Any(p => p.Category.Id == c.Id), "Traslada primero los productos a otra categoría.");
        Categories.RemoveAll(x => x.Id == c.Id);
        Record("Eliminar categoría", c.RawValue);
    }

    /// <summary>
    /// Confirming the same draft twice returns the first order without changes, because orders
    /// reuse the draft's Id. Reconcile runs before validation, so even a rejected call can close or
    /// open sessions.
    /// </summary>
    public Order Confirm(Draft value, DateTimeOffset? time = null)
    {
        if (Orders.FirstOrDefault(o => o.Id == value.Id) is { } existing) return existing;
        var now = time ?? DateTimeOffset.Now;
        Reconcile(now);
        Util.Require(value.Lines.Count > 0, "Añade al menos un producto.");
        Util.Require(value.Mode != "Domicilio" || !string.IsNullOrWhiteSpace(value.Address) && value.Name.Length > 0 && Util.Phone(value.Phone).Length is >= 7 and <= 15, "Para domicilio indica nombre, teléfono y dirección de entrega.");
        // Each line must still match an active product exactly in price, name, category and rate,
        // and have a quantity from 1 to 999. Any catalogue edit since the line was added rejects
        // the whole order.
        foreach (var l in value.Lines) Util.Require(l.Quantity >= 1 && l.Quantity <= 999 && Products.Any(p => p.Id == l.ProductID && p.Active && p.Cents == l.Cents && p.Name == l.Name && SameCategory(p.Category, l.Category) && p.TaxRate == l.TaxRate), "El catálogo ha cambiado. Quita y vuelve a añadir el producto afectado para confirmar su precio actual.");
        Util.Require(value.Total <= 99_999_999, "El pedido supera el importe máximo permitido.");
        // The order is filed under the last session in the list, the one Reconcile leaves open.
        var o = new Order { Id = value.Id, Number = NextNumber++, Created = now, SessionID = Sessions.Last().Id, Draft = Util.Copy(value) };
        Orders.Add(o);
        // The stored draft is replaced with an empty one, which gets a new Id, once the order
        // exists.
        Draft = new();
        Record("Confirmar pedido", o.Number.ToString(), now);
        return o;
    }

    public void Pay(string id, string method, long? received = null, DateTimeOffset? time = null)
    {
        var o = Orders.FirstOrDefault(o => o.Id == id);
        Util.Require(o != null && o.Preparation != "Anulado", "Pedido no disponible para cobro.");
        // A second payment attempt does nothing and returns, even if the method differs.
        if (Payment(o!) != null) return;
        Util.Require(method is "Efectivo" or "Tarjeta", "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        var now = time ?? DateTimeOffset.Now;
        Reconcile(now);
        // Cash may state the amount received, defaulting to the exact total; card always records
        // the total. An amount below the total, or above 99,999,999, is rejected.
        var cash = method == "Efectivo" ? received ?? o!.Total : o!.Total;
        Util.Require(cash >= o.Total && cash <= 99_999_999, "El efectivo entregado debe cubrir el total.");
        // The payment goes to the session open now, which may differ from the order's own session.
        Payments.Add(new Payment { OrderID = id, SessionID = Sessions.Last().Id, Date = now, Method = method, Cents = o.Total, Received = cash });
        Record("Cobro " + method, o.Number.ToString(), now);
    }

    public void Prepare(string id, string state)
    {
        var o = Orders.FirstOrDefault(o => o.Id == id);
        Util.Require(state is "En preparación" or "Listo" or "Entregado" && o != null && o.Preparation != "Anulado", "No se puede cambiar este estado.");
        o!.Preparation = state;
        Record("Estado " + state, o.Number.ToString());
    }

    public void Cancel(string id, string reason, DateTimeOffset? time = null)
    {
        // Reconcile first, so a session that has passed its scheduled end closes here and the
        // session check below then refuses the cancellation.
        Reconcile(time);
        var o = Orders.FirstOrDefault(a => a.Id == id);
        Util.Require(o != null && Payment(o) == null && !string.IsNullOrWhiteSpace(reason), "Solo se pueden anular pedidos sin cobrar, indicando un motivo.");
        Util.Require(Sessions.Any(s => s.Id == o!.SessionID && s.Closed == null), "La jornada está cerrada. No se puede alterar su venta; conserva el pedido y registra la incidencia fuera de esta versión.");
        o!.Preparation = "Anulado";
        o.CancellationReason = reason;
        Record("Anulación: " + reason, o.Number.ToString());
    }

    public (Draft draft, List<string> missing) Repeat(Order o)
    {
        // Builds a new draft with a new Id so Confirm will not return the earlier order; the lines
        // are rebuilt below.
        var d = Util.Copy(o.Draft); d.Id = Util.Id(); d.Lines = [];
        var missing = new List<string>();
        var customer = Customers.FirstOrDefault(c => c.Id == d.CustomerID);
        // Contact details are refreshed from the stored customer when it still exists; otherwise
        // the old order's copied details are kept.
        if (customer != null) { d.Name = customer.Name; d.Phone = customer.Phone; d.Address = customer.Address; d.CustomerNotes = customer.Notes; }
        foreach (var l in o.Draft.Lines)
        {
            // Lines are re-created from the current active product at today's price and rate,
            // keeping the old quantity and notes. Products that are gone or inactive are reported
            // by name in missing.
            var p = Products.FirstOrDefault(p => p.Id == l.ProductID && p.Active);
            if (p == null) missing.Add(l.Name);
            else { var line = Line.From(p); line.Quantity = l.Quantity; line.Notes = l.Notes; d.Lines.Add(line); }
        }
        return (d, missing);
    }

    /// <summary>
    /// Orders with a CustomerID match only by Id. Orders without one match when their normalized
    /// phone is non-empty and equal to the customer's. Newest orders come first.
    /// </summary>
    public List<Order> CustomerOrders(Customer c) => Orders.Where(o => o.Draft.CustomerID != null ? o.Draft.CustomerID == c.Id : Util.Phone(o.Draft.Phone).Length > 0 && Util.Phone(o.Draft.Phone) == Util.Phone(c.Phone)).OrderByDescending(o => o.Created).ToList();
    public string UsualPayment(Customer c)
    {
        var payments = CustomerOrders(c).Where(o => o.Preparation != "Anulado").Select(Payment).OfType<Payment>().ToList();
        int cash = payments.Count(p => p.Method == "Efectivo"), card = payments.Count - cash;
        // Counts only paid, non-cancelled orders. Any method other than cash counts as card, and a
        // tie gives "Mixto".
        return payments.Count == 0 ? "Sin datos" : cash == card ? "Mixto" : cash > card ? "Efectivo" : "Tarjeta";
    }
    /// <summary>
    /// A blank phone skips that filter. A phone that normalizes to nothing matches no customer.
    /// Results are ordered by name.
    /// </summary>
    public IEnumerable<Customer> CustomersMatching(string name, string phone, string address) => Customers.Where(c => Util.Contains(c.Name, name) && (phone.Trim().Length == 0 || Util.Phone(phone).Length > 0 && Util.Phone(c.Phone).Contains(Util.Phone(phone))) && Util.Contains(c.Address, address)).OrderBy(c => c.Name);
    /// <summary>
    /// The order's lines become tax-inclusive fiscal lines. A line with no tax rate gets Rate -1,
    /// and the operation date is the order's creation time.
    /// </summary>
    public Proposal InvoiceProposal(Order o) => new()
    {
        OrderID = o.Id,
        OperationDate = o.Created,
        RecipientName = o.Draft.Name,
        RecipientAddress = o.Draft.Address,
        Lines = o.Draft.Lines.Select(l => new FiscalLine { Description = l.Name, Quantity = l.Quantity, UnitGross = l.Cents, Rate = l.TaxRate ?? -1 }).ToList()
    };

    public void SaveFiscalSettings(FiscalSettings s)
    {
        FiscalRules.ValidateSettings(s);
        (Fiscal ??= new()).Settings = Util.Copy(s);
        // The fiscal currency is mirrored into Settings so that CurrencyCode follows it.
        Settings.Currency = s.Currency;
        Record("Guardar configuración fiscal");
    }

    public void SaveProposal(Proposal p)
    {
        FiscalRules.Validate(p);
        Fiscal ??= new();
        // A rectifying proposal is accepted only when an invoice whose "id" equals CorrectionOf is
        // already stored.
        Util.Require(!p.Rectifies || Fiscal.Invoices.Any(i => i.GetProperty("id").GetString() == p.CorrectionOf), "La factura original no está en este archivo fiscal.");
        Fiscal.Proposals.RemoveAll(x => x.Id == p.Id);
        Fiscal.Proposals.Add(Util.Copy(p));
        Record("Guardar propuesta de factura", p.Id);
    }
}

public static class BusinessClock
{
    /// <summary>
    /// Builds the instant of the closing time on the given local date in the configured zone. A
    /// time that does not exist, such as in a spring-forward gap, is moved forward minute by minute
    /// to the first valid time. For a repeated time, the larger offset is used, which selects the
    /// earlier of the two instants.
    /// </summary>
    public static DateTimeOffset Boundary(DateTime localDate, Settings s)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone);
        var value = DateTime.SpecifyKind(localDate.Date.AddHours(s.ClosingHour).AddMinutes(s.ClosingMinute), DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(value)) value = value.AddMinutes(1);
        var offset = zone.IsAmbiguousTime(value) ? zone.GetAmbiguousTimeOffsets(value).Max() : zone.GetUtcOffset(value);
        return new DateTimeOffset(value, offset);
    }

    /// <summary>
    /// With a 04:00 closing, a call at 01:00 local returns 04:00 the same day, while a call at
    /// 10:00 returns 04:00 the next day.
    /// </summary>
    public static DateTimeOffset Next(DateTimeOffset now, Settings s)
    {
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone));
        var boundary = Boundary(local.Date, s);
        return boundary > now ? boundary : Boundary(local.Date.AddDays(1), s); // colapsa varias aperturas perdidas en una sola jornada
    }

    public static string Day(DateTimeOffset now, Settings s)
    {
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone));
        // Times before that date's boundary belong to the previous business day. With a 04:00
        // closing, 02:00 is labelled with the previous calendar date, while 05:00 keeps the
        // current one.
        return (now < Boundary(local.Date, s) ? local.Date.AddDays(-1) : local.Date).ToString("yyyy-MM-dd");
    }
}
