using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvoTec.Readers;

public sealed class PelnotroPaymentReader
{
    SolvoTec.Core.SatCatalogs catalogs;
    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    public PelnotroPaymentReader(SolvoTec.Core.SatCatalogs catalogs)
    {
        this.catalogs = catalogs;
    }

    /// <summary>
    /// Detects the payment layout from the first non-blank line only: it must be an "E" record
    /// whose seventeenth field (index 16) is "P". Empty input or input over one mebibyte is
    /// rejected before decoding.
    /// </summary>
    public static bool IsPaymentLayout(byte[] bytes)
    {
        if (bytes.Length > 1_048_576 || bytes.Length == 0) return false;
        // Skips a UTF-8 byte order mark so it cannot end up in front of the "E" of the first
        // field.
        int index = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        using var reader = new StringReader(Encoding.ASCII.GetString(bytes, index, bytes.Length - index));
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                var values = line.Split('|');
                // Returns at the first non-blank line, so a payment header further down is never
                // detected.
                return values.Length > 16 && values[0] == "E" && values[16].Trim() == "P";
            }
        }
        return false;
    }

    /// <summary>
    /// Maps an internal issue code plus field path to the official validation code, or null when
    /// none applies. Several keys depend on the path suffix, so renaming a path can silently drop
    /// the code.
    /// </summary>
    static string? SatCode(string code, string path) => code switch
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

    internal static string Cell(PelnotroRow row, int field) => row.Fields[field].Trim();

    sealed class ReadState
    {
        public string file = "", hash = "", encoding = "";
        public List<PaymentIssue> errors = [], pending = [], warnings = [];
        public List<PelnotroRow> rows = [];
        public bool covered;
        public PelnotroPaymentReader reader = null!;
        public DateOnly? catalogDate;
        public PelnotroRow? t1;
        public string currency = "";

        internal PaymentReading Result(PaymentInput? payment = null) => new(
            file, hash, encoding, errors.Count == 0, false, errors.Count == 0 ? payment : null, rows, errors, pending,
            ["FechaPago sin hora se representa con 12:00:00 conforme a la documentación del XSD oficial Pagos20; el TXT original se conserva.", "Field es índice de campo heredado desde 0 (tipo de registro); Column es posición del primer carácter desde 1."], warnings);

        internal void Add(List<PaymentIssue> list, string code, PelnotroRow? row, int? field, string path, string expected, string message, string? satCode = null)
        {
            // Column is 1-based and counts each earlier field plus its pipe. With fields "E", "AB"
            // and field 2, the column is 1 + 2 + 3 = 6.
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
            // A leading dot is given a zero before the pattern check, so ".5" is accepted as 0.5.
            string csv = value.StartsWith('.') ? "0" + value : value;
            if (!Regex.IsMatch(csv, "^[0-9]{1,18}(\\.[0-9]{1," + decimals + "})?$", RegexOptions.CultureInvariant) || !decimal.TryParse(csv, NumberStyles.AllowDecimalPoint, PelnotroPaymentReader.Culture, out decimal number))
            {
                Error("PELNOTRO_PAY_DECIMAL", row, field, path, $"Decimal sin signo ni separadores de miles, hasta {decimals} decimales", "Importe o tipo de cambio inválido; no se corrige ni redondea la entrada.",
                    Regex.IsMatch(csv, "^[0-9]{1,18}(\\.[0-9]{1,10})?$") && SolvoTec.Core.PaymentArithmetic.Decimals(csv) > decimals
                        ? path switch { var p when p.EndsWith("impSaldoAnt") => "CRP20240", var p when p.EndsWith("impPagado") => "CRP20242", var p when p.EndsWith("impSaldoInsoluto") => "CRP20243", var p when p.EndsWith("monto") => "CRP20219", _ => null } : null);
                return null;
            }
            // A failed positivity check also returns null, so callers cannot tell it apart from a
            // malformed value.
            if (positive && number <= 0) { Error("PELNOTRO_PAY_POSITIVE", row, field, path, "Mayor que cero", "El valor debe ser mayor que cero."); return null; }
            return number;
        }
        internal DateTime? Date(PelnotroRow row, int field, string path)
        {
            // Requires an exact day/month/year match with no time part; an impossible date such as
            // 31/02 fails.
            if (DateTime.TryParseExact(PelnotroPaymentReader.Cell(row, field), "dd/MM/yyyy", PelnotroPaymentReader.Culture, DateTimeStyles.None, out DateTime value)) return value;
            Error("PELNOTRO_PAY_DATE", row, field, path, "Fecha existente dd/MM/yyyy", "Fecha inválida; MM significa mes. No se usa la fecha del servidor.");
            return null;
        }
        internal SolvoTec.Core.SatEntry? Catalog(string name, PelnotroRow row, int field, string path, string? code = null)
        {
            // With no catalogue coverage, lookups are skipped entirely and no catalogue error is
            // raised.
            if (!covered) return null;
            // Assumes catalogDate is set whenever covered is true; otherwise this throws.
            SolvoTec.Core.SatEntry? entry = reader.catalogs.Get(name, code ?? PelnotroPaymentReader.Cell(row, field), catalogDate!.Value);
            if (entry is null) Error("PELNOTRO_PAY_CATALOG", row, field, path, $"Clave vigente en {name}", $"'{code ?? PelnotroPaymentReader.Cell(row, field)}' no existe o no está vigente en {name} para {catalogDate:yyyy-MM-dd}.");
            return entry;
        }
        /// <summary>
        /// Without a t1 row, the second argument is always "1" rather than field 2.
        /// </summary>
        internal SolvoTec.Core.PaymentAllocation Allocation(PelnotroRow row) => new(PelnotroPaymentReader.Cell(row, 15), t1 is null ? "1" : PelnotroPaymentReader.Cell(row, 2), PelnotroPaymentReader.Cell(row, 1) == currency);
    }
}
