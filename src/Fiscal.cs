/*
 * Builds the invoice and event records as XML bytes with their SHA-256 hashes, and adds or checks
 * an enveloped XAdES signature on such bytes. Alta and Event each build an XElement tree and
 * serialize it without formatting. Each returns those bytes with a small record that holds the
 * hash it embedded. Both builders mark their record as the first of its chain and hash with an
 * empty previous hash. Sign takes record bytes and appends a ds:Signature to the root, and Verify
 * loads signed bytes and checks that signature; FiscalSignature keeps no state between calls.
 */
using System.IO;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Orderly;

/// <summary>
/// Result of Alta: the proposal Id, the fiscal number as given, the timestamp string parsed back
/// into a DateTimeOffset, the settings as returned by Util.Copy, and the hex hash embedded as
/// Huella.
/// </summary>
public record FiscalRecord(string Id, string Number, DateTimeOffset Date, FiscalSettings Settings, string Hash);
/// <summary>
/// Result of Event: the event kind and the uppercase hex hash embedded as HuellaEvento.
/// </summary>
public record FiscalEventRecord(string Kind, string Hash);

/// <summary>
/// The NO VERI*FACTU records of the Spanish tax agency: the invoice record (RegistroAlta), the event
/// record (RegistroEvento), their SHA-256 hashes and the QR validation address. Every record built
/// here is the first of its chain.
/// </summary>
public static class FiscalRecords {
    /// <summary>
    /// Namespace URIs of the two record schemas; each root element declares its own with a fixed
    /// prefix, sum1 or evt.
    /// </summary>
    const string Records = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";
    const string Events = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/EventosSIF.xsd";
    /// <summary>
    /// These values go into the SistemaInformatico block of both records and into the text of every
    /// event hash, so changing any of them changes every event hash.
    /// </summary>
    const string SystemName = "Orderly", SystemId = "OR", SystemVersion = "1.1.0";

    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Joins the eight values as name=value pairs separated by '&amp;', each trimmed, in this fixed
    /// order, and hashes that text. The names and the order are part of what is hashed, and so is
    /// the number format, so 12.1 and 12.10 give different hashes. An empty previous hash still
    /// leaves 'Huella=' in the text, and a null argument throws at Trim.
    /// </summary>
    public static string AltaHash(string issuerTaxID, string number, string date, string kind, string tax, string total, string previousHash, string timestamp) =>
        Sha256($"IDEmisorFactura={issuerTaxID.Trim()}&NumSerieFactura={number.Trim()}&FechaExpedicionFactura={date.Trim()}&TipoFactura={kind.Trim()}&CuotaTotal={tax.Trim()}&ImporteTotal={total.Trim()}&Huella={previousHash.Trim()}&FechaHoraHusoGenRegistro={timestamp.Trim()}");

    /// <summary>
    /// Only the producer name, producer tax ID and installation number come from the settings; the
    /// system constants and the three N flags are the same in every record.
    /// </summary>
    static XElement InvoicingSystem(XNamespace ns, FiscalSettings s) => new(ns + "SistemaInformatico",
        new XElement(ns + "NombreRazon", s.ProducerName), new XElement(ns + "NIF", s.ProducerTaxID), new XElement(ns + "NombreSistemaInformatico", SystemName),
        new XElement(ns + "IdSistemaInformatico", SystemId), new XElement(ns + "Version", SystemVersion), new XElement(ns + "NumeroInstalacion", s.Installation),
        new XElement(ns + "TipoUsoPosibleSoloVerifactu", "N"), new XElement(ns + "TipoUsoPosibleMultiOT", "N"), new XElement(ns + "IndicadorMultiplesOT", "N"));

