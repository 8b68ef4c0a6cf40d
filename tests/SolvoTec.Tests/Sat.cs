/*
 * Loads once, in static fields, the material every test shares: the repository root, the SAT file
 * folder, the catalog package, the XSD sets, the XSLT chain for the original string, a signature
 * verifier and a fixed clock. Field order matters, because Files and PackagePath need Repo, and
 * Verifier needs Chain, so each initializer only uses fields declared above it. MxnInvoice gives
 * the base valid invoice that tests change with `with`, and StampedPpd signs it as PPD and adds a
 * TimbreFiscalDigital to stand for a paid invoice's stamped XML. FixedClock lets validation use a
 * set instant, and Samples reads and edits the pipe-separated TXT samples.
 */
using SolvoTec.Core;
using SolvoTec.Signing;
using SolvoTec.Xml;

namespace SolvoTec.Tests;

/// <summary>SAT's files from ../shared/sat (or SOLVOTEC_SAT), the catCFDI stand-in and the shipped catalog package, loaded once.</summary>
public static class Sat
{
    /// <summary>
    /// Found by walking up from the test binaries, so tests run from any output folder.
    /// </summary>
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// The SOLVOTEC_SAT variable, when set, takes the place of the folder beside the repository.
    /// </summary>
    public static readonly string Files = Environment.GetEnvironmentVariable("SOLVOTEC_SAT") ?? Path.GetFullPath(Path.Combine(Repo, "..", "shared", "sat"));
    public static readonly string PackagePath = Path.Combine(Repo, "SolvoTec.Agent", "artifacts", "sat-analysis", "sat-package.json");
    public static readonly SatCatalogs Catalogs = SatCatalogs.FromJson(File.ReadAllText(PackagePath));
    /// <summary>
    /// Three sets: the CFDI schemas (with catCFDI.xsd read from the repository's stubs folder, not
    /// from the SAT folder), the TimbreFiscalDigital schema, and the Pagos schemas with their
    /// catalog.
    /// </summary>
    public static readonly SatSchemas Schemas = new(
        new Dictionary<string, byte[]> { ["cfdv40-20261013.xsd"] = Read("sat-cache/cfdv40-20261013.xsd"), ["tdCFDI.xsd"] = Read("sat-cache/tdCFDI.xsd"), ["catCFDI.xsd"] = File.ReadAllBytes(Path.Combine(Repo, "stubs", "sat", "catCFDI.xsd")) },
        Read("sat-tfd/TimbreFiscalDigitalv11.xsd"),
        new Dictionary<string, byte[]> { ["Pagos20.xsd"] = Read("sat-payments/Pagos20.xsd"), ["catPagos.xsd"] = Read("sat-payments/catPagos.xsd") });
    public static readonly SatOriginalChain Chain = LoadChain();
    public static readonly SignedXmlVerifier Verifier = new(Chain);
    /// <summary>
    /// A fixed instant, so checks on the samples' dates do not depend on the day the tests run.
    /// </summary>
    public static readonly TimeProvider Clock = new FixedClock(new DateTimeOffset(2026, 6, 15, 18, 0, 0, TimeSpan.Zero));

    public static byte[] Read(string relative) => File.ReadAllBytes(Path.Combine(Files, relative));
    /// <summary>
    /// The password file is trimmed so a trailing newline is not part of the password. Callers
    /// dispose the result.
    /// </summary>
    public static SatTestCsd TestCsd() => new(Read("csd/EKU9003173C9.cer"), Read("csd/EKU9003173C9.key"), File.ReadAllText(Path.Combine(Files, "csd/EKU9003173C9-password.txt")).Trim());

