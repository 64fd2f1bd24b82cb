using System.IO;
using System.Windows;
using System.Windows.Controls;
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

    // Layout helpers: every screen is built from labelled fields, buttons, lists and columns.
    sealed record Entry<T>(T Value, string Text) { public override string ToString() => Text; }
    static TextBox NewBox(double width = 220) => new() { Width = width, Margin = new(2) };
    static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeights.Bold, FontSize = 15, Margin = new(2, 10, 2, 4) };
    static Button NewButton(string text, Action click) { var b = new Button { Content = text, Margin = new(2), Padding = new(10, 4, 10, 4) }; b.Click += (s, e) => click(); return b; }
    static ListBox NewList(double height = 260) => new() { Height = height, MinWidth = 260, Margin = new(2) };
    static StackPanel Labeled(string label, UIElement control) => Row(new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center }, control);
    static StackPanel Row(params UIElement[] children) { var panel = new StackPanel { Orientation = Orientation.Horizontal }; foreach (var c in children) panel.Children.Add(c); return panel; }
    static StackPanel Column(params UIElement[] children) { var panel = new StackPanel { Margin = new(10), MinWidth = 300 }; foreach (var c in children) panel.Children.Add(c); return panel; }
    static T? Selected<T>(System.Windows.Controls.Primitives.Selector list) => list.SelectedItem is Entry<T> entry ? entry.Value : default;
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
        void Matches() => matches.ItemsSource = db.CustomersMatching(name.Text, phone.Text, address.Text).Select(c => new Entry<Customer>(c, $"{c.Name} · {c.Phone} · {c.Address}")).ToList();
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
            products.ItemsSource = db.Products.Where(p => p.Active).OrderBy(p => p.Category.RawValue).ThenBy(p => p.Name).Select(p => new Entry<Product>(p, $"{p.Name} · {p.Category.RawValue} · {Money(p.Cents)}")).ToList();
            lines.ItemsSource = d.Lines.Select(l => new Entry<Line>(l, $"{l.Quantity} × {l.Name} · {Money(l.Total)}" + (l.Notes == "" ? "" : " · " + l.Notes))).ToList();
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

    UIElement CustomersTab() => new StackPanel();
    UIElement CatalogueTab() => new StackPanel();
    UIElement CashTab() => new StackPanel();
    UIElement SettingsTab() => new StackPanel();
}
