/*
 * Runs a file-based job pipeline. Text files dropped in TXT are claimed into WORK and passed to an
 * IAgentProcessor, then published under ENVIADOS or moved to ERROR. Each job is kept as a JSON
 * record in STATE. The constructor takes an exclusive lock file and reloads and validates every
 * saved record. Cycle claims new inputs, then moves each unfinished job through states such as
 * claimed, processing, publishing, rejecting, retry and blocked. Save persists each state change
 * before the next file operation, so a restarted engine resumes a half-done publish or reject
 * instead of starting over. Input hashes are rechecked at each move, and a mismatch blocks the
 * job.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolvoTec.Agent;

public sealed class AgentEngine : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names. The same options are used for state records and
    /// for the manifests written on publish.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly AgentPaths paths;
    private readonly IAgentProcessor processor;
    private readonly TimeProvider clock;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second engine over the same STATE
    /// folder fails in its constructor.
    /// </summary>
    private readonly FileStream instanceLock;
    /// <summary>
    /// An in-memory mirror of the STATE folder, keyed by job Id. Only Save and the constructor
    /// write to it.
    /// </summary>
    private readonly Dictionary<string, AgentJob> jobs = new();
    /// <summary>
    /// Allows one Cycle at a time. Overlapping calls wait instead of processing the same files
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim cycle = new(1, 1);

    public AgentEngine(AgentPaths paths, IAgentProcessor processor, TimeProvider? clock = null)
    {
        this.paths = paths; this.processor = processor; this.clock = clock ?? TimeProvider.System;
        instanceLock = new FileStream(paths.At("STATE", "agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // Only files ending in .json are loaded, so a leftover "x.json.tmp" from an
            // interrupted AtomicWrite is not read as a record.
            foreach (var file in Directory.EnumerateFiles(paths.At("STATE"), "*.json"))
            {
                AgentPaths.Guard(file);
                var job = JsonSerializer.Deserialize<AgentJob>(File.ReadAllText(file), Json) ?? throw new InvalidDataException("Estado vacío.");
                // A record is accepted only when its Id matches its file name and is a 32-digit
                // "N" Guid. Its InputName must have no directory part, its hash must be 64 hex
                // characters, and its state must be a known one. Any failure aborts construction
                // and leaves the file where it is.
                if (job.Id != Path.GetFileNameWithoutExtension(file) || !Guid.TryParseExact(job.Id, "N", out _) ||
                    job.InputName != Path.GetFileName(job.InputName) || job.Hash.Length != 64 || !job.Hash.All(Uri.IsHexDigit) ||
                    job.State is not ("claimed" or "blocked" or "processing" or "publishing" or "rejecting" or "completed" or "retry" or "rejected"))
                    throw new InvalidDataException("Estado inconsistente; se preserva para revisión.");
                jobs.Add(job.Id, job);
            }
        }
        catch
        {
            // Releases the lock on a load failure, since a constructor that throws never reaches
            // Dispose.
            instanceLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies the values into an array, so later changes to the dictionary do not alter a list
    /// already returned.
    /// </summary>
    public IReadOnlyList<AgentJob> Snapshot => jobs.Values.ToArray();
    /// <summary>
    /// Produces uppercase hex of length 64. Every stored or compared hash in this class uses this
    /// form.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Hashes by streaming the file, so large inputs are never loaded whole into memory.
    /// </summary>
    private static string FileHash(string path)
    {
        AgentPaths.Guard(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Accepts 1 to 40 ASCII letters or digits only. For example, "MX01" passes, while "", "../x"
    /// and "a.b" fail, so an output value cannot add a separator or dot to an ENVIADOS path.
    /// </summary>
    internal static bool IsSafeSegment(string s) => s is [_, ..] && s.Length <= 40 && s.All(char.IsAsciiLetterOrDigit);
    private string Work(AgentJob job) => paths.At("WORK", job.Id + ".txt");
    /// <summary>
    /// The state file is written before the dictionary is updated. If the write throws, memory
    /// still matches disk.
    /// </summary>
    private void Save(AgentJob job)
    {
        AtomicWrite(paths.At("STATE", job.Id + ".json"), JsonSerializer.SerializeToUtf8Bytes(job, Json));
        jobs[job.Id] = job;
    }

    /// <summary>
    /// Writes a sibling .tmp file, flushes it through to disk, then renames it over the target. A
    /// crash leaves either the old content or the complete new content.
    /// </summary>
    private static void AtomicWrite(string path, byte[] bytes)
    {
        AgentPaths.Guard(path);
        var temporary = path + ".tmp";
        AgentPaths.Guard(temporary);
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    public async Task Cycle(CancellationToken ct)
    {
        await cycle.WaitAsync(ct);
        try
        {
            // Checked before the work begins and again before each file and job. Once Acknowledge
            // returns true, the cycle stops early.
            if (UpdateMaintenance.Acknowledge(paths.Artifacts)) return;
            // At most 100 matching files are examined per cycle. The extension match ignores case,
            // so "A.TXT" qualifies.
            foreach (var path in Directory.EnumerateFiles(paths.At("TXT"), "*", SearchOption.TopDirectoryOnly)
                                          .Where(static p => Path.GetExtension(p).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                                          .Take(100))
            {
                if (UpdateMaintenance.Acknowledge(paths.Artifacts)) return;
                ct.ThrowIfCancellationRequested();
                // Skips a name that already has a claimed job. The file may still be in TXT if the
                // engine stopped between Save and the move below, and a second claim would create
                // a duplicate job.
                if (jobs.Values.Any(j => j.InputName.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase) && j.State == "claimed"))
                    continue;
                try
                {
                    AgentPaths.Guard(path);
                    // Skips files written in the last two seconds, so a file still being copied in
                    // is left for a later cycle.
                    if (clock.GetUtcNow().UtcDateTime - File.GetLastWriteTimeUtc(path) < TimeSpan.FromSeconds(2)) continue;
                    AgentJob next;
                    // FileShare.None makes the open fail with an IOException if another process
                    // holds the file. The catch below turns that into a skip.
                    using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // Inputs over 1,048,576 bytes are hashed by streaming and recorded with
                        // INPUT_TOO_LARGE, but are not moved here. A file of exactly 1,048,576
                        // bytes is read normally.
                        if (source.Length > 1_048_576)
                        {
                            var hash = Convert.ToHexString(SHA256.HashData(source));
                            next = new AgentJob(Guid.NewGuid().ToString("N"), Path.GetFileName(path), hash, "claimed", 0, "INPUT_TOO_LARGE");
                            Save(next);
                            continue;
                        }
                        // The cast cannot overflow, because the length is at most 1 MiB here.
                        var bytes = new byte[(int)source.Length];
                        source.ReadExactly(bytes);
                        next = new AgentJob(Guid.NewGuid().ToString("N"), Path.GetFileName(path), Hash(bytes), "claimed", 0);
                        Save(next);
                    }
                    // The move happens only after the claimed record is saved. If the process
                    // stops in between, the second loop finds the input in TXT by its hash and
                    // finishes the move.
                    File.Move(path, Work(next));
                } catch (IOException) { }
            }

            // The loop walks a copy, because Save writes into jobs during the loop.
            foreach (var job in jobs.Values.Where(static j => j.State is not ("completed" or "rejected" or "blocked"))
                                          .ToArray())
            {
                if (UpdateMaintenance.Acknowledge(paths.Artifacts)) break;
                ct.ThrowIfCancellationRequested();
                var current = job; if (current.RetryAfter is { } wait && wait > clock.GetUtcNow()) continue;
                try
                {
                    // A claimed job with no WORK file came from an interrupted move or from an
                    // oversized input. The TXT file is moved only if its hash still matches the
                    // claim.
                    if (current.State == "claimed" && !File.Exists(Work(current)))
                    {
                        var input = paths.At("TXT", current.InputName);
                        if (!File.Exists(input)) { Save(current with { State = "blocked", Code = "INPUT_MISSING" }); continue; }
                        if (FileHash(input) != current.Hash) { Save(current with { State = "blocked", Code = "INPUT_CHANGED" }); continue; }
                        File.Move(input, Work(current));
                    }
                    // Jobs stopped mid-publish or mid-reject resume that step directly, without
                    // reprocessing.
                    if (current.State == "publishing") { await Publish(current, ct); continue; }
                    if (current.State == "rejecting") { Reject(current); continue; }
                    AgentPaths.Guard(Work(current));
                    // Oversized inputs go straight to rejection. Reject checks them with streamed
                    // hashes, so they are never read into memory.
                    if (current.Code == "INPUT_TOO_LARGE")
                    {
                        current = current with { State = "rejecting" };
                        Save(current);
                        Reject(current);
                        continue;
                    }
                    var bytes = await File.ReadAllBytesAsync(Work(current), ct);
                    if (Hash(bytes) != current.Hash) { Save(current with { State = "blocked", Code = "WORK_CHANGED" }); continue; }
                    // Attempts is incremented and saved before calling the processor. The count
                    // survives a crash during Process, and a job left in "processing" or "retry"
                    // comes back through this same path.
                    current = current with { State = "processing", Attempts = current.Attempts + 1, RetryAfter = null }; Save(current);
                    var output = await processor.Process(bytes, ct);
                    if (output.State == "ready")
                    {
                        current = current with { State = "publishing", Output = output, Code = output.Code }; Save(current);
                        await Publish(current, ct);
                    }
                    else if (output.State == "rejected")
                    {
                        current = current with { State = "rejecting", Output = output, Code = output.Code };
                        Save(current);
                        Reject(current);
                    }
                    else if (output.State == "blocked")
                    {
                        current = current with { State = "blocked", Output = output, Code = output.Code };
                        Save(current);
                        // A processor "blocked" result is terminal. The job is not retried, and
                        // only the diagnostic log records it.
                        Diagnostic(output.Code, current);
                    }
                    else Retry(current with { Output = output }, output.Code);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (InvalidDataException)
                {
                    // Starts from the last saved record of the job. An InvalidDataException from a
                    // publish, reject or integrity check is treated as needing manual review
                    // rather than a retry.
                    Save(jobs[current.Id] with { State = "blocked", Code = "INTEGRITY_REVIEW" });
                    Diagnostic("INTEGRITY_REVIEW", current);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                {
                    // Only I/O, access and JSON failures are retried with back-off. Other
                    // exceptions leave Cycle after the semaphore is released.
                    Retry(jobs[current.Id], "AGENT_IO");
                }
            }
        }
        finally { cycle.Release(); }
    }

    private void Retry(AgentJob job, string code)
    {
        // Publishing, rejecting and claimed jobs keep their state, so the retry resumes the same
        // step; all others become "retry". An INPUT_TOO_LARGE job keeps its code, so it is still
        // rejected unread. The delay is 5·2^min(Attempts,6) seconds, capped at
        // 300: 1 attempt gives 10 s, 5 gives 160 s, 6 or more gives 300 s.
        job = job with { State = job.State is "publishing" or "rejecting" or "claimed" ? job.State : "retry", Code = job.Code == "INPUT_TOO_LARGE" ? job.Code : code,
                         RetryAfter = clock.GetUtcNow().AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(job.Attempts, 6)))) };
        Save(job);
        // Logs the code passed in, which may differ from the saved Code for an INPUT_TOO_LARGE
        // job.
        Diagnostic(code, job);
    }

    /// <summary>
    /// The log name comes from the input file name, so all jobs for the same input name share one
    /// log file.
    /// </summary>
    private string LogPath(AgentJob job) => paths.At("LOG", Path.ChangeExtension(job.InputName, ".log"));

    private void Diagnostic(string code, AgentJob job)
    {
        // The timestamp uses the round-trip "O" format.
        var header = $"{clock.GetUtcNow():O} | archivo {job.InputName} | {code} | {job.Id} | FINKOK DEMO / ENTORNO NO PRODUCTIVO";
        // Each issue becomes one line after the header. Value and Expected are JSON-serialized, so
        // strings show quoted and missing values show as null. With no issues, only the header is
        // written.
        var issues = job.Output?.Issues?.Select(i =>
            $"{i.Severity} | {i.Code} | SAT {i.SatCode ?? "no aplica"} | archivo {job.InputName} | línea {i.Line} | registro {i.Record ?? "?"} | campo {i.Field?.ToString() ?? "?"} | columna {i.Column?.ToString() ?? "?"} | {i.Path} | recibido {JsonSerializer.Serialize(i.Value)} | esperado {JsonSerializer.Serialize(i.Expected)} | {i.Message}") ?? Array.Empty<string>();
        AppendLog(job, string.Join(Environment.NewLine, new[] { header }.Concat(issues)));
    }

    private void AppendLog(AgentJob job, string message)
    {
        var path = LogPath(job);
        AgentPaths.Guard(path);
        // The newline separator is added only when the log already exists. The whole log is then
        // rewritten atomically, so each append rewrites all earlier entries.
        var previous = File.Exists(path) ? File.ReadAllText(path) + Environment.NewLine : "";
        AtomicWrite(path, Encoding.UTF8.GetBytes(previous + message));
    }

    /// <summary>
    /// In flat mode the path is ENVIADOS/Branch/DocumentType, for example ENVIADOS/MX01/FACTURAS,
    /// and many documents share it. Otherwise it is ENVIADOS/Branch/Client/Document/hash, so each
    /// distinct input gets its own folder.
    /// </summary>
    private string Destination(AgentJob job)
    {
        var output = job.Output ?? throw new InvalidDataException("Salida no persistida.");
        if (!IsSafeSegment(output.Branch) || !IsSafeSegment(output.Client) || !IsSafeSegment(output.Document))
            throw new InvalidDataException("Ruta de salida inválida.");
        if (output.DocumentType is not ("FACTURAS" or "PAGOS"))
            throw new InvalidDataException("Tipo de carpeta no admitido.");
        return paths.FlatOutput ? paths.At("ENVIADOS", output.Branch, output.DocumentType)
            : paths.At("ENVIADOS", output.Branch, output.Client, output.Document, job.Hash);
    }

    /// <summary>
    /// Used on the source, staging and destination folders. Files not listed in the manifest, such
    /// as manifest.json, are ignored.
    /// </summary>
    private async Task VerifyOutput(AgentJob job, string directory, CancellationToken ct)
    {
        var files = job.Output?.Files ?? throw new InvalidDataException("Manifiesto ausente.");
        var doc = job.Output.Document;
        // For Document "F1", the names must be exactly F1.txt, F1.xml and F1.pdf. A duplicated
        // name shrinks the set and fails SetEquals.
        if (files.Count != 3 || !files.Select(f => f.Name).ToHashSet().SetEquals([doc + ".txt", doc + ".xml", doc + ".pdf"]))
            throw new InvalidDataException("Se requieren TXT, XML y PDF.");
        foreach (var file in files)
        {
            var source = Path.Combine(directory, file.Name);
            AgentPaths.Guard(source);
            if (Hash(await File.ReadAllBytesAsync(source, ct)) != file.Sha256) throw new InvalidDataException("Archivo de salida alterado.");
        }
        // The output TXT must be byte-identical to the claimed input.
        if (files.Single(f => f.Name == doc + ".txt").Sha256 != job.Hash) throw new InvalidDataException("TXT de salida diferente.");
    }

    private async Task Publish(AgentJob job, CancellationToken ct)
    {
        var destination = Destination(job);
        if (paths.FlatOutput) { await PublishFlat(job, destination, ct); return; }
        // An existing destination means an earlier attempt already moved the folder into place, so
        // only the checks and cleanup below run.
        if (!Directory.Exists(destination))
        {
            var source = Path.GetFullPath(job.Output!.ArchiveDirectory ?? "");
            // The trailing separator makes the source lie strictly inside Artifacts/salida.
            // "salida" itself or "salida2" fails. A null ArchiveDirectory resolves to the current
            // directory and usually fails too.
            if (!source.StartsWith(Path.Combine(paths.Artifacts, "salida") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archivo fuera de artefactos.");
            await VerifyOutput(job, source, ct);
            string staging = paths.At("STAGING", job.Id);
            Directory.CreateDirectory(staging);
            foreach (var file in job.Output.Files)
            {
                AgentPaths.Guard(Path.Combine(staging, file.Name));
                // Overwrite lets a staging folder left by a failed attempt be reused.
                File.Copy(Path.Combine(source, file.Name), Path.Combine(staging, file.Name), true);
            }
            AtomicWrite(Path.Combine(staging, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(
                new { complete = true, signed = job.Output.Signed, stamped = job.Output.Stamped, inputId = job.Id, sourceHash = job.Hash, job.Output }, Json));
            await VerifyOutput(job, staging, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            AgentPaths.Guard(destination);
            // Moving the whole verified staging folder makes the complete set appear at the
            // destination in one step.
            Directory.Move(staging, destination);
        }
        await VerifyOutput(job, destination, ct);
        // The WORK file may already be gone if an earlier attempt deleted it but failed before
        // saving "completed".
        if (File.Exists(Work(job)))
        {
            AgentPaths.Guard(Work(job));
            if (Hash(await File.ReadAllBytesAsync(Work(job), ct)) != job.Hash) throw new InvalidDataException("TXT de trabajo alterado.");
            File.Delete(Work(job));
        }
        // The completion code depends on whether the output reports Stamped.
        Save(job with { State = "completed", Code = job.Output?.Stamped == true ? "FINKOK_DEMO_ARCHIVED" : "TEST_DRAFT_ARCHIVED", RetryAfter = null });
    }

    private async Task PublishFlat(AgentJob job, string destination, CancellationToken ct)
    {
        var source = Path.GetFullPath(job.Output!.ArchiveDirectory ?? "");
        if (!source.StartsWith(Path.Combine(paths.Artifacts, "salida") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Salida fuera de artefactos.");
        await VerifyOutput(job, source, ct);
        // The shared folder may already hold files for other documents, so only this document's
        // names are touched.
        Directory.CreateDirectory(destination);
        AgentPaths.Guard(destination);
        string staging = paths.At("STAGING", job.Id);
        Directory.CreateDirectory(staging);
        // TXT is the sentinel: the XML and PDF can be completed by a retry without publishing incomplete files first.
        foreach (var file in job.Output.Files.OrderBy(static f => f.Name.EndsWith(".txt", StringComparison.Ordinal)))
        {
            string target = Path.Combine(destination, file.Name);
            AgentPaths.Guard(target);
            if (File.Exists(target))
            {
                // A target with the expected hash counts as already published, which makes a retry
                // idempotent. A different hash is never overwritten.
                if (FileHash(target) != file.Sha256) throw new InvalidDataException("Colisión de documento: no sobrescribir.");
                continue;
            }
            string copy = Path.Combine(staging, file.Name);
            AgentPaths.Guard(copy);
            File.Copy(Path.Combine(source, file.Name), copy, true);
            if (FileHash(copy) != file.Sha256) throw new InvalidDataException("Copia incompleta.");
            // This move does not overwrite, so a target created concurrently raises an IOException
            // and the job is retried.
            File.Move(copy, target);
        }
        await VerifyOutput(job, destination, ct);
        // The manifest is named per document because the flat folder is shared.
        AtomicWrite(Path.Combine(destination, job.Output.Document + ".manifest.json"), JsonSerializer.SerializeToUtf8Bytes(
            new { complete = true, profile = "Finkok-demo", inputId = job.Id, sourceHash = job.Hash, job.Output }, Json));
        if (File.Exists(Work(job)))
        {
            if (FileHash(Work(job)) != job.Hash) throw new InvalidDataException("TXT alterado.");
            File.Delete(Work(job));
        }
        // This path always records FINKOK_DEMO_ARCHIVED, whatever Stamped says.
        Save(job with { State = "completed", Code = "FINKOK_DEMO_ARCHIVED", RetryAfter = null });
    }

    private void Reject(AgentJob job)
    {
        // In flat mode "venta.txt" goes to ERROR/venta.txt, otherwise to ERROR/<Id>.txt. If that
        // name holds different content, the name becomes ERROR/venta-<Id>.txt.
        var error = paths.At("ERROR", paths.FlatOutput ? job.InputName : job.Id + ".txt");
        if (File.Exists(error) && FileHash(error) != job.Hash)
            error = paths.At("ERROR", Path.GetFileNameWithoutExtension(job.InputName) + "-" + job.Id + ".txt");
        // The log entry is written before the move, so a retried rejection logs again.
        Diagnostic(job.Code ?? "VALIDATION_REJECTED", job);
        // If the error file already exists with the matching hash, an earlier attempt's move
        // succeeded or the same content was rejected before, so only a WORK copy left behind is
        // removed before the state change.
        if (!File.Exists(error))
        {
            if (FileHash(Work(job)) != job.Hash) throw new InvalidDataException("TXT de trabajo alterado.");
            File.Move(Work(job), error);
        }
        else if (FileHash(error) != job.Hash) throw new InvalidDataException("ERROR alterado.");
        else if (File.Exists(Work(job)))
        {
            if (FileHash(Work(job)) != job.Hash) throw new InvalidDataException("TXT de trabajo alterado.");
            File.Delete(Work(job));
        }
        // Code is kept, so the reason stays on the rejected record.
        Save(job with { State = "rejected", RetryAfter = null });
    }

    /// <summary>
    /// Releases the lock file, so another engine can open the same STATE folder.
    /// </summary>
    public void Dispose() { instanceLock.Dispose(); cycle.Dispose(); }
}
