/*
 * Runs the stamping pipeline against live sandbox services whose address, proxy and certificate
 * the environment supplies. A test-only signing service signs invoices with SAT's test CSD.
 * TestStampingService sends them through an ISandboxStampClient and records every operation in a
 * TestStampJournal, so a repeated idempotency key is answered from the journal. StampedXmlVerifier
 * checks each stamped reply against the signed XML. Each test uses its own folio, and often its
 * own recent date, because the remote side keeps every document it stamped. Each test works in its
 * own temp folder, which Dispose deletes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using SolvoTec.Agent;
using SolvoTec.Core;
using SolvoTec.Pac;
using SolvoTec.Readers;
using SolvoTec.Signing;
using SolvoTec.Xml;
using Xunit;

namespace SolvoTec.Tests;

/// <summary>
/// Against the running stand-in (stubs/with-standin.sh sets HTTPS_PROXY, SSL_CERT_FILE and SOLVOTEC_STANDIN). Each
/// test stamps documents of its own folio, since the stand-in keeps every document it stamped.
/// </summary>
public sealed class StandInTests : IDisposable
{
    /// <summary>
    /// Sandbox user and password for the SW client come from stubs/standin.json.
    /// </summary>
    static readonly JsonElement Config = JsonDocument.Parse(File.ReadAllText(Path.Combine(Sat.Repo, "stubs", "standin.json"))).RootElement;
    static readonly SwCredentials Sw = new(Config.GetProperty("sw").GetProperty("user").GetString()!, Config.GetProperty("sw").GetProperty("password").GetString()!);
    static readonly StampedXmlVerifier Stamped = new(Sat.Schemas, Sat.Verifier);
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh folder.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "solvotec-si-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every test fails at once, with this message, when SOLVOTEC_STANDIN is not set.
    /// </summary>
    public StandInTests() => Assert.True(Environment.GetEnvironmentVariable("SOLVOTEC_STANDIN") is not null, "Run the tests through stubs/with-standin.sh, as the README's test command does.");
    public void Dispose() { if (Directory.Exists(work)) Directory.Delete(work, true); }

    /// <summary>
    /// Six digits, from 100000 to 999998, since Next excludes its upper bound.
    /// </summary>
    static string Folio() => Random.Shared.Next(100000, 999999).ToString(CultureInfo.InvariantCulture);
    /// <summary>Now in Mexico, less an hour: inside the 72-hour stamping window and the SW search window.</summary>
    static DateTime Recent() => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time (Mexico)")).DateTime.AddHours(-1);

    /// <summary>
    /// Wraps a stamp client and counts how many times Stamp is called, so tests can prove a repeat
    /// was served from the journal.
    /// </summary>
    sealed class Counting(ISandboxStampClient inner) : ISandboxStampClient
    {
        public int Calls;
        public string Provider => inner.Provider;
        public Task<PacReply> Stamp(string xml, CancellationToken ct) { Calls++; return inner.Stamp(xml, ct); }
    }

    /// <summary>
    /// Answers any request with 200 and the given body, so a client can be fed a reply without a
    /// network.
    /// </summary>
    sealed class Reply(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    /// <summary>
    /// The clock is a parameter. Invoices dated now need the system clock, and the fixed sample
    /// dates need Sat.Clock.
    /// </summary>
    static TestSigningService Signing(SatTestCsd csd, TimeProvider clock)
    {
        var validator = new InvoiceValidator(Sat.Catalogs, clock);
        return new TestSigningService(new DraftXmlService(validator, Sat.Schemas), Sat.Schemas, Sat.Chain, csd, Sat.Verifier, clock);
    }

    [Fact]
    public async Task Sw_stamping_sends_an_operation_once_and_keeps_a_rejection()
    {
        using var csd = Sat.TestCsd();
        using var sw = new SwSandboxClient(SwSandboxClient.CreateHttpClient(), Sw, TimeProvider.System);
        var pac = new Counting(sw);
        var invoice = Sat.MxnInvoice() with { Folio = Folio() };
        // The journal lives in its own subfolder, so the second service below starts with an empty
        // journal.
        var service = new TestStampingService(Signing(csd, Sat.Clock), pac, Stamped, new TestStampJournal(Path.Combine(work, "a")));
        var key = Guid.NewGuid();
        var first = await service.Generate(invoice, key, CancellationToken.None);
        Assert.True(first.Stamped, first.Code);
        Assert.Contains("TimbreFiscalDigital", first.Xml);
        // Same key again: the journal answers test-stamped and the client is not called, so the
        // count stays at 1.
        Assert.Equal("test-stamped", (await service.Generate(invoice, key, CancellationToken.None)).State);
        Assert.Equal(1, pac.Calls);

        // Another journal sends the same document: the stand-in refuses it as stamped already, and the refusal is kept.
        var other = new TestStampingService(Signing(csd, Sat.Clock), pac, Stamped, new TestStampJournal(Path.Combine(work, "b")));
        var again = Guid.NewGuid();
        // A new journal and key send the same document again and the remote side refuses it with
        // 307. The second call with that key returns the kept refusal without a new send.
        Assert.Equal(("rejected", "307"), ((await other.Generate(invoice, again, CancellationToken.None)).State, (await other.Generate(invoice, again, CancellationToken.None)).Code));
        Assert.Equal(2, pac.Calls);

        // Signing again gives the issuer XML that the stamped reply must match.
        var signed = Signing(csd, Sat.Clock).Generate(invoice).Xml!;
        // Changing Total in the stamped copy makes it differ from what was signed, so the issuer
        // signature check fails.
        Assert.Equal("PAC_ISSUER_SIGNATURE_INVALID", Stamped.Verify(signed, first.Xml!.Replace("Total=\"232.00\"", "Total=\"233.00\"")).Code);
        // The third argument is the expected UUID. A fresh GUID cannot match the stamp's own.
        Assert.Equal("PAC_UUID_MISMATCH", Stamped.Verify(signed, first.Xml!, Guid.NewGuid().ToString("D")).Code);
    }

    [Fact]
    public async Task Recovery_after_a_lost_reply_finds_the_stamp_by_its_seal()
    {
        using var csd = Sat.TestCsd();
        using var sw = new SwSandboxClient(SwSandboxClient.CreateHttpClient(), Sw, TimeProvider.System);
        var journal = new TestStampJournal(work);
        // Dated an hour ago, so the remote service accepts and can find it, and signed with the
        // system clock to match.
        var invoice = Sat.MxnInvoice(fecha: Recent().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)) with { Folio = Folio() };
        var signed = Signing(csd, TimeProvider.System).Generate(invoice);
        var key = Guid.NewGuid();
        // Begin records the submission in the journal.
        Assert.True(journal.Begin(key, signed.Xml!).Proceed);
        // The XML is sent straight through the client, so the journal never gets the reply.
        // Recovery must find the stamp remotely.
        Assert.Equal("received", (await sw.Stamp(signed.Xml!, CancellationToken.None)).Outcome);
        // The clock runs ten minutes ahead, so the submission counts as older than five minutes
        // and recovery searches.
        var recovery = new TestRecoveryService(sw, Stamped, journal, new FixedClock(DateTimeOffset.UtcNow.AddMinutes(10)));
        var result = await recovery.Recover(key, new TestRecoveryRequest(), CancellationToken.None);
        Assert.Equal(("test-recovered", "sw-seal-search", "Vigente"), (result.State, result.Discovery!.Source, result.ProviderStatusSat));
        // Recovery writes its result back into the journal under the same key.
        Assert.Equal(result.Uuid, journal.Find(key)!.Value.lastResult!.Uuid);
        // A submission younger than five minutes may still be in flight: recovery waits for it.
        var young = new TestStampJournal(Path.Combine(work, "young"));
        var other = Guid.NewGuid();
        young.Begin(other, signed.Xml!);
        Assert.Equal("RECOVERY_SUBMISSION_PENDING", (await new TestRecoveryService(sw, Stamped, young, TimeProvider.System).Recover(other, new TestRecoveryRequest(), CancellationToken.None)).Code);
    }

    [Fact]
    public async Task Usd_exchange_rate_is_checked_against_Banxico_FIX()
    {
        // The rate cache writes one JSON file per publication day into the test's folder.
        var validator = new InvoiceValidator(Sat.Catalogs, Sat.Clock, new BanxicoFixCache(BanxicoFixCache.CreateHttpClient(), work, TimeProvider.System));
        Invoice Usd(string rate, string fecha = "2026-06-15T10:00:00") => Sat.MxnInvoice(fecha: fecha) with { Moneda = "USD", TipoCambio = rate };
        // 17.3000 is close enough to the published 17.325 to count as within range.
        var inside = await validator.ValidateAsync(Usd("17.3000"));
        Assert.True(inside.PreliminaryAccepted, string.Join(";", inside.Errors.Select(e => e.Code)));
        // On failure the message lists the validation error codes.
        Assert.Equal(("within-range", "2026-06-15", "17.325"), (inside.Fix!.Status, inside.Fix.PublicationDate, inside.Fix.PublishedRate));
        Assert.Contains(Directory.GetFiles(work), f => f.EndsWith("2026-06-15.json"));
        // 30.0000 is far from the published rate, so it is flagged for review instead of accepted.
        Assert.Equal("FIX_RANGE_REVIEW", (await validator.ValidateAsync(Usd("30.0000"))).Errors.Single().Code);
        // For this earlier date no published rate can be had, so the check reports
        // FIX_UNAVAILABLE.
        Assert.Equal("FIX_UNAVAILABLE", (await validator.ValidateAsync(Usd("17.3000", "2026-03-10T10:00:00"))).Errors.Single().Code);
    }

    [Fact]
    public async Task FinkokDemoFull_stamps_the_invoice_then_its_payment()
    {
        var artifacts = Path.Combine(work, "SolvoTec.Artifacts");
        Directory.CreateDirectory(artifacts);
        // make-csd.sh writes the demo signing material and profile into the artifacts folder.
        // Output is redirected and a non-zero exit fails the test.
        using (var make = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Sat.Repo, "stubs", "make-csd.sh"), artifacts]) { RedirectStandardOutput = true, RedirectStandardError = true })!)
        {
            await make.WaitForExitAsync();
            Assert.Equal(0, make.ExitCode);
        }
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var profile = JsonSerializer.Deserialize<FullAgentProfile>(File.ReadAllText(Path.Combine(artifacts, "finkok-demo", "profile.json")), web)!;
        // The profile names the credentials file, which is read next.
        var credentials = JsonSerializer.Deserialize<FinkokCredentials>(File.ReadAllText(profile.CredentialsPath), web)!;
        // Joined as Program.cs joins FinkokDemoFull with payment stamping on.
        var paths = new AgentPaths(Path.Combine(artifacts, "agent-tests", "full"), artifacts, false, true);
        var validator = new InvoiceValidator(Sat.Catalogs, TimeProvider.System);
        var drafts = new DraftXmlService(validator, Sat.Schemas);
        var reader = new PelnotroTxtReader();
        using var signing = new FullSigningRuntime(profile, drafts, Sat.Schemas, Sat.Chain, Sat.Verifier);
        using var pac = new FinkokDemoClient(FinkokDemoClient.CreateHttpClient(), credentials);
        var journal = new TestStampJournal(Path.Combine(artifacts, "agent-runtime", "finkok-demo-journal"));
        var rules = new PaymentXmlValidator(Sat.Catalogs);
        var tools = Path.Combine(Sat.Repo, "SolvoTec.Agent", "tools");
        var payments = new PaymentPipelineProcessor(new PelnotroPaymentReader(Sat.Catalogs), new PaymentReferences(Path.Combine(artifacts, "payment-references"), Sat.Verifier, Sat.Schemas, rules),
            new PaymentXmlService(rules, Sat.Schemas), signing, pac, journal, Stamped, paths, "python3", Path.Combine(tools, "render-payment-pdf.py"));
        var full = new FullPipelineProcessor(reader, new PelnotroDocumentService(reader, validator, drafts), signing, pac, journal, Stamped, paths, "python3",
            Path.Combine(tools, "render-stamped-pdf.py"), new PelnotroPaymentReader(Sat.Catalogs), payments);
        using var engine = new AgentEngine(paths, full);

        // Recent() is called twice. The two calls can straddle a second, but both stay an hour
        // behind the current time.
        var (day, time) = (Recent().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Recent().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        var folio = Folio();
        // The sample's date and time are moved to the recent instant and the folio replaced. PUE
        // with 03 becomes PPD with 99, so the payment below may pay it.
        var invoice = Samples.Text("factura.txt").Replace("15/06/2026|10:00:00", day + "|" + time).Replace("|1001|", "|" + folio + "|").Replace("|PUE|03 - Transferencia|", "|PPD|99 - Por definir|");
        async Task Cycle(string name, string text)
        {
            // Written as ASCII, as the readers expect, and its write time set a minute back before
            // the engine runs one cycle.
            File.WriteAllText(paths.At("TXT", name), text, Encoding.ASCII);
            File.SetLastWriteTimeUtc(paths.At("TXT", name), DateTime.UtcNow.AddMinutes(-1));
            await engine.Cycle(CancellationToken.None);
        }
        await Cycle("factura.txt", invoice);
        // The stamped invoice is archived under its series AMX plus the folio.
        var stamped = File.ReadAllText(paths.At("ENVIADOS", "TBHMEX", "FACTURAS", "AMX" + folio + ".xml"));
        Assert.Equal("FINKOK_DEMO_ARCHIVED", engine.Snapshot.Single().Code);
        Assert.True(File.Exists(paths.At("ENVIADOS", "TBHMEX", "FACTURAS", "AMX" + folio + ".pdf")));
        // The same invoice under another file name leaves the archived XML unchanged, so no second
        // stamp replaced it.
        await Cycle("otra-vez.txt", invoice);
        Assert.Equal(stamped, File.ReadAllText(paths.At("ENVIADOS", "TBHMEX", "FACTURAS", "AMX" + folio + ".xml")));

        // Dates, the paid invoice reference and the payment folio are moved to match this run's
        // invoice.
        var payment = Samples.Text("pago.txt").Replace("16/06/2026|11:00:00", day + "|" + time).Replace("|16/06/2026|", "|" + day + "|").Replace("|AMX1002|", "|AMX" + folio + "|").Replace("|501|", "|" + folio + "|");
        await Cycle("pago.txt", payment);
        // No stamped invoice sits in payment-references yet, so the payment waits for it.
        Assert.Equal("PAYMENTS_REFERENCES_PENDING", engine.Snapshot.Single(j => j.InputName == "pago.txt").Code);
        Directory.CreateDirectory(Path.Combine(artifacts, "payment-references"));
        // The stamped invoice from the first cycle is placed where PaymentReferences looks it up.
        File.WriteAllText(Path.Combine(artifacts, "payment-references", "AMX" + folio + ".xml"), stamped);
        // A new file name makes the engine take the payment as a new job.
        await Cycle("pago-2.txt", payment);
        Assert.Equal(("completed", "FINKOK_DEMO_ARCHIVED"), engine.Snapshot.Where(j => j.InputName == "pago-2.txt").Select(j => (j.State, j.Code)).Single());
        // The receipt is archived under PAGOS with series PMX plus the folio.
        var receipt = File.ReadAllText(paths.At("ENVIADOS", "TBHMEX", "PAGOS", "PMX" + folio + ".xml"));
        Assert.Contains("TimbreFiscalDigital", receipt);
        Assert.Contains("ImpPagado=\"116\"", receipt);

        // A linked certificate, key or password file fails the material check, as it fails signing.
        var key = Path.Combine(artifacts, "finkok-demo", "AAA010101AAA.key");
        File.Move(key, key + ".real");
        // The real key is moved aside and a symbolic link put in its place. The file exists, but
        // ValidateMaterial throws IOException on the link.
        File.CreateSymbolicLink(key, key + ".real");
        Assert.Throws<IOException>(signing.ValidateMaterial);
        // A result with neither stamped XML nor an error code may still have been stamped.
        using var empty = new FinkokDemoClient(new HttpClient(new Reply("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><stampResponse xmlns=\"http://facturacion.finkok.com/stamp\"><stampResult>" +
            "<Incidencias xmlns=\"apps.services.soap.core.views\"><Incidencia><CodigoError/></Incidencia></Incidencias></stampResult></stampResponse></s:Body></s:Envelope>")), credentials);
        Assert.Equal("outcome-unknown", (await empty.Stamp("<x/>", CancellationToken.None)).Outcome);
    }
}
