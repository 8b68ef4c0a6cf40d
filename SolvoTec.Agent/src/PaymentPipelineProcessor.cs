/*
 * Turns one payment text input into a signed, stamped payment XML and a rendered PDF. Each stage
 * is saved in a folder keyed by the hash of the input bytes, so a rerun resumes instead of signing
 * or submitting again. The input is read and routed to a branch, client and document name. A
 * verified completion manifest is returned directly; otherwise a saved signed XML is reused or a
 * new one is generated and signed. The stamp journal then decides whether to submit, recover or
 * reuse a saved response, and the verified XML is written before an external renderer produces the
 * PDF and the manifest.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoTec.Pac;
using SolvoTec.Readers;
using SolvoTec.Signing;

namespace SolvoTec.Agent;

/// <summary>Finkok demo specific PELNOTRO payment flow. It never calls producción; renderer errors preserve the stamped XML.</summary>
public sealed class PaymentPipelineProcessor(PelnotroPaymentReader reader, PaymentReferences references, PaymentXmlService xmlService, FullSigningRuntime signing, IFinkokDemoPac pac, TestStampJournal journal, StampedXmlVerifier verifier, AgentPaths paths, string python, string renderer, TimeProvider? clock = null) : IAgentProcessor
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<AgentOutput> Process(byte[] input, CancellationToken ct)
    {
        // Only a PAC whose Provider equals "Finkok-demo" is accepted; any other provider throws
        // before the input is read.
        if (pac.Provider != "Finkok-demo") throw new InvalidDataException("Solo Finkok demo");
        var reading = reader.Read(input, "entrada.txt");
        // A rejected layout or a missing payment returns the first reader error code, or
        // PAY_LAYOUT when there is none, with every reader error attached at severity "error".
        if (!reading.LayoutAccepted || reading.Payment is null)
            return new("rejected", reading.Errors.FirstOrDefault()?.Code ?? "PAY_LAYOUT", null, null, null, null, null, [.. reading.Errors.Select(e => Located(e, "error"))], false, false, "FACTURAS");
        var payment = reading.Payment;
        var sourceHash = AgentEngine.Hash(input);
        // Serie and folio are joined without a separator, so serie "AMX" with folio "123" gives
        // "AMX123", which names every output file.
        var document = payment.Serie + payment.Folio;
        // The branch comes from the last two characters of the serie, so "AMX" ends in "MX" and
        // maps to "TBHMEX". A serie shorter than two characters or an unlisted suffix gives null,
        // which Safe rejects.
        var branch = payment.Serie.Length >= 2 ? payment.Serie[^2..] switch
        {
            "MX" => "TBHMEX",
            "QR" => "TBHQRO",
            "TM" => "CALLELIX",
            "MA" => "TBHMAT",
            "TR" => "TBHTRO",
            "MY" => "TBHMTY",
            "TO" => "TBHTOR",
            "PU" => "TBHPUE",
            "UN" => "BELMEVIA",
            _ => null
        } : null;
        // The client is the second field of the only R record; Single throws when there are zero R
        // records or more than one.
        var client = reading.Records.Single(r => r.Record == "R").Fields[1].Trim();
        // Branch, client and document are later used as path segments, so each must pass Safe
        // first.
        if (!Safe(branch) || !Safe(client) || !Safe(document)) return Reject("AGENT_ROUTE", "Ruta de pago no reconocida.");
        // The first 16 bytes of a SHA-256 hash over RFC|P|serie|folio form the operation id. A
        // changed TXT for the same folio gets a new folder but keeps the same operation, so the
        // journal check below still sees the earlier submission.
        var operation = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(payment.IssuerRfc + "|P|" + payment.Serie + "|" + payment.Folio))[..16]);
        var folder = Path.Combine(paths.Artifacts, "salida", "payments-finkok-demo", sourceHash);
        AgentPaths.Guard(folder);
        Directory.CreateDirectory(folder);
        var completedPath = Path.Combine(folder, "completed-output.json");
        if (File.Exists(completedPath))
        {
            var completed = JsonSerializer.Deserialize<AgentOutput>(File.ReadAllText(completedPath), Json) ?? throw new InvalidDataException("Manifiesto vacío");
            // The manifest must match the current route and folder, be stamped and list exactly
            // three files; anything else throws and nothing is overwritten.
            if (completed.DocumentType != "PAGOS" || completed.Document != document || completed.Branch != branch || completed.Client != client || completed.ArchiveDirectory != folder || !completed.Stamped || completed.Files?.Count != 3) throw new InvalidDataException("Manifiesto de pago incompatible");
            foreach (var file in completed.Files)
            {
                // Each listed name must be one of the three expected files, and its current
                // content hash must equal the recorded one; a missing file makes ReadAllBytes
                // throw.
                if (new[] { document + ".txt", document + ".xml", document + ".pdf" }.Contains(file.Name) == false || AgentEngine.Hash(File.ReadAllBytes(Path.Combine(folder, file.Name))) != file.Sha256) throw new InvalidDataException("Salida de pago alterada");
            }
            // The recorded TXT hash must equal the current input hash, which ties the cached
            // result to these exact bytes.
            if (completed.Files.Single(f => f.Name == document + ".txt").Sha256 != sourceHash) throw new InvalidDataException("TXT de pago alterado");
            return completed;
        }

        var preparedPath = Path.Combine(folder, "prepared.json");
        var signedPath = Path.Combine(folder, "submitted.xml");
        string signedXml;
        // A saved prepared.json means signing already happened, so the saved XML is reused and a
        // retry submits byte-identical XML.
        if (File.Exists(preparedPath))
        {
            var prepared = JsonSerializer.Deserialize<Prepared>(File.ReadAllText(preparedPath), Json) ?? throw new InvalidDataException("Preparación vacía");
            signedXml = File.ReadAllText(signedPath);
            // The saved XML is hashed again and compared with the hash recorded at preparation; an
            // edited or mismatched file throws.
            if (prepared.SourceHash != sourceHash || prepared.Operation != operation || prepared.SignedHash != AgentEngine.Hash(Encoding.UTF8.GetBytes(signedXml))) throw new InvalidDataException("XML de pago alterado");
        }
        else
        {
            if (File.Exists(paths.At("ENVIADOS", branch!, "PAGOS", document + ".xml")) || File.Exists(paths.At("ENVIADOS", branch!, "PAGOS", document + ".txt")) || File.Exists(paths.At("ENVIADOS", branch!, "PAGOS", document + ".pdf"))) return new("blocked", "OUTPUT_ALREADY_EXISTS_REVIEW", null, null, null, null, null, null, false, false, "FACTURAS");
            // Four pending-check codes are dropped here, and the remaining pending checks become
            // "pending" issues.
            var issues = reading.PendingChecks.Where(e => e.Code is not "PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED" and not "PELNOTRO_PAY_HISTORY_REQUIRED" and not "PELNOTRO_PAY_TAX_SOURCE_REQUIRED" and not "PELNOTRO_PAY_XML_RULES_REQUIRED").Select(e => Located(e, "pending")).ToList();
            var resolved = references.Resolve(reading);
            issues.AddRange(resolved.Issues);
            issues.AddRange((reading.Warnings ?? []).Select(e => Located(e, "warning")));
            // Only issues with severity "pending" block the run; warnings and resolver issues of
            // other severities do not stop generation.
            if (issues.Any(i => i.Severity == "pending")) return new("blocked", "PAYMENTS_REFERENCES_PENDING", null, null, null, null, null, issues, false, false, "FACTURAS");
            var generated = xmlService.Generate(reading, resolved.Documents);
            if (!generated.Generated || generated.Xml is null) return new("rejected", generated.Errors.First().Code, null, null, null, null, null, [.. generated.Errors.Select(e => Located(e, "error"))], false, false, "FACTURAS");
            // IssuedAt must match this exact pattern with no offset, or ParseExact throws.
            var issued = DateTime.ParseExact(payment.IssuedAt, "yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var now = (clock ?? TimeProvider.System).GetUtcNow();
            // The issue time is read at UTC-14, its latest possible UTC instant, so 10:00 local
            // counts as 24:00 UTC. Rejection therefore starts only 72 hours after that instant.
            if (now - new DateTimeOffset(issued, TimeSpan.FromHours(-14)) > TimeSpan.FromHours(72)) return Reject("CFDI_OUTSIDE_STAMP_WINDOW", "Fecha original fuera del plazo; no se modifica ni se envía al PAC.");
            // Read at UTC+14, the issue time gives its earliest UTC instant, so only a time that
            // is ahead under every offset counts as future.
            if (new DateTimeOffset(issued, TimeSpan.FromHours(14)) > now) return Reject("CFDI_FUTURE_DATE", "Fecha de emisión futura.");
            PaymentSignedXml signed;
            // Only these four exception types become a PAY_CSD_REVIEW block; any other exception
            // propagates.
            try { signed = signing.SignPayment(generated.Xml, payment.IssuerRfc); }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or JsonException) { return new("blocked", "PAY_CSD_REVIEW", null, null, null, null, null, [new("PAY_CSD_REVIEW", "emisor.rfc", 1, "Revisar CSD sandbox y XML de pagos antes de enviar.", "E", 10, null, payment.IssuerRfc, null, null, "pending")], false, false, "FACTURAS"); }
            signedXml = signed.Xml;
            // prepared.json is written last, so its presence implies the signed XML, chain and
            // references were written; a crash before that point leads to re-signing.
            Write(signedPath, signedXml);
            Write(Path.Combine(folder, "cadena-original.txt"), signed.OriginalChain);
            Write(Path.Combine(folder, "references.json"), JsonSerializer.Serialize(resolved.Documents, Json));
            Write(preparedPath, JsonSerializer.Serialize(new Prepared(sourceHash, signed.XmlSha256, operation), Json));
        }
        var hash = AgentEngine.Hash(Encoding.UTF8.GetBytes(signedXml));
        var existing = journal.Find(operation);
        // A journal entry for this operation with a different submitted hash means another XML for
        // the same serie and folio was sent, so the run is blocked.
        if (existing is not null && existing.Value.submittedHash != hash) return new("blocked", "IDEMPOTENCY_CONFLICT", null, null, null, null, null, null, false, false, "FACTURAS");
        // A response already saved under this hash is verified again, and the PAC is skipped when
        // it still verifies.
        var returned = journal.ReadReturned(hash);
        var verification = returned is null ? null : verifier.Verify(signedXml, returned);
        if (verification?.Valid is not true)
        {
            // A saved rejection is returned without contacting the PAC again.
            if (existing?.lastResult?.State is "rejected") return Reject(existing.Value.lastResult.Code ?? "PAC_REJECTED", "Rechazo guardado del PAC; no se repitió el envío.");
            var claim = journal.Begin(operation, signedXml);
            // When Begin allows proceeding this is a first submission through Stamp; otherwise
            // Recover asks for the result of the earlier submission.
            var reply = claim.Proceed ? await pac.Stamp(signedXml, ct) : await pac.Recover(signedXml, ct);
            returned = reply.Xml;
            if (reply.Outcome != "received" || returned is null)
            {
                // A rejection is definitive only on a first submission with a code outside the
                // four listed; every other failure, including any from Recover, is saved as
                // outcome-unknown.
                var definitive = claim.Proceed && reply.Outcome == "rejected" && reply.Code is not ("300" or "701" or "702" or "703");
                journal.Save(new TestStampResult(definitive ? "rejected" : "outcome-unknown", true, false, null, null, hash, null, null, reply.Code, reply.HttpStatus, ["No reenviar; consultar stamped del mismo PAC."]));
                // Code 603 gets its own review code; other non-definitive results return "retry"
                // with the provider code or a generic unknown code.
                return definitive ? Reject(reply.Code ?? "PAC_REJECTED", "Finkok demo rechazó el comprobante. Código del proveedor conservado.") : new("retry", reply.Code == "603" ? "FINKOK_NOT_FOUND_REVIEW" : reply.Code ?? "FINKOK_OUTCOME_UNKNOWN", null, null, null, null, null, null, false, false, "FACTURAS");
            }
            // The response is saved before verification, so a later run can verify it from the
            // journal.
            journal.PreserveReturned(hash, returned);
            verification = verifier.Verify(signedXml, returned, reply.Uuid);
            // The returned XML is kept in the result only when verification passed.
            journal.Save(new TestStampResult(verification.Valid ? "test-stamped" : "response-invalid", true, verification.Valid, verification.Uuid, verification.Valid ? returned : null, hash, AgentEngine.Hash(Encoding.UTF8.GetBytes(returned)), verification, verification.Code, reply.HttpStatus, ["Finkok demo. Firma SAT del timbre pendiente de certificado público de pruebas."]));
            if (!verification.Valid) return new("blocked", verification.Code ?? "PAC_RESPONSE_INVALID", null, null, null, null, null, null, false, false, "FACTURAS");
        }

        Write(Path.Combine(folder, document + ".xml"), returned);
        await File.WriteAllBytesAsync(Path.Combine(folder, document + ".txt"), input, ct);
        var pdf = Path.Combine(folder, document + ".pdf");
        // Any earlier PDF is deleted; the renderer writes to a .tmp file that is moved into place
        // only after the checks below.
        if (File.Exists(pdf)) File.Delete(pdf);
        var renderInput = new { branch, client, document, provider = "Finkok-demo", brand = Path.Combine(paths.Artifacts, "renderer-assets", "pelnotro"), xml = returned, metadata = new { reading }, verification, sourceTxtSha256 = sourceHash };
        var renderInputPath = Path.Combine(folder, "render-input.json");
        Write(renderInputPath, JsonSerializer.Serialize(renderInput, Json));
        // Both output streams are redirected and drained concurrently below, so a child writing a
        // lot of output does not stall on a full pipe.
        using var process = new Process { StartInfo = new ProcessStartInfo(python) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true } };
        process.StartInfo.ArgumentList.Add(renderer); process.StartInfo.ArgumentList.Add(renderInputPath); process.StartInfo.ArgumentList.Add(pdf + ".tmp");
        process.Start();
        var stderr = process.StandardError.ReadToEndAsync(ct); var stdout = process.StandardOutput.ReadToEndAsync(ct);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The renderer gets 60 seconds, and the linked token still honours the caller's
            // cancellation.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            // On timeout the process tree is killed; caller cancellation rethrows, while a plain
            // timeout returns "retry" and the stamped XML already written stays in place.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); if (ct.IsCancellationRequested) throw; return new("retry", "PDF_TIMEOUT_XML_PRESERVED", null, null, null, null, null, null, false, false, "FACTURAS"); }
        }
        await Task.WhenAll(stderr, stdout);
        // A non-zero exit, a missing file or a PDF under 100 bytes counts as a failed render.
        if (process.ExitCode != 0 || !File.Exists(pdf + ".tmp") || new FileInfo(pdf + ".tmp").Length < 100) return new("retry", "PDF_FAILED_XML_PRESERVED", null, null, null, null, null, null, false, false, "FACTURAS");
        File.Move(pdf + ".tmp", pdf);
        // These hashes of the files as they are now on disk form the manifest that a rerun checks.
        var files = new[] { ".txt", ".xml", ".pdf" }.Select(ext => new AgentFile(document + ext, AgentEngine.Hash(File.ReadAllBytes(Path.Combine(folder, document + ext))))).ToArray();
        var output = new AgentOutput("ready", "FINKOK_DEMO_STAMPED", branch, client, document, folder, files, null, true, true, "PAGOS");
        // completed-output.json is written last, so its presence marks a fully finished run.
        Write(completedPath, JsonSerializer.Serialize(output, Json));
        return output;
    }

    /// <summary>
    /// "TBHMEX" passes; null, empty, longer than 40 characters, or containing '/', '.' or any
    /// non-ASCII letter fails.
    /// </summary>
    internal static bool Safe(string? value) => value is { Length: > 0 and <= 40 } && value.All(char.IsAsciiLetterOrDigit);
    /// <summary>
    /// Content goes to path.tmp, is flushed to disk and then moved over the target, so an
    /// interrupted write leaves the .tmp file rather than a truncated target.
    /// </summary>
    static void Write(string path, string value) { AgentPaths.Guard(path); AgentPaths.Guard(path + ".tmp"); using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(Encoding.UTF8.GetBytes(value)); stream.Flush(true); } File.Move(path + ".tmp", path, true); }
    static AgentOutput Reject(string code, string message) => new("rejected", code, null, null, null, null, null, [new AgentIssue(code, "pagos", 0, message, null, null, null, null, null, null, "error")], false, false, "FACTURAS");
    /// <summary>
    /// Copies every PaymentIssue field and replaces only the severity.
    /// </summary>
    static AgentIssue Located(PaymentIssue e, string severity) => new(e.Code, e.Path, e.Line, e.Message, e.Record, e.Field, e.Column, e.Value, e.Expected, e.SatCode, severity);
    /// <summary>
    /// Checkpoint linking the input hash, the signed XML hash and the operation id, checked when a
    /// run resumes.
    /// </summary>
    sealed record Prepared(string SourceHash, string SignedHash, Guid Operation);
}
