/*
 * Turns an accepted PELNOTRO draft into archived files. The input is processed through the
 * document service; only a preliminarily accepted result with a generated draft and an invoice
 * goes on. Branch, client and document name are derived and checked, then the TXT and the unsigned
 * XML are written to salida/<input hash> under the artifacts root. A PDF is rendered by an
 * external Python renderer fed a JSON file. The three files come back with their hashes, and any
 * failure returns Archived false with no files.
 */
using System.Diagnostics;
using System.Text.Json;
using SolvoTec.Core;
using SolvoTec.Readers;

namespace SolvoTec.Agent;

public sealed record PelnotroArchiveResult(bool Archived, PelnotroProcessingResult? Processing, IReadOnlyList<PelnotroIssue> Errors, IReadOnlyList<AgentFile> Files,
    string? Branch = null, string? Client = null, string? Document = null, string? RelativeDirectory = null);

/// <summary>
/// Archives an accepted PELNOTRO draft: the input TXT, the unsigned XML and its rendered PDF, in
/// <c>salida/&lt;input hash&gt;</c> under the artifacts root.
/// </summary>
public sealed class PelnotroArchiveService(PelnotroTxtReader reader, PelnotroDocumentService documents, SatCatalogs catalogs, string artifacts, string python, string renderer)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<PelnotroArchiveResult> ArchiveAsync(byte[] input, string? charset, CancellationToken ct)
    {
        var processing = await documents.ProcessAsync(input, charset, true, ct);
        var invoice = processing.Reading.Invoice;
        // Nothing is written for a rejected or undrafted input; its located errors are returned
        // instead.
        if (!processing.PreliminaryAccepted || processing.Draft?.Generated != true || invoice is null)
            return new(false, processing, processing.LocatedErrors, []);
        var branch = FullPipelineProcessor.Branch(invoice.Serie ?? "");
        // The client is the second field of the single R record. Single throws when there is none
        // or more than one.
        var client = processing.Reading.Records.Single(r => r.Record == "R").Fields[1].Trim();
        var document = invoice.Serie + invoice.Folio;
        // Branch may be null and is then checked as an empty string.
        if (!AgentEngine.IsSafeSegment(branch ?? "") || !AgentEngine.IsSafeSegment(client) || !AgentEngine.IsSafeSegment(document))
            return new(false, processing, [Issue("ARCHIVE_ROUTE", "Sucursal, cliente o documento no admitidos.")], []);
        // The folder depends only on the input bytes, so the same input rewrites the same folder.
        var folder = Path.Combine(Path.GetFullPath(artifacts), "salida", AgentEngine.Hash(input));
        AgentPaths.Guard(folder);
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(Path.Combine(folder, document + ".txt"), input, ct);
        await File.WriteAllTextAsync(Path.Combine(folder, document + ".xml"), processing.Draft.Xml, ct);
        var pdf = Path.Combine(folder, document + ".pdf");
        // A stale PDF is removed first, so a failed render cannot leave an earlier PDF behind.
        if (File.Exists(pdf)) File.Delete(pdf);
        var renderInput = Path.Combine(folder, "render-input.json");
        // The renderer receives the whole processing result alongside the XML and the route
        // values.
        await File.WriteAllTextAsync(renderInput, JsonSerializer.Serialize(new { branch, client, document, package = catalogs.Id, xml = processing.Draft.Xml, processing }, Json), ct);
        var failure = await Render(renderInput, pdf, ct);
        if (failure is not null) return new(false, processing, [Issue(failure, "No se generó el PDF del borrador.")], []);
        // Hashes are computed from the files as they now sit on disk.
        var files = new[] { ".txt", ".xml", ".pdf" }.Select(ext => new AgentFile(document + ext, AgentEngine.Hash(File.ReadAllBytes(Path.Combine(folder, document + ext))))).ToArray();
        return new(true, processing, [], files, branch, client, document, Path.GetRelativePath(Path.GetFullPath(artifacts), folder));
    }

    /// <summary>Runs the renderer as the pipelines do: 60 seconds at most, and a PDF under 100 bytes is a failure.</summary>
    async Task<string?> Render(string renderInput, string pdf, CancellationToken ct)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(python) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true } };
        // ArgumentList passes each path as one argument without shell quoting. The renderer writes
        // to a .tmp file beside the PDF.
        process.StartInfo.ArgumentList.Add(renderer); process.StartInfo.ArgumentList.Add(renderInput); process.StartInfo.ArgumentList.Add(pdf + ".tmp");
        process.Start();
        // Both pipes are drained from the start, so a child filling its output buffer cannot stall
        // before it exits.
        var stderr = process.StandardError.ReadToEndAsync(ct); var stdout = process.StandardOutput.ReadToEndAsync(ct);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The linked token tells apart caller cancellation, which is rethrown, from the
            // 60-second limit, which yields PDF_TIMEOUT. The process tree is killed in both cases.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); if (ct.IsCancellationRequested) throw; return "PDF_TIMEOUT"; }
        }
        await Task.WhenAll(stderr, stdout);
        if (process.ExitCode != 0 || !File.Exists(pdf + ".tmp") || new FileInfo(pdf + ".tmp").Length < 100) return "PDF_FAILED";
        // The PDF appears under its final name only after passing the checks above.
        File.Move(pdf + ".tmp", pdf, true);
        return null;
    }

    static PelnotroIssue Issue(string code, string message) => new(code, 0, "", null, "archivo", message);
}