    /// <summary>The valid invoice as PPD, signed with SAT's test CSD and given a TimbreFiscalDigital, as a paid invoice's stamped XML.</summary>
    public static string StampedPpd()
    {
        // The signing service only receives the CSD, and the using scope disposes it when
        // StampedPpd returns.
        using var csd = TestCsd();
        var validator = new InvoiceValidator(Catalogs, Clock);
        // PPD with FormaPago 99, so a payment receipt can later pay this invoice.
        var signed = new TestSigningService(new DraftXmlService(validator, Schemas), Schemas, Chain, csd, Verifier, Clock).Generate(MxnInvoice() with { MetodoPago = "PPD", FormaPago = "99" });
        var doc = System.Xml.Linq.XDocument.Parse(signed.Xml!);
        System.Xml.Linq.XNamespace c = "http://www.sat.gob.mx/cfd/4", t = "http://www.sat.gob.mx/TimbreFiscalDigital";
        // SelloCFD copies the Sello attribute of the signed document, tying the added timbre to
        // this signature.
        doc.Root!.Add(new System.Xml.Linq.XElement(c + "Complemento", new System.Xml.Linq.XElement(t + "TimbreFiscalDigital", new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "tfd", t),
            new System.Xml.Linq.XAttribute("Version", "1.1"), new System.Xml.Linq.XAttribute("UUID", "5A1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D"), new System.Xml.Linq.XAttribute("FechaTimbrado", "2026-06-15T10:05:00"),
            new System.Xml.Linq.XAttribute("RfcProvCertif", "SPR190613I52"), new System.Xml.Linq.XAttribute("SelloCFD", doc.Root.Attribute("Sello")!.Value),
            new System.Xml.Linq.XAttribute("NoCertificadoSAT", "30001000000500003456"), new System.Xml.Linq.XAttribute("SelloSAT", "AAAA"))));
        // Written without added indentation or line breaks.
        return doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    static SatOriginalChain LoadChain()
    {
        var manifest = Read("sat-xslt/manifest.json");
        using var doc = System.Text.Json.JsonDocument.Parse(manifest);
        // Maps each manifest entry's url to the bytes of its local file under sat-xslt.
        // ToDictionary throws if two entries share a url.
        return new SatOriginalChain(manifest, doc.RootElement.GetProperty("files").EnumerateArray()
            .ToDictionary(f => f.GetProperty("url").GetString()!, f => Read("sat-xslt/" + f.GetProperty("file").GetString())));
    }

    static string FindRepo()
    {
        // Stops at the first folder upward that holds SolvoTec.sln. Reaching the file system root
        // throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "SolvoTec.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("SolvoTec.sln");
    }

    /// <summary>A valid MXN income invoice of SAT's test issuer, dated inside the package window.</summary>
    public static Invoice MxnInvoice(string rfc = "EKU9003173C9", string fecha = "2026-06-15T10:00:00") => new(
        "4.0", "I", "MXN", "01", "42501", "PUE", "03", "G03",
        new Party(rfc, "ESCUELA KEMPER URGATE", "601", null!),
        new Party("URE180429TM6", "UNIVERSIDAD ROBOTICA ESPAÑOLA", "601", "86991"),
        [new Concept("01010101", "H87", "Servicio de prueba", "2", "100.00", null!, "02", null,
            new ConceptTaxes([new Tax("200.00", "002", "Tasa", "0.160000", "32.00")]))],
        fecha, null, new ExpectedTotals("200.00", null, "232.00", "32.00", null), "A", "1001");
}

public sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Settable, so a test can move the clock after handing it over.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>The sample TXT files under tests/data, with their dates moved where a test needs it.</summary>
public static class Samples
{
    public static string Text(string name) => File.ReadAllText(Path.Combine(Sat.Repo, "tests", "data", name));
    /// <summary>
    /// ASCII, like the TXT files the readers take. Any non-ASCII character becomes '?'.
    /// </summary>
    public static byte[] Bytes(string text) => System.Text.Encoding.ASCII.GetBytes(text);
    /// <summary>Replaces one field (by record and index) in the sample, every row of that record.</summary>
    public static string With(string text, string record, int field, string value) => string.Join("\r\n", text.Split("\r\n").Select(l =>
        l.StartsWith(record + "|", StringComparison.Ordinal) ? string.Join("|", l.Split('|').Select((f, i) => i == field ? value : f)) : l));
}
