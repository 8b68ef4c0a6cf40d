/*
 * Drives a command-line updater with three actions chosen by args[0]. keygen creates a 3072-bit
 * RSA key pair. publish zips a folder into a versioned package, records each file's size and
 * SHA-256 in a release manifest, signs it and writes it as latest.json next to the package. run
 * works only on Windows, against a fixed install root and data root. Under an exclusive lock file
 * it awaits the engine's Recover, then downloads and verifies the signed feed; if the release is
 * newer, it downloads, checks and stages the package and hands it to the engine, writing each
 * outcome after the lock to status.json.
 */
using SolvoTec.Updater;
using System.Security.Cryptography;
using System.Text.Json;

internal class Program
{
  private static async Task Main(string[] args)
  {
    if (args.Length == 0) throw new ArgumentException("Usar keygen, publish o run");
    // --version is checked before any other argument is read and prints the updater's own version.
    if (args[0] == "--version") { Console.WriteLine(ReleaseSecurity.UpdaterVersion); return; }
    if (args[0] == "keygen")
    {
      // keygen expects the private key path in args[1] and the public key path in args[2], and
      // refuses to overwrite either.
      if (File.Exists(args[1]) || File.Exists(args[2])) throw new IOException("La identidad ya existe");
      // The password comes from the same environment variable publish reads, so the key written
      // here can be opened again by Sign.
      var password = Environment.GetEnvironmentVariable("CONECTA_RELEASE_KEY_PASSWORD") ?? throw new InvalidOperationException("Falta contraseña de firma");
      using var rsa = RSA.Create(3072);
      // The private key is stored as encrypted PKCS#8 PEM (AES-256-CBC, key derived with SHA-256
      // over 200,000 iterations); the public key is SubjectPublicKeyInfo PEM, the form Verify
      // imports.
      File.WriteAllText(args[1], rsa.ExportEncryptedPkcs8PrivateKeyPem(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 200000)));
      File.WriteAllText(args[2], rsa.ExportSubjectPublicKeyInfoPem());
      Console.WriteLine("Identidad de publicación creada; no usar CSD fiscal.");
      return;
    }
    // publish takes the source folder, version, feed base URL, private key PEM path and output
    // folder as args[1] to args[5].
    if (args[0] == "publish")
    {
      var source = Path.GetFullPath(args[1]);
      var version = args[2];
      // The version is validated before anything is created, so a malformed number leaves no
      // output behind.
      ReleaseSecurity.Version(version);
      var feed = ReleaseSecurity.Https(args[3]);
      var output = Path.GetFullPath(args[5]);
      Directory.CreateDirectory(output);
      var package = "SolvoTec-" + version + ".zip";
      var packagePath = Path.Combine(output, package);
      // An existing package for this version stops publishing, so each version number yields one
      // package.
      if (File.Exists(packagePath)) throw new IOException("Versión ya publicada; usar otro número");
      var files = new List<ReleaseFile>();
      // Files are added in sorted order, so the manifest order is stable between publishes of the
      // same folder.
      using (var archive = System.IO.Compression.ZipFile.Open(packagePath, System.IO.Compression.ZipArchiveMode.Create))
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Order())
        {
          // Each file passes the same link and SafeRelative checks that run applies, so a package
          // run would refuse is not produced; backslashes become slashes first because
          // SafeRelative rejects them.
          ReleaseSecurity.NoLinks(file);
          var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
          ReleaseSecurity.SafeRelative(relative);
          // The zip entry name equals the manifest path, which Extract relies on because it looks
          // entries up by exact name.
          files.Add(new ReleaseFile(relative, new FileInfo(file).Length, ReleaseSecurity.FileHash(file)));
          System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, file, relative, System.IO.Compression.CompressionLevel.Fastest);
        }
      // The package URL is the feed base with trailing slashes trimmed, one slash and the package
      // name, so it shares the feed's host as Verify demands; the channel is fixed to demo and the
      // minimum updater version is this updater's own.
      var release = new Release(ReleaseSecurity.Product, version, "demo", ReleaseSecurity.UpdaterVersion, new Uri(feed.AbsoluteUri.TrimEnd('/') + "/" + package).AbsoluteUri, new FileInfo(packagePath).Length, ReleaseSecurity.FileHash(packagePath), DateTimeOffset.UtcNow, files);
      var password = Environment.GetEnvironmentVariable("CONECTA_RELEASE_KEY_PASSWORD") ?? throw new InvalidOperationException("Falta contraseña de firma");
      var envelope = ReleaseSecurity.Sign(release, File.ReadAllText(args[4]), password);
      var feedPath = Path.Combine(output, "latest.json");
      // Writing a .tmp file and moving it over latest.json replaces the feed in one step instead
      // of rewriting it in place.
      File.WriteAllText(feedPath + ".tmp", envelope);
      File.Move(feedPath + ".tmp", feedPath, true);
      Console.WriteLine(JsonSerializer.Serialize(new { release.Version, release.PackageBytes, release.PackageSha256, files = files.Count, feed = feedPath }, ReleaseSecurity.Json));
      return;
    }
    if (args[0] != "run") throw new ArgumentException("Acción no admitida");
    var expectedProgram = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Norvale", "SolvoTec");
    var expectedData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvale", "SolvoTec.Artifacts");
    var expectedConfig = Path.Combine(expectedProgram, "updater", "update-config.json");
    // The path in args[1] must resolve to the fixed config under Program Files; the comparison is
    // ordinal, so a differently cased spelling is refused.
    if (!OperatingSystem.IsWindows() || Path.GetFullPath(args[1]) != expectedConfig) throw new InvalidOperationException("Configuración de actualizaciones no reconocida");
    ReleaseSecurity.NoLinks(expectedProgram); ReleaseSecurity.NoLinks(expectedData); ReleaseSecurity.NoLinks(expectedConfig);
    var config = JsonSerializer.Deserialize<UpdateConfig>(File.ReadAllBytes(expectedConfig), ReleaseSecurity.Json)!;
    var updates = Path.Combine(expectedData, "updates");
    ReleaseSecurity.NoLinks(updates);
    Directory.CreateDirectory(updates);
    // Opening update.lock with FileShare.None makes a second concurrent run fail here, before the
    // try block, so it writes no status; the lock is held until Main returns.
    using var instance = new FileStream(Path.Combine(updates, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    var host = new WindowsUpdateHost(expectedProgram, expectedData);
    var engine = new UpdateEngine(expectedProgram, expectedData, updates, host);
    try
    {
      // Recover is awaited before the Enabled check, so it runs even when updates are disabled.
      await engine.Recover();
      if (!config.Enabled) { UpdateEngine.Atomic(Path.Combine(updates, "status.json"), new { status = "disabled", at = DateTimeOffset.UtcNow }); return; }
      var feed = ReleaseSecurity.Https(config.FeedUrl);
      var downloads = Path.Combine(updates, "downloads");
      Directory.CreateDirectory(downloads);
      // Keeps the three newest cache folders by creation time; an older one is deleted only if its
      // name is an N-format Guid inside downloads, and only after it and everything in it pass the
      // link check.
      foreach (var old in new DirectoryInfo(downloads).EnumerateDirectories().OrderByDescending(d => d.CreationTimeUtc).Skip(3))
      {
        if (!Guid.TryParseExact(old.Name, "N", out _) || !old.FullName.StartsWith(Path.GetFullPath(downloads) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("UPDATE_CACHE_PATH");
        ReleaseSecurity.NoLinks(old.FullName);
        foreach (var item in old.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)) ReleaseSecurity.NoLinks(item.FullName);
        Directory.Delete(old.FullName, true);
      }
      // Redirects are off, so a request cannot move to another host; connecting is limited to 20
      // seconds, each request to 10 minutes, and the token caps the whole download phase at 12
      // minutes.
      using var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(20) }) { Timeout = TimeSpan.FromMinutes(10) };
      using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(12));
      // Each run gets a fresh Guid folder in the N format the cleanup above accepts, which also
      // keeps Download's CreateNew from meeting an earlier file.
      var cache = Path.Combine(updates, "downloads", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(cache);
      var envelope = Path.Combine(cache, "latest.json");
      await ReleaseSecurity.Download(http, feed, envelope, 4 * 1024 * 1024, timeout.Token);
      // The feed (capped at 4 MiB above) is checked with the public key from the install root and
      // the channel from the config.
      var release = ReleaseSecurity.Verify(File.ReadAllBytes(envelope), File.ReadAllText(Path.Combine(expectedProgram, "updater/release-public.pem")), config.Channel, feed, DateTimeOffset.UtcNow);
      var installed = engine.Installed();
      // Only a strictly higher version goes on; comparison is numeric, so 1.10.0 beats 1.9.0, and
      // an equal or lower one records current.
      if (ReleaseSecurity.Version(release.Version) <= ReleaseSecurity.Version(installed.Version)) { UpdateEngine.Atomic(Path.Combine(updates, "status.json"), new { status = "current", version = installed.Version, at = DateTimeOffset.UtcNow }); return; }
      var package = Path.Combine(cache, "release.zip");
      await ReleaseSecurity.Download(http, new Uri(release.PackageUrl), package, release.PackageBytes, timeout.Token);
      // Space needed is twice the unpacked total plus the package plus 100,000,000 bytes: 300 MB
      // of files and a 120 MB package need 820 MB. checked turns an overflow into an exception
      // that ends as failed.
      var required = checked(release.Files.Sum(f => f.Bytes) * 2 + release.PackageBytes + 100_000_000);
      if (new DriveInfo(Path.GetPathRoot(updates)!).AvailableFreeSpace < required) throw new IOException("UPDATE_DISK_SPACE");
      var stage = Path.Combine(cache, "stage");
      ReleaseSecurity.Extract(package, stage, release);
      await engine.Apply(release, stage);
      UpdateEngine.Atomic(Path.Combine(updates, "status.json"), new { status = "updated", version = release.Version, at = DateTimeOffset.UtcNow });
    }
    catch (Exception ex)
    {
      // A pending.json still present is reported as recovery-required; only InvalidDataException
      // messages, the UPDATE_ codes, reach the status, other errors give just their type name.
      UpdateEngine.Atomic(Path.Combine(updates, "status.json"), new { status = File.Exists(Path.Combine(updates, "pending.json")) ? "recovery-required" : "failed", error = ex is InvalidDataException ? ex.Message : ex.GetType().Name, at = DateTimeOffset.UtcNow });
      Environment.ExitCode = 1;
    }
  }
}

