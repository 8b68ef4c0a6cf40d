/*
 * Turns raw invoice bytes into a validated result and computes where each output file for an
 * invoice belongs. Processing reads the bytes, validates the parsed invoice and may build a draft
 * XML, then maps every validation or draft error back onto the source reading.
 */
using SolvoTec.Core;
using System.Text.RegularExpressions;
using SolvoTec.Xml;

namespace SolvoTec.Readers;
public sealed record GenericInvoiceProcessing(
    bool PreliminaryAccepted,
    GenericInvoiceReading Reading,
    ValidationResult? Validation,
    IReadOnlyList<GenericIssue> LocatedErrors,
    DraftXmlResult? Draft);
public sealed class GenericInvoiceService(GenericInvoiceReader reader, InvoiceValidator validator, DraftXmlService drafts)
{
    public async Task<GenericInvoiceProcessing> ProcessAsync(byte[] bytes,string charset,bool generateXml,CancellationToken cancellationToken=default)
    {
        var reading=reader.Read(bytes,charset);
        // When reading produced no invoice, validation and drafting are skipped and the reader's
        // own errors are returned as the located issues.
        if(reading.Invoice==null)return new(false,reading,null,reading.Errors,null);
        var validation=await validator.ValidateAsync(reading.Invoice,cancellationToken);
        // A draft is attempted only when XML was requested and validation already accepted the
        // invoice; otherwise it stays null.
        var draft=generateXml&&validation.PreliminaryAccepted?drafts.GenerateValidated(reading.Invoice,validation):null;
        var issues=validation.Errors.Select(e=>GenericInvoiceReader.Locate(e,reading)).ToList();
        if(draft is not null&&!draft.Generated)issues.AddRange(draft.Errors.Select(e=>GenericInvoiceReader.Locate(e,reading)));
        // A null draft does not block acceptance, since null != false; so validation acceptance
        // with no XML requested yields true, while a failed draft yields false.
        return new(validation.PreliminaryAccepted&&draft?.Generated!=false,reading,validation,issues,draft);
    }
}
public sealed record GenericOutputPaths(string Txt,string Xml,string Pdf,string Log)
{
    public static GenericOutputPaths ForInvoice(string root,string sourceFile,string documentType="I")
    {
        // The name must be a bare file name ending in .txt, so "in/a.txt" or "a.csv" is rejected.
        if(sourceFile!=Path.GetFileName(sourceFile)||!sourceFile.EndsWith(".txt",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Se requiere nombre TXT sin directorios.");
        var name=Path.GetFileNameWithoutExtension(sourceFile);
        // Also rejects reserved device names with or without a suffix, such as "CON" or "com1.x".
        if(string.IsNullOrWhiteSpace(name)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.EndsWith('.')||name.EndsWith(' ')
            ||Regex.IsMatch(name,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase))
            throw new ArgumentException("Nombre de archivo no admitido.");
        root=Path.GetFullPath(root);
        // "I" maps to FACTURAS and "E" to NOTAS_CREDITO; any other type throws.
        var subdirectory=documentType switch { "I"=>"FACTURAS","E"=>"NOTAS_CREDITO",_=>throw new ArgumentException("Tipo de comprobante no soportado")};
        // For root "/data" and "A1.txt" this yields /data/ENVIADOS/A1.txt,
        // /data/XML/FACTURAS/A1.xml, /data/PDF/FACTURAS/A1.pdf and /data/LOG/A1.log.
        return new(Path.Combine(root,"ENVIADOS",sourceFile),Path.Combine(root,"XML",subdirectory,name+".xml"),
            Path.Combine(root,"PDF",subdirectory,name+".pdf"),Path.Combine(root,"LOG",name+".log"));
    }
}
