/*
 * Exercises the updater from signing key to installed files. Run calls the updater assembly's
 * entry point with keygen or publish arguments, and Publish builds a three-file source tree,
 * publishes it and reads back a verified Release. ReleaseSecurity then checks the signed feed, the
 * package hash and size, the entry list and each relative path before extracting to a stage
 * folder. UpdateEngine applies a staged release over an installed one, calling an IUpdateHost in a
 * set order and writing its progress to pending.json so Recover can finish or undo it. Each test
 * works in a fresh temp root, which Dispose deletes.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SolvoTec.Updater;
using Xunit;

namespace SolvoTec.Tests;

/// <summary>keygen and publish through the updater's own Main, then what run does with their output.</summary>
public sealed class UpdaterTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "solvotec-up-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The feed address the package URL is built from. Verify rejects a feed read from another
    /// host.
    /// </summary>
    static readonly Uri Feed = new("https://updates.example.test/solvotec");
    public UpdaterTests() => Directory.CreateDirectory(root);
    public void Dispose() => Directory.Delete(root, true);
    string At(params string[] parts) => Path.Combine([root, .. parts]);

    /// <summary>
    /// Calls the updater's Main in this process. The key password is read from the environment, so
    /// it is set first, for the whole process. TargetInvocationException is unwrapped so tests see
    /// the updater's own exception type.
    /// </summary>
    static void Run(params string[] args)
    {
        Environment.SetEnvironmentVariable("CONECTA_RELEASE_KEY_PASSWORD", "clave-de-prueba");
        try { typeof(UpdateEngine).Assembly.EntryPoint!.Invoke(null, [args]); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    /// <summary>Keys, then a release of two program files and one data file, published as version.</summary>
    Release Publish(string version, string content = "v2")
    {
        // The key pair is made once per test root. Keygen refuses to overwrite, so a second
        // publish reuses the key.
        if (!File.Exists(At("key.pem"))) Run("keygen", At("key.pem"), At("pub.pem"));
        var source = At("src-" + version);
        Directory.CreateDirectory(Path.Combine(source, "program", "bin"));
        Directory.CreateDirectory(Path.Combine(source, "data"));
        File.WriteAllText(Path.Combine(source, "program", "app.txt"), "app " + content);
        File.WriteAllText(Path.Combine(source, "program", "bin", "lib.txt"), "lib " + content);
        File.WriteAllText(Path.Combine(source, "data", "settings.txt"), "settings " + content);
        // Arguments: source folder, version, feed URL, private key and output folder.
        Run("publish", source, version, Feed.AbsoluteUri, At("key.pem"), At("out"));
        return Verify(File.ReadAllBytes(At("out", "latest.json")));
    }

    /// <summary>
    /// Defaults to the demo channel and the published feed address, checked at the current time.
    /// </summary>
    Release Verify(byte[] feed, string channel = "demo", Uri? from = null) => ReleaseSecurity.Verify(feed, File.ReadAllText(At("pub.pem")), channel, from ?? Feed, DateTimeOffset.UtcNow);

    [Fact]
    public void Keygen_refuses_to_overwrite_and_publish_refuses_the_same_version()
    {
        Publish("1.1.0");
        // The private key is written as an encrypted PKCS#8 PEM.
        Assert.True(File.Exists(At("key.pem")) && File.ReadAllText(At("key.pem")).Contains("ENCRYPTED PRIVATE KEY"));
        Assert.Throws<IOException>(() => Run("keygen", At("key.pem"), At("pub.pem")));
        Assert.Throws<IOException>(() => Publish("1.1.0"));
    }

    [Fact]
    public void Published_feed_verifies_and_its_package_extracts_as_run_does()
    {
        var release = Publish("1.1.0");
        // The package URL is the feed address plus SolvoTec-<version>.zip.
        Assert.Equal(("1.1.0", "https://updates.example.test/solvotec/SolvoTec-1.1.0.zip"), (release.Version, release.PackageUrl));
        // Paths are relative to the package root, with forward slashes, in sorted order.
        Assert.Equal(["data/settings.txt", "program/app.txt", "program/bin/lib.txt"], release.Files.Select(f => f.Path).Order());
        ReleaseSecurity.Extract(At("out", "SolvoTec-1.1.0.zip"), At("stage"), release);
        Assert.Equal("lib v2", File.ReadAllText(At("stage", "program", "bin", "lib.txt")));
    }

    [Fact]
    public void Tampered_feed_or_package_wrong_channel_or_host_and_unsafe_paths_are_refused()
    {
        var release = Publish("1.1.0");
        var feed = File.ReadAllBytes(At("out", "latest.json"));
        using (var json = JsonDocument.Parse(feed))
        {
            // The release text is decoded from base64, its version changed, and then re-encoded
            // with the old signature, which no longer matches.
            var tampered = Encoding.UTF8.GetString(Convert.FromBase64String(json.RootElement.GetProperty("release").GetString()!)).Replace("1.1.0", "9.9.9");
            var forged = JsonSerializer.SerializeToUtf8Bytes(new { release = Convert.ToBase64String(Encoding.UTF8.GetBytes(tampered)), signature = json.RootElement.GetProperty("signature").GetString() });
            Assert.Equal("UPDATE_SIGNATURE", Assert.Throws<InvalidDataException>(() => Verify(forged)).Message);
        }
        Assert.Equal("UPDATE_CHANNEL", Assert.Throws<InvalidDataException>(() => Verify(feed, "stable")).Message);
        Assert.Equal("UPDATE_PACKAGE_HOST", Assert.Throws<InvalidDataException>(() => Verify(feed, from: new Uri("https://otro.example.test/feed"))).Message);
        // One appended byte changes both the size and the hash.
        File.AppendAllText(At("out", "SolvoTec-1.1.0.zip"), "x");
        Assert.Equal("UPDATE_PACKAGE_ALTERED", Assert.Throws<InvalidDataException>(() => ReleaseSecurity.Extract(At("out", "SolvoTec-1.1.0.zip"), At("stage"), release)).Message);
        // Each is refused: a parent step, an absolute root, a backslash, a drive, an empty
        // segment, a dot segment, and an empty path.
        foreach (var path in new[] { "../x", "/etc/x", "program\\x", "C:/x", "program//x", "./x", "" })
            Assert.Equal("UPDATE_UNSAFE_PATH", Assert.Throws<InvalidDataException>(() => ReleaseSecurity.SafeRelative(path)).Message);
        using (var zip = ZipFile.Open(At("extra.zip"), ZipArchiveMode.Create)) foreach (var name in release.Files.Select(f => f.Path).Append("program/extra.txt")) zip.CreateEntry(name);
        // Size and hash are set to match the new zip, so only the extra entry is left to fail.
        var extra = release with { PackageBytes = new FileInfo(At("extra.zip")).Length, PackageSha256 = ReleaseSecurity.FileHash(At("extra.zip")) };
        Assert.Equal("UPDATE_PACKAGE_ENTRIES", Assert.Throws<InvalidDataException>(() => ReleaseSecurity.Extract(At("extra.zip"), At("stage2"), extra)).Message);
    }

    /// <summary>
    /// Records each call in order. The named call throws IOException from the call itself, and Stop
    /// and Start set Running.
    /// </summary>
    sealed class RecordingHost(string? failOn = null) : IUpdateHost
    {
        public readonly List<string> Calls = [];
        public bool Running = true;
        /// <summary>
        /// Throws directly rather than returning a faulted task, so the exception reaches the
        /// caller as soon as the call is made.
        /// </summary>
        Task Call(string name) { Calls.Add(name); return name == failOn ? throw new IOException("UPDATE_HOST_" + name) : Task.CompletedTask; }
        public Task<bool> IsRunning() { Calls.Add("IsRunning"); return Task.FromResult(Running); }
        public Task Quiesce(string nonce) => Call("Quiesce");
        public Task Stop() { Running = false; return Call("Stop"); }
        public Task Preflight() => Call("Preflight");
        public Task Start() { Running = true; return Call("Start"); }
        public Task Health(string nonce) => Call("Health");
        public Task ReleaseMaintenance(string nonce) => Call("Release");
    }

    /// <summary>An installed 1.0.0 (app v1, and an old file the new release drops), and 1.1.0 staged as run stages it.</summary>
    (UpdateEngine Engine, RecordingHost Host, Release Release) Installed(string? failOn = null)
    {
        Directory.CreateDirectory(At("prog", "bin"));
        Directory.CreateDirectory(At("data"));
        File.WriteAllText(At("prog", "app.txt"), "app v1");
        File.WriteAllText(At("prog", "old.txt"), "old");
        // Each installed file is recorded with its size and hash, as the engine compares them.
        var files = new[] { "app.txt", "old.txt" }.Select(n => new ReleaseFile("program/" + n, new FileInfo(At("prog", n)).Length, ReleaseSecurity.FileHash(At("prog", n)))).ToArray();
        // Writes installed.json as the engine's own state file.
        UpdateEngine.Atomic(At("updates", "installed.json"), new InstalledState("1.0.0", files));
        var release = Publish("1.1.0");
        ReleaseSecurity.Extract(At("out", "SolvoTec-1.1.0.zip"), At("stage"), release);
        var host = new RecordingHost(failOn);
        return (new UpdateEngine(At("prog"), At("data"), At("updates"), host), host, release);
    }

    [Fact]
    public async Task Apply_installs_the_newer_release_in_host_order()
    {
        var (engine, host, release) = Installed();
        await engine.Apply(release, At("stage"));
        // The host is quiesced and stopped before files change, and started and health-checked
        // after. Maintenance is released last.
        Assert.Equal(["IsRunning", "Quiesce", "Stop", "Preflight", "Start", "Health", "Release"], host.Calls);
        // old.txt is not in 1.1.0, so it is removed, and the data file lands in the data folder.
        Assert.Equal(("app v2", "settings v2", false), (File.ReadAllText(At("prog", "app.txt")), File.ReadAllText(At("data", "settings.txt")), File.Exists(At("prog", "old.txt"))));
        Assert.Equal("1.1.0", engine.Installed().Version);
        Assert.False(File.Exists(At("updates", "pending.json")));
        // Applying 1.1.0 over an installed 1.1.0 counts as a downgrade and is refused.
        Assert.Equal("UPDATE_DOWNGRADE", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Apply(release, At("stage")))).Message);
    }

    [Fact]
    public async Task Apply_rolls_back_when_health_fails()
    {
        var (engine, host, release) = Installed(failOn: "Health");
        await Assert.ThrowsAsync<IOException>(() => engine.Apply(release, At("stage")));
        // After the failed health check the old files come back, old.txt included, and
        // settings.txt, new in 1.1.0, is removed.
        Assert.Equal(("app v1", "old", false), (File.ReadAllText(At("prog", "app.txt")), File.ReadAllText(At("prog", "old.txt")), File.Exists(At("data", "settings.txt"))));
        Assert.Equal("1.0.0", engine.Installed().Version);
    }

    [Theory]
    [InlineData("Intent", "app v1", "1.0.0")]
    [InlineData("Applying", "app v1", "1.0.0")]
    [InlineData("Committed", "app v2", "1.1.0")]
    public async Task Recover_finishes_each_pending_phase(string phase, string app, string version)
    {
        var (engine, host, release) = Installed();
        var previous = engine.Installed();
        var id = Guid.NewGuid().ToString("N");
        // app.txt existed before, with its hash. settings.txt did not, so undoing deletes it.
        List<BackupFile> backups = [new("program/app.txt", true, ReleaseSecurity.FileHash(At("prog", "app.txt"))), new("data/settings.txt", false, null)];
        Directory.CreateDirectory(At("updates", "backups", id, "program"));
        // The backup copy still holds v1, since it is taken before any phase writes v2.
        File.Copy(At("prog", "app.txt"), At("updates", "backups", id, "program", "app.txt"));
        // From Applying on, the new files are on disk.
        if (phase != "Intent")
        {
            File.WriteAllText(At("prog", "app.txt"), "app v2");
            File.WriteAllText(At("data", "settings.txt"), "settings v2");
        }
        // Only Committed has the new version recorded as installed.
        if (phase == "Committed") UpdateEngine.Atomic(engine.StatePath, new InstalledState("1.1.0", release.Files));
        // The host counts as running only when committed. Earlier phases left it stopped.
        host.Running = phase == "Committed";
        // An Intent transaction has no backups yet, because no file has changed.
        UpdateEngine.Atomic(At("updates", "pending.json"), new UpdateTransaction(id, phase, true, "n", previous, "1.1.0", phase == "Intent" ? [] : backups));
        Assert.True(await engine.Recover());
        Assert.Equal((app, version, false), (File.ReadAllText(At("prog", "app.txt")), engine.Installed().Version, File.Exists(At("updates", "pending.json"))));
        // Intent and Applying roll back, so the new data file is gone. Committed keeps it.
        Assert.Equal(phase == "Committed", File.Exists(At("data", "settings.txt")));
        // A committed update only needs maintenance released. The other phases roll back, then
        // start the host, check its health and release.
        Assert.Equal(phase == "Committed" ? ["Release"] : ["Start", "Health", "Release"], host.Calls.Where(c => c is "Start" or "Health" or "Release"));
    }
}
