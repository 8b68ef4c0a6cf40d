/*
 * Holds a test certificate's identity, validity interval, digest, key size and origin label.
 */
namespace SolvoTec.Signing;

public sealed record TestCertificateInfo(string Rfc,string NoCertificado,DateTimeOffset NotBeforeUtc,DateTimeOffset NotAfterUtc,string CertificateSha256,int KeyBits,bool TestOnly,string MaterialOrigin="sat-public-test");
