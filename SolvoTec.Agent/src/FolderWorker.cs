/*
 * Runs engine cycles over the TXT folder until the host stops: one cycle at start, then another
 * after each watcher wake or after five quiet seconds. Failures other than shutdown are logged by
 * type only, set exit code 1 and are rethrown.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolvoTec.Agent;

public sealed class FolderWorker(AgentEngine engine, AgentPaths paths, ILogger<FolderWorker> logger) : BackgroundService
{
    /// <summary>
    /// Capacity one with DropWrite collapses a burst of watcher events into a single pending wake,
    /// so a burst causes at most one extra cycle.
    /// </summary>
    private readonly Channel<bool> wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
        using var watcher = new FileSystemWatcher(paths.At("TXT")) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
        watcher.Created += (_, _) => wake.Writer.TryWrite(true); watcher.Changed += (_, _) => wake.Writer.TryWrite(true); watcher.Renamed += (_, _) => wake.Writer.TryWrite(true); watcher.Error += (_, _) => wake.Writer.TryWrite(true);
        watcher.EnableRaisingEvents = true;
        logger.LogInformation("Agente iniciado en {Root}. Entorno no productivo.", paths.Root);
        while (!stoppingToken.IsCancellationRequested)
        {
            await engine.Cycle(stoppingToken);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            wait.CancelAfter(TimeSpan.FromSeconds(5));
            // The timeout cancellation is swallowed so the loop still cycles every five seconds
            // without events; a shutdown cancellation passes through to the outer handler.
            try { await wake.Reader.ReadAsync(wait.Token); await Task.Delay(500, stoppingToken); } catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* única pasada de seguridad */ }
        }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            logger.LogCritical("Agente detenido por {ErrorType}; estado persistido conservado.", ex.GetType().Name);
            Environment.ExitCode = 1;
            throw;
        }
    }
}
