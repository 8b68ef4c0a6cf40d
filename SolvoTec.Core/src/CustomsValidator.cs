/*
 * Checks the customs filing numbers attached to invoice line items and records each problem in the
 * validation context without throwing. Each item's list first passes count limits. Each number
 * then has its format checked, is checked for repeats within its item, and has its year checked.
 * Its aduana, patente and combined aduana/patente/year key are then looked up in catalogs valid at
 * context.Date.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolvoTec.Core;

internal static class CustomsValidator {
  internal static void Validate(Invoice invoice, ValidationContext context, SatCatalogs catalogs, int currentYear) {
    // A null item list or one with more than 1000 items skips the whole check, with no finding
    // added.
    if (invoice.Conceptos == null || invoice.Conceptos.Count > 1000) return;
    int total = 0;
    for (int i = 0; i < invoice.Conceptos.Count; i++) {
      List<CustomsInfo>? customs = invoice.Conceptos[i]?.InformacionAduanera;
      if (customs == null) continue;
      string owner = $"conceptos[{i}].informacionAduanera";
      total += customs.Count;
      // Because total keeps summing across items, once it passes 1000 every later item that
      // carries customs data is flagged here without being checked.
      if (customs.Count is 0 or > 100 || total > 1000) { context.Add("CUSTOMS_LIMIT", owner, "Entre 1 y 100 pedimentos por concepto y máximo 1000 por documento.", null); continue; }
      HashSet<string> seen = new(StringComparer.Ordinal);
      for (int j = 0; j < customs.Count; j++) {
        string? number = customs[j]?.NumeroPedimento; string field = owner + $"[{j}].numeroPedimento";
        void Flag(string detail) => context.Add("SAT_CUSTOMS_NUMBER", field, detail, "CFDI40194");
        // The pattern fixes the positions the later slices rely on: year at 0-1, aduana at 4-5,
        // patente at 8-11, and the seven-digit group at 14-20.
        if (number == null || !Regex.IsMatch(number, @"\A[0-9]{2}  [0-9]{2}  [0-9]{4}  [0-9]{7}\z")) { Flag("NumeroPedimento requiere 21 caracteres y dos espacios entre los cuatro grupos de dígitos."); continue; }
        if (!seen.Add(number)) { context.Add("CUSTOMS_DUPLICATE", field, "Pedimento repetido dentro del mismo concepto; no se elimina silenciosamente.", null); continue; }
        // With currentYear 2025 the limit is 25, so a number starting with "26" is flagged.
        int year = int.Parse(number[..2], CultureInfo.InvariantCulture); if (year > currentYear % 100) Flag($"Año de validación {year:D2} superior al año actual de referencia {currentYear % 100:D2}.");
        string aduana = number[4..6], patente = number[8..12];
        if (catalogs.Get("c_Aduana", aduana, context.Date) == null) Flag("Aduana " + aduana + " inexistente o no vigente en c_Aduana.");
        if (catalogs.Get("c_PatenteAduanal", patente, context.Date) == null) Flag("Patente " + patente + " inexistente o no vigente en c_PatenteAduanal.");
        // For aduana "47", patente "3807" and year 24, the key is "47:3807:2024".
        string key = aduana + ":" + patente + ":" + (2000 + year).ToString(CultureInfo.InvariantCulture);
        int? maximum = catalogs.Get("c_NumPedimentoAduana", key, context.Date)?.Maximum;
        // This parses only characters 15 to 20, so "4001234" yields 1234.
        int consecutive = int.Parse(number[15..], CultureInfo.InvariantCulture);
        if (maximum == null) Flag("No existe combinación vigente aduana/patente/ejercicio " + key + " en c_NumPedimentoAduana.");
        else if (consecutive < 1 || consecutive > maximum) Flag($"Consecutivo reportado {consecutive:D6}; esperado entre 000001 y {maximum.Value:D6} para {key}.");
      }
    }
  }
}
