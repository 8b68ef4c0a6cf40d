/*
 * Checks the seal of a CFDI 4.0 XML. It takes the embedded certificate and seal attributes and
 * checks the certificate number and issuer RFC against that certificate. It then regenerates the
 * original chain through SatOriginalChain and verifies the RSA SHA-256 signature over it. Listed
 * input exceptions become a generic failure issue; other exceptions propagate.
 */
using System.Text;
using System.Xml.Linq;
using Core=SolvoTec.Core;

namespace SolvoTec.Signing;

public sealed class SignedXmlVerifier
{
    private readonly SatOriginalChain chain;
    public SignedXmlVerifier(SatOriginalChain chain)=>this.chain=chain;
    public SignatureVerification Verify(string xml)
    {
        try
        {
            var doc=SigningXml.Read(xml);var ns=(XNamespace)"http://www.sat.gob.mx/cfd/4";var root=doc.Root??throw new InvalidDataException();
            var cert=root.Attribute("Certificado")?.Value;var seal=root.Attribute("Sello")?.Value;
            // Missing, blank or oversized attributes fail before any decoding.
            if(string.IsNullOrWhiteSpace(cert)||cert.Length>16384||string.IsNullOrWhiteSpace(seal)||seal.Length>4096)return Failure("SIGNATURE_FIELDS","Se requieren Certificado y Sello Base64 válidos.");
            using var c=System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert));
            // NoCertificado must equal the serial decoded as ASCII, as SatTestCsd does, and Emisor
            // Rfc must equal the RFC in the certificate subject.
            var serial=Encoding.ASCII.GetString(Convert.FromHexString(c.SerialNumber));if(root.Attribute("NoCertificado")?.Value!=serial||root.Element(ns+"Emisor")?.Attribute("Rfc")?.Value!=SatTestCsd.SubjectRfc(c.SubjectName.RawData))return Failure("CSD_XML_IDENTITY","El número de certificado o RFC del XML no coincide con el certificado incluido.");
            var original=chain.Generate(xml);using var rsa=c.GetRSAPublicKey()??throw new InvalidDataException();
            var valid=rsa.VerifyData(Encoding.UTF8.GetBytes(original),Convert.FromBase64String(seal),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            // The chain hash is reported even when the seal fails; only a failed seal adds the
            // SIGNATURE_INVALID issue.
            return new(valid,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(original))),valid?Array.Empty<Core.Issue>():[new("SIGNATURE_INVALID","comprobante.sello","El sello no verifica contra la cadena original regenerada.","SAT","CFDI40102")]);
        }catch(Exception ex) when(ex is System.Xml.XmlException or System.Security.Cryptography.CryptographicException or FormatException or InvalidDataException or ArgumentException){return Failure("SIGNATURE_INPUT_INVALID","No se pudo verificar el XML, certificado o sello recibido.");}
    }
    /// <summary>
    /// Failures built here carry no chain hash.
    /// </summary>
    private static SignatureVerification Failure(string code,string message)=>new(false,null,[new Core.Issue(code,"comprobante",message,"SolvoTec",null)]);
}
