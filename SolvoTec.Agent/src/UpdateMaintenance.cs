using System.Text.Json;

namespace SolvoTec.Agent;

/// <summary>
/// The agent's side of the updater's maintenance handshake. While the updater's host holds
/// <c>updates/maintenance.json</c> (with a nonce), the agent answers in <c>updates/maintenance-ack.json</c>
/// with the same nonce and claims or processes nothing.
/// </summary>
public static class UpdateMaintenance
{
    public static bool Acknowledge(string artifacts)
    {
        var request = Path.Combine(artifacts, "updates", "maintenance.json");
        AgentPaths.Guard(request);
        if (!File.Exists(request)) return false;
        string? nonce = null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(request));
            nonce = document.RootElement.GetProperty("nonce").GetString();
        }
        // A request that cannot be read still pauses the agent; it is only left unanswered.
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException) { }
        if (string.IsNullOrWhiteSpace(nonce)) return true;
        var ack = Path.Combine(artifacts, "updates", "maintenance-ack.json");
        AgentPaths.Guard(ack);
        using (var stream = new FileStream(ack + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(new { nonce, acknowledgedUtc = DateTimeOffset.UtcNow }));
            stream.Flush(true);
        }
        File.Move(ack + ".tmp", ack, true);
        return true;
    }
}
