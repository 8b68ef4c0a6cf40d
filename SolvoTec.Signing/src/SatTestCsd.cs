/*
 * Loads a CSD certificate and its encrypted PKCS#8 RSA key, checks both against pinned or
 * caller-supplied identity values, and keeps the key for signing original chains. The constructor
 * finishes every check before assigning the key, so an instance exists only when the certificate
 * and key have passed them all. Sign and Dispose share one lock and the disposed flag. SubjectRfc
 * is also used by the verifier to read the RFC from a certificate subject.
 */
using System.Formats.Asn1;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvoTec.Signing;

public sealed class SatTestCsd : IDisposable
{
    public const string AllowedRfc = "EKU9003173C9";
    public const string CertificateSha256 = "92BE3EF448E0FD01467F3B0CBD8E77B568D84EA58F22F5AFA400B2EC99BBBB53";
    public const string EncryptedKeySha256 = "2D6308AEB5BC6DED4930E2CAFD6861F8F7F138E7DD0C27FA25D9138CCBE8B049";
    private readonly object sync = new();
    private readonly System.Security.Cryptography.RSA key;
    private bool disposed;

    public TestCertificateInfo Info { get; }
    public string CertificateBase64 { get; }

    /// <summary>
    /// Pins the RFC and certificate hash to the constants and also checks the SHA-256 of the
    /// encrypted key bytes; the serial is only required to be 20 digits.
    /// </summary>
    public SatTestCsd(byte[] certificateDer, byte[] encryptedKey, string password)
        : this(certificateDer,encryptedKey,password,AllowedRfc,CertificateSha256,null,false)
    {
    }

    /// <summary>
    /// Uses the caller's RFC, certificate hash and serial, and skips the encrypted-key hash check.
    /// </summary>
    public static SatTestCsd FromExternalForSandbox(byte[] certificateDer,byte[] encryptedKey,string password,string expectedRfc,string expectedCertificateSha256,string expectedSerial)
        => new(certificateDer,encryptedKey,password,expectedRfc,expectedCertificateSha256,expectedSerial,true);

    private SatTestCsd(byte[] certificateDer,byte[] encryptedKey,string password,string expectedRfc,string expectedHash,string? expectedSerial,bool external)
    {
        if(certificateDer.Length>16384||encryptedKey.Length>65536||!Regex.IsMatch(expectedRfc,@"\A[A-ZÑ&]{3,4}[0-9A-Z]{9}\z")||expectedHash.Length!=64||!expectedHash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Identidad y huella del CSD configurado inválidas.");
        // ToHexString yields uppercase, so the expected hash is uppercased to let a lowercase
        // value match.
        if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificateDer))!=expectedHash.ToUpperInvariant()||(!external && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(encryptedKey))!=EncryptedKeySha256))
            throw new InvalidDataException("El CSD no coincide con la huella fijada para esta ejecución sandbox.");
        using var cert=System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificateDer);
        // SerialNumber is the hex of the serial bytes, read back as ASCII text: hex "3030" becomes
        // "00". The result must be exactly 20 decimal digits.
        var rfc=SubjectRfc(cert.SubjectName.RawData);var serial=Encoding.ASCII.GetString(Convert.FromHexString(cert.SerialNumber));
        if(rfc!=expectedRfc||(expectedSerial!=null&&serial!=expectedSerial)||serial.Length!=20||serial.Any(c=>c is<'0'or>'9'))throw new InvalidDataException("Identidad del CSD configurado inesperada.");
        if(cert.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension>().Any(e=>e.CertificateAuthority))throw new InvalidDataException("No se admite certificado de autoridad como CSD.");
        // Single throws unless the certificate has exactly one key-usage extension.
        if(!cert.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509KeyUsageExtension>().Single().KeyUsages.HasFlag(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature))throw new InvalidDataException("Certificado sin uso de firma digital.");
        using var publicKey=cert.GetRSAPublicKey()??throw new InvalidDataException("CSD no RSA.");
        var privateKey=System.Security.Cryptography.RSA.Create();
        try
        {
            privateKey.ImportEncryptedPkcs8PrivateKey(password.AsSpan(),encryptedKey,out var read);
            // A read count shorter than the input means extra bytes after the key, which are
            // rejected, as are keys under 2048 bits.
            if(read!=encryptedKey.Length||privateKey.KeySize<2048)throw new System.Security.Cryptography.CryptographicException("Llave privada inválida.");
            var a=publicKey.ExportParameters(false);var b=privateKey.ExportParameters(false);
            // Matching modulus and exponent ties the private key to the certificate's public key.
            if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a.Modulus,b.Modulus)||!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a.Exponent,b.Exponent))throw new System.Security.Cryptography.CryptographicException("El certificado y la llave no coinciden.");
            key=privateKey;
        }
        catch{privateKey.Dispose();throw;}
        CertificateBase64=Convert.ToBase64String(certificateDer);Info=new(rfc,serial,new DateTimeOffset(cert.NotBefore.ToUniversalTime()),new DateTimeOffset(cert.NotAfter.ToUniversalTime()),Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificateDer)),key.KeySize,true,external?"external-csd-sandbox":"sat-public-test");
    }

    /// <summary>
    /// Both validity bounds are inclusive.
    /// </summary>
    public bool IsValidAt(DateTimeOffset instant) => instant>=Info.NotBeforeUtc && instant<=Info.NotAfterUtc;
    /// <summary>
    /// Signs the UTF-8 bytes with RSA, SHA-256 and PKCS#1 v1.5 padding and returns Base64; the lock
    /// keeps Dispose from releasing the key during a signature.
    /// </summary>
    internal string Sign(string originalChain)
    {
        lock(sync)
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            return Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(originalChain),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        }
    }

    internal static string SubjectRfc(byte[] subject)
    {
        var reader=new AsnReader(subject,AsnEncodingRules.DER);var rdns=reader.ReadSequence();
        while(rdns.HasData)
        {
            var rdn=rdns.ReadSetOf();
            while(rdn.HasData)
            {
                var atv=rdn.ReadSequence();
                if(atv.ReadObjectIdentifier()=="2.5.4.45")return atv.ReadCharacterString((UniversalTagNumber)atv.PeekTag().TagValue).Split('/')[0].Trim();
            }
        }
        throw new InvalidDataException("RFC no encontrado en el sujeto del CSD.");
    }
    /// <summary>
    /// Later calls do nothing; once disposed, Sign throws ObjectDisposedException.
    /// </summary>
    public void Dispose(){lock(sync){if(disposed)return;disposed=true;key.Dispose();}GC.SuppressFinalize(this);}
}

public sealed record SignatureVerification(bool Valid,string? ChainSha256,IReadOnlyList<SolvoTec.Core.Issue> Errors);
