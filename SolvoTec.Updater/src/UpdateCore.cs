/*
 * Holds the release and update records and the checks both sides of an update share. publish uses
 * FileHash, SafeRelative and Sign; run passes a downloaded feed to Verify, downloads the package,
 * and hands it to Extract, which checks it against the verified release and writes a staged copy.
 * Sign and Verify agree on an envelope carrying the exact signed bytes in base64, so the signature
 * is checked on those bytes before any release field is read.
 */
namespace SolvoTec.Updater;

using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Sha256 is the uppercase hex FileHash produces; Extract compares it ordinally, so a hash in other
/// case would not match.
/// </summary>
public sealed record ReleaseFile(string Path, long Bytes, string Sha256);
/// <summary>
/// Signed as a whole; PackageUrl must share the feed's host and Files must list every package
/// entry.
/// </summary>
public sealed record Release(string Product, string Version, string Channel, string MinimumUpdaterVersion, string PackageUrl, long PackageBytes, string PackageSha256, DateTimeOffset PublishedUtc, IReadOnlyList<ReleaseFile> Files);
/// <summary>The installed version and its files, as installed.json holds them.</summary>
public sealed record InstalledState(string Version, IReadOnlyList<ReleaseFile> Files);
/// <summary>One path touched by an update: whether it existed before and, if so, the hash of its backup.</summary>
public sealed record BackupFile(string Path, bool Existed, string? Sha256);
/// <summary>The pending.json record of one update, through its phases Intent, Applying and Committed.</summary>
public sealed record UpdateTransaction(string Id, string Phase, bool WasRunning, string Nonce, InstalledState Previous, string Version, IReadOnlyList<BackupFile> Files);

/// <summary>
/// Path, hash, signature and download rules shared by publish and run. Every failure throws
/// InvalidDataException with an UPDATE_ code.
/// </summary>
public static class ReleaseSecurity
{
    public const string Product = "Norvale.SolvoTec.Demo";
    /// <summary>This updater's version, the one --version prints.</summary>
    public const string UpdaterVersion = "1.0.0";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; writer and reader share
    /// these options.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Release is base64 of the signed JSON bytes, Signature base64 of the RSA signature over them.
    /// </summary>
    sealed record Envelope(string Release, string Signature);

    /// <summary>Refuses a symbolic link or junction at the path or at any existing parent.</summary>
    public static void NoLinks(string path)
    {
        // The full path is checked first, then each parent up to the root, so a link anywhere
        // above the target is refused too.
        var full = Path.GetFullPath(path);
        if (new FileInfo(full).LinkTarget is not null) throw new InvalidDataException("UPDATE_LINK");
        for (var directory = new DirectoryInfo(full).Parent; directory is not null; directory = directory.Parent)
            if (directory.LinkTarget is not null) throw new InvalidDataException("UPDATE_LINK");
    }

    /// <summary>A forward-slash relative path with no rooted, empty, "." or ".." segment, backslash or drive letter.</summary>
    public static string SafeRelative(string path)
    {
        // bin/app.dll passes; bin//app.dll, ./app.dll, a/../b, C:app.dll and a/b\c are refused.
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Contains(':') || path.StartsWith('/') || Path.IsPathRooted(path)
            || path.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new InvalidDataException("UPDATE_UNSAFE_PATH");
        return path;
    }

    public static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Gives 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Parses major.minor.patch and nothing else.</summary>
    public static Version Version(string text)
    {
        var parts = text.Split('.');
        // Each part must be one to nine ASCII digits, which keeps int.Parse from overflowing; 1.2
        // and 1.2.3-beta are refused, while 01.2.3 reads as 1.2.3.
        if (parts.Length != 3 || parts.Any(p => p.Length is 0 or > 9 || !p.All(char.IsAsciiDigit))) throw new InvalidDataException("UPDATE_VERSION");
        return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }

    /// <summary>
    /// Uri keeps the scheme in lower case, so any casing of https passes and every other scheme is
    /// refused.
    /// </summary>
    public static Uri Https(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : throw new InvalidDataException("UPDATE_HTTPS_REQUIRED");

    /// <summary>The signed feed: the release JSON and an RSA SHA-256 signature over exactly those bytes.</summary>
    public static string Sign(Release release, string encryptedPrivateKeyPem, string password)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromEncryptedPem(encryptedPrivateKeyPem, password);
        // Base64 carries these bytes unchanged, so Verify checks exactly what was signed, whatever
        // a later serialization would produce.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(release, Json);
        // PKCS#1 v1.5 padding with SHA-256; Verify uses the same pair.
        var signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.Serialize(new Envelope(Convert.ToBase64String(bytes), Convert.ToBase64String(signature)), Json);
    }

