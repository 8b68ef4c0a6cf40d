/*
 * Validates a pipe-delimited text file of E, R, X, L and T records and maps it to an Invoice,
 * gathering every problem as a coded PelnotroIssue. The raw bytes are decoded strictly, checked
 * for forbidden characters, then split into rows whose order, uniqueness and field counts are
 * checked. Semantic checks run only once the structure is clean. Every exit goes through the local
 * Result helper, which returns the invoice only when the error list is empty.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SolvoTec.Core;

namespace SolvoTec.Readers;

/// <summary>
/// Lector del perfil ASCII/PELNOTRO usado en ingreso normal.
///
/// Resuelve exclusivamente los dos RFC observados para este perfil.
/// </summary>
public sealed class PelnotroTxtReader
{
    /// <summary>
    /// 1 MiB, so 1,048,576 bytes is accepted and 1,048,577 is rejected.
    /// </summary>
    public const int MaxBytes = 1048576;

    public PelnotroReadResult Read(byte[] bytes, string? charset = null)
    {
        // Hashed over the raw input before any check, so even a rejected file reports its hash.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var errors = new List<PelnotroIssue>();
        var rows = new List<PelnotroRow>();
        var notices = new List<string>
        {
            "Campos comerciales y fiscales no mapeados permanecen en records; no se incorporan automáticamente al XML.",
            "Perfil PELNOTRO de lectura; el usuario comercial no acredita autenticación ni autorización de emisión.",
        };

        // An explicit charset wins after lowercasing. Otherwise a UTF-8 byte order mark selects
        // utf-8 and anything else falls back to windows-1252. This runs before the size check so
        // that early failures still report an encoding.
        var encoding = charset?.ToLowerInvariant() ?? (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? "utf-8" : "windows-1252");

        if (bytes.Length > MaxBytes || bytes.Length == 0)
        {
            Error("PELNOTRO_SIZE", "Se requiere entre 1 byte y 1 MiB.");
            return Result(false);
        }

        string text;
        try
        {
            switch (encoding)
            {
                case "utf-8" or "utf8":
                    encoding = "utf-8";
                    // The decoder is set to throw on invalid bytes, and a leading BOM is trimmed
                    // so that it does not fail the character check below.
                    text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                    break;
                case "windows-1252" or "cp1252":
                    encoding = "windows-1252";
                    // The provider is called directly, so code page 1252 is available without
                    // registering it globally. The exception fallback makes unmappable bytes raise
                    // DecoderFallbackException instead of producing substitutes.
                    text = CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!.GetString(bytes);
                    break;
                default:
                    Error("PELNOTRO_ENCODING", "Solo se admiten windows-1252 y utf-8.");
                    return Result(false);
            }
        }
        catch (DecoderFallbackException)
        {
            Error("PELNOTRO_ENCODING_INVALID", "Bytes incompatibles con la codificación indicada; no se sustituyen caracteres.");
            return Result(false);
        }

        // Rejects replacement characters, a BOM anywhere in the text, and control characters other
        // than tab, LF and CR.
        if (text.Any(c => c == '\uFFFD' || c == '\uFEFF' || (char.IsControl(c) && c is not ('\t' or '\n' or '\r'))))
        {
            Error("PELNOTRO_CHARACTER", "Carácter de control o sustitución no permitido.");
            return Result(false);
        }

        // physical counts blank lines too, so issue line numbers match the file. order holds the
        // highest record rank seen so far.
        using var reader = new StringReader(text);
        var physical = 0;
        var order = -1;
        var firstByRecord = new Dictionary<string, PelnotroRow>();

        for (var ln = reader.ReadLine(); ln is not null; ln = reader.ReadLine())
        {
            physical++;
            if (physical > 1100 || ln.Length > 32768)
            {
                Error("PELNOTRO_LIMIT", "Máximo 1100 líneas físicas y 32768 caracteres por línea.");
                break;
            }
            if (string.IsNullOrWhiteSpace(ln))
                continue;

            var fields = ln.Split('|');
            var row = new PelnotroRow(physical, fields[0], fields);
            rows.Add(row);
            // The rank encodes the required sequence. L may repeat, and the other record types
            // must appear once each.
            var recordOrder = fields[0] switch { "E" => 0, "R" => 1, "X" => 2, "L" => 3, "T" => 4, _ => -1 };
            if (recordOrder == -1)
            {
                Error("PELNOTRO_RECORD_UNSUPPORTED", "Registro no soportado por el lector de ingreso normal.", row, 0);
                continue;
            }
            // Because order only grows, a later record with a lower rank is flagged. In E,R,L,X
            // the X (2) comes after L (3) and is reported.
            if (recordOrder < order)
                Error("PELNOTRO_ORDER", "Orden requerido: E, R, X, uno o varios L, T.", row, 0);
            order = Math.Max(order, recordOrder);
            if (fields[0] != "L" && !firstByRecord.TryAdd(fields[0], row))
                Error("PELNOTRO_DUPLICATE", "Registro único repetido.", row, 0);

            // A trailing '|' produces an empty last field that is not counted. A line "E|…|" that
            // splits into 19 parts therefore counts 18.
            var count = fields.Length - (fields[^1] == "" ? 1 : 0);
            var expected = fields[0] switch { "E" => count == 18, "R" => count == 30, "X" => count == 14, "L" => count is 16 or 17, "T" => count is 12 or 14, _ => false };
            if (!expected)
                Error("PELNOTRO_FIELD_COUNT", $"Cantidad de campos no reconocida: {count}, incluido el tipo de registro. No se desplazan columnas ni se descartan extras.", row);
        }

        foreach (var required in new[] { "E", "R", "X", "T" })
            if (!firstByRecord.ContainsKey(required))
                Error("PELNOTRO_RECORD_REQUIRED", $"Falta registro {required}.");

        var concepts = rows.Where(r => r.Record == "L").ToArray();
        if (concepts.Length is > 1000 or 0)
            Error("PELNOTRO_CONCEPT_LIMIT", "Se requieren entre 1 y 1000 conceptos.");

        // Semantic checks start only when the structure is clean. The validated counts guarantee
        // that every fixed index used below exists.
        if (errors.Count != 0)
            return Result(false);

        var e = firstByRecord["E"];
        var r = firstByRecord["R"];
        var x = firstByRecord["X"];
        var t = firstByRecord["T"];

        // From here on errors accumulate without returning early, so one call reports every
        // semantic problem at once.
        if (F(e, 10) is not ("AAA010101AAA" or "AAA000101AA1"))
            Error("PELNOTRO_ISSUER", "Emisor fuera de los dos RFC observados para este perfil PELNOTRO.", e, 10);

        // No se convierte a la hora del servidor.
        string? issuedAt = null;
        // Fields 13 and 14 are joined and parsed exactly in invariant culture, then reformatted as
        // ISO-style local text with no offset.
        if (DateTime.TryParseExact($"{F(e, 13)} {F(e, 14)}", "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
            issuedAt = parsedDate.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        else
            Error("PELNOTRO_DATE", "Se requieren fecha dd/MM/yyyy y hora HH:mm:ss válidas; no se usa la fecha del servidor.", e, 13);

        if (F(t, 1) is not ("MXN" or "USD"))
            Error("PELNOTRO_CURRENCY_UNSUPPORTED", "El perfil admite MXN y USD con receptor nacional identificado.", t, 1);

        // En esta variante, los campos globales de T no aportan fuente ni
        // destino confirmado. Su valor no nulo se rechaza; no se cambia
        // silenciosamente la intención del archivo.
        foreach (var index in new[] { 4, 5, 9, 10 })
            if (F(t, index) != "" && (!decimal.TryParse(F(t, index), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount != 0m))
                Error("PELNOTRO_TOTAL_FIELD_UNSUPPORTED", "Campo global no nulo con significado o distribución pendiente de confirmar; no se ignora.", t, index);

        foreach (var index in new[] { 10, 11, 12 })
            if (F(x, index) != "")
                Error("PELNOTRO_GLOBAL_UNSUPPORTED", "Información global fuera del contrato actual.", x, index);
        // T fields 12 and 13 exist only in the 14-field layout, which the count guard checks for.
        if (t.Fields.Count > 13 && (F(t, 12) != "" || F(t, 13) != ""))
            Error("PELNOTRO_RELATED_UUID_REQUIRED", "Referencia o relación presente: se requiere un UUID verificable; no se convierte el folio comercial a UUID.", t, 12);

        var conceptsModel = new List<Concept>();
        foreach (var row in concepts)
        {
            var total = row.Fields.Count;
            // The field count without a trailing empty field; 16 means ObjetoImp sits at index 15,
            // otherwise at 16 with customs numbers at 15.
            var fieldCount = row.Fields[^1] == "" ? total - 1 : total;
            // When a trailing empty field is dropped, 17 parts count as 16 and ObjetoImp is read
            // at index 15.
            var objectImpIndex = fieldCount == 16 ? 15 : 16;

            // Los pedimentos van antes del ObjetoImp y usan una coma como separador.
            List<CustomsInfo>? customs = null;
            // Split always yields at least one part, so the lower bound in the message is enforced
            // by the emptiness test.
            if (objectImpIndex == 16 && F(row, 15) != "")
            {
                var parts = F(row, 15).Split(',');
                if (parts.Length is > 100 || parts.Any(string.IsNullOrWhiteSpace))
                    Error("PELNOTRO_CUSTOMS_LIST", "Entre 1 y 100 pedimentos separados por coma, sin elementos vacíos.", row, 15);
                else
                    customs = parts.Select(n => new CustomsInfo(n.Trim())).ToList();
            }

            // ObjetoImp must be exactly two ASCII digits.
            if (F(row, objectImpIndex).Length != 2 || !F(row, objectImpIndex).All(char.IsAsciiDigit))
                Error("PELNOTRO_OBJECT_LAYOUT", "No se reconoce ObjetoImp en esta variante; no se infiere desde impuestos.", row, objectImpIndex);

            // A tax entry is built when any of fields 11 to 14 is non-empty. N(row, 10) is passed
            // both to the tax and to the concept.
            ConceptTaxes? taxes = Enumerable.Range(11, 4).Any(i => F(row, i) != "")
                ? new ConceptTaxes(new List<Tax> { new Tax(N(row, 10), F(row, 11), F(row, 12), Empty(N(row, 13)), Empty(N(row, 14))) }, null)
                : null;

            conceptsModel.Add(new Concept(
                F(row, 2), F(row, 7), F(row, 4), N(row, 8), N(row, 9), null,
                F(row, objectImpIndex), N(row, 10),
                taxes,
                Empty(F(row, 3)), Empty(F(row, 6)), customs));
        }

        // Keeps only the text before the first '-', so "A1-text" becomes "A1".
        var paymentForm = F(r, 25).Split('-', 2)[0].Trim();
        var transferredTaxes = N(t, 7);
        // A zero total of transferred taxes is dropped only when no concept carries a non-exempt
        // transfer tax; otherwise it stays as given.
        if (!conceptsModel.Any(c => c?.Impuestos?.Traslados?.Any(tx => tx?.TipoFactor != "Exento") == true) &&
            decimal.TryParse(transferredTaxes, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var transferredAmount) && transferredAmount == 0m)
            transferredTaxes = null;

        // Once the checks above have recorded an error, this invoice is discarded by Result.
        var inv = new Invoice(
            F(x, 9), F(e, 17), F(t, 1), F(x, 13), F(x, 7),
            F(r, 24), paymentForm, F(r, 28),
            new Party(F(e, 10), F(e, 1), F(e, 16), null),
            new Party(F(r, 2), F(r, 3), F(r, 29), F(r, 11)),
            conceptsModel, issuedAt, null,
            new ExpectedTotals(N(t, 6), null, N(t, 11), transferredTaxes, null),
            F(e, 11), F(e, 12), Empty(F(r, 14)), Empty(N(t, 2)));

        return Result(true, inv);

        // Every field read is trimmed. Indexes are safe only because field counts were validated
        // earlier.
        string F(PelnotroRow row, int field) => row.Fields[field].Trim();
        string N(PelnotroRow row, int field)
        {
            var value = F(row, field);
            // Acepta la forma .000000 como 0.000000.
            return value.Length > 1 && value[0] == '.' && value.AsSpan(1).ToArray().All(char.IsAsciiDigit) ? "0" + value : value;
        }

        // parsed reports that reading reached mapping. The validity flag and the invoice are given
        // only when no error was recorded.
        PelnotroReadResult Result(bool parsed, Invoice? invoice = null) =>
            new(parsed, invoice is not null && errors.Count == 0, encoding, hash, rows, errors.Count == 0 ? invoice : null,
                errors, notices);

        void Error(string code, string message, PelnotroRow? row = null, int? field = null)
            => errors.Add(new PelnotroIssue(code, row?.Line ?? 0, row?.Record ?? "", field, "txt", message, null));
    }

    /// <summary>
    /// Turns empty optional fields into null.
    /// </summary>
    private static string? Empty(string text) => text == "" ? null : text;
}
