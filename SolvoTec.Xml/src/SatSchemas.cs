/*
 * Checks caller-supplied CFDI 4.0 schema bytes against fixed SHA-256 values, then compiles them
 * twice. One set is official; in the other, Comprobante's Sello, Certificado and NoCertificado are
 * made optional. Both compilations resolve imports only from the verified bytes, keyed by URL, and
 * the resolver is removed once compiling is done. ValidateUnsigned runs an XML against both sets
 * and adds its own root and signing-attribute checks. A draft that omits the signing attributes
 * can therefore pass structurally while still failing the official set.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;

namespace SolvoTec.Xml;

/// <summary>
/// Line and Position are 0 when an issue has no location, as with the root and signing checks.
/// </summary>
public sealed record XsdIssue(string Code, string Severity, string Message, int Line, int Position);
public sealed record XsdReport(bool Valid, IReadOnlyList<XsdIssue> Issues);
/// <summary>
/// For a draft without the signing attributes, FullXsdValid is false because the official set
/// requires them, so UnsignedStructureValid is the flag that decides acceptance.
/// </summary>
public sealed record DraftSchemaReport(
    bool FullXsdValid,
    bool UnsignedStructureValid,
    IReadOnlyList<string> PendingAttributes,
    IReadOnlyList<string> DraftSchemaAdjustments,
    XsdReport Official,
    XsdReport UnsignedStructure);

/// <summary>SAT CFDI 4.0 schemas compiled in memory. Draft mode makes the signing attributes optional in a separately read copy; the official set keeps them required.</summary>
public sealed class SatSchemas
{
    public const string CfdiNamespace = "http://www.sat.gob.mx/cfd/4";
    public const string PackageId = "sat-cfdi40-xsd-2489b5b5-6c58936c-b3b81fe4";
    /// <summary>
    /// Order matters: the first entry is the main schema that Compile reads and edits, and the
    /// others are reached only through the resolver.
    /// </summary>
    public static ImmutableArray<SchemaResource> Resources { get; } = [
        new("cfdv40-20261013.xsd", "http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd", "865270E48B3D1D64366305D557F602FB8D6999DD302B52E3B08E1BEC750F4489"),
        new("catCFDI.xsd", "http://www.sat.gob.mx/sitio_internet/cfd/catalogos/catCFDI.xsd", "6F0CD1AE44715823E2E85B8FF7F505C364A8817A2B7F18B039F70D8FB8156AC9"),
        new("tdCFDI.xsd", "http://www.sat.gob.mx/sitio_internet/cfd/tipoDatos/tdCFDI/tdCFDI.xsd", "B3B81FE4017B95D5477F23A32F47E8B0571683CFDDFFF1330508C75E02B504CD")
    ];
    /// <summary>
    /// The same list drives the draft relaxation in Compile and the presence check in
    /// ValidateUnsigned.
    /// </summary>
    public static ImmutableArray<string> SigningAttributes { get; } = ["Sello", "Certificado", "NoCertificado"];
    public static SchemaResource TimbreResource { get; } = new("TimbreFiscalDigitalv11.xsd", "http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigitalv11.xsd", "BA3BD7A2F07510B20D44E342414A795E8C5FF3AB721240CB1159C8EA7486F0CE");
    public static ImmutableArray<SchemaResource> PaymentResources { get; } = [
        new("Pagos20.xsd", "http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd", "70578038C48E2764F11BB4D53D77D937A856665F6F40F095AFE38E050FE7451F"),
        new("catPagos.xsd", "http://www.sat.gob.mx/sitio_internet/cfd/catalogos/Pagos/catPagos.xsd", "72DBAA6E3D6518AC26B1D6A03F44BF4280A4BF1E0361C926BDC714CD3DB1DBD6")
    ];
    readonly XmlSchemaSet official;
    readonly XmlSchemaSet unsigned;

    /// <summary>
    /// The three core files are required, while the timbre and payment schemas are optional but
    /// must match their hashes when given. Any missing file or mismatch throws InvalidDataException
    /// before anything is compiled.
    /// </summary>
    public SatSchemas(IReadOnlyDictionary<string, byte[]> sourceFiles, byte[]? timbreSchema = null, IReadOnlyDictionary<string, byte[]>? paymentSchemas = null)
    {
        var sources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var resource in Resources)
        {
            if (!sourceFiles.TryGetValue(resource.FileName, out var data)) throw new InvalidDataException($"Falta recurso XSD: {resource.FileName}");
            // The hash is computed on the copy that gets stored, so later changes to the caller's
            // array cannot alter verified bytes.
            var copy = data.ToArray();
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(copy)), resource.Sha256, StringComparison.Ordinal))
                throw new InvalidDataException($"Integridad XSD incorrecta: {resource.FileName}");
            // Sources are keyed by URL because that absolute URI is what the resolver is asked
            // for.
            sources.Add(resource.Url, copy);
        }
        if (timbreSchema is not null)
        {
            if (Convert.ToHexString(SHA256.HashData(timbreSchema)) != TimbreResource.Sha256)
                throw new InvalidDataException("Integridad XSD del timbre incorrecta.");
            sources.Add(TimbreResource.Url, timbreSchema.ToArray());
        }
        if (paymentSchemas is not null)
        {
            foreach (var resource in PaymentResources)
                if (!paymentSchemas.TryGetValue(resource.FileName, out var data) || Convert.ToHexString(SHA256.HashData(data)) != resource.Sha256)
                    throw new InvalidDataException($"Integridad XSD de pagos incorrecta: {resource.FileName}");
                else sources.Add(resource.Url, data.ToArray());
        }
        // Each Compile call reads its own schema object, so relaxing the draft copy leaves the
        // official set's attributes required.
        official = Compile(sources, draft: false);
        unsigned = Compile(sources, draft: true);
    }

    /// <summary>
    /// DTDs are rejected, and no external resolution happens. Documents are capped at 8,388,608 (8
    /// × 1024 × 1024) characters and entity expansion at 1024 characters.
    /// </summary>
    static XmlReaderSettings SafeReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = 8_388_608,
        MaxCharactersFromEntities = 1024
    };

    static XmlSchemaSet Compile(Dictionary<string, byte[]> sources, bool draft)
    {
        var errors = new List<string>();
        // The constructor guarantees this entry exists.
        using var first = new MemoryStream(sources[Resources[0].Url], writable: false);
        using var xmlReader = XmlReader.Create(first, SafeReaderSettings(), Resources[0].Url);
        XmlSchema schema = XmlSchema.Read(xmlReader, (_, e) => errors.Add(e.Message))
            ?? throw new InvalidDataException("XSD principal vacío.");
        if (draft)
        {
            // Single throws if Comprobante is missing or declared twice, and a non-complex type is
            // rejected, so an unexpected schema shape stops compilation rather than being relaxed.
            var comprobante = schema.Items.OfType<XmlSchemaElement>().Single(e => e.Name == "Comprobante").SchemaType as XmlSchemaComplexType ?? throw new InvalidDataException("Tipo de Comprobante inesperado.");
            foreach (var name in SigningAttributes)
            {
                var attr = comprobante.Attributes.OfType<XmlSchemaAttribute>().Single(a => a.Name == name);
                // Each attribute must start out required, otherwise the draft set would not differ
                // from the official set in the way DraftSchemaAdjustments reports.
                if (attr.Use != XmlSchemaUse.Required) throw new InvalidDataException("Requisito de firma XSD inesperado.");
                attr.Use = XmlSchemaUse.Optional;
            }
        }
        var set = new XmlSchemaSet { XmlResolver = new MemoryOnlyResolver(sources) };
        set.ValidationEventHandler += (_, e) => errors.Add(e.Message);
        set.Add(schema);
        // The timbre schema is added only when the constructor received it.
        if (sources.TryGetValue(TimbreResource.Url, out var timbre))
        {
            using var stream = new MemoryStream(timbre, false);
            using var reader = XmlReader.Create(stream, SafeReaderSettings(), TimbreResource.Url);
            set.Add(XmlSchema.Read(reader, (_, e) => errors.Add(e.Message)));
        }
        // Only Pagos20 is read directly; catPagos can be loaded only through the resolver by its
        // URL.
        if (sources.TryGetValue(PaymentResources[0].Url, out var payment))
        {
            using var stream = new MemoryStream(payment, false);
            using var reader = XmlReader.Create(stream, SafeReaderSettings(), PaymentResources[0].Url);
            set.Add(XmlSchema.Read(reader, (_, e) => errors.Add(e.Message)));
        }
        set.Compile();
        // Any message from reading or compiling, warnings included, fails the whole package.
        if (errors.Count > 0 || !set.IsCompiled) throw new InvalidDataException("No se pudo compilar el paquete XSD verificado.");
        // With the resolver cleared, the compiled set keeps only what was loaded here.
        set.XmlResolver = null;
        return set;
    }
    /// <summary>
    /// Any URI outside the verified sources throws XmlException, which fails compilation;
    /// credentials are ignored.
    /// </summary>
    sealed class MemoryOnlyResolver(Dictionary<string,byte[]> sources)
        : XmlResolver { public override ICredentials? Credentials { set { } }
            public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn) =>
                sources.TryGetValue(absoluteUri.AbsoluteUri, out var data) ? new MemoryStream(data, false)
                : throw new XmlException("Importación XSD fuera del paquete autorizado.");
        }
    public XsdReport ValidateOfficial(string xml) => Validate(xml, official);
    /// <summary>
    /// Both sets run on the same text. For example, a draft carrying none of the three attributes
    /// yields FullXsdValid false and pending Sello, Certificado and NoCertificado. It is accepted
    /// only if the draft set reports no issues.
    /// </summary>
    public DraftSchemaReport ValidateUnsigned(string xml)
    {
        var fullSchema = Validate(xml, official);
        var structural = Validate(xml, unsigned);
        var pending = new List<string>();
        var localIssues = new List<XsdIssue>();
        // A plain second reader inspects only the root. A wrong root is one error, each signing
        // attribute present is an error, and each absent one is pending. Malformed XML is ignored
        // here because Validate has already reported it as XML_PARSE.
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), SafeReaderSettings());
            reader.MoveToContent();
            if (reader.LocalName != "Comprobante" || reader.NamespaceURI != CfdiNamespace)
                localIssues.Add(new("XML_PROFILE_ROOT", "Error", "Se requiere cfdi:Comprobante versión 4.0.", 0, 0));
            else foreach (var name in SigningAttributes)
                if (reader.GetAttribute(name) is null) pending.Add(name);
                else localIssues.Add(new("XML_SIGNING_OUT_OF_SCOPE", "Error", $"El borrador debe omitir {name}.", 0, 0));
        }
        catch (XmlException) { }
        // Local issues force the structural result invalid even when the draft set accepted the
        // XML, for instance a draft that includes Sello.
        if (localIssues.Count > 0)
            structural = structural with { Valid = false, Issues = [.. structural.Issues, .. localIssues] };
        // DraftSchemaAdjustments lists all three relaxations whatever the input.
        return new DraftSchemaReport(
            fullSchema.Valid,
            structural.Valid,
            pending,
            [.. SigningAttributes.Select(n => $"Comprobante/@{n}: required -> optional, solo en memoria para borrador")],
            fullSchema,
            structural);
    }
    /// <summary>
    /// Reading to the end drives validation. Errors and warnings alike become issues, so a single
    /// warning makes Valid false.
    /// </summary>
    static XsdReport Validate(string xml, XmlSchemaSet schemas)
    {
        var issues = new List<XsdIssue>();
        var settings = SafeReaderSettings();
        settings.Schemas = schemas;
        settings.ValidationType = ValidationType.Schema;
        settings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings | XmlSchemaValidationFlags.ProcessIdentityConstraints;
        settings.ValidationEventHandler += (_, e) => issues.Add(new("XSD_VALIDATION", e.Severity.ToString(), e.Message, e.Exception?.LineNumber ?? 0, e.Exception?.LinePosition ?? 0));
        // A parse failure or thrown validation exception ends reading and adds one final issue,
        // and issues collected before it are kept.
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            while (reader.Read()) { }
        }
        catch (XmlException e) { issues.Add(new("XML_PARSE", "Error", "XML mal formado, DTD prohibido o límite de lectura excedido.", e.LineNumber, e.LinePosition)); }
        catch (XmlSchemaValidationException e) { issues.Add(new("XSD_VALIDATION", "Error", e.Message, e.LineNumber, e.LinePosition)); }
        return new(issues.Count == 0, issues);
    }
}
