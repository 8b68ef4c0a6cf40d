/*
 * Drives the agent engine through whole cycles in Draft mode. Each test gets its own temporary
 * artifacts root, drops TXT inputs or seeds job state files, runs Cycle and then checks job states
 * and codes and the published folders. The cases cover publishing a draft, rejection with a log,
 * the maintenance pause, recovery of interrupted claims, oversized inputs, changed work files and
 * retry backoff. The last test calls PaymentReferences directly against a payment-references
 * folder.
 */
using System.Text;
using System.Text.Json;
using SolvoTec.Agent;
using SolvoTec.Core;
using SolvoTec.Readers;
using SolvoTec.Xml;
using Xunit;

namespace SolvoTec.Tests;

/// <summary>The agent as Program.cs joins it in Draft mode, on a fresh artifacts root per test.</summary>
public sealed class AgentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test has a fresh, unique root.
    /// </summary>
    readonly string artifacts = Path.Combine(Path.GetTempPath(), "solvotec-" + Guid.NewGuid().ToString("N"), "SolvoTec.Artifacts");
    readonly AgentPaths paths;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public AgentTests() => paths = new AgentPaths(Path.Combine(artifacts, "agent-tests", "t"), artifacts);
    /// <summary>
    /// Deletes the parent solvotec-&lt;guid&gt; folder, which also holds agent-tests.
    /// </summary>
    public void Dispose() => Directory.Delete(Path.GetDirectoryName(artifacts)!, true);

    AgentEngine Engine(IAgentProcessor? processor = null, TimeProvider? clock = null)
    {
        var validator = new InvoiceValidator(Sat.Catalogs, Sat.Clock);
        var reader = new PelnotroTxtReader();
        var documents = new PelnotroDocumentService(reader, validator, new DraftXmlService(validator, Sat.Schemas));
        // PDF rendering starts python3 with the repository's renderer script, so these tests need
        // that interpreter available.
        var archive = new PelnotroArchiveService(reader, documents, Sat.Catalogs, artifacts, "python3", Path.Combine(Sat.Repo, "SolvoTec.Agent", "tools", "render-draft-pdf.py"));
        return new AgentEngine(paths, processor ?? new DraftAgentProcessor(documents, archive, paths), clock);
    }

    string Drop(string name, string text)
    {
        var path = paths.At("TXT", name);
        File.WriteAllText(path, text, Encoding.ASCII);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        return path;
    }

    /// <summary>
    /// Seeds the engine with an earlier job by writing its state file, named by id, into STATE.
    /// </summary>
    void Job(AgentJob job) => File.WriteAllBytes(paths.At("STATE", job.Id + ".json"), JsonSerializer.SerializeToUtf8Bytes(job, Json));

    [Fact]
    public async Task Draft_cycle_publishes_txt_xml_pdf_and_manifest()
    {
        var text = Samples.Text("factura.txt");
        Drop("a.txt", text);
        using var engine = Engine();
        await engine.Cycle(CancellationToken.None);
        var job = Assert.Single(engine.Snapshot);
        Assert.Equal(("completed", "TEST_DRAFT_ARCHIVED"), (job.State, job.Code));
        // The published path is ENVIADOS, then branch, client, document and input hash, here from
        // the sample invoice.
        var folder = paths.At("ENVIADOS", "TBHMEX", "C001", "AMX1001", job.Hash);
        // Sorted so the assertion does not depend on directory listing order.
        Assert.Equal(["AMX1001.pdf", "AMX1001.txt", "AMX1001.xml", "manifest.json"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "AMX1001.pdf")));
        Assert.Equal(text, File.ReadAllText(Path.Combine(folder, "AMX1001.txt")));
        // A completed job leaves nothing in TXT or WORK.
        Assert.Empty(Directory.GetFiles(paths.At("TXT")));
        Assert.Empty(Directory.GetFiles(paths.At("WORK")));
    }

    [Fact]
    public async Task Rejected_txt_goes_to_ERROR_with_its_log()
    {
        Drop("bad.txt", Samples.With(Samples.Text("factura.txt"), "L", 7, "ZZZ"));
        using var engine = Engine();
        await engine.Cycle(CancellationToken.None);
        var job = Assert.Single(engine.Snapshot);
        Assert.Equal(("rejected", "SAT_CATALOG"), (job.State, job.Code));
        Assert.True(File.Exists(paths.At("ERROR", job.Id + ".txt")));
        Assert.Contains("SAT_CATALOG | SAT no aplica | archivo bad.txt | línea 4", File.ReadAllText(paths.At("LOG", "bad.log")));
    }

    [Fact]
    public async Task Maintenance_request_stops_the_cycle_and_is_acknowledged()
    {
        Drop("a.txt", Samples.Text("factura.txt"));
        Directory.CreateDirectory(Path.Combine(artifacts, "updates"));
        File.WriteAllText(Path.Combine(artifacts, "updates", "maintenance.json"), "{\"nonce\":\"n-42\"}");
        using var engine = Engine();
        await engine.Cycle(CancellationToken.None);
        // With the request present, no job is claimed.
        Assert.Empty(engine.Snapshot);
        Assert.Equal("n-42", JsonDocument.Parse(File.ReadAllText(Path.Combine(artifacts, "updates", "maintenance-ack.json"))).RootElement.GetProperty("nonce").GetString());
        File.Delete(Path.Combine(artifacts, "updates", "maintenance.json"));
        // Once the request is gone, Acknowledge reports that there is nothing to pause for.
        Assert.False(UpdateMaintenance.Acknowledge(artifacts));
    }

    [Fact]
    public async Task Interrupted_claim_is_recovered_or_blocked_when_its_input_changed()
    {
        var text = Samples.Text("factura.txt");
        Drop("a.txt", text);
        // b.txt differs from a.txt only in the folio, yet both claims below record a.txt's hash.
        Drop("b.txt", text.Replace("|1001|", "|1009|"));
        var hash = AgentEngine.Hash(Encoding.ASCII.GetBytes(text));
        Job(new AgentJob(Guid.NewGuid().ToString("N"), "a.txt", hash, "claimed"));
        Job(new AgentJob(Guid.NewGuid().ToString("N"), "b.txt", hash, "claimed"));
        using var engine = Engine();
        await engine.Cycle(CancellationToken.None);
        var jobs = engine.Snapshot.ToDictionary(j => j.InputName);
        Assert.Equal("completed", jobs["a.txt"].State);
        Assert.Equal(("blocked", "INPUT_CHANGED"), (jobs["b.txt"].State, jobs["b.txt"].Code));
        // b.txt gets no second job; its claim is only blocked.
        Assert.Equal(2, jobs.Count);
    }

    [Fact]
    public async Task Oversized_input_is_rejected_and_a_changed_work_file_blocked()
    {
        // 1,048,577 characters, one byte over 1 MiB.
        Drop("big.txt", new string('x', 1_048_577));
        var id = Guid.NewGuid().ToString("N");
        // The job's recorded hash cannot match the work file written next, so the engine blocks
        // it.
        Job(new AgentJob(id, "w.txt", new string('A', 64), "retry", 1));
        File.WriteAllText(paths.At("WORK", id + ".txt"), "otro contenido");
        using var engine = Engine();
        await engine.Cycle(CancellationToken.None);
        var jobs = engine.Snapshot.ToDictionary(j => j.InputName);
        Assert.Equal(("rejected", "INPUT_TOO_LARGE"), (jobs["big.txt"].State, jobs["big.txt"].Code));
        Assert.Equal(("blocked", "WORK_CHANGED"), (jobs["w.txt"].State, jobs["w.txt"].Code));
    }

    /// <summary>
    /// Always asks for a retry and counts how often it is called.
    /// </summary>
    sealed class Retrying : IAgentProcessor
    {
        public int Calls;
        public Task<AgentOutput> Process(byte[] input, CancellationToken ct) { Calls++; return Task.FromResult(new AgentOutput("retry", "FIX_UNAVAILABLE")); }
    }

    [Fact]
    public async Task Retry_backs_off_before_the_next_attempt()
    {
        Drop("a.txt", Samples.Text("factura.txt"));
        var clock = new FixedClock(DateTimeOffset.UtcNow);
        var processor = new Retrying();
        using var engine = Engine(processor, clock);
        await engine.Cycle(CancellationToken.None);
        var job = Assert.Single(engine.Snapshot);
        // The first backoff is 10 s. At +9 s the job is not yet due, so there is still one call.
        // At +11 s it runs again and the next backoff is 20 s from then.
        Assert.Equal(("retry", "FIX_UNAVAILABLE", clock.Now.AddSeconds(10)), (job.State, job.Code, job.RetryAfter!.Value));
        clock.Now = clock.Now.AddSeconds(9);
        await engine.Cycle(CancellationToken.None);
        Assert.Equal(1, processor.Calls);
        clock.Now = clock.Now.AddSeconds(2);
        await engine.Cycle(CancellationToken.None);
        Assert.Equal(2, processor.Calls);
        Assert.Equal(clock.Now.AddSeconds(20), engine.Snapshot.Single().RetryAfter);
    }

    [Fact]
    public void Payment_references_resolve_the_stamped_invoice_in_proportion_or_stay_pending()
    {
        var root = Path.Combine(artifacts, "payment-references");
        Directory.CreateDirectory(root);
        var references = new PaymentReferences(root, Sat.Verifier, Sat.Schemas, new PaymentXmlValidator(Sat.Catalogs));
        // Sets field 10 of the E record to the test RFC and field 3 of the D record to reference
        // A1001.
        var text = Samples.With(Samples.With(Samples.Text("pago.txt"), "E", 10, "EKU9003173C9"), "D", 3, "A1001");
        PaymentReading Read(string t) => new PelnotroPaymentReader(Sat.Catalogs).Read(Encoding.ASCII.GetBytes(t), "pago.txt");
        var missing = references.Resolve(Read(text));
        Assert.Empty(missing.Documents);
        Assert.Equal(("PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED", "pending", 6), (missing.Issues.Single().Code, missing.Issues.Single().Severity, missing.Issues.Single().Line));

        var stamped = Sat.StampedPpd();
        File.WriteAllText(Path.Combine(root, "A1001.xml"), stamped);
        var resolved = references.Resolve(Read(text));
        Assert.Empty(resolved.Issues);
        var document = resolved.Documents.Single();
        Assert.Equal(("5A1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D", "Tasa", "0.160000", 100m, (decimal?)16m), (document.Uuid, document.Factor, document.Rate, document.Base, document.Tax));
        Assert.Equal(AgentEngine.Hash(Encoding.UTF8.GetBytes(stamped)), document.SourceSha256);

        // Field 4 of the D record set to 2 makes it a second installment; there is no A1001 folder
        // of earlier payments.
        var second = references.Resolve(Read(Samples.With(text, "D", 4, "2")));
        Assert.Equal("PELNOTRO_PAY_HISTORY_REQUIRED", second.Issues.Single().Code);
        File.WriteAllText(Path.Combine(root, "A1001.xml"), stamped.Replace("MetodoPago=\"PPD\"", "MetodoPago=\"PUE\""));
        // Editing MetodoPago breaks the seal, and the seal check runs before the PPD check, so "no
        // verifica" is reported.
        Assert.Contains("no verifica", references.Resolve(Read(text)).Issues.Single().Message);
    }
}
