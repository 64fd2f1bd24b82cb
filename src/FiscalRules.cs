/*
 * Checks fiscal configuration and invoice proposals against fixed limits, passing each combined
 * condition with a Spanish user-facing message to Util.Require. ValidateSettings covers country,
 * currency, tax name, rates and document series, and Validate covers one proposal's kind, lines,
 * amount and correction data. Repository.Validate runs both on every load and save that holds
 * fiscal data.
 */
namespace Orderly;

public static class FiscalRules {
    public const bool ProductionValidated = false;
    public const string Pending = "La emisión fiscal NO VERI*FACTU aún no está habilitada: faltan la validación completa de firma, eventos y conservación y la declaración responsable del productor. Puedes configurar el módulo y guardar propuestas sin validez fiscal.";

    public static void ValidateSettings(FiscalSettings s) {
        // Rates must be non-empty, each within 0..10000 and free of repeats. Country must be
        // exactly two uppercase letters, so "ES" passes and "es" fails.
        Util.Require(System.Text.RegularExpressions.Regex.IsMatch(s.Country, "^[A-Z]{2}$") && System.Text.RegularExpressions.Regex.IsMatch(s.Currency, "^[A-Z]{3}$") && !string.IsNullOrWhiteSpace(s.TaxName) && s.Rates.Count > 0 && s.Rates.All(r => r >= 0 && r <= 10000) && s.Rates.Distinct().Count() == s.Rates.Count, "Revisa país (ISO de dos letras), moneda (ISO de tres letras) y tipos impositivos.");
        string[] series = [s.FullSeries, s.SimpleSeries, s.CorrectionSeries];
        // Distinct().Count() == 3 over three entries makes the full, simple and correction series
        // pairwise different, even when each matches the pattern.
        Util.Require(series.Distinct().Count() == 3 && series.All(b => System.Text.RegularExpressions.Regex.IsMatch(b, "^[A-Za-z0-9/-]{1,30}$")), "Usa tres series distintas, de 1 a 30 letras, cifras, guiones o barras.");
    }

    public static void Validate(Proposal p) {
        Util.Require(p.Kind is "F1" or "F2" or "R4" or "R5", "Datos inconsistentes. Conserva el archivo y recupera una copia de seguridad válida.");
        int count = p.Lines.Count;
        Util.Require(count >= 1 && count <= 1000, "Añade entre 1 y 1000 conceptos.");
        // Quantity zero is always rejected, and negative quantities pass only on rectifying
        // proposals. For example, -2 on a non-rectifying proposal fails because l.Quantity > 0 is
        // then required.
        Util.Require(p.Lines.All(l => !string.IsNullOrWhiteSpace(l.Description) && l.Description.Length <= 500 && l.Quantity >= -999 && l.Quantity <= 999 && l.Quantity != 0 && l.UnitGross >= 0 && l.UnitGross <= 99999999 && l.Rate >= 0 && l.Rate <= 10000 && (p.Rectifies || l.Quantity > 0)), "Revisa los conceptos, cantidades, precios e impuestos.");
        Util.Require(Math.Abs(p.Gross) <= 99999999, "El importe supera el límite admitido.");
        // && binds tighter than ||, so this reads as "not rectifying, or both an origin and a
        // non-blank reason".
        Util.Require(!p.Rectifies || p.CorrectionOf != null && !string.IsNullOrWhiteSpace(p.Reason), "La rectificativa requiere factura de origen y motivo.");
    }
}
