/*
 * Builds an unsigned CFDI 4.0 receipt of type P with a Pagos 2.0 complement from a parsed payment
 * reading and one fiscal record per related document. Generate checks inputs in two gates: first
 * currency and reference completeness, then UUID, provenance hash and tax profile per document.
 * Either gate returns its collected issues without XML. When both pass, it assembles the XML,
 * serializes it as UTF-8 and runs it through the rule validator and the SAT schema check. XML is
 * returned only when neither adds an error.
 */
using System.Xml;
using System.Xml.Linq;
using System.Text;
using SolvoTec.Core;
using SolvoTec.Xml;

namespace SolvoTec.Readers;

public sealed class PaymentXmlService
{
    private readonly PaymentXmlValidator validator;
    private readonly SatSchemas satSchemas;
    public PaymentXmlService(PaymentXmlValidator rules,SatSchemas schemas){validator=rules;satSchemas=schemas;}
    private static readonly XNamespace C="http://www.sat.gob.mx/cfd/4",P="http://www.sat.gob.mx/Pagos20";
    /// <summary>
    /// Formats with at most `decimals` fraction digits in invariant culture and drops trailing
    /// zeros, so 1.2300000m gives "1.23" and 0.1234567m with six decimals rounds to "0.123457".
    /// </summary>
    private static string N(decimal value,int decimals=6)=>value.ToString("0."+new string('#',decimals),global::System.Globalization.CultureInfo.InvariantCulture).TrimEnd('.');
    public PaymentXmlResult Generate(PaymentReading reading,IReadOnlyList<PaymentFiscalDocument> fiscal)
    {
        var errors=new List<PaymentIssue>();
        var input=reading.Payment;
        void addIssue(string code,string message)=>errors.Add(new PaymentIssue(reading.File,code,0,"",null,null,"pagos",null,"Referencias fiscales verificadas",message,null));
        // A rejected layout returns the reading's own errors, and no new issues are added.
        if(!reading.LayoutAccepted||input is null)
            return new PaymentXmlResult(false,null,reading.Errors);
        // Only a decimal point is allowed when parsing, so a sign or thousands separator fails the
        // check. "1.000" parses to 1 and passes.
        if(input.Currency!="MXN"||!decimal.TryParse(input.Exchange,global::System.Globalization.NumberStyles.AllowDecimalPoint,global::System.Globalization.CultureInfo.InvariantCulture,out var exchange)||exchange!=1)
            addIssue("PAY_PAYMENT_CURRENCY_UNSUPPORTED","El flujo inicial admite MonedaP MXN y TipoCambioP 1; no se presume un FIX para otras monedas.");
        // Counts must match and references must be unique, because the later Single lookups by
        // reference would throw on a duplicate.
        if(fiscal.Count!=input.Documents.Count||fiscal.Select(f=>f.Reference).Distinct().Count()!=fiscal.Count)
            addIssue("PAY_FISCAL_REFERENCES_REQUIRED","Faltan referencias fiscales o existen referencias duplicadas.");
        // Single throws when the record type is missing or repeated. The chosen field is trimmed.
        string field(string record,int field)=>reading.Records.Single(r=>r.Record==record).Fields[field].Trim();
        // A null value yields no attribute, so optional values such as Serie are simply left out
        // of the element.
        XAttribute? A(string name,object? value)=>value is null?null:new(name,value);
        if(errors.Count>0) return new PaymentXmlResult(false,null,errors);
        foreach(var d in input.Documents)
        {
            var f=fiscal.SingleOrDefault(x=>x.Reference==d.Reference);
            // The UUID must be in hyphenated "D" form and the provenance hash must be exactly 64
            // hex characters.
            if(f is null||!Guid.TryParseExact(f.Uuid,"D",out _)||f.SourceSha256.Length!=64||!f.SourceSha256.All(Uri.IsHexDigit))
            {addIssue("PAY_FISCAL_REFERENCES_REQUIRED","Falta UUID y procedencia de "+d.Reference);continue;}
            // Only ObjetoImp 02 with a positive base is accepted, and base and tax may have at
            // most six decimals. Tasa needs one of three rates and a tax amount, and Exento must
            // have neither.
            if(d.TaxObject!="02"||f.Base<=0||PaymentArithmetic.Round(f.Base,6)!=f.Base||f.Tax<0||(f.Tax is not null&&PaymentArithmetic.Round(f.Tax.Value,6)!=f.Tax.Value)||
               f.Factor is not ("Tasa" or "Exento")||
               (f.Factor=="Tasa"&&(f.Rate is not ("0.160000" or "0.080000" or "0.000000")||f.Tax is null))||
               (f.Factor=="Exento"&&(f.Rate is not null||f.Tax is not null)))
                addIssue("PAY_TAX_PROFILE_UNSUPPORTED","Perfil de IVA no soportado o inconsistente en "+d.Reference);
        }
        if(errors.Count>0) return new PaymentXmlResult(false,null,errors);
        // When the document currency matches the payment currency the value is "1". Otherwise the
        // raw value is used, with a leading zero added, so ".05" becomes "0.05".
        string eq(PaymentFiscalDocument f)
        {var d=input.Documents.Single(d=>d.Reference==f.Reference);var value=d.Currency==input.Currency?"1":d.EquivalenceOrExchange;return value.StartsWith('.')?"0"+value:value;}
        // The voucher carries zero amounts and currency XXX. The payment itself is described only
        // inside Complemento.
        var comprobante=new XElement(C+"Comprobante",
new XAttribute(XNamespace.Xmlns+"cfdi",C),new XAttribute(XNamespace.Xmlns+"pago20",P),
new XAttribute(XNamespace.Xmlns+"xsi","http://www.w3.org/2001/XMLSchema-instance"),
new XAttribute(XName.Get("schemaLocation","http://www.w3.org/2001/XMLSchema-instance"),C.NamespaceName+" "+SatSchemas.Resources[0].Url+" "+P.NamespaceName+" "+SatSchemas.PaymentResources[0].Url),
// Comprobante v4.0 Pagos 2.0.
A("Version","4.0"),A("Serie",input.Serie),A("Folio",input.Folio),A("Fecha",input.IssuedAt),A("SubTotal","0"),A("Moneda","XXX"),A("Total","0"),A("TipoDeComprobante","P"),A("Exportacion","01"),A("LugarExpedicion",field("X",7)),
new XElement(C+"Emisor",A("Rfc",input.IssuerRfc),A("Nombre",field("E",1)),A("RegimenFiscal",field("E",15))),
new XElement(C+"Receptor",A("Rfc",input.ReceiverRfc),A("Nombre",field("R",3)),A("DomicilioFiscalReceptor",field("R",11)),A("RegimenFiscalReceptor",field("R",14)),A("UsoCFDI","CP01")),
new XElement(C+"Conceptos",new XElement(C+"Concepto",A("ClaveProdServ","84111506"),A("Cantidad","1"),A("ClaveUnidad","ACT"),A("Descripcion","Pago"),A("ValorUnitario","0"),A("Importe","0"),A("ObjetoImp","01"))));
        // The IVA total attributes are appended to Totales by the grouping loop below.
        var totales=new XElement(P+"Totales",A("MontoTotalPagos",N(input.Amount,2)));
        // Currency and exchange are fixed to MXN and 1, which the first gate enforced.
        var pago=new XElement(P+"Pago",A("FechaPago",input.PaymentDate),A("FormaDePagoP",input.Form),A("MonedaP","MXN"),A("TipoCambioP","1"),A("Monto",N(input.Amount,2)));
        foreach(var d in input.Documents){
            var f=fiscal.Single(x=>x.Reference==d.Reference);
            var relation=new XElement(P+"DoctoRelacionado",A("IdDocumento",f.Uuid),A("Folio",d.Reference),A("MonedaDR",d.Currency),A("EquivalenciaDR",d.Currency==input.Currency?"1":d.EquivalenceOrExchange.StartsWith('.')?"0"+d.EquivalenceOrExchange:d.EquivalenceOrExchange),A("NumParcialidad",d.Installment),A("ImpSaldoAnt",N(d.PreviousBalance)),A("ImpPagado",N(d.Paid)),A("ImpSaldoInsoluto",N(d.Remaining)),A("ObjetoImpDR",d.TaxObject));
            // For Exento the rate and amount are omitted. For Tasa, a non-null Tax is guaranteed
            // by the tax-profile check.
            var transfer=new XElement(P+"TrasladoDR",A("BaseDR",N(f.Base)),A("ImpuestoDR","002"),A("TipoFactorDR",f.Factor));if(f.Factor!="Exento")transfer.Add(A("TasaOCuotaDR",f.Rate!),A("ImporteDR",N(f.Tax!.Value)));
            relation.Add(new XElement(P+"ImpuestosDR",new XElement(P+"TrasladosDR",transfer)));pago.Add(relation);
        }
        var trasladosP=new XElement(P+"TrasladosP");
        // There is one TrasladoP per distinct factor and rate, so two 16% documents plus one
        // exempt document yield two groups.
        foreach(var g in fiscal.GroupBy(f=>(f.Factor,f.Rate))){
            // Each amount is passed as its formatted string together with its equivalence, and the
            // result is summed at six decimals.
            var baseP=PaymentArithmetic.SumConverted(g.Select(f=>(N(f.Base),eq(f))),6);
            var ivaP=g.Key.Factor=="Exento"?0m:PaymentArithmetic.SumConverted(g.Select(f=>(N(f.Tax!.Value),eq(f))),6);
            var transfer=new XElement(P+"TrasladoP",A("BaseP",N(baseP)),A("ImpuestoP","002"),A("TipoFactorP",g.Key.Factor));
            // The suffix names the totals attributes, so a rate of 0.160000 writes
            // TotalTrasladosBaseIVA16 and TotalTrasladosImpuestoIVA16.
            var tax=g.Key.Factor=="Exento"?"Exento":g.Key.Rate switch{"0.160000"=>"16","0.080000"=>"8","0.000000"=>"0",_=>"0"};
            // Totales rounds to two decimals, while TrasladoP keeps six.
            totales.Add(A("TotalTrasladosBaseIVA"+tax,N(PaymentArithmetic.Round(baseP,2),2)));
            if(g.Key.Factor!="Exento"){transfer.Add(A("TasaOCuotaP",g.Key.Rate!),A("ImporteP",N(ivaP)));totales.Add(A("TotalTrasladosImpuestoIVA"+tax,N(PaymentArithmetic.Round(ivaP,2),2)));}
            trasladosP.Add(transfer);
        }
        pago.Add(new XElement(P+"ImpuestosP",trasladosP));
        comprobante.Add(new XElement(C+"Complemento",new XElement(P+"Pagos",A("Version","2.0"),totales,pago)));
        using var ms=new MemoryStream();
        // UTF8Encoding(false) writes no byte order mark. The writer is disposed before the stream
        // is read, so all output is flushed first.
        using(var writer=XmlWriter.Create(ms,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false})) new XDocument(comprobante).Save(writer);
        var xml=Encoding.UTF8.GetString(ms.ToArray());
        // Only the validator's Errors are kept; any other lists in its review are dropped.
        errors.AddRange(validator.Review(Encoding.UTF8.GetBytes(xml),reading.File).Errors);
        var schemaReport=satSchemas.ValidateUnsigned(xml);
        // Schema issues are mapped into PaymentIssue, keeping their line and position.
        errors.AddRange(schemaReport.UnsignedStructure.Issues.Select(i=>new PaymentIssue(reading.File,i.Code,i.Line,"XML",null,i.Position,"xml",null,$"XSD SAT Pagos 2.0",i.Message,null)));
        return new PaymentXmlResult(errors.Count==0,errors.Count==0?xml:null,errors);
    }
}
