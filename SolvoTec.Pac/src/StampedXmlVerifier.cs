/*
 * Checks that XML returned after stamping is the submitted CFDI plus exactly one
 * TimbreFiscalDigital. Verify parses both texts, runs structure, UUID and seal checks, then XSD
 * and issuer-signature checks through the injected services, and finally compares normalized
 * copies. Every failure becomes a result coded by Fail.
 */
using System.Xml;
using System.Xml.Linq;
using SolvoTec.Signing;
using SolvoTec.Xml;

namespace SolvoTec.Pac;

public sealed record StampVerification(
    bool Valid,
    string? Uuid,
    string? FechaTimbrado,
    string? RfcProvCertif,
    string? NoCertificadoSat,
    bool IssuerSignatureVerified,
    bool SatSignatureVerified,
    XsdReport? Validation,
    string? Code);

public sealed class StampedXmlVerifier(SatSchemas schemas, SignedXmlVerifier signature)
{
    public const string TimbreNamespace = "http://www.sat.gob.mx/TimbreFiscalDigital";
    /// <summary>
    /// Parsing prohibits DTDs, resolves nothing external and caps input at 4194304 characters. Any
    /// violation throws XmlException, which Verify maps to PAC_XML_INVALID.
    /// </summary>
    private static XDocument Read(string xml) { using var reader=System.Xml.XmlReader.Create(new StringReader(xml), new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4194304}); return XDocument.Load(reader); }
    public StampVerification Verify(string submitted, string returned, string? reportedUuid = null)
    {
        try
        {
            var before=Read(submitted); var doc=Read(returned); XNamespace c="http://www.sat.gob.mx/cfd/4", tfd=TimbreNamespace; var root=doc.Root;
            if(root?.Name!=c+"Comprobante"||before.Root?.Name!=root.Name) return Fail("PAC_XML_ROOT");
            var marks=root.Descendants(tfd+"TimbreFiscalDigital").ToArray();
            // The stamp must be unique and sit at Comprobante/Complemento/TimbreFiscalDigital. A
            // second stamp anywhere in the tree also fails.
            if(marks.Length!=1||marks[0].Parent?.Name!=c+"Complemento"||marks[0].Parent?.Parent!=root) return Fail("PAC_TIMBRE_COUNT");
            // The UUID must be a hyphenated GUID ("D" format) and, when reportedUuid is given,
            // must match it ignoring case.
            var mark=marks[0]; var uuid=(string?)mark.Attribute("UUID"); if(!Guid.TryParseExact(uuid,"D",out _)||(reportedUuid is not null&&!string.Equals(uuid,reportedUuid,StringComparison.OrdinalIgnoreCase))) return Fail("PAC_UUID_MISMATCH");
            // Two missing attributes compare equal here.
            if((string?)mark.Attribute("SelloCFD")!=(string?)before.Root!.Attribute("Sello")) return Fail("PAC_SELLO_CFD_MISMATCH");
            var xsd=schemas.ValidateOfficial(returned); if(!xsd.Valid) return Fail("PAC_XSD_INVALID",xsd);
            if(!signature.Verify(returned).Valid) return Fail("PAC_ISSUER_SIGNATURE_INVALID",xsd);
            var copy=new XElement(root); copy.Descendants(tfd+"TimbreFiscalDigital").Remove();
            // Drops Complemento children left empty once the stamp is removed, so a submission
            // without Complemento still matches.
            foreach(var complementEmpty in copy.Elements(c+"Complemento").Where(e=>!e.HasElements).ToArray()) complementEmpty.Remove();
            if(!XNode.DeepEquals(Normalize(before.Root),Normalize(copy))) return Fail("PAC_DOCUMENT_CHANGED",xsd);
            // Only the issuer signature was checked, so SatSignatureVerified is false.
            return new StampVerification(true,uuid,(string?)mark.Attribute("FechaTimbrado"),(string?)mark.Attribute("RfcProvCertif"),(string?)mark.Attribute("NoCertificadoSAT"),true,false,xsd,null);
        }
        catch(Exception ex) when(ex is XmlException or InvalidOperationException or ArgumentException){ return Fail("PAC_XML_INVALID"); }
    }
    /// <summary>
    /// Drops namespace declarations, xsi:schemaLocation, comments and whitespace-only text, and
    /// sorts attributes, so prefix and order differences don't count.
    /// </summary>
    private static XElement Normalize(XElement element)=>new(element.Name,element.Attributes().Where(a=>!a.IsNamespaceDeclaration&&a.Name!=XName.Get("schemaLocation","http://www.w3.org/2001/XMLSchema-instance")).OrderBy(a=>a.Name.ToString(),StringComparer.Ordinal).Select(a=>new XAttribute(a.Name,a.Value)),element.Nodes().Where(n=>n is not XComment&&(n is not XText text||!string.IsNullOrWhiteSpace(text.Value))).Select<XNode,object>(n=>n is XElement child?Normalize(child):n.ToString()));
    internal static StampVerification Fail(string code,XsdReport? report=null)=>new(false,null,null,null,null,false,false,report,code);
}
