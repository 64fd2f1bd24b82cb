using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Orderly;

/// <summary>
/// The app's one window: six tabs over the data file in the data folder. Every action is the Database
/// call, then Save, then a refresh; a refused call reloads what is stored and its message reaches
/// App's DispatcherUnhandledException handler.
/// </summary>
public class MainWindow : Window
{
    readonly Repository repository;
    Database db;
    bool refreshing;
    readonly TabControl tabs = new();
    readonly List<Action> refreshers = [];

    public MainWindow()
    {
        Title = "Orderly"; Width = 1280; Height = 820;
        var folder = Environment.GetEnvironmentVariable("ORDERLY_DATA_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orderly");
        // The repository holds the folder's lock for as long as the window is open.
        repository = new Repository(folder);
        db = repository.Load(); db.Reconcile(); repository.Save(db);
        Closed += (s, e) => repository.Dispose();
        foreach (var (name, content) in new[] { ("Pedido", OrderTab()), ("Pedidos", OrdersTab()), ("Clientes", CustomersTab()), ("Catálogo", CatalogueTab()), ("Caja", CashTab()), ("Ajustes", SettingsTab()) })
            tabs.Items.Add(new TabItem { Header = name, Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Content = tabs;
        Refresh();
    }

    /// <summary>The decoded, frozen image, or null for null or unreadable data.</summary>
    public static BitmapSource? ImageData(byte[]? data)
    {
        if (data is null) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = new MemoryStream(data); image.EndInit();
            image.Freeze(); return image;
        }
        catch { return null; }
    }

    /// <summary>Shows each tab in turn and writes a PNG of the window for each; prints nothing and changes no data.</summary>
    public void SmokeCapture(string output)
    {
        var content = (FrameworkElement)Content;
        for (int i = 0; i < tabs.Items.Count; i++)
        {
            var tab = (TabItem)tabs.Items[i];
            tabs.SelectedItem = tab; UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Math.Max(1, content.ActualWidth), (int)Math.Max(1, content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(output, $"Pantalla-{i + 1}-{tab.Header}.png")); encoder.Save(file);
        }
    }

    void Act(Action action)
    {
        try { action(); repository.Save(db); }
        catch { db = repository.Load(); Refresh(); throw; }
        Refresh();
    }

    void Refresh()
    {
        refreshing = true;
        try { foreach (var refresh in refreshers) refresh(); }
        finally { refreshing = false; }
    }

    string Money(long cents) => Util.Money(cents, db.Settings.CurrencyCode);

    /// <summary>Sends the layout to the printer named in the settings, or to the default printer.</summary>
    void Print(DocumentLayout layout)
    {
        var dialog = new PrintDialog();
        if (db.Settings.Printer != "") dialog.PrintQueue = new System.Printing.LocalPrintServer().GetPrintQueue(db.Settings.Printer);
        dialog.PrintDocument(layout.Fixed().DocumentPaginator, "Orderly");
    }

    static string? SavePath(string name, string filter) { var dialog = new SaveFileDialog { FileName = name, Filter = filter }; return dialog.ShowDialog() == true ? dialog.FileName : null; }
    static string? OpenPath(string filter) { var dialog = new OpenFileDialog { Filter = filter }; return dialog.ShowDialog() == true ? dialog.FileName : null; }
    static byte[]? PickImage() => OpenPath("Imágenes|*.png;*.jpg;*.jpeg;*.bmp") is { } path ? File.ReadAllBytes(path) : null;
    Entry<Product> ProductEntry(Product p) => new(p, $"{p.Name} · {p.Category.RawValue} · {Money(p.Cents)}" + (p.Active ? "" : " · inactivo"));
    List<Entry<Customer>> CustomersMatching(string name, string phone, string address) => db.CustomersMatching(name, phone, address).Select(c => new Entry<Customer>(c, $"{c.Name} · {c.Phone} · {c.Address}")).ToList();

    // Layout helpers: every screen is built from labelled fields, buttons, lists and columns.
    sealed record Entry<T>(T Value, string Text) { public override string ToString() => Text; }
    static TextBox NewBox(double width = 220) => new() { Width = width, Margin = new(2) };
    static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeights.Bold, FontSize = 15, Margin = new(2, 10, 2, 4) };
    static Button NewButton(string text, Action click) { var b = new Button { Content = text, Margin = new(2), Padding = new(10, 4, 10, 4) }; b.Click += (s, e) => click(); return b; }
    static ListBox NewList(double height = 260) => new() { Height = height, MinWidth = 260, Margin = new(2) };
    static StackPanel Labeled(string label, UIElement control) => Row(new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center }, control);
    static StackPanel Row(params UIElement[] children) { var panel = new StackPanel { Orientation = Orientation.Horizontal }; foreach (var c in children) panel.Children.Add(c); return panel; }
    static StackPanel Column(params UIElement[] children) { var panel = new StackPanel { Margin = new(10), MinWidth = 300 }; foreach (var c in children) panel.Children.Add(c); return panel; }
    static T? Selected<T>(Selector list) => list.SelectedItem is Entry<T> entry ? entry.Value : default;
    static ListView Table(params (string Header, string Path)[] columns)
    {
        var grid = new GridView();
        foreach (var (header, path) in columns) grid.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) });
        return new ListView { View = grid, Height = 420, Margin = new(2) };
    }

    // Pedido: the working draft, its customer, the active products and the lines.
    UIElement OrderTab()
    {
        var mode = new ComboBox { ItemsSource = new[] { "Recoger", "Comer en local", "Domicilio" }, Width = 220, Margin = new(2) };
        TextBox name = NewBox(), phone = NewBox(), address = NewBox(), notes = NewBox(), quantity = NewBox(60), lineNotes = NewBox();
        var customerNotes = new TextBlock { Margin = new(2) };
        ListBox matches = NewList(160), products = NewList(420), lines = NewList();
        var total = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Margin = new(2, 8, 2, 8) };
        void Matches() => matches.ItemsSource = CustomersMatching(name.Text, phone.Text, address.Text);
        mode.SelectionChanged += (s, e) => { if (!refreshing && mode.SelectedItem is string m) Act(() => db.Draft.Mode = m); };
        // Typing changes the draft at once and narrows the customer list; leaving the box saves.
        foreach (var (box, set) in new (TextBox, Action<string>)[] { (name, v => db.Draft.Name = v), (phone, v => db.Draft.Phone = v), (address, v => db.Draft.Address = v), (notes, v => db.Draft.Notes = v) })
        {
            box.TextChanged += (s, e) => { if (refreshing) return; set(box.Text); Matches(); };
            box.LostFocus += (s, e) => Act(() => { });
        }
        matches.MouseDoubleClick += (s, e) => ChooseCustomer();
        void ChooseCustomer()
        {
            var c = Selected<Customer>(matches); if (c == null) return;
            Act(() => { db.Draft.CustomerID = c.Id; db.Draft.Name = c.Name; db.Draft.Phone = c.Phone; db.Draft.Address = c.Address; db.Draft.CustomerNotes = c.Notes; });
        }
        void AddProduct() { var p = Selected<Product>(products); if (p != null) Act(() => db.Draft.Lines.Add(Line.From(p))); }
        products.MouseDoubleClick += (s, e) => AddProduct();
        lines.SelectionChanged += (s, e) => { if (Selected<Line>(lines) is { } l) { quantity.Text = l.Quantity.ToString(); lineNotes.Text = l.Notes; } };
        Line SelectedLine() { var l = Selected<Line>(lines); Util.Require(l != null, "Elige una línea del pedido."); return db.Draft.Lines[lines.SelectedIndex]; }
        void ConfirmOrder()
        {
            Order? order = null;
            Act(() => order = db.Confirm(db.Draft));
            Print(DocumentLayout.Ticket(order!, db.Settings, null, false));
        }
        refreshers.Add(() =>
        {
            var d = db.Draft;
            mode.SelectedItem = d.Mode;
            foreach (var (box, value) in new[] { (name, d.Name), (phone, d.Phone), (address, d.Address), (notes, d.Notes) }) if (box.Text != value) box.Text = value;
            customerNotes.Text = d.CustomerNotes == "" ? "" : "Habituales: " + d.CustomerNotes;
            Matches();
            products.ItemsSource = db.Products.Where(p => p.Active).OrderBy(p => p.Category.RawValue).ThenBy(p => p.Name).Select(ProductEntry).ToList();
            var index = lines.SelectedIndex;
            lines.ItemsSource = d.Lines.Select(l => new Entry<Line>(l, $"{l.Quantity} × {l.Name} · {Money(l.Total)}" + (l.Notes == "" ? "" : " · " + l.Notes))).ToList();
            lines.SelectedIndex = index < d.Lines.Count ? index : -1;
            total.Text = "Total: " + Money(d.Total);
        });
        return new WrapPanel
        {
            Children =
            {
                Column(Heading("Cliente"), Labeled("Modalidad", mode), Labeled("Nombre", name), Labeled("Teléfono", phone), Labeled("Dirección", address), customerNotes,
                    new TextBlock { Text = "Clientes que coinciden", Margin = new(2, 8, 2, 2) }, matches, NewButton("Usar cliente", ChooseCustomer), Labeled("Notas del pedido", notes)),
                Column(Heading("Productos"), products, NewButton("Añadir", AddProduct)),
                Column(Heading("Líneas"), lines, Labeled("Cantidad", quantity), Labeled("Nota de la línea", lineNotes),
                    Row(NewButton("Actualizar línea", () => { var l = SelectedLine(); Act(() => { l.Quantity = int.Parse(quantity.Text); l.Notes = lineNotes.Text.Trim(); }); }),
                        NewButton("Quitar línea", () => { var l = SelectedLine(); Act(() => db.Draft.Lines.Remove(l)); })),
                    total, NewButton("Confirmar", ConfirmOrder))
            }
        };
    }

    sealed record OrderRow(Order Order, int Number, string Time, string Mode, string Customer, string Total, string State, string Paid);

    // Pedidos: every order, newest first, and what can be done with the selected one.
    UIElement OrdersTab()
    {
        var orders = Table(("Nº", "Number"), ("Hora", "Time"), ("Modalidad", "Mode"), ("Cliente", "Customer"), ("Total", "Total"), ("Estado", "State"), ("Cobro", "Paid"));
        TextBox received = NewBox(120), reason = NewBox();
        Order Current() { var o = (orders.SelectedItem as OrderRow)?.Order; Util.Require(o != null, "Elige un pedido."); return o!; }
        DocumentLayout Copy(Order o) => DocumentLayout.Ticket(o, db.Settings, db.Payment(o), true);
        void Repeat()
        {
            var o = Current(); List<string> missing = [];
            Act(() => { (db.Draft, missing) = db.Repeat(o); });
            if (missing.Count > 0) MessageBox.Show("No se han añadido porque ya no están disponibles: " + string.Join(", ", missing), "Orderly");
            tabs.SelectedIndex = 0;
        }
        void Proposal()
        {
            var p = db.InvoiceProposal(Current());
            Act(() => db.SaveProposal(p));
            if (SavePath($"Propuesta-{p.Id}.pdf", "PDF|*.pdf") is { } path) File.WriteAllBytes(path, DocumentLayout.Invoice(p, db.FiscalState.Settings).Pdf());
        }
        refreshers.Add(() =>
        {
            var selected = (orders.SelectedItem as OrderRow)?.Order.Id;
            var rows = db.Orders.OrderByDescending(o => o.Created).Select(o => new OrderRow(o, o.Number, o.Created.LocalDateTime.ToString("g"), o.Draft.Mode, o.Draft.Name == "" ? "Mostrador" : o.Draft.Name,
                Money(o.Total), o.Preparation, db.Payment(o) is { } p ? "Cobrado · " + p.Method : "Pendiente")).ToList();
            orders.ItemsSource = rows;
            orders.SelectedItem = rows.FirstOrDefault(r => r.Order.Id == selected);
        });
        return Column(Heading("Pedidos"), orders,
            Row(new TextBlock { Text = "Entregado (vacío = exacto)", VerticalAlignment = VerticalAlignment.Center, Margin = new(2) }, received,
                NewButton("Cobrar en efectivo", () => { var o = Current(); Act(() => db.Pay(o.Id, "Efectivo", received.Text.Trim() == "" ? null : Util.Parse(received.Text))); received.Text = ""; }),
                NewButton("Cobrar con tarjeta", () => { var o = Current(); Act(() => db.Pay(o.Id, "Tarjeta")); })),
            Row(new[] { "En preparación", "Listo", "Entregado" }.Select(state => (UIElement)NewButton(state, () => { var o = Current(); Act(() => db.Prepare(o.Id, state)); })).ToArray()),
            Row(new TextBlock { Text = "Motivo", VerticalAlignment = VerticalAlignment.Center, Margin = new(2) }, reason, NewButton("Anular", () => { var o = Current(); Act(() => db.Cancel(o.Id, reason.Text)); reason.Text = ""; })),
            Row(NewButton("Repetir", Repeat), NewButton("Reimprimir", () => Print(Copy(Current()))),
                NewButton("PDF", () => { var o = Current(); if (SavePath($"Pedido-{o.Number}.pdf", "PDF|*.pdf") is { } path) File.WriteAllBytes(path, Copy(o).Pdf()); }),
                NewButton("Propuesta de factura", Proposal)));
    }

    // Clientes: search, add or edit, and the selected customer's orders and usual payment.
    UIElement CustomersTab()
    {
        TextBox searchName = NewBox(), searchPhone = NewBox(), searchAddress = NewBox(), name = NewBox(), phone = NewBox(), address = NewBox(), notes = NewBox();
        ListBox customers = NewList(), history = NewList(200);
        var usual = new TextBlock { Margin = new(2) };
        string? editing = null;
        void Show()
        {
            var c = Selected<Customer>(customers);
            editing = c?.Id;
            foreach (var (box, value) in new[] { (name, c?.Name), (phone, c?.Phone), (address, c?.Address), (notes, c?.Notes) }) box.Text = value ?? "";
            history.ItemsSource = c == null ? null : db.CustomerOrders(c).Select(o => $"#{o.Number} · {o.Created.LocalDateTime:g} · {o.Draft.Mode} · {Money(o.Total)} · {o.Preparation}").ToList();
            usual.Text = c == null ? "" : "Pago habitual: " + db.UsualPayment(c);
        }
        void List()
        {
            var selected = editing;
            var entries = CustomersMatching(searchName.Text, searchPhone.Text, searchAddress.Text);
            customers.ItemsSource = entries;
            customers.SelectedItem = entries.FirstOrDefault(e => e.Value.Id == selected);
            Show();
        }
        foreach (var box in new[] { searchName, searchPhone, searchAddress }) box.TextChanged += (s, e) => List();
        customers.SelectionChanged += (s, e) => { if (!refreshing) Show(); };
        void Save()
        {
            var c = new Customer { Name = name.Text.Trim(), Phone = phone.Text.Trim(), Address = address.Text.Trim(), Notes = notes.Text.Trim() };
            if (editing != null) c.Id = editing;
            Act(() => db.SaveCustomer(c));
        }
        refreshers.Add(List);
        return new WrapPanel
        {
            Children =
            {
                Column(Heading("Buscar"), Labeled("Nombre", searchName), Labeled("Teléfono", searchPhone), Labeled("Dirección", searchAddress), customers),
                Column(Heading("Cliente"), Labeled("Nombre", name), Labeled("Teléfono", phone), Labeled("Dirección", address), Labeled("Notas", notes),
                    Row(NewButton("Nuevo", () => { customers.SelectedItem = null; Show(); }), NewButton("Guardar", Save))),
                Column(Heading("Pedidos del cliente"), usual, history)
            }
        };
    }

    // Catálogo: categories (kitchen or bar) and products with price, tax rate, state and image.
    UIElement CatalogueTab()
    {
        ListBox categories = NewList(200), products = NewList(360);
        TextBox categoryName = NewBox(), productName = NewBox(), price = NewBox(120), rate = NewBox(120);
        var bar = new CheckBox { Content = "Barra (si no, cocina)", Margin = new(2) };
        var active = new CheckBox { Content = "Activo", Margin = new(2) };
        ComboBox target = new() { Width = 220, Margin = new(2) }, productCategory = new() { Width = 220, Margin = new(2) };
        var preview = new Image { Width = 120, Height = 90, Margin = new(2), HorizontalAlignment = HorizontalAlignment.Left };
        string? category = null, product = null;
        byte[]? image = null;
        Category CategoryIn(Selector list) { var c = Selected<Category>(list); Util.Require(c != null, "Elige una categoría."); return Util.Copy(c!); }
        void ShowCategory() { var c = Selected<Category>(categories); category = c?.Id; categoryName.Text = c?.RawValue ?? ""; bar.IsChecked = c?.Bar ?? false; }
        void ShowProduct()
        {
            var p = Selected<Product>(products);
            product = p?.Id; productName.Text = p?.Name ?? ""; price.Text = p == null ? "" : Util.Decimal(p.Cents);
            rate.Text = p?.TaxRate is int r ? Util.Decimal(r) : ""; active.IsChecked = p?.Active ?? true; image = p?.Image;
            productCategory.SelectedItem = productCategory.Items.OfType<Entry<Category>>().FirstOrDefault(e => e.Value.Id == (p?.Category.Id ?? db.Categories[0].Id));
            preview.Source = ImageData(image);
        }
        categories.SelectionChanged += (s, e) => { if (!refreshing) ShowCategory(); };
        products.SelectionChanged += (s, e) => { if (!refreshing) ShowProduct(); };
        void SaveCategory()
        {
            var c = new Category { RawValue = categoryName.Text, Bar = bar.IsChecked == true };
            if (category != null) c.Id = category;
            Act(() => db.SaveCategory(c));
        }
        void SaveProduct()
        {
            var p = new Product { Name = productName.Text.Trim(), Cents = Util.Parse(price.Text), Category = CategoryIn(productCategory), TaxRate = rate.Text.Trim() == "" ? null : (int)Util.Parse(rate.Text), Active = active.IsChecked == true, Image = image };
            if (product != null) p.Id = product;
            Act(() => db.SaveProduct(p));
        }
        refreshers.Add(() =>
        {
            var entries = db.Categories.Select(c => new Entry<Category>(c, c.RawValue + (c.Bar ? " · Barra" : " · Cocina"))).ToList();
            categories.ItemsSource = entries; target.ItemsSource = entries; productCategory.ItemsSource = entries;
            categories.SelectedItem = entries.FirstOrDefault(e => e.Value.Id == category);
            ShowCategory();
            var list = db.Products.OrderBy(p => p.Name).Select(ProductEntry).ToList();
            products.ItemsSource = list;
            products.SelectedItem = list.FirstOrDefault(e => e.Value.Id == product);
            ShowProduct();
        });
        return new WrapPanel
        {
            Children =
            {
                Column(Heading("Categorías"), categories, Labeled("Nombre", categoryName), bar,
                    Row(NewButton("Nueva", () => { categories.SelectedItem = null; ShowCategory(); }), NewButton("Guardar categoría", SaveCategory),
                        NewButton("Eliminar", () => { var c = CategoryIn(categories); Act(() => db.DeleteCategory(c)); })),
                    Labeled("Trasladar productos a", target), NewButton("Trasladar productos", () => { var (from, to) = (CategoryIn(categories), CategoryIn(target)); Act(() => db.MoveProducts(from, to)); })),
                Column(Heading("Productos"), products),
                Column(Heading("Producto"), Labeled("Nombre", productName), Labeled("Precio", price), Labeled("Categoría", productCategory), Labeled("Impuesto % (vacío: ninguno)", rate), active,
                    preview, Row(NewButton("Elegir imagen", () => { if (PickImage() is { } data) { image = data; preview.Source = ImageData(image); } }),
                        NewButton("Quitar imagen", () => { image = null; preview.Source = null; })),
                    Row(NewButton("Nuevo", () => { products.SelectedItem = null; ShowProduct(); }), NewButton("Guardar producto", SaveProduct)))
            }
        };
    }

    sealed record SessionRow(string Day, string Opened, string Closed, string Reason, string Sales, string Receipts, string Unpaid);

    // Caja: the open business day, its figures and its manual close, and the closed days.
    UIElement CashTab()
    {
        var figures = new TextBlock { FontSize = 15, Margin = new(2), LineHeight = 24 };
        var closed = Table(("Jornada", "Day"), ("Apertura", "Opened"), ("Cierre", "Closed"), ("Motivo", "Reason"), ("Ventas", "Sales"), ("Cobrado", "Receipts"), ("Pendiente", "Unpaid"));
        Session Open() { var s = db.Sessions.FirstOrDefault(s => s.Closed == null); Util.Require(s != null, "No hay ninguna jornada abierta."); return s!; }
        refreshers.Add(() =>
        {
            var s = db.Sessions.FirstOrDefault(s => s.Closed == null);
            figures.Text = s == null ? "No hay ninguna jornada abierta." : $"Jornada {s.BusinessDay}\nAbierta: {s.Opened.LocalDateTime:g} · Cierre previsto: {s.ScheduledEnd.LocalDateTime:g}\nVentas: {Money(db.Sales(s))}\n" +
                $"Cobrado: {Money(db.Receipts(s))} (Efectivo {Money(db.Receipts(s, "Efectivo"))} · Tarjeta {Money(db.Receipts(s, "Tarjeta"))})\nPendiente de cobro: {Money(db.Unpaid)}";
            closed.ItemsSource = db.Sessions.Where(x => x.Closed != null).OrderByDescending(x => x.Closed).Select(x => new SessionRow(x.BusinessDay, x.Opened.LocalDateTime.ToString("g"), x.Closed!.Value.LocalDateTime.ToString("g"), x.Reason ?? "",
                Money(x.SalesAtClose), Money(x.ReceiptsAtClose), Money(x.UnpaidAtClose))).ToList();
        });
        return Column(Heading("Jornada abierta"), figures, NewButton("Cerrar jornada", () => { var id = Open().Id; Act(() => db.CloseManually(id)); }), Heading("Jornadas cerradas"), closed);
    }

    // Ajustes: the business and ticket settings, backups, and the fiscal settings.
    UIElement SettingsTab()
    {
        TextBox business = NewBox(), taxID = NewBox(), phone = NewBox(), address = NewBox(), footer = NewBox(), hour = NewBox(60), minute = NewBox(60), zone = NewBox(), printer = NewBox();
        var paper = new ComboBox { ItemsSource = new[] { "A4", "58 mm", "80 mm" }, Width = 220, Margin = new(2) };
        CheckBox kitchen = new() { Content = "Cocina", Margin = new(2) }, barCopy = new() { Content = "Barra", Margin = new(2) }, customer = new() { Content = "Cliente", Margin = new(2) }, full = new() { Content = "Copias completas", Margin = new(2) };
        var logo = new Image { Width = 120, Height = 60, Margin = new(2), HorizontalAlignment = HorizontalAlignment.Left };
        byte[]? logoData = null;
        var fiscal = new (string Label, Func<FiscalSettings, string?> Get, Action<FiscalSettings, string> Set)[]
        {
            ("País", f => f.Country, (f, v) => f.Country = v), ("Territorio", f => f.Territory, (f, v) => f.Territory = v), ("Moneda", f => f.Currency, (f, v) => f.Currency = v),
            ("Impuesto", f => f.TaxName, (f, v) => f.TaxName = v), ("Emisor", f => f.IssuerName, (f, v) => f.IssuerName = v), ("NIF del emisor", f => f.IssuerTaxID, (f, v) => f.IssuerTaxID = v),
            ("Dirección del emisor", f => f.IssuerAddress, (f, v) => f.IssuerAddress = v), ("Serie completa", f => f.FullSeries, (f, v) => f.FullSeries = v),
            ("Serie simplificada", f => f.SimpleSeries, (f, v) => f.SimpleSeries = v), ("Serie rectificativa", f => f.CorrectionSeries, (f, v) => f.CorrectionSeries = v),
            ("Productor", f => f.ProducerName, (f, v) => f.ProducerName = v), ("NIF del productor", f => f.ProducerTaxID, (f, v) => f.ProducerTaxID = v),
            ("Instalación", f => f.Installation, (f, v) => f.Installation = v), ("Huella del certificado", f => f.CertificateFingerprint, (f, v) => f.CertificateFingerprint = v)
        }.Select(field => (field.Label, field.Get, field.Set, Box: NewBox())).ToList();
        var rates = NewBox();
        void Save() => Act(() =>
        {
            var s = db.Settings;
            (s.Business, s.TaxID, s.Phone, s.Address, s.Footer, s.Logo, s.Paper) = (business.Text.Trim(), taxID.Text.Trim(), phone.Text.Trim(), address.Text.Trim(), footer.Text.Trim(), logoData, (string)paper.SelectedItem);
            (s.Kitchen, s.Bar, s.Customer, s.FullCopies) = (kitchen.IsChecked == true, barCopy.IsChecked == true, customer.IsChecked == true, full.IsChecked == true);
            (s.ClosingHour, s.ClosingMinute, s.TimeZone, s.Printer) = (int.Parse(hour.Text), int.Parse(minute.Text), zone.Text.Trim(), printer.Text.Trim());
        });
        void SaveFiscal()
        {
            var f = Util.Copy(db.FiscalState.Settings);
            foreach (var field in fiscal) field.Set(f, field.Box.Text.Trim());
            f.Rates = rates.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(r => (int)Util.Parse(r)).ToList();
            Act(() => db.SaveFiscalSettings(f));
        }
        void Backup() { if (SavePath($"Orderly-{DateTime.Now:yyyy-MM-dd}.orderlybackup", "Copia de Orderly|*.orderlybackup") is { } path) Repository.Atomic(path, Repository.Encode(db)); }
        void Restore() { if (OpenPath("Copia de Orderly|*.orderlybackup") is { } path) Act(() => db = repository.Restore(path, db)); }
        refreshers.Add(() =>
        {
            var s = db.Settings;
            (business.Text, taxID.Text, phone.Text, address.Text, footer.Text, paper.SelectedItem) = (s.Business, s.TaxID, s.Phone, s.Address, s.Footer, s.Paper);
            (kitchen.IsChecked, barCopy.IsChecked, customer.IsChecked, full.IsChecked) = (s.Kitchen, s.Bar, s.Customer, s.FullCopies);
            (hour.Text, minute.Text, zone.Text, printer.Text) = (s.ClosingHour.ToString(), s.ClosingMinute.ToString(), s.TimeZone, s.Printer);
            logoData = s.Logo; logo.Source = ImageData(logoData);
            var f = db.FiscalState.Settings;
            foreach (var field in fiscal) field.Box.Text = field.Get(f) ?? "";
            rates.Text = string.Join("; ", (f.Rates ?? []).Select(r => Util.Decimal(r)));
        });
        return new WrapPanel
        {
            Children =
            {
                Column(Heading("Negocio y tickets"), Labeled("Nombre", business), Labeled("NIF/CIF", taxID), Labeled("Teléfono", phone), Labeled("Dirección", address), Labeled("Pie del ticket", footer),
                    Labeled("Logotipo", logo), Row(NewButton("Elegir logotipo", () => { if (PickImage() is { } data) { logoData = data; logo.Source = ImageData(logoData); } }),
                        NewButton("Quitar logotipo", () => { logoData = null; logo.Source = null; })),
                    Labeled("Papel", paper), Labeled("Destinatarios", Row(kitchen, barCopy, customer)), full,
                    Labeled("Cierre de jornada", Row(hour, new TextBlock { Text = ":", VerticalAlignment = VerticalAlignment.Center }, minute)), Labeled("Zona horaria", zone),
                    Labeled("Impresora (vacío: predeterminada)", printer), NewButton("Guardar ajustes", Save),
                    Heading("Copias de seguridad"), Row(NewButton("Crear copia", Backup), NewButton("Restaurar copia", Restore))),
                Column([Heading("Configuración fiscal"), new TextBlock { Text = FiscalRules.Pending, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Margin = new(2, 0, 2, 8) },
                    .. fiscal.Select(field => Labeled(field.Label, field.Box)), Labeled("Tipos % (separados por punto y coma)", rates), NewButton("Guardar configuración fiscal", SaveFiscal)])
            }
        };
    }
}
