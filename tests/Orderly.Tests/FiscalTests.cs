/*
 * Tests the fiscal record builders and the XML signatures. Each test makes a fresh 2048-bit RSA
 * key and a self-signed certificate valid from five minutes ago to one day ahead, and disposes
 * both afterwards. Every record uses the same fixed timestamp, so the hashes are repeatable.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace Orderly.Tests;

public class FiscalTests : IDisposable
{
    const string Timestamp = "2026-10-06T12:00:00+02:00";
    readonly RSA key = RSA.Create(2048);
    readonly X509Certificate2 certificate;
    readonly FiscalSettings settings = new() { IssuerName = "EMISOR DE PRUEBA", IssuerTaxID = "89890001K", ProducerName = "PRODUCTOR DE PRUEBA", ProducerTaxID = "89890001K" };

    public FiscalTests() =>
        certificate = new CertificateRequest("CN=Orderly prueba efimera", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(1));

    public void Dispose() { certificate.Dispose(); key.Dispose(); }

    [Fact]
    public void AltaHashMatchesTheOfficialExample() =>
        Assert.Equal("3C464DAF61ACB827C65FDA19F352A4E3BDC2C640E9E9FC4CC058073F38F12F60",
            FiscalRecords.AltaHash("89890001K", "12345678/G33", "01-01-2024", "F1", "12.35", "123.45", "", "2024-01-01T19:20:30+01:00"));

    [Fact]
    public void SignedAltaVerifiesUntilAnAmountChanges()
    {
        // 1 200 cents at 10.00 % split into a 10.91 base and 1.09 of tax; the 300 cents without a
        // rate add to the 15.00 total but not to the tax. The hash is built from those 1.09 and
        // 15.00 amounts.
        var proposal = new Proposal { RecipientName = "CLIENTE", RecipientTaxID = "89890002E", Lines = [new FiscalLine { Description = "PRUEBA", Rate = 1_000, UnitGross = 1_200 }, new FiscalLine { Description = "SIN IVA", UnitGross = 300 }] };
        var (document, record) = FiscalRecords.Alta(proposal, settings, "TEST-1", "06-10-2026", Timestamp);
        Assert.Equal(FiscalRecords.AltaHash("89890001K", "TEST-1", "06-10-2026", "F1", "1.09", "15.00", "", Timestamp), record.Hash);
        Assert.Equal((proposal.Id, "TEST-1", DateTimeOffset.Parse(Timestamp)), (record.Id, record.Number, record.Date));
        var text = Encoding.UTF8.GetString(document);
        Assert.Contains("<sum1:TipoImpositivo>10.00</sum1:TipoImpositivo><sum1:BaseImponibleOimporteNoSujeto>10.91</sum1:BaseImponibleOimporteNoSujeto><sum1:CuotaRepercutida>1.09</sum1:CuotaRepercutida>", text);
        Assert.Contains("<sum1:ImporteTotal>15.00</sum1:ImporteTotal>", text);
        Assert.Contains("<sum1:Huella>" + record.Hash + "</sum1:Huella>", text);

        // Verify accepts the signed bytes, and the framework's SignedXml checks the same signature
        // independently against the certificate; true means the signature only, with no chain
        // validation.
        var signed = FiscalSignature.Sign(document, key, certificate, Timestamp);
        FiscalSignature.Verify(signed);
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.LoadXml(Encoding.UTF8.GetString(signed));
        var independent = new SignedXml(xml);
        independent.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        Assert.True(independent.CheckSignature(certificate, true));
        // Changing an amount, or the signed signing time, breaks verification, and an unsigned
        // document is refused.
        Assert.ThrowsAny<Exception>(() => FiscalSignature.Verify(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("15.00", "99.00"))));
        Assert.ThrowsAny<Exception>(() => FiscalSignature.Verify(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace(Timestamp + "</xades:SigningTime>", "2027-01-01T00:00:00+01:00</xades:SigningTime>"))));
        Assert.ThrowsAny<Exception>(() => FiscalSignature.Verify(document));
    }

    [Fact]
    public void EventsStartAndEndOperationOnlyAndAreSigned()
    {
        // Only kinds 01 and 02 are accepted, and different kinds give different hashes.
        var (document, record) = FiscalRecords.Event(settings, "01", Timestamp, "Inicio");
        Assert.Equal("01", record.Kind);
        Assert.Contains("<evt:HuellaEvento>" + record.Hash + "</evt:HuellaEvento>", Encoding.UTF8.GetString(document));
        FiscalSignature.Verify(FiscalSignature.Sign(document, key, certificate, Timestamp));
        Assert.NotEqual(record.Hash, FiscalRecords.Event(settings, "02", Timestamp, "Fin").Item2.Hash);
        Assert.Throws<InvalidOperationException>(() => FiscalRecords.Event(settings, "03", Timestamp, "No admitido"));
    }

    [Fact]
    public void QrAddressEscapesTheSeriesAndPicksTheHost()
    {
        // The slash in the series is escaped as %2F, 1 200 cents become 12.00, and the last
        // argument chooses the host.
        var test = FiscalRecords.QrURL("89890001K", "F/1", "06-10-2026", 1_200, true);
        Assert.Equal("https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu?nif=89890001K&numserie=F%2F1&fecha=06-10-2026&importe=12.00", test.AbsoluteUri);
        Assert.NotEqual(test.Host, FiscalRecords.QrURL("89890001K", "F/1", "06-10-2026", 1_200, false).Host);
    }
}
