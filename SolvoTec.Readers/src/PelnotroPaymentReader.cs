/*
 * Validates a pipe-separated payment TXT and, when no error is found, maps it to a PaymentInput.
 * Read decodes the bytes, rejects control characters and oversized input, then checks record
 * order, uniqueness and field counts. It stops there on any error, because later steps index
 * fields directly. It then checks fixed values, dates, amounts and catalog keys, collecting errors
 * and pending items in a per-call ReadState, and assesses the payment total against the paid
 * documents. SatCode attaches a SAT rule code to some issue codes, and IsPaymentLayout is a quick
 * static check on the first non-blank line.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvoTec.Readers;

/// <summary>
/// Reads the PELNOTRO payment TXT (CFDI type P, Pagos 2.0). Pipe-separated, field 0 the record type,
/// cells trimmed; windows-1252 unless a UTF-8 BOM or an explicit charset. Order E, R, X, L, T, D...:
/// E (17 fields) 1 issuer name, 10 issuer RFC, 11 Serie, 12 Folio, 13 date dd/MM/yyyy, 14 time HH:mm:ss,
/// 15 issuer RegimenFiscal, 16 "P"; R (15) 1 client, 2 receiver RFC, 3 receiver name, 11 postal code,
/// 14 RegimenFiscal; X (14) 7 LugarExpedicion, 9 Version, 13 Exportacion "01"; L (16, one row) the fixed
/// concept at the invoice L positions (2 84111506, 4 Pago, 7 ACT, 8 1, 9 0, 10 0, 15 01); T (6, one row)
/// 1 MonedaP, 2 TipoCambioP, 3 FechaPago dd/MM/yyyy, 4 FormaDePagoP, 5 Monto; D (16, 1 to 100 rows, one per
/// paid invoice) 1 MonedaDR, 2 EquivalenciaDR, 3 reference (Serie+Folio of the paid invoice),
/// 4 NumParcialidad, 5 ImpSaldoAnt, 6 ImpSaldoInsoluto, 7 ObjetoImpDR, 15 ImpPagado; 8 to 14 are
/// commercial fields kept in Records.
/// </summary>
public sealed class PelnotroPaymentReader
{
    /// <summary>
    /// Catalog source used for date coverage, key lookups and currency decimals. ReadState reaches
    /// it through its reader field.
    /// </summary>
    SolvoTec.Core.SatCatalogs catalogs;
    /// <summary>
    /// Invariant culture, so decimal points and date parsing do not depend on the machine locale.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    public PelnotroPaymentReader(SolvoTec.Core.SatCatalogs catalogs)
    {
        this.catalogs = catalogs;
    }

    /// <summary>
    /// Decides whether the bytes look like this layout from the first non-blank line only. It needs
    /// an E record with at least 17 fields whose trimmed field 16 is "P". It uses the same 1 MiB
    /// and non-empty bounds as Read.
    /// </summary>
    public static bool IsPaymentLayout(byte[] bytes)
    {
        if (bytes.Length > 1_048_576 || bytes.Length == 0) return false;
        int index = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        // ASCII decoding is enough here, because only the record type and "P" are compared.
        // Non-ASCII bytes cannot make those comparisons succeed.
        using var reader = new StringReader(Encoding.ASCII.GetString(bytes, index, bytes.Length - index));
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                var values = line.Split('|');
                // Returns on the first non-blank line, whatever it holds. A file that opens with R
                // returns false even if an E line follows.
                return values.Length > 16 && values[0] == "E" && values[16].Trim() == "P";
            }
        }
        return false;
    }

    public PaymentReading Read(byte[] bytes, string file, string? charset = null)
    {
        // The hash is taken over the raw bytes before any decoding, so every returned result
        // carries it, including the early size and encoding failures.
        var state = new ReadState { file = file, reader = this, hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) };
        // An explicit charset wins over BOM detection and is lowercased before matching. Without
        // one, a UTF-8 BOM selects utf-8 and anything else windows-1252.
        state.encoding = charset?.ToLowerInvariant() ?? (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? "utf-8" : "windows-1252");
        if (bytes.Length > 1_048_576 || bytes.Length == 0)
        {
            state.Error("PELNOTRO_PAY_SIZE", null, null, "txt", "1 byte a 1 MiB", "Se requiere entre 1 byte y 1 MiB.");
            return state.Result();
        }
        string text;
        try
        {
            switch (state.encoding)
            {
                case "utf-8" or "utf8":
                    state.encoding = "utf-8";
                    // The second constructor argument makes invalid UTF-8 throw
                    // DecoderFallbackException, caught below. TrimStart drops the leading BOM so
                    // it does not fail the character check.
                    text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                    break;
                case "windows-1252" or "cp1252":
                    state.encoding = "windows-1252";
                    // The exception fallbacks make undecodable bytes throw instead of being
                    // replaced.
                    text = CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!.GetString(bytes);
                    break;
                default:
                    state.Error("PELNOTRO_PAY_ENCODING", null, null, "txt", "windows-1252 o utf-8", "Solo se admiten windows-1252 y utf-8.");
                    return state.Result();
            }
        }
        catch (DecoderFallbackException)
        {
            state.Error("PELNOTRO_PAY_ENCODING_INVALID", null, null, "txt", state.encoding, "Bytes incompatibles con la codificación indicada; no se sustituyen caracteres.");
            return state.Result();
        }
        // Rejects replacement characters, any BOM left inside the text, and control characters
        // other than tab, LF and CR.
        if (text.Any(c => c == '\uFFFD' || c == '\uFEFF' || (char.IsControl(c) && c is not ('\t' or '\n' or '\r'))))
        {
            state.Error("PELNOTRO_PAY_CHARACTER", null, null, "txt", "Texto sin controles", "Carácter de control o sustitución no permitido.");
            return state.Result();
        }

        using var lines = new StringReader(text);
        // physical counts every line, blank ones included, so issue line numbers match the file as
        // read.
        var physical = 0;
        // order holds the highest record rank seen so far; -1 before any record.
        var order = -1;
        // First row of each single-occurrence record type. A duplicate is reported, but this first
        // row is still the one mapped.
        var first = new Dictionary<string, PelnotroRow>();
        for (var line = lines.ReadLine(); line is not null; line = lines.ReadLine())
        {
            physical++;
            // Exceeding either limit reports once and stops reading. The required-record and
            // D-count checks below still run on the rows read so far.
            if (physical > 1100 || line.Length > 32768)
            {
                state.Error("PELNOTRO_PAY_LIMIT", null, null, "txt", "Máximo 1100 líneas y 32768 caracteres", "Máximo 1100 líneas físicas y 32768 caracteres por línea.");
                break;
            }
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = line.Split('|');
            // fields[0] always exists because Split returns at least one element. Unsupported rows
            // are still kept in rows.
            var row = new PelnotroRow(physical, fields[0], fields);
            state.rows.Add(row);
            var recordOrder = fields[0] switch { "E" => 0, "R" => 1, "X" => 2, "L" => 3, "T" => 4, "D" => 5, _ => -1 };
            if (recordOrder == -1)
            {
                state.Error("PELNOTRO_PAY_RECORD_UNSUPPORTED", row, 0, "txt", "E, R, X, L, T o D", "Registro no soportado por el lector de pagos.");
                continue;
            }
            // A record ranked below one already seen is out of order. For example, T after a D
            // gives 4 < 5 and is reported. Several D rows in a row are allowed because equal ranks
            // pass.
            if (recordOrder < order) state.Error("PELNOTRO_PAY_ORDER", row, 0, "txt", "E, R, X, L, T, D...", "Orden requerido: E, R, X, L, T y uno o varios D.");
            order = Math.Max(order, recordOrder);
            if (fields[0] != "D" && !first.TryAdd(fields[0], row)) state.Error("PELNOTRO_PAY_DUPLICATE", row, 0, "txt", "Un solo registro", "Registro único repetido.");
            // A trailing empty field from a final pipe is not counted. "T|a|b|c|d|e|" splits into
            // 7 fields, counts 6 and matches T.
            var count = fields.Length - (fields[^1] == "" ? 1 : 0);
            // The default 16 applies only to D, since unsupported records were skipped above.
            var expected = fields[0] switch { "E" => 17, "R" => 15, "X" => 14, "L" => 16, "T" => 6, _ => 16 };
            if (count != expected) state.Error("PELNOTRO_PAY_FIELD_COUNT", row, null, "txt", expected.ToString(Culture), $"Cantidad de campos no reconocida: {count}, incluido el tipo de registro. No se desplazan columnas ni se descartan extras.");
        }
        foreach (var required in new[] { "E", "R", "X", "L", "T" })
            if (!first.ContainsKey(required)) state.Error("PELNOTRO_PAY_RECORD_REQUIRED", null, null, "txt", required, $"Falta registro {required}.");
        var documents = state.rows.Where(r => r.Record == "D").ToArray();
        if (documents.Length is 0 or > 100) state.Error("PELNOTRO_PAY_DOCUMENT_LIMIT", null, null, "pago.doctoRelacionado", "1 a 100 registros D", "Se requieren entre 1 y 100 documentos relacionados.");
        // Fixed indexes are read below, so mapping needs counts, order and records to have passed.
        if (state.errors.Count != 0) return state.Result();

        // These lookups cannot miss here, because any missing record raised an error and returned
        // above.
        PelnotroRow e = first["E"], r = first["R"], x = first["X"], l = first["L"], t = first["T"];
        state.paymentRow = t;
        state.Fixed(e, 16, "P", "tipoDeComprobante");
        state.Fixed(x, 13, "01", "exportacion");
        foreach (var (field, value, path) in new[] { (2, "84111506", "concepto.claveProdServ"), (4, "Pago", "concepto.descripcion"), (7, "ACT", "concepto.claveUnidad"), (8, "1", "concepto.cantidad"), (9, "0", "concepto.valorUnitario"), (10, "0", "concepto.importe"), (15, "01", "concepto.objetoImp") })
            state.Fixed(l, field, value, path);
        // Only when the issue date parses is catalogDate set and coverage computed. Otherwise
        // every Catalog call below returns null without reporting.
        var issued = state.Date(e, 13, "fecha");
        if (!DateTime.TryParseExact(Cell(e, 14), "HH:mm:ss", Culture, DateTimeStyles.None, out var time))
            state.Error("PELNOTRO_PAY_DATE", e, 14, "fecha", "Hora HH:mm:ss", "Hora inválida; no se usa la hora del servidor.");
        if (issued is DateTime day)
        {
            state.catalogDate = DateOnly.FromDateTime(day);
            state.covered = catalogs.CoversPagos20(state.catalogDate.Value);
        }
        var paidOn = state.Date(t, 3, "pago.fechaPago");
        state.currency = Cell(t, 1);
        // The entry is kept for its Decimals, which the total assessment needs.
        var currency = state.Catalog("c_Moneda", t, 1, "pago.monedaP");
        if (state.currency == "XXX") state.Error("PELNOTRO_PAY_CURRENCY", t, 1, "pago.monedaP", "Moneda distinta de XXX", "MonedaP no puede ser XXX.");
        // An empty TipoCambioP is treated as absent and passed on as null.
        string? exchange = Cell(t, 2) == "" ? null : Cell(t, 2);
        // The MXN rule is checked only when a rate is present and parses as positive.
        if (exchange is not null && state.Amount(t, 2, "pago.tipoCambioP", true) is decimal rate && state.currency == "MXN" && rate != 1m)
            state.Error("PELNOTRO_PAY_MXN_EXCHANGE", t, 2, "pago.tipoCambioP", "1", "Para MXN TipoCambioP debe ser 1.");
        state.Catalog("c_FormaPago", t, 4, "pago.formaDePagoP");
        if (Cell(t, 4) == "99") state.Error("PELNOTRO_PAY_FORM", t, 4, "pago.formaDePagoP", "Forma distinta de 99", "FormaDePagoP no puede ser 99.");
        var amount = state.Amount(t, 5, "pago.monto", true);
        var paid = new List<PaymentDocument>();
        for (var i = 0; i < documents.Length; i++)
        {
            var d = documents[i];
            var path = $"pago.doctoRelacionado[{i}].";
            state.Catalog("c_Moneda", d, 1, path + "monedaDR");
            if (Cell(d, 1) == "XXX") state.Error("PELNOTRO_PAY_CURRENCY", d, 1, path + "monedaDR", "Moneda distinta de XXX", "MonedaDR no puede ser XXX.");
            // EquivalenciaDR accepts up to 10 decimals; other amounts keep the default 6.
            var equivalence = state.Amount(d, 2, path + "equivalenciaDR", true, 10);
            if (Cell(d, 1) == state.currency && equivalence is decimal eq && eq != 1m)
                state.Error("PELNOTRO_PAY_EQ_SAME_CURRENCY", d, 2, path + "equivalenciaDR", "1", "EquivalenciaDR debe ser 1 cuando MonedaDR es la moneda del pago.");
            // A failed parse leaves installment at 0, which reports here and also skips the
            // history check and the PaymentDocument below.
            if (!int.TryParse(Cell(d, 4), NumberStyles.None, Culture, out var installment) || installment is < 1 or > 999)
                state.Error("PELNOTRO_PAY_INSTALLMENT", d, 4, path + "numParcialidad", "Entero de 1 a 999", "NumParcialidad inválido.");
            var previous = state.Amount(d, 5, path + "impSaldoAnt", true);
            // ImpSaldoInsoluto is not required to be positive, so a fully paid invoice with 0 is
            // accepted.
            var remaining = state.Amount(d, 6, path + "impSaldoInsoluto");
            var paidAmount = state.Amount(d, 15, path + "impPagado", true);
            // Exact decimal check: ImpSaldoAnt 1000.00 and ImpPagado 400.00 require
            // ImpSaldoInsoluto 600, and the expected text reports 600.00.
            if (previous is decimal before && paidAmount is decimal now && remaining is decimal after && after != before - now)
                state.Error("PELNOTRO_PAY_BALANCE", d, 6, path + "impSaldoInsoluto", (before - now).ToString(Culture), "ImpSaldoInsoluto debe ser ImpSaldoAnt menos ImpPagado.");
            state.Catalog("c_ObjetoImp", d, 7, path + "objetoImpDR");
            // These pending items record data the TXT cannot supply. They do not block the result.
            state.Pending("PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED", d, 3, path + "idDocumento", "CFDI timbrado de la factura pagada", "Se requiere el CFDI PPD timbrado de la referencia para obtener su UUID.");
            state.Pending("PELNOTRO_PAY_TAX_SOURCE_REQUIRED", d, 7, path + "impuestosDR", "Impuestos de la factura pagada", "Los impuestos DR se toman de la factura timbrada en proporción al pago.");
            if (installment > 1) state.Pending("PELNOTRO_PAY_HISTORY_REQUIRED", d, 4, path + "numParcialidad", "Pagos timbrados anteriores", "Las parcialidades anteriores deben estar timbradas y encadenadas.");
            // A D row becomes a PaymentDocument only when its installment and all three amounts
            // parsed.
            if (installment >= 1 && previous is decimal saldo && paidAmount is decimal pagado && remaining is decimal insoluto)
                paid.Add(new PaymentDocument(d.Line, Cell(d, 3), Cell(d, 1), Cell(d, 2), installment, saldo, pagado, insoluto, Cell(d, 7)));
        }
        // Assessed once every amount parsed, with the payment currency's decimals from the catalog.
        if (amount is decimal monto && paid.Count == documents.Length && currency?.Decimals is int decimals)
        {
            try
            {
                // Allocations are built from the raw D cells: ImpPagado, EquivalenciaDR, and
                // whether MonedaDR equals the payment currency.
                var assessment = SolvoTec.Core.PaymentArithmetic.Assess(monto, decimals, [.. documents.Select(state.Allocation)]);
                if (!assessment.Accepted) state.Error("PELNOTRO_PAY_AMOUNT", t, 5, "pago.monto", assessment.TruncatedSum.ToString(Culture), "Monto no cubre la suma de ImpPagado convertidos por EquivalenciaDR.", assessment.SatCode);
            }
            catch (ArgumentException) { }
        }
        state.Pending("PELNOTRO_PAY_XML_RULES_REQUIRED", null, null, "pagos", "Revisión del XML de pagos", "El XML generado se revisa contra las reglas CRP y el XSD antes de sellar.");
        // Result withholds the payment whenever errors exist. This guard also covers missing dates
        // or total, which always come with an error.
        if (issued is not DateTime issuedDay || paidOn is not DateTime paymentDay || amount is not decimal total) return state.Result();
        // If the time failed to parse, an error exists and this input is discarded by Result.
        // FechaPago always carries 12:00:00, as the fixed notice states.
        return state.Result(new PaymentInput(Cell(e, 11), Cell(e, 12), Cell(e, 10), Cell(r, 2), issuedDay.Add(time.TimeOfDay).ToString("yyyy-MM-dd'T'HH:mm:ss", Culture),
            paymentDay.ToString("yyyy-MM-dd'T'12:00:00", Culture), state.currency, exchange, Cell(t, 4), total, paid));
    }

    /// <summary>
    /// Maps an internal issue code, refined by path for some codes, to a SAT rule code. Unmapped
    /// combinations give null. Error uses this only when no explicit code is passed.
    /// </summary>
    internal static string? SatCode(string code, string path) => code switch
    {
        "PELNOTRO_PAY_FIXED" => path switch
        {
            "tipoDeComprobante" => "CRP20101", "exportacion" => "CRP20102",
            "concepto.claveProdServ" => "CRP20113", "concepto.cantidad" => "CRP20115",
            "concepto.claveUnidad" => "CRP20116", "concepto.descripcion" => "CRP20118",
            "concepto.valorUnitario" => "CRP20119", "concepto.importe" => "CRP20120",
            "concepto.objetoImp" => "CRP20122", _ => null
        },
        "PELNOTRO_PAY_FORM" => "CRP20212", "PELNOTRO_PAY_MXN_EXCHANGE" => "CRP20215",
        "PELNOTRO_PAY_EQ_SAME_CURRENCY" => "CRP20238", "PELNOTRO_PAY_BALANCE" => "CRP20244",
        "PELNOTRO_PAY_CURRENCY" => path.EndsWith("monedaDR") ? "CRP20236" : "CRP20213",
        "PELNOTRO_PAY_POSITIVE" => path.EndsWith("impSaldoAnt") ? "CRP20239"
            : path.EndsWith("impPagado") ? "CRP20241" : path.EndsWith("monto") ? "CRP20218" : null,
        "PELNOTRO_PAY_CATALOG" when path.EndsWith("objetoImpDR") => "CRP20245",
        _ => null
    };

    /// <summary>
    /// Fields are stored untrimmed, and every read goes through this trim. The index must be below
    /// the row's field count.
    /// </summary>
    internal static string Cell(PelnotroRow row, int field) => row.Fields[field].Trim();

    /// <summary>
    /// Mutable state for one Read call, created per call and never shared.
    /// </summary>
    sealed class ReadState
    {
        public string file = "", hash = "", encoding = "";
        public List<PaymentIssue> errors = [], pending = [], warnings = [];
        public List<PelnotroRow> rows = [];
        public bool covered;
        public PelnotroPaymentReader reader = null!;
        public DateOnly? catalogDate;
        public PelnotroRow? paymentRow;
        public string currency = "";

        /// <summary>
        /// The first flag is true only with no errors, and the payment is dropped when errors
        /// exist. Pending items and the two fixed notices are always returned.
        /// </summary>
        internal PaymentReading Result(PaymentInput? payment = null) => new(
            file, hash, encoding, errors.Count == 0, false, errors.Count == 0 ? payment : null, rows, errors, pending,
            ["FechaPago sin hora se representa con 12:00:00 conforme a la documentación del XSD oficial Pagos20; el TXT original se conserva.", "Field es índice de campo heredado desde 0 (tipo de registro); Column es posición del primer carácter desde 1."], warnings);

        internal void Add(List<PaymentIssue> list, string code, PelnotroRow? row, int? field, string path, string expected, string message, string? satCode = null)
        {
            // Column is 1 plus the length of each earlier field plus one per separator. For field
            // 2 of "T|MXN|1", 1 + (1+1) + (3+1) = 7. A field index beyond the row gives no column
            // and no value.
            int? position = row is not null && field is int f && f < row.Fields.Count ? 1 + row.Fields.Take(f).Sum(s => s.Length + 1) : null;
            list.Add(new PaymentIssue(file, code, row?.Line ?? 0, row?.Record ?? "", field, position, path,
                row is not null && field is int index && index < row.Fields.Count ? PelnotroPaymentReader.Cell(row, index) : null, expected, message, satCode));
        }
        internal void Error(string code, PelnotroRow? row, int? field, string path, string expected, string message, string? satCode = null) =>
            Add(errors, code, row, field, path, expected, message, satCode ?? SatCode(code, path));
        internal void Pending(string code, PelnotroRow? row, int? field, string path, string expected, string message) => Add(pending, code, row, field, path, expected, message);

        internal void Fixed(PelnotroRow row, int field, string value, string path)
        {
            if (PelnotroPaymentReader.Cell(row, field) != value) Error("PELNOTRO_PAY_FIXED", row, field, path, value, $"Se recibió '{PelnotroPaymentReader.Cell(row, field)}'; se requiere '{value}'.");
        }
        internal decimal? Amount(PelnotroRow row, int field, string path, bool positive = false, int decimals = 6)
        {
            string value = PelnotroPaymentReader.Cell(row, field);
            // A leading point gets a zero, so ".5" is read as "0.5".
            string normalized = value.StartsWith('.') ? "0" + value : value;
            // Accepts up to 18 integer digits and up to the given number of decimals, with no sign
            // or thousands separators. The regex, not TryParse, sets the shape.
            if (!Regex.IsMatch(normalized, "^[0-9]{1,18}(\\.[0-9]{1," + decimals + "})?$", RegexOptions.CultureInvariant) || !decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, PelnotroPaymentReader.Culture, out decimal number))
            {
                Error("PELNOTRO_PAY_DECIMAL", row, field, path, $"Decimal sin signo ni separadores de miles, hasta {decimals} decimales", "Importe o tipo de cambio inválido; no se corrige ni redondea la entrada.",
                    Regex.IsMatch(normalized, "^[0-9]{1,18}(\\.[0-9]{1,10})?$") && SolvoTec.Core.PaymentArithmetic.Decimals(normalized) > decimals
                        ? path switch { var p when p.EndsWith("impSaldoAnt") => "CRP20240", var p when p.EndsWith("impPagado") => "CRP20242", var p when p.EndsWith("impSaldoInsoluto") => "CRP20243", var p when p.EndsWith("monto") => "CRP20219", _ => null } : null);
                return null;
            }
            // With positive set, zero is rejected as well as negatives, and the method returns
            // null after reporting.
            if (positive && number <= 0) { Error("PELNOTRO_PAY_POSITIVE", row, field, path, "Mayor que cero", "El valor debe ser mayor que cero."); return null; }
            return number;
        }
        internal DateTime? Date(PelnotroRow row, int field, string path)
        {
            // Exact dd/MM/yyyy parse, so nonexistent dates such as 31/02/2024 fail.
            if (DateTime.TryParseExact(PelnotroPaymentReader.Cell(row, field), "dd/MM/yyyy", PelnotroPaymentReader.Culture, DateTimeStyles.None, out DateTime value)) return value;
            Error("PELNOTRO_PAY_DATE", row, field, path, "Fecha existente dd/MM/yyyy", "Fecha inválida; MM significa mes. No se usa la fecha del servidor.");
            return null;
        }
        internal SolvoTec.Core.SatEntry? Catalog(string name, PelnotroRow row, int field, string path, string? code = null)
        {
            // covered becomes true only after catalogDate is set from the issue date.
            if (!covered) return null;
            // An explicit code overrides the cell value, and lookups use the issue date.
            SolvoTec.Core.SatEntry? entry = reader.catalogs.Get(name, code ?? PelnotroPaymentReader.Cell(row, field), catalogDate!.Value);
            if (entry is null) Error("PELNOTRO_PAY_CATALOG", row, field, path, $"Clave vigente en {name}", $"'{code ?? PelnotroPaymentReader.Cell(row, field)}' no existe o no está vigente en {name} para {catalogDate:yyyy-MM-dd}.");
            return entry;
        }
        /// <summary>
        /// Without the payment (T) row, the second argument is always "1" rather than field 2.
        /// </summary>
        internal SolvoTec.Core.PaymentAllocation Allocation(PelnotroRow row) => new(PelnotroPaymentReader.Cell(row, 15), paymentRow is null ? "1" : PelnotroPaymentReader.Cell(row, 2), PelnotroPaymentReader.Cell(row, 1) == currency);
    }
}
