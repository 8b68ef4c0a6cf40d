/*
 * Checks an invoice against a fixed CFDI 4.0 profile: income or expense vouchers, MXN or USD, and
 * an identified national receptor. Validate sends every check through one ValidationContext, which
 * gathers coded issues with SAT rule ids, and it also builds a list of checks it cannot verify. It
 * then runs the customs checks and the tax calculation, and keeps the calculation only when no
 * errors were found. ValidateAsync calls Validate first and, for accepted USD invoices only,
 * fetches a FIX quote and tests TipoCambio against the published rate plus or minus the catalog
 * variation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace SolvoTec.Core;
public sealed class InvoiceValidator {
    /// <summary>
    /// The catalogs are handed to each ValidationContext, so every lookup shares them. Without a
    /// clock, the system UTC time is used. Without a fix provider, accepted USD invoices always
    /// come back pending.
    /// </summary>
    private SatCatalogs cat; private TimeProvider? clock; private IFixProvider? fix;
    public InvoiceValidator(SatCatalogs catalogs,TimeProvider? clock=null,IFixProvider? fixProvider=null){cat=catalogs;this.clock=clock;fix=fixProvider;}
    /// <summary>
    /// Fecha[..10] and TipoCambio! rely on Validate having accepted the invoice, so the date
    /// matched its pattern and USD had a TipoCambio. The result stays pending if the quote or the
    /// variation is missing, the variation is negative, the quote is for another date, the
    /// publication is after the invoice date or more than 14 days before it, or the rate is not
    /// positive. For example, rate 17.5 and variation 0.02 give a range of 17.15 to 17.85, so
    /// "17.9" fails. The minimum is clamped at zero. Only a completed check replaces the "Rango
    /// TipoCambio" pending entry.
    /// </summary>
    public async Task<ValidationResult> ValidateAsync(Invoice invoice,CancellationToken cancellationToken=default){var r=Validate(invoice);if(!r.PreliminaryAccepted||invoice.Moneda!="USD")return r;var date=DateOnly.ParseExact(invoice.Fecha[..10],"yyyy-MM-dd",CultureInfo.InvariantCulture);FixQuote? q=fix==null?null:await fix.GetAsync(date,cancellationToken);var variation=cat.Get("c_Moneda","USD",date)?.Variation;if(q==null||variation==null||variation<0||q.RequestedDate!=date||q.PublicationDate>date||q.PublicationDate<date.AddDays(-14)||q.PublishedRate<=0)return r with{PreliminaryAccepted=false,Calculation=null,Errors=r.Errors.Append(new Issue("FIX_UNAVAILABLE","tipoCambio","No hay referencia FIX y variación verificables para la fecha del CFDI; validación pendiente.","SolvoTec",null))
.ToArray(),Fix=new FixAssessment("pending","USD",invoice.Fecha,null,null,null,null,null,null,null,null,null,null,"conditional-sat-procedures")};var min=Math.Max(0m,q.PublishedRate*(1-variation.Value));var max=q.PublishedRate*(1+variation.Value);var actual=decimal.Parse(invoice.TipoCambio!,CultureInfo.InvariantCulture);var ok=actual>=min&&actual<=max;return r with{PreliminaryAccepted=ok,Calculation=ok?r.Calculation:null,Errors=ok?r.Errors:r.Errors.Append(new Issue("FIX_RANGE_REVIEW","tipoCambio","TipoCambio fuera del rango FIX; revisión requerida por política local, sin presumir activación de CFDI40118.","SolvoTec",null)).ToArray(),PendingChecks=r.PendingChecks.Where(p=>!p.StartsWith("Rango TipoCambio")).Append("Confirmacion condicionada a procedimientos SAT; no se obtiene ni agrega clave PAC automáticamente.").ToArray(),Fix=new FixAssessment(ok?"within-range":"outside-range","USD",invoice.Fecha,q.PublicationDate.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),FormatDecimal(q.PublishedRate),q.PaymentsRate is {} paymentsRate?FormatDecimal(paymentsRate):null,FormatDecimal(variation.Value),FormatDecimal(min),FormatDecimal(max),ok,q.RetrievedUtc.ToString("O"),q.SourceSha256,q.SourceUrl,"conditional-sat-procedures")};}
    /// <summary>
    /// Each context gets the catalog AsOf date, and the pending list always starts with five
    /// entries. The pattern limits years to 2010–2099, and TryParseExact then rejects impossible
    /// dates such as 2023-02-30. c.Date is set only when parsing succeeds, and it must fall between
    /// SupportedFrom and AsOf.
    /// </summary>
    public ValidationResult Validate(Invoice invoice){var c=new ValidationContext(cat,cat.AsOf);var pending=new List<string>{"Nombre y domicilio asociados al RFC en listas SAT","CSD y firma","XML y validación XSD","Elegibilidad fiscal de bases, estímulos y retenciones","Certificación PAC"};if(invoice.Fecha==null||!Regex.IsMatch(invoice.Fecha,"^20[1-9][0-9]-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}$")||!DateTime.TryParseExact(invoice.Fecha,"yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date))c.Add("SAT_DATE","fecha","Se requiere fecha local yyyy-MM-ddTHH:mm:ss y calendario válido.","CFDI40101");else{c.Date=DateOnly.FromDateTime(date);if(c.Date<cat.SupportedFrom||c.Date>cat.AsOf)c.Add("RESOURCE_DATE_UNSUPPORTED","fecha","Fecha fuera de la ventana del paquete SAT cargado.");}
        // Exact string comparison, so a null value also fails the profile.
        requireProfileValue(invoice.Version,"4.0","version");
        if(invoice.TipoDeComprobante!="I"&&invoice.TipoDeComprobante!="E")c.Add("PROFILE_UNSUPPORTED","tipoDeComprobante","El perfil admite ingreso y egreso nacionales sin complementos.");
        if(invoice.Moneda!="MXN"&&invoice.Moneda!="USD")c.Add("PROFILE_UNSUPPORTED","moneda","El perfil admite MXN y USD para receptor nacional identificado.");
        // A null Exportacion reports two issues: one for the profile and one for the SAT
        // requirement.
        requireProfileValue(invoice.Exportacion,"01","exportacion");if(invoice.Exportacion==null)c.Add("SAT_EXPORT_REQUIRED","exportacion","Exportacion es obligatorio.","CFDI40122");
        // The currency entry's Decimals sets the rounding in TaxCalculator. If the lookup fails,
        // two decimals are used.
        var currency=c.Catalog("c_Moneda",invoice.Moneda,"moneda","CFDI40113");
        if(invoice.Moneda=="USD"&&invoice.TipoCambio==null)c.Add("SAT_EXCHANGE_REQUIRED","tipoCambio","USD requiere TipoCambio.","CFDI40115");
        // The \A and \z anchors reject a trailing newline, and the pattern allows no sign. The
        // branches are else-if, so only the first failure is reported. For example, "1.000000"
        // with MXN parses to 1 and passes, while "0" with USD gives EXCHANGE_POSITIVE.
        if(invoice.TipoCambio!=null){var exchangeFormat=new Regex("\\A[0-9]{1,18}(\\.[0-9]{1,6})?\\z");if(!exchangeFormat.IsMatch(invoice.TipoCambio)||!decimal.TryParse(invoice.TipoCambio,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var exchange))c.Add("SAT_EXCHANGE_FORMAT","tipoCambio","TipoCambio requiere decimal en texto con hasta 18 enteros y seis decimales.","CFDI40117");else if(invoice.Moneda=="MXN"&&exchange!=1m)c.Add("SAT_EXCHANGE_MXN","tipoCambio","MXN admite omisión o TipoCambio equivalente a 1.","CFDI40114");else if(invoice.Moneda=="USD"&&exchange<=0)c.Add("EXCHANGE_POSITIVE","tipoCambio","El tipo de cambio USD debe ser mayor que cero.");}
        // ValidateAsync removes this entry by its "Rango TipoCambio" prefix once it completes the
        // FIX check.
        if(invoice.Moneda=="USD")pending.Add("Rango TipoCambio respecto al FIX, activación SAT de confirmación y eventual clave PAC pendientes; no se acredita CFDI40118 ni se consulta PAC en borrador.");
        c.Catalog("c_TipoDeComprobante",invoice.TipoDeComprobante,"tipoDeComprobante","CFDI40121");
        
        c.Catalog("c_Exportacion",invoice.Exportacion,"exportacion","CFDI40123");c.Catalog("c_CodigoPostal",invoice.LugarExpedicion,"lugarExpedicion","CFDI40126");c.Catalog("c_MetodoPago",invoice.MetodoPago,"metodoPago","CFDI40124");c.Catalog("c_FormaPago",invoice.FormaPago,"formaPago","CFDI40104");
CheckParty(invoice.Emisor,"emisor",false,c);CheckParty(invoice.Receptor,"receptor",true,c);
        var use=c.Catalog("c_UsoCFDI",invoice.UsoCfdi,"usoCfdi","CFDI40160");
        // A 13-character RFC is tested against the Physical flag and a 12-character one against
        // Moral. The check also fails when the regime list is empty or default, or when the
        // receptor regime is null or not in the list.
        if(use!=null&&invoice.Receptor?.Rfc?.Length is 12 or 13)
        {
            if(!(invoice.Receptor.Rfc.Length==13?use.Physical:use.Moral) || use.Regimes.IsDefaultOrEmpty || invoice.Receptor.RegimenFiscal==null || !use.Regimes.Contains(invoice.Receptor.RegimenFiscal))c.Add("SAT_USAGE_REGIME","usoCfdi","Uso incompatible con persona o régimen receptor.","CFDI40161");
        }
        if(invoice.MetodoPago=="PPD"&&invoice.FormaPago!="99")c.Add("PAYMENT_CONDITION","formaPago","PPD requiere FormaPago 99.","CFDI40105");
        if(invoice.MetodoPago=="PUE"&&invoice.FormaPago is "99" or "30")c.Add("PAYMENT_PROFILE","formaPago","El caso PUE soportado exige forma conocida distinta de 99 y 30.");
        // More than 100 groups is reported once, and the groups are not checked. Otherwise each
        // group needs 1 to 100 UUIDs in 8-4-4-4-12 hex form, in either case. Every invalid UUID
        // adds an issue on the same path.
        if(invoice.Relacionados is {Count:>100})c.Add("REQUEST_LIMIT","relacionados","Máximo 100 grupos.");else if(invoice.Relacionados!=null)for(var i=0;i<invoice.Relacionados.Count;i++){var rel=invoice.Relacionados[i];var p=$"relacionados[{i}]";if(rel==null)c.Add("REQUEST_REQUIRED",p,"Grupo nulo.");else{c.Catalog("c_TipoRelacion",rel.TipoRelacion,p+".tipoRelacion","CFDI40137");if(rel.Uuids==null||rel.Uuids.Count is 0 or >100)c.Add("REQUEST_LIMIT",p+".uuids","Entre 1 y 100 UUID.");else foreach(var u in rel.Uuids)if(u==null||!Regex.IsMatch(u,"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$"))c.Add("REQUEST_UUID",p+".uuids","UUID inválido.");}}
        // This adds a pending note only and reports no error.
        if(invoice.Emisor?.RegimenFiscal=="626"&&invoice.Emisor.Rfc?.Length==13&&invoice.Receptor?.Rfc?.Length==12)pending.Add("Marca Retención l_RFC requerida para CFDI140224/CFDI140225; no inferida ni recibida del consumidor");
        if(invoice.Conceptos?.Any(x=>x?.ObjetoImp is "05" or "06" or "07" or "08")==true)pending.Add("Elegibilidad de supuestos especiales ObjetoImp 05 a 08");
        // The current year uses the clock, or the system time, converted to Mexico central time,
        // and is passed to the customs checks.
        CalculatedInvoice? calc=null;var currentYear=TimeZoneInfo.ConvertTime(clock?.GetUtcNow()??DateTimeOffset.UtcNow,TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time (Mexico)")).Year;CustomsValidator.Validate(invoice,c,cat,currentYear);if(invoice.Conceptos?.Any(item=>item?.InformacionAduanera is {Count:>0})==true)pending.Add("Documentación de importación, venta de primera mano y supuestos de consolidación/rectificación no acreditados por validar el número de pedimento.");
        
        // The calculation runs even after errors. Only an overflow becomes an issue; any other
        // exception propagates.
        try{calc=TaxCalculator.Calculate(invoice,c,cat,currency?.Decimals??2);}catch(OverflowException){c.Add("REQUEST_RANGE","conceptos","Los cálculos exceden la capacidad decimal.");}
        // Fix is left null here; ValidateAsync fills it in for USD invoices.
        return new ValidationResult(c.Errors.Count==0,"ingreso-nacional-mxn-usd-v2","pending",c.Errors,pending,cat.Id,c.Errors.Count==0?calc:null,null);
        void requireProfileValue(string? v,string value,string path){if(v!=value)c.Add("PROFILE_UNSUPPORTED",path,"El perfil requiere "+value+".");}
    }
    /// <summary>
    /// A null party reports once and returns. Otherwise each check adds its own issue. The RFC
    /// pattern is 3 or 4 letters, a six-digit date with month 01–12 and day 01–31, two
    /// alphanumerics, then a digit or "A", so the valid lengths are 12 and 13.
    /// </summary>
    private static void CheckParty(Party? party,string path,bool receptor,ValidationContext c){if(party==null){c.Add("REQUEST_REQUIRED",path,"Se requieren datos fiscales.");return;}
            c.Required(party.Rfc,path+".rfc");
            c.Required(party.Nombre,path+".nombre");
            if(party.Rfc!=null&&!Regex.IsMatch(party.Rfc,"^[A-ZÑ&]{3,4}[0-9]{2}(0[1-9]|1[012])(0[1-9]|[12][0-9]|3[01])[A-Z0-9]{2}[0-9A]$"))c.Add("REQUEST_RFC_FORMAT",path+".rfc","Formato RFC incompatible con t_RFC del XSD; no acredita inscripción al SAT.");
            if(party.Rfc is "XAXX010101000" or "XEXX010101000")c.Add("PROFILE_UNSUPPORTED",path+".rfc","RFC genérico fuera del perfil identificado.");
            if(party.Nombre?.Length>254)c.Add("REQUEST_LENGTH",path+".nombre","Máximo 254 caracteres.");
            // The SAT rule id depends on whether the party is the receptor or the issuer.
            var regime=c.Catalog("c_RegimenFiscal",party.RegimenFiscal,path+".regimenFiscal",receptor?"CFDI40157":"CFDI40140");if(regime!=null&&party.Rfc?.Length is 12 or 13&&!(party.Rfc.Length==13?regime.Physical:regime.Moral))c.Add("SAT_REGIME_PERSON",path+".regimenFiscal","Régimen incompatible con persona.",receptor?"CFDI40158":"CFDI40141");
            if(receptor)c.Catalog("c_CodigoPostal",party.CodigoPostal,path+".codigoPostal");
            // "PUBLICO EN GENERAL" is accepted only with the generic RFC, which the generic-RFC check
            // above already rejects for this profile, so such a receptor always fails.
            if(receptor&&party.Nombre=="PUBLICO EN GENERAL"&&party.Rfc!="XAXX010101000")c.Add("SAT_GENERIC_NAME",path+".nombre","Nombre requiere RFC genérico.","CFDI40146");
    }
    /// <summary>
    /// Uses the invariant culture and drops trailing zeros, so 17.500000m becomes "17.5" and 20m
    /// becomes "20".
    /// </summary>
    internal static string FormatDecimal(decimal n)=>n.ToString("0.############################",CultureInfo.InvariantCulture);
}

/// <summary>
/// Plain immutable records with value equality: PaymentAllocation keeps its amounts as strings,
/// while PaymentBounds holds decimals and the decimal-place count for each side.
/// </summary>
public sealed record PaymentAllocation(string Paid, string Equivalence, bool SameCurrency);
public sealed record PaymentBounds(decimal Converted, decimal Lower, decimal Upper, int PaidDecimals, int EquivalenceDecimals);
