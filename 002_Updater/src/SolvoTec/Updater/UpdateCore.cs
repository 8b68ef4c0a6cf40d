namespace SolvoTec.Updater;

using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record ReleaseFile(string Path, long Bytes, string Sha256);
/// <summary>
/// MinimumUpdaterVersion is signed with the rest of the manifest; publish sets it to 1.0.0.
/// </summary>
public sealed record Release(string Product, string Version, string Channel, string MinimumUpdaterVersion, string PackageUrl, long PackageBytes, string PackageSha256, DateTimeOffset PublishedUtc, IReadOnlyList<ReleaseFile> Files);
