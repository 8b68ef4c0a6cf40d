/*
 * Sends an XML document to a remote SOAP stamping service and sorts the reply into a PacReply
 * status. Stamp and Recover both run Invoke and differ only in the operation name, which sets the
 * request element, the SOAPAction header and the expected response element names. Invoke checks
 * the credentials, takes one of the semaphore slots shared by every call on the instance, posts
 * the document base64-encoded in an envelope and parses the answer. Dispose releases both the
 * semaphore and the HttpClient given to the constructor.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SolvoTec.Pac;

public sealed record FinkokCredentials(string User, string Password);

// Opt-in, test-only transport against the provider's demo stamping service.
public sealed class FinkokDemoClient : IFinkokDemoPac, ISandboxStampClient, IDisposable
{
    public const string Endpoint = "https://demo-facturacion.finkok.com/servicios/soap/stamp";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Ns = "http://facturacion.finkok.com/stamp";
    private static readonly XNamespace Types = "apps.services.soap.core.views";
    /// <summary>
    /// Disposed by Dispose even though the caller supplies it, so it must not be shared with code
    /// that outlives this client.
    /// </summary>
    private readonly HttpClient http;
    private readonly FinkokCredentials credentials;
    public string Provider => "Finkok-demo";
    public FinkokDemoClient(HttpClient http, FinkokCredentials credentials)
    {
        this.http = http;
        this.credentials = credentials;
    }

    /// <summary>
    /// With redirects off, a 3xx answer comes back as is and Invoke treats it as a non-success
    /// outcome-unknown.
    /// </summary>
    public static HttpClient CreateHttpClient() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    })
    {
        // When this elapses, SendAsync throws a cancellation exception that Invoke maps to
        // FINKOK_TRANSPORT_UNCERTAIN.
        Timeout = TimeSpan.FromSeconds(60),
        MaxResponseContentBufferSize = 4_194_304
    };

    public Task<PacReply> Stamp(string xml, CancellationToken ct) => Invoke(xml, "stamp", ct);
    public Task<PacReply> Recover(string xml, CancellationToken ct) => Invoke(xml, "stamped", ct);

    private async Task<PacReply> Invoke(string xml, string operation, CancellationToken ct)
    {
        // Returns before the semaphore is taken, so no slot is held and none is released.
        if (string.IsNullOrWhiteSpace(credentials.User) || string.IsNullOrWhiteSpace(credentials.Password))
            return new("not-submitted", Code: "FINKOK_CREDENTIALS_MISSING");
        // The wait sits outside the try whose finally releases, so a slot that was never acquired
        // is never released.
        try { await submissions.WaitAsync(ct); }
        catch (OperationCanceledException) { return new("not-submitted", Code: "FINKOK_CANCELLED_BEFORE_SUBMIT"); }
        try
        {
            var body = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(Ns + operation,
                    new XElement(Ns + "xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(xml))),
                    new XElement(Ns + "username", credentials.User),
                    new XElement(Ns + "password", credentials.Password)))));
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(body.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", $"\"{operation}\"");
            using var response = await http.SendAsync(request, ct);
            var status = (int)response.StatusCode;
            // A non-2xx reply does not show whether the document was stamped, so it is
            // outcome-unknown rather than rejected.
            if (!response.IsSuccessStatusCode)
                return new("outcome-unknown", status, Code: "FINKOK_HTTP_UNCERTAIN");
            string raw = await response.Content.ReadAsStringAsync(ct);
            // DTDs are refused, no external resources are resolved, and the character cap matches
            // the response buffer cap.
            using var reader = XmlReader.Create(new StringReader(raw),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_194_304 });
            var doc = XDocument.Load(reader);
            var rootBody = doc.Root?.Name == Soap + "Envelope" ? doc.Root.Element(Soap + "Body") : null;
            // For "stamp" this looks for stampResponse and then stampResult in Ns, while the
            // result's children are read from the Types namespace.
            var result = rootBody?.Element(Ns + operation + "Response")?.Element(Ns + operation + "Result");
            if (result is null) return new("outcome-unknown", status, Code: "FINKOK_SOAP_UNCERTAIN");
            static string? Child(XElement r, string name) => r.Element(Types + name)?.Value;
            var xmlB64 = Child(result, "xml");
            var uuid = Child(result, "UUID");
            if (!string.IsNullOrWhiteSpace(xmlB64)) return new("received", status, xmlB64, uuid);
            // Code 307 keeps the outcome unknown and carries the UUID for recovery; any other
            // well-formed code (ASCII letters, digits and underscores, 1 to 40 characters)
            // is a rejection; everything else is outcome-unknown.
            var incidencias = result.Element(Types + "Incidencias")?.Elements(Types + "Incidencia").ToArray() ?? [];
            // Only the first Incidencia is read. A code such as "ab_1" gives rejected, while "30
            // 1" contains a space and falls through to FINKOK_EMPTY_XML.
            var code = incidencias.FirstOrDefault()?.Element(Types + "CodigoError")?.Value;
            if (code == "307") return new("outcome-unknown", status, Code: "307", Uuid: uuid);
            if (code is { Length: > 0 and <= 40 } && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                return new("rejected", status, Code: code);
            return new("outcome-unknown", status, Code: "FINKOK_EMPTY_XML");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or XmlException or InvalidOperationException)
        {
            // No status is set because the failure may come before any response. A cancellation
            // after the request was sent also ends here.
            return new("outcome-unknown", Code: "FINKOK_TRANSPORT_UNCERTAIN");
        }
        finally { submissions.Release(); }
    }

    public void Dispose() { submissions.Dispose(); http.Dispose(); }
    /// <summary>
    /// Limits each instance to four submissions in flight. Further calls wait in Invoke until a
    /// slot is released.
    /// </summary>
    private readonly SemaphoreSlim submissions = new(4, 4);
}
