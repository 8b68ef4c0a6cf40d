/*
 * Serializes an invoice and its precomputed amounts into a CFDI-style XML string without
 * indentation. Descriptive fields are read from the Invoice, while every amount (subtotal,
 * discounts, line amounts, taxes) comes from the CalculatedInvoice. Elements are written strictly
 * in code order through three local helpers that share the single XmlWriter. Optional attributes
 * are omitted when null, and whole sections are skipped when their collections are empty or null.
 */
using System.Text;
using System.Xml;
using SolvoTec.Core;

namespace SolvoTec.Xml;

internal static class UnsignedInvoiceWriter
{
    internal static string Write(Invoice invoice, CalculatedInvoice calculation)
    {
        // The writer must be disposed, which flushes it, before the stream is read at the end;
        // CloseOutput = false leaves the stream to this outer using.
        using var output = new MemoryStream();
        // UTF-8 without a byte-order mark keeps a leading BOM character out of the returned
        // string. CheckCharacters and throwOnInvalidBytes make invalid characters throw instead of
        // being written, and Entitize writes newlines inside attribute values as character
        // references.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            Indent = false,
            CheckCharacters = true,
            NewLineHandling = NewLineHandling.Entitize,
            CloseOutput = false
        }))
        {
            writer.WriteStartDocument();

            // This first Start emits the cfdi namespace declaration on the root element, so every
            // later Start reuses that prefix.
            Start("Comprobante");
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            // schemaLocation pairs the cfdi namespace with the URL of the first entry in
            // SatSchemas.Resources, separated by a space.
            writer.WriteAttributeString(
                "xsi",
                "schemaLocation",
                "http://www.w3.org/2001/XMLSchema-instance",
                "http://www.sat.gob.mx/cfd/4 " + SatSchemas.Resources[0].Url);
            Attr("Version", invoice.Version);
            Attr("Serie", invoice.Serie);
            Attr("Folio", invoice.Folio);
            Attr("Fecha", invoice.Fecha);
            Attr("FormaPago", invoice.FormaPago);
            Attr("CondicionesDePago", invoice.CondicionesDePago);
            Attr("SubTotal", calculation.SubTotal);
            Attr("Descuento", calculation.Descuento);
            Attr("Moneda", invoice.Moneda);
            Attr("TipoCambio", invoice.TipoCambio);
            Attr("Total", calculation.Total);
            Attr("TipoDeComprobante", invoice.TipoDeComprobante);
            Attr("Exportacion", invoice.Exportacion);
            Attr("MetodoPago", invoice.MetodoPago);
            Attr("LugarExpedicion", invoice.LugarExpedicion);

            // Each related group becomes its own CfdiRelacionados element holding one
            // CfdiRelacionado per UUID.
            if (invoice.Relacionados is not null)
            {
                foreach (var related in invoice.Relacionados)
                {
                    Start("CfdiRelacionados");
                    Attr("TipoRelacion", related.TipoRelacion);
                    foreach (var uuid in related.Uuids)
                    {
                        Start("CfdiRelacionado");
                        Attr("UUID", uuid);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
            }

            Start("Emisor");
            Attr("Rfc", invoice.Emisor.Rfc);
            Attr("Nombre", invoice.Emisor.Nombre);
            Attr("RegimenFiscal", invoice.Emisor.RegimenFiscal);
            writer.WriteEndElement();

            Start("Receptor");
            Attr("Rfc", invoice.Receptor.Rfc);
            Attr("Nombre", invoice.Receptor.Nombre);
            Attr("DomicilioFiscalReceptor", invoice.Receptor.CodigoPostal);
            Attr("RegimenFiscalReceptor", invoice.Receptor.RegimenFiscal);
            Attr("UsoCFDI", invoice.UsoCfdi);
            writer.WriteEndElement();

            Start("Conceptos");
            // Lines are emitted in the calculation's order, and calculated.Index maps each one
            // back to its source concept in invoice.Conceptos.
            foreach (var calculated in calculation.Conceptos)
            {
                var concept = invoice.Conceptos[calculated.Index];
                Start("Concepto");
                Attr("ClaveProdServ", concept.ClaveProdServ);
                Attr("NoIdentificacion", concept.NoIdentificacion);
                Attr("Cantidad", concept.Cantidad);
                Attr("ClaveUnidad", concept.ClaveUnidad);
                Attr("Unidad", concept.Unidad);
                Attr("Descripcion", concept.Descripcion);
                Attr("ValorUnitario", concept.ValorUnitario);
                Attr("Importe", calculated.Importe);
                Attr("Descuento", calculated.Descuento);
                Attr("ObjetoImp", concept.ObjetoImp);

                // The line-level Impuestos element is written only when the line has at least one
                // tax. Inside it, Traslados precedes Retenciones.
                if (calculated.Traslados.Count + calculated.Retenciones.Count > 0)
                {
                    Start("Impuestos");
                    if (calculated.Traslados.Count > 0)
                    {
                        Start("Traslados");
                        foreach (var tax in calculated.Traslados)
                        {
                            Start("Traslado");
                            WriteTax(tax);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    if (calculated.Retenciones.Count > 0)
                    {
                        Start("Retenciones");
                        foreach (var tax in calculated.Retenciones)
                        {
                            Start("Retencion");
                            WriteTax(tax);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // Customs entries follow the line's Impuestos element, as siblings inside
                // Concepto.
                if (concept.InformacionAduanera is not null)
                {
                    foreach (var customs in concept.InformacionAduanera)
                    {
                        Start("InformacionAduanera");
                        Attr("NumeroPedimento", customs.NumeroPedimento);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            // Document-level totals are written only when some tax exists. Here Retenciones
            // precedes Traslados, the reverse of the line-level order.
            if (calculation.Traslados.Count + calculation.Retenciones.Count > 0)
            {
                Start("Impuestos");
                // Either total is omitted if it is null.
                Attr("TotalImpuestosRetenidos", calculation.TotalImpuestosRetenidos);
                Attr("TotalImpuestosTrasladados", calculation.TotalImpuestosTrasladados);
                if (calculation.Retenciones.Count > 0)
                {
                    Start("Retenciones");
                    // Sorting ordinally makes the output independent of the order in which the
                    // calculation stores its taxes.
                    foreach (var tax in calculation.Retenciones.OrderBy(t => t.Impuesto, StringComparer.Ordinal))
                    {
                        Start("Retencion");
                        Attr("Impuesto", tax.Impuesto);
                        Attr("Importe", tax.Importe);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                if (calculation.Traslados.Count > 0)
                {
                    Start("Traslados");
                    // All three keys compare text, not numbers. For example, "0.080000" sorts
                    // before "0.160000" because the two differ first at '0' versus '1', while "10"
                    // would sort before "9".
                    foreach (var tax in calculation.Traslados
                        .OrderBy(t => t.Impuesto, StringComparer.Ordinal)
                        .ThenBy(t => t.TipoFactor, StringComparer.Ordinal)
                        .ThenBy(t => t.TasaOCuota, StringComparer.Ordinal))
                    {
                        Start("Traslado");
                        WriteTax(tax);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();

            // Every element shares the cfdi prefix and namespace taken from
            // SatSchemas.CfdiNamespace.
            void Start(string name)
            {
                writer.WriteStartElement("cfdi", name, SatSchemas.CfdiNamespace);
            }

            // A null value produces no attribute at all, whereas an empty string still writes the
            // attribute with an empty value. Escaping of the value is left to the writer.
            void Attr(string name, string? value)
            {
                if (value is not null)
                {
                    writer.WriteAttributeString(name, value);
                }
            }

            // Shared by line-level and document-level transfers, so both write the same five
            // attributes in the same order.
            void WriteTax(Tax tax)
            {
                Attr("Base", tax.Base);
                Attr("Impuesto", tax.Impuesto);
                Attr("TipoFactor", tax.TipoFactor);
                Attr("TasaOCuota", tax.TasaOCuota);
                Attr("Importe", tax.Importe);
            }
        }

        // Decodes the buffered bytes back into a string. The XML declaration inside it still names
        // the encoding as UTF-8.
        return Encoding.UTF8.GetString(output.ToArray());
    }
}
