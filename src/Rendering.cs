/*
 * Lays out printable documents as pages of positioned text lines and an optional logo, measured in
 * points, and renders those pages either to a PDF through PdfSharp or to a WPF FixedDocument.
 * Start must come before any Add or Logo call, and End after the last one. Add wraps text by
 * measuring it with PdfSharp and starts a new page when the next line would pass the bottom limit.
 * Ticket builds one block of pages per configured recipient of an order. Invoice builds an A4
 * proposal with a non-fiscal banner at the top of every page.
 */
namespace Orderly;

/// <summary>
/// Position of the top-left corner of the text, and font size, all in points (1/72 inch).
/// </summary>
public record DocText(string Text, double X, double Y, double Size, bool Bold);
/// <summary>
/// The logo is kept as raw bytes and decoded again by each renderer; its position and size are in
/// points.
/// </summary>
public class DocPage { public double Width, Height; public byte[]? Logo; public double LogoX, LogoY, LogoWidth, LogoHeight;
    public List<DocText> Text = []; }

/// <summary>
/// Pages only grow as content is added, and the renderers only read them, so one layout can be
/// rendered as PDF and as FixedDocument.
/// </summary>
public class DocumentLayout {
    readonly double width, height, margin, defaultSize;
    readonly bool thermal, proposal;
    /// <summary>
    /// Top of the next line on the current page, in points from the top edge; Start resets it to
    /// the margin.
    /// </summary>
    double y;
    /// <summary>
    /// Null until the first Start; Add and Logo dereference it.
    /// </summary>
    DocPage? current;
    public List<DocPage> Pages = [];