    /// <summary>Returns the release only when its signature, product, channel, updater version, date, package host and paths all hold.</summary>
    public static Release Verify(byte[] envelope, string publicKeyPem, string channel, Uri feed, DateTimeOffset now)
    {
        byte[] bytes;
        Release release;
        // Parsing, base64 and key errors become UPDATE_FEED, while UPDATE_SIGNATURE passes through
        // unchanged because InvalidDataException is not in the filter.
        try
        {
            // The release is parsed only after its bytes pass the signature check.
            var signed = JsonSerializer.Deserialize<Envelope>(envelope, Json) ?? throw new InvalidDataException("UPDATE_FEED");
            bytes = Convert.FromBase64String(signed.Release);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            if (!rsa.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("UPDATE_SIGNATURE");
            release = JsonSerializer.Deserialize<Release>(bytes, Json) ?? throw new InvalidDataException("UPDATE_FEED");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or CryptographicException or NullReferenceException) { throw new InvalidDataException("UPDATE_FEED"); }
        if (release.Product != Product) throw new InvalidDataException("UPDATE_PRODUCT");
        if (release.Channel != channel) throw new InvalidDataException("UPDATE_CHANNEL");
        // A release demanding a newer updater than this one is refused.
        if (Version(release.MinimumUpdaterVersion) > Version(UpdaterVersion)) throw new InvalidDataException("UPDATE_UPDATER_TOO_OLD");
        // A release dated after now is refused; now is supplied by the caller.
        if (release.PublishedUtc > now) throw new InvalidDataException("UPDATE_FUTURE_RELEASE");
        // Only the format is checked here; the caller compares versions.
        Version(release.Version);
        // The package must come over https from the feed's host, compared ignoring case.
        if (!string.Equals(Https(release.PackageUrl).Host, feed.Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("UPDATE_PACKAGE_HOST");
        // An empty or missing file list is refused, and each path must pass SafeRelative before
        // any later step uses it.
        if (release.Files is null || release.Files.Count == 0) throw new InvalidDataException("UPDATE_MANIFEST");
        foreach (var file in release.Files) SafeRelative(file.Path);
        return release;
    }

    /// <summary>Streams to a new file, refusing more than maxBytes whether the header announces it or the body brings it.</summary>
    public static async Task Download(HttpClient http, Uri uri, string path, long maxBytes, CancellationToken ct)
    {
        // The target is checked for links before the request is made.
        NoLinks(path);
        // ResponseHeadersRead lets the body be streamed instead of buffered; the address is
        // checked for https again.
        using var response = await http.GetAsync(Https(uri.AbsoluteUri), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidDataException("UPDATE_DOWNLOAD_HTTP");
        // A missing Content-Length compares false, so that case falls to the running count below.
        if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("UPDATE_DOWNLOAD_TOO_LARGE");
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        // Any failure after the response arrives, cancellation included, deletes the file at path
        // before rethrowing.
        try
        {
            // CreateNew refuses to open a file that already exists.
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    // The count is checked before each write: with a 4 MiB limit, a chunk that
                    // would take the file past 4,194,304 bytes stops the download unwritten.
                    if (output.Length + read > maxBytes) throw new InvalidDataException("UPDATE_DOWNLOAD_TOO_LARGE");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                await output.FlushAsync(ct);
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }
        catch { if (File.Exists(path)) File.Delete(path); throw; }
    }

    /// <summary>Checks the package against the release, then extracts exactly the manifest's files and checks each one.</summary>
    public static void Extract(string package, string stage, Release release)
    {
        NoLinks(package);
        // Length and hash are checked before the archive is opened, so an altered package is never
        // parsed as a zip.
        if (new FileInfo(package).Length != release.PackageBytes || FileHash(package) != release.PackageSha256) throw new InvalidDataException("UPDATE_PACKAGE_ALTERED");
        using var archive = ZipFile.OpenRead(package);
        // Entries ending in a slash are directory entries and are skipped.
        var entries = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToArray();
        // ToDictionary throws on a duplicate manifest path.
        var expected = release.Files.ToDictionary(f => SafeRelative(f.Path), StringComparer.Ordinal);
        // The archive must hold exactly the manifest's files, and no two entry names may differ
        // only in case, which a case-insensitive file system would merge; A.dll beside a.dll is
        // refused.
        if (entries.Length != expected.Count || entries.Any(e => !expected.ContainsKey(e.FullName)) || entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Length)
            throw new InvalidDataException("UPDATE_PACKAGE_ENTRIES");
        var root = Path.GetFullPath(stage);
        foreach (var entry in entries)
        {
            var file = expected[entry.FullName];
            var target = Path.GetFullPath(Path.Combine(root, file.Path));
            // The separator in the prefix test keeps a sibling such as stage2 from counting as
            // inside stage.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("UPDATE_UNSAFE_PATH");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Links are checked after the directories exist, so newly created folders are covered
            // too.
            NoLinks(target);
            using (var input = entry.Open())
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    // Copying stops as soon as the entry outgrows its declared size.
                    if (output.Length + read > file.Bytes) throw new InvalidDataException("UPDATE_STAGE_ALTERED");
                    output.Write(buffer, 0, read);
                }
            }
            // The final check also catches an entry shorter than declared or with different
            // contents.
            if (new FileInfo(target).Length != file.Bytes || FileHash(target) != file.Sha256) throw new InvalidDataException("UPDATE_STAGE_ALTERED");
        }
    }
}
