/*
 * Turns one text input into a stamped XML, a copy of the source text and a rendered PDF inside a
 * folder named by the input's hash, or returns a rejected, blocked or retry outcome. Inputs in the
 * payment layout go to a separate pipeline, or are only prevalidated and never stamped. Other
 * inputs are read, routed by series and client, checked for date, validated, signed locally, sent
 * to the PAC through an operation journal, verified, and rendered by an external Python process.
 * Each stage saves what it produced, so a rerun with the same bytes can resume: a completed
 * manifest ends processing at once, a prepared record skips signing, and a journaled returned XML
 * skips a new submission.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoTec.Core;
using SolvoTec.Pac;
using SolvoTec.Readers;
using SolvoTec.Signing;
using SolvoTec.Xml;

namespace SolvoTec.Agent;
public sealed class FullPipelineProcessor : IAgentProcessor
{
    /// <summary>
    /// Manifests are both written and read with these options, so property names match on a resumed
    /// run.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    PelnotroTxtReader reader;
    PelnotroDocumentService documents;
    FullSigningRuntime signing;
    IFinkokDemoPac pac;
    TestStampJournal journal;
    StampedXmlVerifier verifier;
    AgentPaths paths;
    string python;
    string renderer;
    PelnotroPaymentReader? paymentReader;
    IAgentProcessor? paymentPipeline;

    public FullPipelineProcessor(
        PelnotroTxtReader reader,
        PelnotroDocumentService documents,
        FullSigningRuntime signing,
        IFinkokDemoPac pac,
        TestStampJournal journal,
        StampedXmlVerifier verifier,
        AgentPaths paths,
        string python,
        string renderer,
        PelnotroPaymentReader? payments = null,
        IAgentProcessor? paymentPipeline = null)
    {
        (this.reader, this.documents, this.signing, this.pac, this.journal, this.verifier, this.paths, this.python, this.renderer, this.paymentReader, this.paymentPipeline)
            = (reader, documents, signing, pac, journal, verifier, paths, python, renderer, payments, paymentPipeline);
    }

    /// <summary>
    /// Writes to a .tmp sibling, flushes it to disk and then renames it over the target, so a
    /// reader never sees a half-written file. Both paths pass Guard before anything is opened.
    /// </summary>
    static void Write(string path, string text)
    {
        AgentPaths.Guard(path);
        AgentPaths.Guard(path + ".tmp");
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(text)); stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Takes the last two characters of the series, so "AMX" gives "MX" and then "TBHMEX". A series
    /// shorter than two characters or with an unlisted suffix gives null, and Safe then rejects the
    /// route.
    /// </summary>
    internal static string? Branch(string series) => series.Length >= 2 ? series[^2..] switch
    {
        "MA" => "TBHMAT", "MX" => "TBHMEX", "QR" => "TBHQRO", "TR" => "TBHTRO", "MY" => "TBHMTY",
        "TO" => "TBHTOR", "PU" => "TBHPUE", "TM" => "CALLELIX", "UN" => "BELMEVIA", _ => null
    } : null;

    /// <summary>
    /// Accepts 1 to 40 ASCII letters or digits only. Null or empty fails. Because these values
    /// become folder and file names, no separator or dot can reach a path.
    /// </summary>
    static bool Safe(string? value) => value is { Length: > 0 and <= 40 } && value.All(char.IsAsciiLetterOrDigit);

    static AgentOutput Reject(string code, string message)
        => new("rejected", code, null, null, null, null, null, new[] { new AgentIssue(code, "comprobante", 0, message) });

    /// <summary>
    /// Copies a payment issue field by field and tags it with the given severity.
    /// </summary>
    static AgentIssue Map(PaymentIssue e, string severity)
        => new(e.Code, e.Path, e.Line, e.Message, e.Record, e.Field, e.Column, e.Value, e.Expected, e.SatCode, severity);

    /// <summary>
    /// Saved as prepared.json after signing. It ties the source hash, the signed XML hash and the
    /// operation id together, so a resumed run can detect changed files.
    /// </summary>
    sealed record Prepared(string SourceHash, string SignedHash, Guid Operation);

    public async Task<AgentOutput> Process(byte[] input, CancellationToken ct)
    {
        if (PelnotroPaymentReader.IsPaymentLayout(input))
        {
            if (paymentPipeline is not null) return await paymentPipeline.Process(input, ct);
            // With no pipeline configured, payments are only read and reported, never stamped.
            if (paymentReader is null)
                return new("blocked", "PAYMENTS_READER_NOT_CONFIGURED", null);
            var paymentReading = paymentReader.Read(input, "entrada.txt");
            var issues = paymentReading.Errors.Select(e => Map(e, "error"))
                .Concat(paymentReading.PendingChecks.Select(e => Map(e, "pending")))
                .Concat((paymentReading.Warnings ?? Array.Empty<PaymentIssue>()).Select(e => Map(e, "warning"))).ToArray();
            // A layout that passes reading still ends as blocked pending prevalidation. Otherwise
            // the first error code becomes the rejection code.
            return new(paymentReading.LayoutAccepted ? "blocked" : "rejected",
                paymentReading.LayoutAccepted ? "PAYMENTS_PREVALIDATION_PENDING" : paymentReading.Errors[0].Code,
                null, null, null, null, null, issues);
        }
        // This hash names the output folder, so identical input bytes always reuse the same folder
        // and its saved state.
        var sourceHash = AgentEngine.Hash(input);
        var reading = reader.Read(input, null);
        var invoice = reading.Invoice;
        if (invoice is null || !reading.Mapped)
            return new("rejected", reading.Errors.FirstOrDefault()?.Code ?? "PELNOTRO_LAYOUT", null, null, null, null, null,
                reading.Errors.Select(e => new AgentIssue(e.Code, e.Path, e.Line, e.Message, e.Record, e.Field, SatCode: e.SatCode)).ToArray());
        var branch = Branch(invoice.Serie ?? "");
        var document = invoice.Serie + invoice.Folio;
        // Single throws unless exactly one "R" record exists. The client is field index 1 of that
        // record, trimmed.
        var client = reading.Records.Single(r => r.Record == "R").Fields[1].Trim();
        if (!Safe(branch) || !Safe(client) || !Safe(document)) return Reject("AGENT_ROUTE", "Sucursal, cliente o documento no admitidos.");
        var operationText = invoice.Emisor.Rfc + "|" + invoice.TipoDeComprobante + "|" + invoice.Serie + "|" + invoice.Folio;
        // The operation id is the first 16 bytes of SHA-256 over issuer RFC, type, series and
        // folio. The same invoice identity gives the same id even when the input bytes differ, and
        // the journal is keyed by it.
        var operation = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(operationText))[..16]);
        var folder = Path.Combine(paths.Artifacts, "salida", "full-finkok-demo", sourceHash);
        AgentPaths.Guard(folder); Directory.CreateDirectory(folder);
        var completedPath = Path.Combine(folder, "completed-output.json");
        // A completed manifest is returned only if it matches this document, branch, client and
        // folder, lists exactly three files and is stamped. Any mismatch throws instead of
        // reprocessing.
        if (File.Exists(completedPath))
        {
            var completed = JsonSerializer.Deserialize<AgentOutput>(File.ReadAllText(completedPath), Json)
                ?? throw new InvalidDataException("Manifiesto final vacío.");
            if (completed.Document != document || completed.Branch != branch || completed.Client != client
                || completed.ArchiveDirectory != folder || completed.Files?.Count != 3 || completed.Stamped != true)
                throw new InvalidDataException("Manifiesto final incompatible.");
            foreach (var file in completed.Files)
            {
                // Each listed name must be a bare file name equal to one of the three expected
                // outputs, and its content must still match the recorded hash.
                if (file.Name != Path.GetFileName(file.Name)
                    || !new[] { document + ".txt", document + ".xml", document + ".pdf" }.Contains(file.Name))
                    throw new InvalidDataException("Archivo final inválido.");
                var path = Path.Combine(folder, file.Name); AgentPaths.Guard(path);
                if (AgentEngine.Hash(File.ReadAllBytes(path)) != file.Sha256) throw new InvalidDataException("Salida final alterada.");
            }
            // The stored TXT must hash to the current input, which binds the manifest to these
            // exact bytes.
            if (completed.Files.Single(f => f.Name == document + ".txt").Sha256 != sourceHash) throw new InvalidDataException("TXT final alterado.");
            return completed;
        }
        var preparedPath = Path.Combine(folder, "prepared.json");
        var signedPath = Path.Combine(folder, "submitted.xml");
        string signedXml;
        if (File.Exists(preparedPath))
        {
            var prepared = JsonSerializer.Deserialize<Prepared>(File.ReadAllText(preparedPath), Json)
                ?? throw new InvalidDataException("Estado de envío vacío.");
            signedXml = File.ReadAllText(signedPath);
            // On resume the signed XML is reused only if its hash and the operation id match the
            // prepared record, so signing is not repeated.
            if (prepared.SourceHash != sourceHash || prepared.Operation != operation || prepared.SignedHash != AgentEngine.Hash(Encoding.UTF8.GetBytes(signedXml)))
                throw new InvalidDataException("XML preparado alterado.");
        }
        else
        {
            // The date carries no offset, so it is parsed as a plain local time.
            if (!DateTime.TryParseExact(invoice.Fecha, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var issuedForWindow))
                return Reject("REQUEST_DATE", "Fecha de expedición inválida.");
            // The date is read at UTC-14, its latest possible instant. A local time T becomes
            // T+14h UTC, and the input is rejected only once now is past T+86h UTC.
            if (DateTimeOffset.UtcNow - new DateTimeOffset(issuedForWindow, TimeSpan.FromHours(-14)) > TimeSpan.FromHours(72))
                return Reject("CFDI_OUTSIDE_STAMP_WINDOW", "Fecha original fuera de plazo de timbrado; no se modificó el TXT ni se envió al PAC.");
            // The date is read at UTC+14, its earliest instant (T-14h UTC), so it counts as future
            // only if even that instant is after now.
            if (new DateTimeOffset(issuedForWindow, TimeSpan.FromHours(14)) > DateTimeOffset.UtcNow)
                return Reject("CFDI_FUTURE_DATE", "Fecha original futura; no se envió al PAC.");
            // With flat output, the run is blocked if any of the three files already exists under
            // either the FACTURAS or the client folder of the branch.
            if (paths.FlatOutput && new[] { ".txt", ".xml", ".pdf" }.Any(ext => File.Exists(paths.At("ENVIADOS", branch!, "FACTURAS", document + ext))
                || File.Exists(paths.At("ENVIADOS", branch!, client, document + ext))))
                return new("blocked", "OUTPUT_ALREADY_EXISTS_REVIEW", null, null, null, null, null, null);
            var prepare = await documents.ProcessAsync(input, null, true, ct);
            // Two error codes mean a temporary lack of resources and give retry. Any other failure
            // gives rejected with the located issues.
            if (!prepare.PreliminaryAccepted || prepare.Draft?.Generated != true)
                return prepare.LocatedErrors.Any(e => e.Code is "FIX_UNAVAILABLE" or "RESOURCE_DATE_UNSUPPORTED")
                    ? new("retry", prepare.LocatedErrors.First(e => e.Code is "FIX_UNAVAILABLE" or "RESOURCE_DATE_UNSUPPORTED").Code, null)
                    : new("rejected", prepare.LocatedErrors.FirstOrDefault()?.Code ?? "VALIDATION_REJECTED", null, null, null, null, null,
                        prepare.LocatedErrors.Select(e => new AgentIssue(e.Code, e.Path, e.Line, e.Message, e.Record, e.Field, SatCode: e.SatCode)).ToArray());
            // Only these four exception types become retry. Any other exception propagates to the
            // caller.
            TestSignedXmlResult sign; try { sign = await signing.Sign(invoice, ct); }
            catch (Exception ex) when (ex is IOException or CryptographicException or InvalidDataException or JsonException)
            { return new("retry", "CSD_CONFIGURATION_REVIEW", null); }
            if (!sign.Generated || sign.Xml is null) return Reject(sign.Errors.FirstOrDefault()?.Code ?? "SIGNING_REJECTED", "Sellado local rechazado; revisar validaciones y CSD.");
            signedXml = sign.Xml;
            // The XML and the chain are written before prepared.json, so prepared.json exists only
            // once the XML it describes is on disk.
            Write(signedPath, signedXml); Write(Path.Combine(folder, "cadena-original.txt"), sign.OriginalChain);
            Write(preparedPath, JsonSerializer.Serialize(new Prepared(sourceHash, sign.XmlSha256, operation), Json));
        }
        var hash = AgentEngine.Hash(Encoding.UTF8.GetBytes(signedXml));
        var existing = journal.Find(operation);
        // If the journal already holds a different signed XML for the same operation, the run
        // blocks rather than stamping a second version.
        if (existing is not null && existing.Value.submittedHash != hash) return new("blocked", "IDEMPOTENCY_CONFLICT", null);
        var returned = journal.ReadReturned(hash);
        // A returned XML saved earlier is verified again. When it is valid, the PAC is not
        // contacted.
        StampVerification? stampVerification = returned is null ? null : verifier.Verify(signedXml, returned);
        if (stampVerification?.Valid != true)
        {
            // A saved PAC rejection is replayed without sending the document again.
            if (existing?.lastResult?.State == "rejected")
                return Reject(existing.Value.lastResult.Code ?? "PAC_REJECTED", "Rechazo guardado del PAC; no se repitió el envío.");
            // Begin decides the path: Proceed means a fresh stamp request, otherwise the earlier
            // submission is recovered.
            var claim = journal.Begin(operation, signedXml);
            var reply = claim.Proceed
                ? await pac.Stamp(signedXml, ct)
                : await pac.Recover(signedXml, ct);
            returned = reply.Xml;
            if (reply.Outcome != "received" || returned is null)
            {
                // Only a fresh submission rejected with a code outside the listed four counts as a
                // business rejection. Every other failure, including any failed recovery, is saved
                // as outcome-unknown and returned as retry.
                var businessReject = claim.Proceed && reply.Outcome == "rejected" &&
                    reply.Code is not ("300" or "701" or "702" or "703");
                journal.Save(new TestStampResult(businessReject ? "rejected" : "outcome-unknown", true, false,
                    null, null, hash, null, null, reply.Code, reply.HttpStatus,
                    new[] { "No reenviar; consultar stamped del mismo PAC." }, null));
                return businessReject
                    ? Reject(reply.Code ?? "PAC_REJECTED", "Finkok demo rechazó el comprobante. Código del proveedor conservado.")
                    : new("retry", reply.Code == "603" ? "FINKOK_NOT_FOUND_REVIEW" : reply.Code ?? "FINKOK_OUTCOME_UNKNOWN", null, null, null, null, null, null, false);
            }
            // The returned XML is preserved before verification, so it is kept even when it turns
            // out to be invalid.
            journal.PreserveReturned(hash, returned);
            stampVerification = verifier.Verify(signedXml, returned, reply.Uuid);
            // The stamped XML is stored in the result only when verification succeeds.
            journal.Save(new TestStampResult(stampVerification.Valid ? "test-stamped" : "response-invalid", true,
                stampVerification.Valid, stampVerification.Uuid, stampVerification.Valid ? returned : null, hash,
                AgentEngine.Hash(Encoding.UTF8.GetBytes(returned)), stampVerification, stampVerification.Code, reply.HttpStatus,
                new[] { "Finkok demo. Firma SAT del timbre pendiente de certificado público de pruebas." }, null));
            if (!stampVerification.Valid)
                return new("blocked", stampVerification.Code ?? "PAC_RESPONSE_INVALID", null);
        }
        Write(Path.Combine(folder, document + ".xml"), returned);
        await File.WriteAllBytesAsync(Path.Combine(folder, document + ".txt"), input, ct);
        var pdf = Path.Combine(folder, document + ".pdf");
        // A leftover PDF is removed first because the final File.Move does not overwrite.
        if (File.Exists(pdf)) File.Delete(pdf);
        var processing = new PelnotroProcessingResult(true, reading, null, Array.Empty<PelnotroIssue>(), null);
        var render = new
        {
            Branch = branch!, Client = client, Document = document, Provider = "Finkok-demo",
            Assets = Path.Combine(paths.Artifacts, "renderer-assets", "pelnotro"), Xml = returned,
            Processing = processing, Verification = stampVerification, SourceHash = sourceHash
        };
        var renderPath = Path.Combine(folder, "render-input.json"); Write(renderPath, JsonSerializer.Serialize(render, Json));
        // Both output streams are redirected and read at the same time, so a full pipe cannot
        // stall the renderer. The arguments are the script, the render JSON and the .tmp PDF path.
        using var process = new Process { StartInfo = new(python) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true } };
        process.StartInfo.ArgumentList.Add(renderer); process.StartInfo.ArgumentList.Add(renderPath);
        process.StartInfo.ArgumentList.Add(pdf + ".tmp"); process.Start();
        var stderr = process.StandardError.ReadToEndAsync(ct); var stdout = process.StandardOutput.ReadToEndAsync(ct);
        // The 60-second limit is linked to the caller's token. On timeout the process tree is
        // killed and retry is returned with the XML already on disk. A cancellation by the caller
        // is rethrown.
        using var renderTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        renderTimeout.CancelAfter(TimeSpan.FromSeconds(60));
        try { await process.WaitForExitAsync(renderTimeout.Token); }
        catch (OperationCanceledException) {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            if (ct.IsCancellationRequested) throw;
            return new("retry", "PDF_TIMEOUT_XML_PRESERVED");
        }
        await Task.WhenAll(stderr, stdout);
        // A nonzero exit, a missing file or one under 100 bytes counts as a failed render.
        if (process.ExitCode != 0 || !File.Exists(pdf + ".tmp") || new FileInfo(pdf + ".tmp").Length < 100)
            return new("retry", "PDF_FAILED_XML_PRESERVED");
        File.Move(pdf + ".tmp", pdf);
        // Hashes are taken in the order txt, xml, pdf. The manifest is written last, so its
        // existence marks a finished run.
        var files = new[] { ".txt", ".xml", ".pdf" }.Select(ext => new AgentFile(document + ext,
            AgentEngine.Hash(File.ReadAllBytes(Path.Combine(folder, document + ext))))).ToArray();
        var output = new AgentOutput("ready", "FINKOK_DEMO_STAMPED", branch, client, document, folder, files, null, true, true);
        Write(completedPath, JsonSerializer.Serialize(output, Json));
        return output;
    }
}
