/*
 * Immutable records that System.Text.Json binds invoice data into: related-document references,
 * parties, line items with optional customs entries, and per-item tax lists; amounts and rates
 * stay as strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolvoTec.Core;

/// <summary>
/// Disallow makes deserialization throw on any JSON property with no matching member, so misspelled
/// fields fail instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record Related(
    string TipoRelacion,
    List<string> Uuids);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record Party(string Rfc, string Nombre, string RegimenFiscal, string CodigoPostal);

/// <summary>
/// Trailing parameters with defaults are optional in the JSON and stay null when absent.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record Concept(string ClaveProdServ, string ClaveUnidad, string Descripcion,
    string Cantidad, string ValorUnitario, string Descuento, string ObjetoImp,
    string? Importe = null, ConceptTaxes? Impuestos = null, string? NoIdentificacion = null,
    string? Unidad = null, List<CustomsInfo>? InformacionAduanera = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CustomsInfo(string NumeroPedimento);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record Tax(
    string Base,
    string Impuesto,
    string TipoFactor,
    string? TasaOCuota = null,
    string? Importe = null);

/// <summary>
/// Either list may be null, so an item can carry Traslados only, Retenciones only, or neither.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ConceptTaxes(List<Tax>? Traslados = null, List<Tax>? Retenciones = null);
