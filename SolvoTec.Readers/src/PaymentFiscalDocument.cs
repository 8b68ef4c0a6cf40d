/*
 * Records describing one payment fiscal document, with its source and history hashes, and the
 * outcome of payment XML generation.
 */
using System.Security.Cryptography;
using System.Xml;
using SolvoTec.Core;

namespace SolvoTec.Readers;

public sealed record PaymentFiscalDocument(string Reference,string Uuid,string Factor,string Rate,
    decimal Base,decimal? Tax,string SourceSha256,IReadOnlyList<string>? HistorySha256 = null);
public sealed record PaymentXmlResult(bool Generated,string? Xml,IReadOnlyList<PaymentIssue> Errors);
