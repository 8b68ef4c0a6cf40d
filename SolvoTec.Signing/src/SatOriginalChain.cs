/*
 * Builds an original-chain string from a CFDI 4.0 Comprobante by running an XSLT package that is
 * checked before use. The constructor compares the manifest hash with a fixed digest, checks each
 * of the 34 listed files by hash, copies them into a cache and compiles the entry stylesheet. The
 * nested resolver serves imports and includes only from that cache. Generate checks the root
 * element and certificate number, then applies the compiled transform.
 */
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;

namespace SolvoTec.Signing;

/// <summary>Original chain generator, fixed and verified for CFDI 4.0.</summary>
public sealed class SatOriginalChain
{
    public const string ManifestSha256 = "933FBBA7922FCA53DAE273CA67D53AFC4B7CDA530D4C3E318284EC4E229B7470";
    public const string EntryUrl = "http://www.sat.gob.mx/sitio_internet/cfd/4/cadenaoriginal_4_0/cadenaoriginal_4_0.xslt";
    public const string PackageId = "sat-cadena40-20260417-b0559b38-915f1660";

    private readonly XslCompiledTransform transform = new(enableDebug: false);

    public SatOriginalChain(byte[] manifestBytes, IReadOnlyDictionary<string,byte[]> files)
    {
        if(Convert.ToHexString(SHA256.HashData(manifestBytes)) != ManifestSha256) throw new InvalidDataException("Manifiesto XSLT no autorizado.");
        var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes, new JsonSerializerOptions{PropertyNameCaseInsensitive=true}) ?? throw new InvalidDataException("Manifiesto XSLT vacío.");
        // The manifest must name exactly this entry URL and exactly 34 files, or construction
        // stops.
        if(manifest.EntryUrl!=EntryUrl||manifest.Files.Length!=34) throw new InvalidDataException("Paquete de cadena original inesperado.");
        var cache=new Dictionary<string,byte[]>(StringComparer.Ordinal);
        foreach(var f in manifest.Files)
        {
            if(!files.TryGetValue(f.Url,out var bytes)||Convert.ToHexString(SHA256.HashData(bytes))!=f.Sha256) throw new InvalidDataException("Dependencia XSLT ausente o alterada.");
            // Stores a copy of the caller's bytes, so later changes to the caller's arrays cannot
            // alter what was hashed. A duplicate manifest URL makes Add throw ArgumentException.
            cache.Add(f.Url,[.. bytes]);
        }
        using var input=new MemoryStream(cache[EntryUrl],writable:false);
        using var reader=XmlReader.Create(input,ReaderSettings(),EntryUrl);
        // XsltSettings(false,false) turns off the document() function and embedded script. Any URI
        // outside the cache makes the resolver throw XmlException.
        transform.Load(reader,new XsltSettings(false,false),new PackageResolver(cache));
    }

    /// <summary>
    /// DTDs are rejected and nothing is resolved externally. Input is capped at 8×1024×1024 =
    /// 8,388,608 characters, with at most 1024 characters from entity expansion.
    /// </summary>
    internal static XmlReaderSettings ReaderSettings() => new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8L*1024*1024,MaxCharactersFromEntities=1024};

    public string Generate(string xml)
    {
        // This first pass reads only the root element. The document is parsed a second time for
        // the transform because an XmlReader cannot rewind.
        using(var probe=XmlReader.Create(new StringReader(xml),ReaderSettings()))
        {
            probe.MoveToContent();
            if(probe.NamespaceURI!="http://www.sat.gob.mx/cfd/4"||probe.LocalName!="Comprobante"||probe.GetAttribute("Version")!="4.0")
                throw new InvalidDataException("La cadena requiere un Comprobante CFDI 4.0.");
            var certificate=probe.GetAttribute("NoCertificado");
            // NoCertificado must be exactly 20 ASCII digits. A 19-digit value, or one containing a
            // letter, is rejected.
            if(certificate==null||certificate.Length!=20||certificate.Any(c=>c is<'0'or>'9')) throw new InvalidDataException("Incorporar NoCertificado antes de formar la cadena original.");
        }
        using var reader=XmlReader.Create(new StringReader(xml),ReaderSettings());
        using var output=new MemoryStream();
        var settings=transform.OutputSettings.Clone();
        // UTF-8 without a byte-order mark and throwing on invalid bytes, so the returned string
        // has no leading BOM character.
        settings.Encoding=new UTF8Encoding(false,true);
        // Disposing the writer flushes it but leaves the stream open, so ToArray below still
        // works.
        settings.CloseOutput=false;
        using(var writer=XmlWriter.Create(output,settings)) transform.Transform(reader,null,writer,null);
        return Encoding.UTF8.GetString(output.ToArray());
    }

    private sealed record Manifest(string EntryUrl,Resource[] Files);
    private sealed record Resource(string Url,string File,string Sha256);

    private sealed class PackageResolver(Dictionary<string,byte[]> sources):XmlResolver
    {
        public override ICredentials Credentials{set{}}
        public override object GetEntity(Uri absoluteUri,string? role,Type? ofObjectToReturn)
        {
            // Keys match the absolute URI string ordinally, so a reference spelled differently
            // from the manifest URL is refused.
            if(!sources.TryGetValue(absoluteUri.AbsoluteUri,out var bytes)) throw new XmlException("XSLT fuera del paquete verificado.");
            return new MemoryStream(bytes,writable:false);
        }
    }
}
