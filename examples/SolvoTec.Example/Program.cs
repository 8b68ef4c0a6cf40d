// Example caller of the library services that no program of this repository reaches: processes a generic JSON
// invoice file, then signs that invoice with SAT's public test CSD, stamps it through SW's sandbox and recovers it
// by its idempotency key. Usage:
//   SolvoTec.Example <SAT files folder> <repository folder> <work folder> <invoice .txt (JSON)>
// SW credentials come from SOLVOTEC_SW_USER and SOLVOTEC_SW_PASSWORD.
using System.Text.Json;
using SolvoTec.Core;
using SolvoTec.Pac;
using SolvoTec.Readers;
using SolvoTec.Signing;
using SolvoTec.Xml;

if (args.Length != 4) { Console.Error.WriteLine("Uso: SolvoTec.Example <sat> <repositorio> <trabajo> <factura.txt>"); return 2; }
var (sat, repo, work) = (Path.GetFullPath(args[0]), Path.GetFullPath(args[1]), Path.GetFullPath(args[2]));
byte[] Sat(string relative) => File.ReadAllBytes(Path.Combine(sat, relative));

var catalogs = SatCatalogs.FromJson(File.ReadAllText(Path.Combine(repo, "SolvoTec.Agent", "artifacts", "sat-analysis", "sat-package.json")));
var schemas = new SatSchemas(new Dictionary<string, byte[]>
{
    ["cfdv40-20261013.xsd"] = Sat("sat-cache/cfdv40-20261013.xsd"), ["tdCFDI.xsd"] = Sat("sat-cache/tdCFDI.xsd"),
    ["catCFDI.xsd"] = File.ReadAllBytes(Path.Combine(repo, "stubs", "sat", "catCFDI.xsd"))
}, Sat("sat-tfd/TimbreFiscalDigitalv11.xsd"));
var manifest = Sat("sat-xslt/manifest.json");
using var files = JsonDocument.Parse(manifest);
var chain = new SatOriginalChain(manifest, files.RootElement.GetProperty("files").EnumerateArray()
    .ToDictionary(f => f.GetProperty("url").GetString()!, f => Sat("sat-xslt/" + f.GetProperty("file").GetString())));
var verifier = new SignedXmlVerifier(chain);
var validator = new InvoiceValidator(catalogs, TimeProvider.System, new BanxicoFixCache(BanxicoFixCache.CreateHttpClient(), Path.Combine(work, "fix-cache"), TimeProvider.System));
var drafts = new DraftXmlService(validator, schemas);

// 1. The generic JSON invoice: read, validated and drafted; errors come back with their line.
var generic = await new GenericInvoiceService(new GenericInvoiceReader(), validator, drafts).ProcessAsync(File.ReadAllBytes(args[3]), "utf-8", true);
Console.WriteLine($"Factura genérica: aceptada={generic.PreliminaryAccepted} borrador={generic.Draft?.Generated == true}");
foreach (var issue in generic.LocatedErrors) Console.WriteLine($"  {issue.Code} línea {issue.Line} {issue.Path}: {issue.Message}");
if (generic.Reading.Invoice is not { } invoice || !generic.PreliminaryAccepted) return 1;

// 2. Signed with SAT's test CSD and stamped through SW's sandbox, journaled under an idempotency key.
using var csd = new SatTestCsd(Sat("csd/EKU9003173C9.cer"), Sat("csd/EKU9003173C9.key"), File.ReadAllText(Path.Combine(sat, "csd/EKU9003173C9-password.txt")).Trim());
using var sw = new SwSandboxClient(SwSandboxClient.CreateHttpClient(), new SwCredentials(Environment.GetEnvironmentVariable("SOLVOTEC_SW_USER") ?? "", Environment.GetEnvironmentVariable("SOLVOTEC_SW_PASSWORD") ?? ""), TimeProvider.System);
var stamped = new StampedXmlVerifier(schemas, verifier);
var journal = new TestStampJournal(Path.Combine(work, "journal"));
var key = Guid.NewGuid();
var stamp = await new TestStampingService(new TestSigningService(drafts, schemas, chain, csd, verifier, TimeProvider.System), sw, stamped, journal).Generate(invoice, key, CancellationToken.None);
Console.WriteLine($"Timbrado: {stamp.State} UUID={stamp.Uuid} código={stamp.Code} clave={key}");

// 3. Recovered from the sandbox by the same key.
var recovered = await new TestRecoveryService(sw, stamped, journal, TimeProvider.System).Recover(key, new TestRecoveryRequest(), CancellationToken.None);
Console.WriteLine($"Recuperación: {recovered.State} UUID={recovered.Uuid} statusSAT={recovered.ProviderStatusSat} código={recovered.Code}");
return stamp.Stamped && recovered.Recovered ? 0 : 1;
