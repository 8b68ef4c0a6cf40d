/*
 * Names one schema file with its source URL and SHA-256 hash.
 */
namespace SolvoTec.Xml;

using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Schema;

public sealed record SchemaResource(string FileName, string Url, string Sha256);
