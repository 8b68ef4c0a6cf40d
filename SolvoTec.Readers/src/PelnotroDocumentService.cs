/*
 * Turns the bytes of a PELNOTRO TXT file into a checked invoice, with each problem traced back to
 * a row and column of that TXT. The reader decodes the bytes first, and processing stops there if
 * no invoice could be mapped. Otherwise the invoice is validated, either synchronously or
 * asynchronously. Both paths then share one completion step, which can build an XML draft and
 * rewrites every validation and draft issue with its TXT record, line and column.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolvoTec.Core;
using SolvoTec.Xml;

namespace SolvoTec.Readers;

/// <summary>
/// Holds no state of its own beyond the three collaborators given to the constructor, so each call
/// works only on its own input.
/// </summary>
public sealed class PelnotroDocumentService
{
    private readonly PelnotroTxtReader _reader;
    private readonly InvoiceValidator _validator;
    private readonly DraftXmlService _drafts;

    public PelnotroDocumentService(PelnotroTxtReader reader, InvoiceValidator validator, DraftXmlService drafts)
    {
        _reader = reader;
        _validator = validator;
        _drafts = drafts;
    }

    public PelnotroProcessingResult Process(byte[] bytes, string? charset, bool generateXml)
    {
        var reading = _reader.Read(bytes, charset);
        // A failed mapping yields a not-accepted result with no validation and no draft, and the
        // reader's own errors are passed through unchanged.
        if (!reading.Mapped || reading.Invoice is null) return new PelnotroProcessingResult(false, reading, null, reading.Errors, null);
        var validation = _validator.Validate(reading.Invoice);
        return Complete(reading, validation, generateXml);
    }

    /// <summary>
    /// Only validation is awaited with the token; reading the bytes still runs synchronously before
    /// the first await.
    /// </summary>
    public async Task<PelnotroProcessingResult> ProcessAsync(byte[] bytes, string? charset, bool generateXml, CancellationToken cancellationToken = default)
    {
        var reading = _reader.Read(bytes, charset);
        if (!reading.Mapped || reading.Invoice is null) return new PelnotroProcessingResult(false, reading, null, reading.Errors, null);
        var validation = await _validator.ValidateAsync(reading.Invoice, cancellationToken);
        return Complete(reading, validation, generateXml);
    }

    private PelnotroProcessingResult Complete(PelnotroReadResult reading, ValidationResult validation, bool generateXml)
    {
        // A draft is built only when the caller asks for XML and validation has preliminarily
        // accepted the invoice; in every other case it stays null.
        var draft = generateXml && validation.PreliminaryAccepted ? _drafts.GenerateValidated(reading.Invoice!, validation) : null;
        var errors = validation.Errors.Select(e => Locate(e, reading.Records)).ToList();
        // Draft errors are added only when a draft was attempted and reports it was not generated.
        if (draft is not null && !draft.Generated) errors.AddRange(draft.Errors.Select(e => Locate(e, reading.Records)));
        return new PelnotroProcessingResult(validation.PreliminaryAccepted, reading, validation, errors, draft);
    }

    private static PelnotroIssue Locate(Issue issue, IReadOnlyList<PelnotroRow> rows)
    {
        var path = issue.Path;
        var concept = Regex.Match(path, @"^conceptos\[(\d+)\]");
        if (concept.Success)
        {
            var index = int.Parse(concept.Groups[1].Value);
            var row = rows.Where(r => r.Record == "L").ElementAtOrDefault(index);
            // Order matters: customs and rate paths are tested before generic tax paths, and tax
            // paths before plain suffixes. For example,
            // "conceptos[2].impuestos.traslados[0].importe" gives column 14, not 10. For
            // objetoImp, an L row of 18 fields gives 16; any other count, or a missing row, gives
            // 15.
            int? column = path.Contains("informacionAduanera") ? 15
                : path.Contains("tasaOCuota") ? 13
                : path.Contains("impuestos") ? path.EndsWith("importe") ? 14 : path.EndsWith("base") ? 10 : path.EndsWith("tipoFactor") ? 12 : 11
                : path.EndsWith("claveProdServ") ? 2
                : path.EndsWith("claveUnidad") ? 7
                : path.EndsWith("cantidad") ? 8
                : path.EndsWith("valorUnitario") ? 9
                : path.EndsWith("importe") ? 10
                : path.EndsWith("descripcion") ? 4
                : path.EndsWith("objetoImp") ? (row?.Fields.Count == 18 ? 16 : 15)
                : null;
            return new PelnotroIssue(issue.Code, row?.Line ?? 0, "L", column, path, issue.Message, issue.SatCode);
        }
        // Paths outside this table map to an empty record code and a null column.
        var mapping = path switch
        {
            "fecha" => ("E", 13), "emisor.rfc" => ("E", 10), "emisor.nombre" => ("E", 1), "emisor.regimenFiscal" => ("E", 16), "tipoDeComprobante" => ("E", 17),
            "receptor.rfc" => ("R", 2), "receptor.nombre" => ("R", 3), "receptor.regimenFiscal" => ("R", 29), "receptor.codigoPostal" => ("R", 11), "formaPago" => ("R", 25), "metodoPago" => ("R", 24), "usoCfdi" => ("R", 28),
            "lugarExpedicion" => ("X", 7), "version" => ("X", 9), "exportacion" => ("X", 13),
            "moneda" => ("T", 1), "tipoCambio" => ("T", 2), "totalesEsperados.subTotal" => ("T", 6), "totalesEsperados.total" => ("T", 11), "totalesEsperados.totalImpuestosTrasladados" => ("T", 7),
            _ => ("", null as int?)
        };
        var record = mapping.Item1;
        var first = rows.FirstOrDefault(r => r.Record == record);
        return new PelnotroIssue(issue.Code, first?.Line ?? 0, record, mapping.Item2, path, issue.Message, issue.SatCode);
    }
}