    /// <summary>
    /// Serialized without indentation and without an XML declaration. Sign loads these bytes with
    /// whitespace preserved, so any added whitespace would become part of the signed content.
    /// </summary>
    static byte[] Bytes(XElement root) => System.Text.Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));

    /// <summary>
    /// number, date and timestamp are written as given, so the caller fixes their format. The
    /// timestamp must also parse with the invariant culture, or DateTimeOffset.Parse throws after
    /// the XML has been built.
    /// </summary>
    public static (byte[], FiscalRecord) Alta(Proposal p, FiscalSettings s, string number, string date, string timestamp) {
        XNamespace ns = Records;
        // The same tax and total strings go into both the hash and the XML, so the two always
        // agree. A null issuer tax ID becomes empty for the hash, while in the XML it yields an
        // empty IDEmisorFactura element.
        string tax = Util.Decimal(p.Tax), total = Util.Decimal(p.Gross), hash = AltaHash(s.IssuerTaxID ?? "", number, date, p.Kind, tax, total, "", timestamp);
        // One breakdown entry per tax rate; lines without a rate are declared exempt.
        var breakdown = p.Lines.GroupBy(l => l.Rate).OrderBy(g => g.Key).Select(g => new XElement(ns + "DetalleDesglose",
            new XElement(ns + "Impuesto", "01"), new XElement(ns + "ClaveRegimen", "01"),
            g.Key < 0 ? new XElement(ns + "OperacionExenta", "E1") : new XElement(ns + "CalificacionOperacion", "S1"),
            g.Key < 0 ? null : new XElement(ns + "TipoImpositivo", Util.Decimal(g.Key)),
            new XElement(ns + "BaseImponibleOimporteNoSujeto", Util.Decimal(g.Sum(l => l.Net))),
            g.Key < 0 ? null : new XElement(ns + "CuotaRepercutida", Util.Decimal(g.Sum(l => l.Tax)))));
        // Descriptions are joined with ', ', so lines 'A', 'B' and 'C' give 'A, B, C'; longer text
        // is cut to its first 500 UTF-16 characters below.
        var description = string.Join(", ", p.Lines.Select(l => l.Description));
        // Null children, TipoRectificativa when the proposal does not rectify and Destinatarios
        // when the recipient tax ID is exactly empty, are dropped by XElement, so the remaining
        // elements keep the order written here. A null tax ID still adds the block. The xmlns
        // attribute fixes the sum1 prefix instead of a default namespace declaration.
        var root = new XElement(ns + "RegistroAlta", new XAttribute(XNamespace.Xmlns + "sum1", Records),
            new XElement(ns + "IDVersion", "1.0"),
            new XElement(ns + "IDFactura", new XElement(ns + "IDEmisorFactura", s.IssuerTaxID), new XElement(ns + "NumSerieFactura", number), new XElement(ns + "FechaExpedicionFactura", date)),
            new XElement(ns + "NombreRazonEmisor", s.IssuerName), new XElement(ns + "TipoFactura", p.Kind),
            p.Rectifies ? new XElement(ns + "TipoRectificativa", "I") : null,
            new XElement(ns + "DescripcionOperacion", description.Length > 500 ? description[..500] : description),
            p.RecipientTaxID == "" ? null : new XElement(ns + "Destinatarios", new XElement(ns + "IDDestinatario", new XElement(ns + "NombreRazon", p.RecipientName), new XElement(ns + "NIF", p.RecipientTaxID))),
            new XElement(ns + "Desglose", breakdown), new XElement(ns + "CuotaTotal", tax), new XElement(ns + "ImporteTotal", total),
            new XElement(ns + "Encadenamiento", new XElement(ns + "PrimerRegistro", "S")), InvoicingSystem(ns, s),
            new XElement(ns + "FechaHoraHusoGenRegistro", timestamp), new XElement(ns + "TipoHuella", "01"), new XElement(ns + "Huella", hash));
        // Date is parsed from the same timestamp string written into the XML and the hash, so all
        // three come from one value.
        return (Bytes(root), new FiscalRecord(p.Id, number, DateTimeOffset.Parse(timestamp, System.Globalization.CultureInfo.InvariantCulture), Util.Copy(s), hash));
    }

    /// <summary>Kind "01" starts and "02" ends the NO VERI*FACTU operation; no other event is recorded.</summary>
    public static (byte[], FiscalEventRecord) Event(FiscalSettings s, string kind, string timestamp, string description) {
        Util.Require(kind is "01" or "02", "Tipo de evento no admitido.");
        XNamespace ns = Events;
        // Unlike AltaHash, these values are not trimmed, and a null setting interpolates as
        // nothing. ID= and HuellaEvento= are always empty, matching PrimerEvento S below. The
        // producer and issuer tax IDs both appear under the name NIF.
        var hash = Sha256($"NIF={s.ProducerTaxID}&ID=&IdSistemaInformatico={SystemId}&Version={SystemVersion}&NumeroInstalacion={s.Installation}&NIF={s.IssuerTaxID}&TipoEvento={kind}&HuellaEvento=&FechaHoraHusoGenEvento={timestamp}");
        // The hash is embedded as computed above and is not derived from this tree, so the hash
        // text and these elements must be changed together.
        var root = new XElement(ns + "RegistroEvento", new XAttribute(XNamespace.Xmlns + "evt", Events),
            new XElement(ns + "IDVersion", "1.0"),
            new XElement(ns + "Evento", InvoicingSystem(ns, s),
                new XElement(ns + "ObligadoEmision", new XElement(ns + "NombreRazon", s.IssuerName), new XElement(ns + "NIF", s.IssuerTaxID)),
                new XElement(ns + "FechaHoraHusoGenEvento", timestamp), new XElement(ns + "TipoEvento", kind), new XElement(ns + "OtrosDatosEvento", description),
                new XElement(ns + "Encadenamiento", new XElement(ns + "PrimerEvento", "S")), new XElement(ns + "TipoHuella", "01"), new XElement(ns + "HuellaEvento", hash)));
        // Returns the unsigned bytes, ready for Sign, with the kind and the embedded hash.
        return (Bytes(root), new FiscalEventRecord(kind, hash));
    }

    /// <summary>The agency's validation address for the QR of a NO VERI*FACTU invoice; test picks its pre-production host.</summary>
    public static Uri QrURL(string nif, string number, string date, long cents, bool test) =>
        new((test ? "https://prewww2.aeat.es" : "https://www2.agenciatributaria.gob.es") + "/wlpl/TIKE-CONT/ValidarQRNoVerifactu?nif=" + Uri.EscapeDataString(nif) +
            "&numserie=" + Uri.EscapeDataString(number) + "&fecha=" + Uri.EscapeDataString(date) + "&importe=" + Uri.EscapeDataString(Util.Decimal(cents)));
}