    /// <summary>
    /// A4 is the only non-thermal paper. '58 mm' and '80 mm' set their widths (80 mm × 72 / 25.4 =
    /// 226.77 points), and any other name is thermal with A4's width. Thermal pages begin 720
    /// points tall with a 9-point margin and 9-point text.
    /// </summary>
    public DocumentLayout(string paper, bool proposal = false) {
        this.proposal = proposal;
        thermal = paper != "A4";
        width = paper == "58 mm" ? 164.41 : paper == "80 mm" ? 226.77 : 595.28;
        height = thermal ? 720 : 841.89; margin = thermal ? 9 : 36; defaultSize = thermal ? 9 : 12;
    }
    /// <summary>
    /// Finishes the previous page so its thermal height is trimmed, then appends a new one. On a
    /// proposal every page begins with the two banner lines, the second showing the page number as
    /// Pages.Count.
    /// </summary>
    public void Start() {
        if (current is not null) Finish();
        current = new DocPage { Width = width, Height = height }; Pages.Add(current); y = margin;
        if (proposal) { Add("PROPUESTA · SIN VALIDEZ FISCAL", true, 15); Add("Orderly 1.1.0 · Página " + Pages.Count + " · Sin número fiscal ni QR", size: 9); }
    }
    void Finish() {
        // A thermal page shrinks to the used height plus the margin, but never below 72 points;
        // content ending at y = 300 gives 300 + 9 = 309. A4 pages keep their full height.
        if (thermal) current!.Height = Math.Max(72, y + margin);
    }
    /// <summary>
    /// Finishes the last page, which no later Start would otherwise finish; Ticket and Invoice both
    /// call it.
    /// </summary>
    public void End() => Finish();
    public void Logo(byte[]? data) {
        // MainWindow.ImageData decodes the bytes; when it gives null, nothing is placed and y does
        // not move.
        var image = MainWindow.ImageData(data); if (image is null) return;
        // Fits the image into a 70 × 45 box keeping its aspect ratio: 140 × 60 pixels gives
        // min(0.5, 0.75) = 0.5, so it is drawn 70 × 30. The cursor then always moves 50 points.
        var scale = Math.Min(70.0 / image.PixelWidth, 45.0 / image.PixelHeight);
        current!.Logo = data; current.LogoX = margin; current.LogoY = y;
        current.LogoWidth = image.PixelWidth * scale; current.LogoHeight = image.PixelHeight * scale; y += 50;
    }
    public void Add(string value, bool bold = false, double? size = null) {
        var fontSize = size ?? defaultSize;
        void Write(string line) {
            // Line height is 1.4 times the font size rounded up: 12-point text takes 17 points,
            // 9-point text 13.
            var need = Math.Ceiling(fontSize * 1.4);
            // Keeps 22 points free above the bottom margin. On A4 the limit is 841.89 − 36 − 22 =
            // 783.89, so a 12-point line at y = 770 needs 787 and goes to a new page.
            if (y + need > height - margin - 22) Start();
            current!.Text.Add(new DocText(line, margin, y, fontSize, bold));
            y += need;
        }
        // Wrapping is measured with the same font and PdfSharp as Pdf draws with.
        var font = new PdfSharp.Drawing.XFont("Segoe UI", fontSize, bold ? PdfSharp.Drawing.XFontStyleEx.Bold : PdfSharp.Drawing.XFontStyleEx.Regular);
        using var gfx = PdfSharp.Drawing.XGraphics.CreateMeasureContext(new PdfSharp.Drawing.XSize(width, height), PdfSharp.Drawing.XGraphicsUnit.Point, PdfSharp.Drawing.XPageDirection.Downwards);
        var available = width - 2 * margin;
        // Carriage returns are dropped and each newline starts its own line; an empty source line
        // is measured as a single space, so it still takes a line.
        foreach (var sourceLine in value.Replace("\r", "").Split('\n')) {
            // Walks text elements rather than chars, so a surrogate pair or combining sequence is
            // never split between lines.
            var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(sourceLine.Length == 0 ? " " : sourceLine);
            var line = "";
            while (enumerator.MoveNext()) {
                var element = enumerator.GetTextElement();
                // On overflow the line breaks at its last space if that space lies beyond the
                // first third of the line, dropping the space; otherwise the whole line is written
                // and the new element starts the next one. For a 30-character line whose last
                // space is at index 5, 5 is not above 10, so the word is cut.
                if (line.Length > 0 && gfx.MeasureString(line + element, font).Width > available) {
                    var split = line.LastIndexOf(' ');
                    if (split > line.Length / 3) { Write(line[..split]); line = line[(split + 1)..] + element; }
                    else { Write(line); line = element; }
                } else line += element;
            }
            // Writes the remainder, so every source line yields at least one output line.
            Write(line);
        }
        // The 5-point gap follows each Add call, not each wrapped line.
        y += 5;
    }
    /// <summary>
    /// Draws every text with TopLeft alignment, so DocText.Y is the top of the text as the layout
    /// assumes; logo and text coordinates are used unchanged in points.
    /// </summary>
    public byte[] Pdf() {
        var document = new PdfSharp.Pdf.PdfDocument();
        document.Info.Title = proposal ? "Propuesta · SIN VALIDEZ FISCAL" : "Orderly · Resumen de pedido";
        document.Info.Creator = "Orderly para Windows 1.1.0";
        foreach (var page in Pages) {
            var sharpPage = document.AddPage();
            sharpPage.Width = PdfSharp.Drawing.XUnit.FromPoint(page.Width);
            sharpPage.Height = PdfSharp.Drawing.XUnit.FromPoint(page.Height);
            using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(sharpPage);
            if (page.Logo is not null) {
                using var imageStream = new MemoryStream(page.Logo);
                using var image = PdfSharp.Drawing.XImage.FromStream(imageStream);
                gfx.DrawImage(image, page.LogoX, page.LogoY, page.LogoWidth, page.LogoHeight);
            }
            foreach (var text in page.Text)
                gfx.DrawString(text.Text, new PdfSharp.Drawing.XFont("Segoe UI", text.Size, text.Bold ? PdfSharp.Drawing.XFontStyleEx.Bold : PdfSharp.Drawing.XFontStyleEx.Regular),
                    PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(text.X, text.Y), PdfSharp.Drawing.XStringFormats.TopLeft);
        }
        // With closeStream false the MemoryStream stays open, so ToArray can read it.
        using var output = new MemoryStream(); document.Save(output, false); return output.ToArray();
    }
    /// <summary>
    /// Converts points to WPF device-independent pixels by 96/72; an A4 width of 595.28 points
    /// becomes about 793.7.
    /// </summary>
    public System.Windows.Documents.FixedDocument Fixed() {
        var document = new System.Windows.Documents.FixedDocument();
        foreach (var page in Pages) {
            var fixedPage = new System.Windows.Documents.FixedPage { Width = page.Width * 96 / 72, Height = page.Height * 96 / 72, Background = System.Windows.Media.Brushes.White };
            if (page.Logo is not null) {
                // The logo bytes are decoded again for each page that carries them.
                var logo = new System.Windows.Controls.Image { Source = MainWindow.ImageData(page.Logo), Width = page.LogoWidth * 96 / 72, Height = page.LogoHeight * 96 / 72 };
                System.Windows.Documents.FixedPage.SetLeft(logo, page.LogoX * 96 / 72); System.Windows.Documents.FixedPage.SetTop(logo, page.LogoY * 96 / 72); fixedPage.Children.Add(logo);
            }
            foreach (var text in page.Text) {
                var label = new System.Windows.Controls.TextBlock { Text = text.Text, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = text.Size * 96 / 72, FontWeight = text.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal };
                System.Windows.Documents.FixedPage.SetLeft(label, text.X * 96 / 72); System.Windows.Documents.FixedPage.SetTop(label, text.Y * 96 / 72); fixedPage.Children.Add(label);
            }
            var content = new System.Windows.Documents.PageContent { Child = fixedPage }; document.Pages.Add(content);
        }
        return document;
    }
    /// <summary>
    /// Each recipient gets its own Start, so every destination begins on a fresh page, laid out on
    /// the paper from settings with no banner. Full copies add business and customer details,
    /// prices, total and payment.
    /// </summary>
    public static DocumentLayout Ticket(Order o, Settings s, Payment? payment, bool copy) {
        // The loop below starts the only pages, so with no recipient End would find no page.
        Util.Require(s.Recipients.Length > 0, "Activa al menos un destinatario en Ajustes → Tickets.");
        var layout = new DocumentLayout(s.Paper); static string M(long value, string iso)=>Util.Money(value,iso);
        foreach (var recipient in s.Recipients) {
            layout.Start(); layout.Logo(s.Logo); layout.Add(s.Business, true, 16);
            layout.Add(recipient.ToUpperInvariant() + " · #" + o.Number, true, 12);
            if (copy) layout.Add("COPIA / REIMPRESIÓN", true);
            if (o.Preparation == "Anulado") layout.Add("PEDIDO ANULADO", true);
            layout.Add(o.Created.LocalDateTime.ToString("g")); layout.Add(o.Draft.Mode.ToUpperInvariant(), true);
            bool full = s.FullCopies || recipient == "Cliente / reparto";
            if (full) {
                if (s.TaxID != "") layout.Add("NIF/CIF: " + s.TaxID);
                if (s.Address != "") layout.Add(s.Address); if (s.Phone != "") layout.Add("Tel.: " + s.Phone);
                layout.Add("Cliente: " + (o.Draft.Name == "" ? "Mostrador" : o.Draft.Name), true);
                if (o.Draft.Phone != "") layout.Add("Tel.: " + o.Draft.Phone);
                if (o.Draft.Mode == "Domicilio") layout.Add("Entrega: " + o.Draft.Address, true);
                if (o.Draft.CustomerNotes != "") layout.Add("Habituales: " + o.Draft.CustomerNotes);
            }
            // Full copies keep every line. Otherwise 'Barra' takes lines whose category is marked
            // Bar, and any other recipient takes the remaining lines.
            var lines = o.Draft.Lines.Where(l=>full || (recipient=="Barra"?l.Category.Bar:!l.Category.Bar)).ToList();
            layout.Add("--------------------");
            if (lines.Count == 0) layout.Add("Sin artículos para este destino");
            foreach (var line in lines) {
                // Prices appear only on full copies: the line total beside the item and the unit
                // price below it.
                layout.Add(line.Quantity + " × " + line.Name + (full ? " · " + M(line.Total, s.CurrencyCode) : ""), true);
                if (full) layout.Add("Unidad: " + M(line.Cents, s.CurrencyCode));
                if (line.Notes != "") layout.Add("Nota: " + line.Notes);
            }
            if (o.Draft.Notes != "") layout.Add("NOTAS PEDIDO: " + o.Draft.Notes, true);
            if (full) {
                layout.Add("--------------------"); layout.Add("TOTAL: " + M(o.Total, s.CurrencyCode), true, 16);
                // A cash payment also shows the amount handed over and the change; with no payment
                // the ticket is marked pending.
                if (payment is not null) {
                    layout.Add("Cobrado: " + payment.Method);
                    if (payment.Method == "Efectivo") { layout.Add("Entregado: " + M(payment.Received, s.CurrencyCode)); layout.Add("Cambio: " + M(payment.Change, s.CurrencyCode)); }
                } else layout.Add("PENDIENTE DE COBRO", true);
                if (s.Footer != "") layout.Add(s.Footer);
            }
            // Each recipient's block ends with this 8-point note.
            layout.Add("Resumen de pedido. No es factura.", size: 8);
        }
        layout.End(); return layout;
    }
    /// <summary>
    /// Validates the proposal through FiscalRules.Validate before laying anything out. Then builds
    /// a single A4 layout flagged as a proposal, with amounts in the fiscal settings' currency.
    /// </summary>
    public static DocumentLayout Invoice(Proposal p, FiscalSettings s) {
        static string M(long value, string iso)=>Util.Money(value,iso); FiscalRules.Validate(p);
        var layout = new DocumentLayout("A4", true);
        layout.Start(); layout.Add(p.Title, true);
        layout.Add("Preparada: " + p.Created.LocalDateTime.ToString("g")); layout.Add("Fecha de operación: " + p.OperationDate.LocalDateTime.ToString("d"));
        layout.Add("EMISOR", true); layout.Add(s.IssuerName == "" ? "Pendiente de configurar" : s.IssuerName);
        layout.Add("Identificación fiscal: " + (s.IssuerTaxID == "" ? "Pendiente" : s.IssuerTaxID)); layout.Add(s.IssuerAddress);
        layout.Add("DESTINATARIO", true); layout.Add(p.RecipientName == "" ? "Sin destinatario identificado" : p.RecipientName);
        if (p.RecipientTaxID != "") layout.Add("Identificación fiscal: " + p.RecipientTaxID); layout.Add(p.RecipientAddress);
        if (p.Rectifies) layout.Add("Rectificación: " + p.Reason, true);
        layout.Add("CONCEPTOS", true);
        foreach (var line in p.Lines) { layout.Add(line.Quantity + " × " + line.Description, true);
            layout.Add("Unidad con impuesto: " + M(line.UnitGross, s.Currency) + " · Base: " + M(line.Net, s.Currency) + " · " + s.TaxName + " " + Util.Decimal(line.Rate) + " %: " + M(line.Tax, s.Currency) + " · Total: " + M(line.Gross, s.Currency)); }
        layout.Add("DESGLOSE", true);
        // Grouped and ordered by rate as in the RegistroAlta breakdown, but here every group, a
        // negative rate included, prints its rate and its tax.
        foreach (var group in p.Lines.GroupBy(l=>l.Rate).OrderBy(g=>g.Key)) layout.Add(s.TaxName+" "+Util.Decimal(group.Key)+" % · Base: "+M(group.Sum(l=>l.Net),s.Currency)+" · Cuota: "+M(group.Sum(l=>l.Tax),s.Currency));
        // These totals come from the proposal itself and are not summed again from the lines.
        layout.Add("BASE: " + M(p.Net, s.Currency), true); layout.Add("IMPUESTOS: " + M(p.Tax, s.Currency), true); layout.Add("TOTAL PROPUESTO: " + M(p.Gross, s.Currency), true);
        layout.Add("No es una factura emitida ni un justificante fiscal. No consume numeración fiscal. Revisa impuestos, emisor y destinatario antes de una futura emisión.");
        layout.End(); return layout; }
}
