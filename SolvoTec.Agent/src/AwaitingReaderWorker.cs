/*
 * Keeps the service alive without reading input: once a second it acknowledges maintenance for the
 * artifacts folder, and it stops quietly when the host cancels.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolvoTec.Agent;

public sealed class AwaitingReaderWorker(ILogger<AwaitingReaderWorker> logger, AgentPaths paths) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogWarning("SolvoTec preparado. Lector del cliente pendiente; no se consumen TXT ni se envían comprobantes.");
        try { while (!stoppingToken.IsCancellationRequested) { UpdateMaintenance.Acknowledge(paths.Artifacts); await Task.Delay(1000, stoppingToken); } }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