/// <summary>Enveloped XAdES signatures over a whole record, carrying the signing certificate.</summary>
public static class FiscalSignature {
    /// <summary>
    /// Xades is the namespace of the qualifying properties. Dsig is used for the ds prefix inside
    /// them and to find the Signature element in Verify.
    /// </summary>
    const string Xades = "http://uri.etsi.org/01903/v1.3.2#", Dsig = SignedXml.XmlDsigNamespaceUrl;

    /// <summary>Finds the signed properties while they are still outside the document, as they are when signing.</summary>
    sealed class Signer(XmlDocument document, XmlDocument properties) : SignedXml(document) {
        /// <summary>
        /// SignedXml resolves a '#id' reference in the signed document. During signing the
        /// SignedProperties live only in a separate XmlDocument, so this falls back to that
        /// document and lets the second reference be digested.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) => base.GetIdElement(document, idValue) ?? base.GetIdElement(properties, idValue);
    }

    /// <summary>
    /// Base64 SHA-256 of the certificate's DER bytes; Sign writes it into CertDigest and Verify
    /// compares against it.
    /// </summary>
    static string CertificateDigest(X509Certificate2 certificate) => Convert.ToBase64String(SHA256.HashData(certificate.RawData));

    /// <summary>
    /// Returns UTF-8 bytes without a BOM, with a ds:Signature appended as the last child of the
    /// root. The signature covers the whole record and the signed properties, which name the
    /// certificate and the signingTime string as given.
    /// </summary>
    public static byte[] Sign(byte[] xml, RSA key, X509Certificate2 certificate, string signingTime) {
        // Whitespace is kept so the whole-document digest covers the record exactly as Bytes
        // produced it.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(new MemoryStream(xml));
        // This Id ties the signature, the SignedProperties Id ('-SignedProperties' appended) and
        // the QualifyingProperties Target together.
        var id = "Signature-" + Util.Id();
        // The qualifying properties are built in their own document and reach the output only
        // inside the signature's Object element.
        var qualifying = new XmlDocument { PreserveWhitespace = true };
        var signed = new Signer(document, qualifying) { SigningKey = key };
        signed.Signature.Id = id;
        // Inclusive C14N without comments for SignedInfo, and RSA with SHA-256 for the signature
        // value.
        signed.SignedInfo!.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        // The empty URI references the whole document. The enveloped transform removes the
        // Signature element before digesting, so appending it afterwards does not change this
        // digest.
        var whole = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        whole.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(whole);
        // The signed properties are hashed with exclusive canonicalization, so their digest does not
        // depend on the namespaces of the document they end up in.
        var properties = new Reference("#" + id + "-SignedProperties") { DigestMethod = SignedXml.XmlDsigSHA256Url, Type = "http://uri.etsi.org/01903#SignedProperties" };
        properties.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(properties);
        // Written as a literal string. Only the signing time and the issuer name pass through
        // SecurityElement.Escape, because the Id, digest and serial are built here. The serial
        // bytes are read as an unsigned little-endian integer, so a serial whose top bit is set
        // still prints as a positive decimal.
        qualifying.LoadXml($"<xades:QualifyingProperties xmlns:xades=\"{Xades}\" xmlns:ds=\"{Dsig}\" Target=\"#{id}\"><xades:SignedProperties Id=\"{id}-SignedProperties\"><xades:SignedSignatureProperties>" +
            $"<xades:SigningTime>{SecurityElement.Escape(signingTime)}</xades:SigningTime><xades:SigningCertificate><xades:Cert><xades:CertDigest><ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\"/><ds:DigestValue>{CertificateDigest(certificate)}</ds:DigestValue></xades:CertDigest>" +
            $"<xades:IssuerSerial><ds:X509IssuerName>{SecurityElement.Escape(certificate.Issuer)}</ds:X509IssuerName><ds:X509SerialNumber>{new BigInteger(certificate.GetSerialNumber(), isUnsigned: true)}</ds:X509SerialNumber></xades:IssuerSerial></xades:Cert></xades:SigningCertificate>" +
            "</xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");
        // The QualifyingProperties become the content of a ds:Object inside the signature, where
        // the SignedProperties reference points once the signature is in the document.
        signed.AddObject(new DataObject { Data = qualifying.ChildNodes });
        // KeyInfo carries the certificate, which Verify reads back as the only key it checks
        // against.
        var keyInfo = new KeyInfo(); keyInfo.AddClause(new KeyInfoX509Data(certificate)); signed.KeyInfo = keyInfo;
        // Digests both references, so the qualifying properties and the record must be complete
        // before this call.
        signed.ComputeSignature();
        // The signature XML belongs to another context and is imported before appending. Appending
        // it last fits the enveloped transform, which strips it again when verifying.
        document.DocumentElement!.AppendChild(document.ImportNode(signed.GetXml(), true));
        return System.Text.Encoding.UTF8.GetBytes(document.OuterXml);
    }