/// <summary>
/// Read with the shared Json options, whose web defaults match camelCase property names
/// case-insensitively.
/// </summary>
public sealed record UpdateConfig(bool Enabled, string FeedUrl, string Channel);

/// <summary>
/// Carries out each host action by running updater/Update-Host.ps1 from the install root through
/// Windows PowerShell, passing the action, both roots and, when given, a nonce.
/// </summary>
public sealed class WindowsUpdateHost : IUpdateHost
{
  string program, data;
  public WindowsUpdateHost(string program, string data) { this.program = program; this.data = data; }
  async Task<string> Invoke(string action, string nonce = "")
  {
    var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32/WindowsPowerShell/v1.0/powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // ArgumentList passes each value as its own argument, so paths with spaces need no quoting.
    foreach (var value in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(program, "updater/Update-Host.ps1"), "-Action", action, "-InstallRoot", program, "-DataRoot", data }) psi.ArgumentList.Add(value);
    if (nonce != "") { psi.ArgumentList.Add("-Nonce"); psi.ArgumentList.Add(nonce); }
    using var process = System.Diagnostics.Process.Start(psi) ?? throw new IOException("UPDATE_HOST_START");
    // Both pipes are drained while the process runs, so a child filling its stdout or stderr
    // buffer cannot stall; stderr is read but not used.
    var output = process.StandardOutput.ReadToEndAsync();
    var error = process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    await error;
    // Any non-zero exit becomes an IOException naming the action.
    if (process.ExitCode != 0) throw new IOException("UPDATE_HOST_" + action);
    return (await output).Trim();
  }
  /// <summary>
  /// The script must print True or False; bool.Parse throws on anything else.
  /// </summary>
  public async Task<bool> IsRunning() { return bool.Parse(await Invoke("Status")); }
  public async Task Quiesce(string nonce) { await Invoke("Quiesce", nonce); }
  public async Task Stop() { await Invoke("Stop"); }
  public async Task Preflight() { await Invoke("Preflight"); }
  public async Task Start() { await Invoke("Start"); }
  public async Task Health(string nonce) { await Invoke("Health", nonce); }
  public async Task ReleaseMaintenance(string nonce) { await Invoke("Release", nonce); }
}
