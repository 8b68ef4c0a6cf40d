/*
 * Submits CFDI XML to a sandbox stamping service, finds the UUID of an already stamped document by
 * searching stamped records for its seal, and downloads a stamped XML by UUID. Failures are
 * returned as reply objects with a status string and a reason code rather than thrown, and the
 * status separates "not-submitted" from "outcome-unknown" so that a caller can tell whether a
 * request may have reached the service. All three operations share one cached bearer token and one
 * semaphore of four slots, and each fetches its token while holding a slot. FindUuid returns a
 * UUID string in the "D" format that Recover takes as its input.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SolvoTec.Pac;

public sealed class SwSandboxClient : ISandboxStampClient, IDisposable
{
    public const string Origin = "https://services.test.sw.com.mx";
    /// <summary>
    /// FindUuid reads at most this many records per page across MaxSearchPages pages, which caps a
    /// search at 200 records.
    /// </summary>
    public const int SearchPageSize = 50;
    public const int MaxSearchPages = 4;
    public const string RecoveryOrigin = "https://api.test.sw.com.mx";
    /// <summary>
    /// Recover downloads stamped XML only from this host, over https.
    /// </summary>
    public const string DownloadHost = "smarter-datawarehouse-storage-test.s3.amazonaws.com";
    private readonly HttpClient _http;
    private readonly SwCredentials _credentials;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Makes token refresh one caller at a time, so callers arriving together share a single
    /// authentication request.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// Limits Stamp, FindUuid and Recover together to four concurrent operations.
    /// </summary>
    private readonly SemaphoreSlim _submissions = new(4, 4);
    private string? _token;
    /// <summary>
    /// Has meaning only while _token is non-null.
    /// </summary>
    private DateTimeOffset _expiration;

    public SwSandboxClient(HttpClient http, SwCredentials credentials, TimeProvider clock)
    {
        _http = http;
        _credentials = credentials;
        _clock = clock;
    }

    public string Provider => "SW";

    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches the caller as-is; Stamp treats it as an
    /// uncertain outcome. Response bodies are buffered up to 4 MiB.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
        {
            Timeout = TimeSpan.FromSeconds(60),
            MaxResponseContentBufferSize = 4 * 1024 * 1024
        };
    }

    /// <summary>
    /// Returns the cached token while more than two minutes of its lifetime remain, and otherwise
    /// authenticates again. It returns null on a non-2xx reply, a status other than "success", or a
    /// blank token, and the old cached values are left unchanged. A missing property throws
    /// KeyNotFoundException to the caller.
    /// </summary>
    private async Task<string?> Token(CancellationToken ct)
    {
        await _tokenLock.WaitAsync(ct);
        try
        {
            if (_token is not null && _expiration > _clock.GetUtcNow().AddMinutes(2)) return _token;
            using var request = new HttpRequestMessage(HttpMethod.Post, Origin + "/v2/security/authenticate")
            {
                Content = JsonContent.Create(new { user = _credentials.User, password = _credentials.Password })
            };
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (document.RootElement.GetProperty("status").GetString() != "success") return null;
            var data = document.RootElement.GetProperty("data");
            var value = data.GetProperty("token").GetString();
            if (string.IsNullOrWhiteSpace(value)) return null;
            // A lifetime of five minutes is used when expires_in is absent or is not an integer.
            _expiration = _clock.GetUtcNow().AddMinutes(5);
            // A value above 1,000,000,000 is read as absolute Unix seconds. A smaller value is
            // relative and is clamped to 0–7200, so 9000 gives two hours. Any lifetime under two
            // minutes makes the next call authenticate again.
            if (data.TryGetProperty("expires_in", out var expiresIn) && expiresIn.TryGetInt64(out var seconds)) _expiration = seconds > 1_000_000_000
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : _clock.GetUtcNow().AddSeconds(Math.Clamp(seconds, 0, 7200));
            _token = value;
            return _token;
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Cancellation while waiting for a slot returns "not-submitted" because nothing has been sent.
    /// </summary>
    public async Task<PacReply> Stamp(string xml, CancellationToken ct)
    {
        try { await _submissions.WaitAsync(ct); }
        catch (OperationCanceledException) { return new PacReply("not-submitted", null, null, null, "SW_CANCELLED_BEFORE_SUBMIT", null); }
        try { return await StampCore(xml, ct); }
        finally { _submissions.Release(); }
    }

    private async Task<PacReply> StampCore(string xml, CancellationToken ct)
    {
        string? bearer;
        // Authentication fails before the XML is sent, so both failure paths report
        // "not-submitted".
        try { bearer = await Token(ct); }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentOutOfRangeException)
        { return new PacReply("not-submitted", null, null, null, "SW_AUTH_UNAVAILABLE", null); }
        if (bearer is null) return new PacReply("not-submitted", null, null, null, "SW_AUTH_REJECTED", null);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Origin + "/cfdi33/stamp/v4/");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var form = new MultipartFormDataContent();
            // The XML goes as UTF-8 bytes in a multipart part named "xml".
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(xml));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            form.Add(content, "xml", "cfdi-prueba.xml");
            request.Content = form;
            using var response = await _http.SendAsync(request, ct);
            // A 5xx or 3xx reply may or may not mean a stamp was made, so it is reported as
            // "outcome-unknown". A 4xx reply falls through and its body is parsed as a rejection.
            if ((int)response.StatusCode >= 500 || ((int)response.StatusCode is >= 300 and < 400))
                return new PacReply("outcome-unknown", (int)response.StatusCode, null, null, "SW_UNCERTAIN_RESPONSE", null);
            // A body that is not JSON throws JsonException, which the catch below reports as
            // uncertain.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;
            // Success needs both a body status of "success" and a 2xx code. A "success" body with
            // a 4xx code is treated as a rejection.
            if (root.TryGetProperty("status", out var body) && body.GetString() == "success" && response.IsSuccessStatusCode)
            {
                // A missing cfdi property throws and is reported as uncertain, while a missing
                // uuid property only gives a null UUID.
                var data = root.GetProperty("data");
                return new PacReply("received", (int)response.StatusCode,
                    data.GetProperty("cfdi").GetString(),
                    data.TryGetProperty("uuid", out var uuid) ? uuid.GetString() : null, null, null);
            }
            var message = root.TryGetProperty("message", out var providerMessage) ? providerMessage.GetString() : null;
            var detail = root.TryGetProperty("messageDetail", out var providerDetail) && providerDetail.ValueKind == JsonValueKind.String
                ? providerDetail.GetString() : null;
            // Joins the non-empty message and detail with " | ", then masks the user name
            // (ignoring case), the password and the token before the text is returned, and cuts
            // the result to 2048 characters.
            var safe = string.Join(" | ", new[] { message, detail }.Where(s => !string.IsNullOrEmpty(s)))
                .Replace(_credentials.User, "[REDACTED]", StringComparison.OrdinalIgnoreCase)
                .Replace(_credentials.Password, "[REDACTED]", StringComparison.Ordinal)
                .Replace(bearer, "[REDACTED]", StringComparison.Ordinal);
            if (safe.Length > 2048) safe = safe[..2048];
            // Takes a leading "CFDI" code or a leading number of 3–5 digits. "CFDI40102 ..." gives
            // "CFDI40102" and "401 ..." gives "401". "123456 ..." gives nothing, because no 3–5
            // digit prefix is followed by a word boundary.
            var code = Regex.Match(message ?? "", "^(CFDI[A-Z0-9]+|[0-9]{3,5})(?=\\b|\\s|$)").Value;
            // Without a code, a message of at most 80 characters made only of ASCII letters,
            // digits, '-', '.' or '_' becomes the code; any other message gives SW_REJECTED.
            return new PacReply("rejected", (int)response.StatusCode, null, null,
                code.Length > 0 ? code : message is { Length: <= 80 } && message.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? message : "SW_REJECTED", safe);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        { return new PacReply("outcome-unknown", null, null, null, "SW_TRANSPORT_UNCERTAIN", null); }
    }

    /// <summary>
    /// Also disposes the HttpClient passed to the constructor.
    /// </summary>
    public void Dispose() { _tokenLock.Dispose(); _submissions.Dispose(); _http.Dispose(); }

    /// <summary>
    /// Reads seal, certificate number, issuer and receiver RFC and Fecha from the submitted
    /// document, then pages through stamped records within a date window around Fecha and the
    /// submission time. A record counts as a match only by its seal. The complete flag is true only
    /// when the whole window was scanned.
    /// </summary>
    public async Task<UuidDiscovery> FindUuid(string submitted, DateTime? submittedAtUtc, CancellationToken ct)
    {
        using var discovery = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole search, paging included, gets 30 seconds. A timeout or a caller cancellation
        // lands in the final catch as SW_SEARCH_UNAVAILABLE.
        discovery.CancelAfter(TimeSpan.FromSeconds(30));
        ct = discovery.Token;
        var pages = 0;
        var records = 0;
        // Builds a failure result carrying the page and record counts reached so far.
        UuidDiscovery Case(string code, bool complete = false) => new("sw-seal-search", null, pages, records, complete, code);
        try
        {
            using var input = new StringReader(submitted);
            // DTDs are refused and input is capped at 4M characters. A parse failure throws
            // XmlException, which is caught as SW_SEARCH_UNAVAILABLE.
            using var reader = XmlReader.Create(input, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4 * 1024 * 1024 });
            var comprobante = XDocument.Load(reader).Root;
            var ns = (XNamespace)"http://www.sat.gob.mx/cfd/4";
            // Only a version 4.0 Comprobante root in the CFDI 4 namespace is searched.
            if (comprobante?.Name != ns + "Comprobante" || comprobante.Attribute("Version")?.Value != "4.0") return Case("SW_SEARCH_INPUT");
            var seal = comprobante.Attribute("Sello")?.Value;
            var certificate = comprobante.Attribute("NoCertificado")?.Value;
            var issuer = comprobante.Element(ns + "Emisor")?.Attribute("Rfc")?.Value;
            var receiver = comprobante.Element(ns + "Receptor")?.Attribute("Rfc")?.Value;
            if (string.IsNullOrWhiteSpace(seal) || string.IsNullOrWhiteSpace(certificate) || string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(receiver)) return Case("SW_SEARCH_INPUT");
            // Fecha must match exactly, with no fraction or offset, and is parsed with an
            // unspecified kind.
            if (!DateTime.TryParseExact(comprobante.Attribute("Fecha")?.Value, @"yyyy-MM-dd\THH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var issued)) return Case("SW_SEARCH_INPUT");
            // Issued on day D at any time, the window runs from D-1 00:00:00 to D+1 23:59:59.
            var begin = issued.Date.AddDays(-1);
            var end = issued.Date.AddDays(2).AddSeconds(-1);
            // The submission time is converted to Mexico central time, and the window is widened
            // to include the day before and after that date as well.
            if (submittedAtUtc is { } submittedValue)
            {
                var utc = DateTime.SpecifyKind(submittedValue, DateTimeKind.Utc);
                var mexico = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time (Mexico)"));
                if (begin > mexico.Date.AddDays(-1)) begin = mexico.Date.AddDays(-1);
                if (end < mexico.Date.AddDays(2).AddSeconds(-1)) end = mexico.Date.AddDays(2).AddSeconds(-1);
            }
            // Issued on day D and submitted on D+6, the window is D-1 to D+7 23:59:59, which is
            // just under nine days and over the limit.
            if (end - begin > TimeSpan.FromDays(7)) return Case("SW_SEARCH_WINDOW_LIMIT");
            // One slot is held for the entire paging loop. Cancellation while waiting is caught by
            // the outer catch.
            await _submissions.WaitAsync(ct);
            try
            {
                var bearer = await Token(ct);
                if (bearer is null) return Case("SW_AUTH_REJECTED");
                int? firstPages = null;
                int? firstTotal = null;
                var matches = new HashSet<Guid>();
                for (var page = 1; page <= MaxSearchPages; page++)
                {
                    // Window bounds are sent as offset-free local times, escaped for the query
                    // string.
                    var query = "startDate=" + Uri.EscapeDataString(begin.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture))
                        + "&endDate=" + Uri.EscapeDataString(end.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture))
                        + "&page=" + page + "&perPage=" + SearchPageSize;
                    using var request = new HttpRequestMessage(HttpMethod.Get, RecoveryOrigin + "/datawarehouse/v1/live?" + query);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    using var response = await _http.SendAsync(request, ct);
                    // A page is counted even when its request fails.
                    pages++;
                    if (!response.IsSuccessStatusCode) return Case("SW_SEARCH_HTTP");
                    using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    var root = document.RootElement;
                    if (root.GetProperty("status").GetString() != "success") return Case("SW_SEARCH_STATUS");
                    var data = root.GetProperty("data");
                    var meta = data.GetProperty("metaData");
                    var currentPage = meta.GetProperty("page").GetInt32();
                    var pageSize = meta.GetProperty("perPage").GetInt32();
                    var pageCount = meta.GetProperty("pageCount").GetInt32();
                    var totalCount = meta.GetProperty("totalCount").GetInt32();
                    // The expected page count comes from totalCount; pageCount is only checked to
                    // be non-negative. A total of 120 gives 3 pages: pages 1 and 2 must hold 50
                    // records and page 3 must hold 20. A total of 0 expects an empty page 1 and
                    // ends as no match.
                    var computedPages = (int)Math.Ceiling(totalCount / (decimal)SearchPageSize);
                    var pageRecords = data.GetProperty("records");
                    var count = pageRecords.GetArrayLength();
                    // Rejects a page whose number or size differs from the request, whose counts
                    // are negative, that holds more than 50 records, or whose total has changed
                    // since the first page.
                    if (currentPage != page || pageSize != SearchPageSize || pageCount < 0 || totalCount < 0 || count > SearchPageSize || firstPages is not null && (firstPages != computedPages || firstTotal != totalCount)) return Case("SW_SEARCH_PAGINATION_UNSTABLE");
                    firstPages = computedPages;
                    firstTotal = totalCount;
                    records += count;
                    // A total above 200 cannot be scanned fully within MaxSearchPages, so the
                    // search stops here.
                    if (computedPages > MaxSearchPages || totalCount > SearchPageSize * MaxSearchPages) return Case("SW_SEARCH_LIMIT");
                    if (count != (page < computedPages ? SearchPageSize : totalCount - (page - 1) * SearchPageSize)) return Case("SW_SEARCH_PAGINATION_UNSTABLE");
                    foreach (var record in pageRecords.EnumerateArray())
                    {
                        string? Text(string name) => record.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                        // A record with the same seal but a different issuer, receiver or
                        // certificate is an error, not a skip.
                        if (Text("selloCFD") != seal) continue;
                        if (Text("emisorRfc") != issuer || Text("receptorRfc") != receiver || Text("numeroCertificado") != certificate) return Case("SW_SEARCH_IDENTITY_MISMATCH");
                        // The UUID must be non-empty and in the hyphenated "D" form.
                        if (!Guid.TryParseExact(Text("uuid"), "D", out var uuid) || uuid == Guid.Empty) return Case("SW_SEARCH_UUID_INVALID");
                        // Seeing the same UUID twice means records shifted between pages.
                        if (!matches.Add(uuid)) return Case("SW_SEARCH_PAGINATION_UNSTABLE");
                        // Two different UUIDs for one seal cannot be resolved.
                        if (matches.Count > 1) return Case("SW_SEARCH_AMBIGUOUS");
                    }
                    // After the last expected page, exactly one match is returned as found. No
                    // match gives SW_SEARCH_NO_MATCH with complete set, because every record in
                    // the window was seen.
                    if (page >= computedPages) return matches.Count == 1 ? new UuidDiscovery("sw-seal-search", matches.Single().ToString("D"), pages, records, true, null) : Case("SW_SEARCH_NO_MATCH", true);
                }
                return Case("SW_SEARCH_LIMIT");
            }
            finally { _submissions.Release(); }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentOutOfRangeException or XmlException or FormatException or OverflowException) { return Case("SW_SEARCH_UNAVAILABLE"); }
    }

    /// <summary>
    /// Looks up the record for the UUID, then downloads its XML from the URL given in urlXml.
    /// </summary>
    public async Task<RecoveryReply> Recover(Guid uuid, CancellationToken ct)
    {
        var id = uuid.ToString("D");
        try
        {
            // Unlike Stamp, cancellation while waiting here reports "outcome-unknown" through the
            // catch.
            await _submissions.WaitAsync(ct);
            try
            {
                var bearer = await Token(ct);
                if (bearer is null) return new RecoveryReply("outcome-unknown", null, null, null, "SW_AUTH_REJECTED");
                using var request = new HttpRequestMessage(HttpMethod.Get, RecoveryOrigin + "/datawarehouse/v1/live/" + id);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var response = await _http.SendAsync(request, ct);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return new RecoveryReply("not-found", null, null, null, "SW_RECOVERY_NOT_FOUND");
                if (!response.IsSuccessStatusCode) return new RecoveryReply("outcome-unknown", null, null, null, "SW_RECOVERY_HTTP");
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var root = document.RootElement;
                // The record is the first array entry whose uuid equals the id, ignoring case. A
                // status other than "success", a non-array records value or no equal entry leaves
                // a default element, which is reported as not-found.
                var record = root.GetProperty("status").GetString() == "success" && root.GetProperty("data").GetProperty("records") is { ValueKind: JsonValueKind.Array } found
                    ? found.EnumerateArray().FirstOrDefault(r => r.TryGetProperty("uuid", out var value) && string.Equals(value.GetString(), id, StringComparison.OrdinalIgnoreCase)) : default;
                if (record.ValueKind != JsonValueKind.Object) return new RecoveryReply("not-found", null, null, null, "SW_RECOVERY_NOT_FOUND");
                var statusSat = record.TryGetProperty("statusSAT", out var status) ? status.GetString() : null;
                // Only an https address on the sandbox download host is followed; anything else is
                // refused without downloading.
                if (!Uri.TryCreate(record.TryGetProperty("urlXml", out var url) ? url.GetString() : null, UriKind.Absolute, out var source) || source.Scheme != Uri.UriSchemeHttps || source.Host != DownloadHost)
                    return new RecoveryReply("refused", null, id, statusSat, "SW_RECOVERY_URL_REFUSED");
                // The download sends no bearer header. A redirect is not followed and counts as a
                // failed download.
                using var download = await _http.GetAsync(source, ct);
                if (!download.IsSuccessStatusCode) return new RecoveryReply("outcome-unknown", null, id, statusSat, "SW_RECOVERY_DOWNLOAD");
                var xml = await download.Content.ReadAsStringAsync(ct);
                // The check counts characters after decoding; the client's 4 MiB buffer already
                // bounds the bytes read.
                if (xml.Length > 4 * 1024 * 1024) return new RecoveryReply("outcome-unknown", null, id, statusSat, "SW_RECOVERY_TOO_LARGE");
                // The XML is returned as downloaded, without parsing.
                return new RecoveryReply("received", xml, id, statusSat, null);
            }
            finally { _submissions.Release(); }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        { return new RecoveryReply("outcome-unknown", null, null, null, "SW_TRANSPORT_UNCERTAIN"); }
    }
}