    /// <summary>
    /// Throws unless the signature, the reference to the whole document and the one to the signed
    /// properties check against the certificate the document carries, and that certificate is the
    /// one the signed properties name.
    /// </summary>
    public static void Verify(byte[] signed) {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(new MemoryStream(signed));
        // SingleOrDefault throws if the document holds more than one ds:Signature and gives null
        // when there is none, which the next check rejects.
        var element = document.GetElementsByTagName("Signature", Dsig).OfType<XmlElement>().SingleOrDefault();
        Util.Require(element != null, "El registro no está firmado.");
        var signature = new SignedXml(document); signature.LoadXml(element!);
        // The first X.509 certificate in KeyInfo. CheckSignature is called below with
        // verifySignatureOnly true, so this certificate is used only as the key, with no chain or
        // validity check.
        var certificate = signature.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.OfType<X509Certificate2>()).FirstOrDefault();
        // Exactly two references are accepted: one with an empty URI for the whole document and
        // one typed as SignedProperties.
        var references = signature.SignedInfo!.References.OfType<Reference>().ToList();
        var names = new XmlNamespaceManager(document.NameTable); names.AddNamespace("xades", Xades); names.AddNamespace("ds", Dsig);
        // Reads the certificate digest from the signed properties inside this signature. A missing
        // node gives null, which cannot equal the computed digest.
        var digest = element!.SelectSingleNode(".//xades:SignedProperties//xades:CertDigest/ds:DigestValue", names)?.InnerText;
        // The conditions are evaluated left to right, so CheckSignature runs only if the
        // certificate, the references and the digest pass. It recomputes both reference digests
        // and the signature value. The SignedProperties reference now resolves in the document
        // itself, because the Object was appended with the signature.
        Util.Require(certificate != null && references.Count == 2 && references.Any(r => r.Uri == "") && references.Any(r => r.Type == "http://uri.etsi.org/01903#SignedProperties")
            && digest == CertificateDigest(certificate) && signature.CheckSignature(certificate, true), "La firma del registro no es válida.");
    }
}
