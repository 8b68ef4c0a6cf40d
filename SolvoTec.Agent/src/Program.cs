/*
 * Starts the agent process: it reads and checks configuration, verifies the SAT catalog package
 * against its hash, loads the XML schemas and registers the services in the host container. In
 * FinkokDemoFull mode it also checks the profile and the XSLT manifest, then wires signing,
 * stamping and the optional payment pipeline. Any other mode gets the draft processor. After
 * building the host it runs one of three paths: a preflight check, a single engine cycle, or a
 * long-running hosted worker.
 */
using SolvoTec.Agent;
using SolvoTec.Core;
using SolvoTec.Pac;
using SolvoTec.Readers;
using SolvoTec.Signing;
using SolvoTec.Xml;
using System.Text.Json;

var once=args.Contains("--once");
var preflight=args.Contains("--preflight");
// Both flags are removed first, so the host builder's command-line configuration sees only the
// remaining arguments.
var builder=Host.CreateApplicationBuilder(args.Where(a=>a is not "--once" and not "--preflight").ToArray());
builder.Services.AddWindowsService(o=>o.ServiceName="SolvoTec.Agent.Pruebas");
var artifacts=builder.Configuration["Agent:ArtifactsRoot"]
 ?? throw new InvalidDataException("Falta Agent:ArtifactsRoot.");
var effectiveMode=builder.Configuration["Agent:Mode"];
var awaitingReaderMode=effectiveMode=="AwaitingReader";
// A missing mode is allowed and leads to the draft processor and FolderWorker; any other value
// outside the three named modes stops startup.
if(effectiveMode is not null and not ("Draft" or "FinkokDemoFull" or "AwaitingReader"))throw new InvalidDataException("Modo de agente no admitido; producción deshabilitada.");
// The third argument is true only when the mode is FinkokDemoFull and AllowDefinitiveRoot is set.
// The fourth is true whenever the mode is FinkokDemoFull.
var paths=new AgentPaths(builder.Configuration["Agent:Root"]
 ?? throw new InvalidDataException("Falta Agent:Root."),artifacts,
 effectiveMode=="FinkokDemoFull" && builder.Configuration.GetValue<bool>("Agent:AllowDefinitiveRoot"),
 effectiveMode=="FinkokDemoFull");
// By default the tools folder is a sibling of the artifacts root, at SolvoTec.Api/tools;
// GetFullPath collapses the "..".
var toolsRoot=Path.GetFullPath(builder.Configuration["Agent:ToolsRoot"]??Path.Combine(paths.Artifacts,"../SolvoTec.Api/tools"));
AgentPaths.Guard(toolsRoot);
builder.Services.AddSingleton(paths);
var catalogPackage=Path.Combine(paths.Artifacts,"sat-analysis","sat-package.json");
var packageBytes=File.ReadAllBytes(catalogPackage);
// The digest is compared with the trimmed text of the .sha256 sidecar, ignoring case, so lowercase
// hex with a trailing newline still matches. The same bytes that were hashed are the ones parsed
// next.
if(!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(packageBytes)).Equals(File.ReadAllText(Path.ChangeExtension(catalogPackage,".sha256")).Trim(),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Paquete SAT alterado.");
var catalogs=SatCatalogs.FromJson(System.Text.Encoding.UTF8.GetString(packageBytes));
// The base schemas always come from sat-cache. The timbre and payment schemas are read only in
// FinkokDemoFull and are null otherwise.
var schemas=new SatSchemas(SatSchemas.Resources.ToDictionary(r=>r.FileName,r=>File.ReadAllBytes(Path.Combine(paths.Artifacts,"sat-cache",r.FileName))),
 effectiveMode=="FinkokDemoFull" ? File.ReadAllBytes(Path.Combine(paths.Artifacts,"sat-tfd",SatSchemas.TimbreResource.FileName)) : null,
 effectiveMode=="FinkokDemoFull" ? SatSchemas.PaymentResources.ToDictionary(r=>r.FileName,r=>File.ReadAllBytes(Path.Combine(paths.Artifacts,"sat-payments",r.FileName))) : null);
builder.Services.AddSingleton(catalogs);
builder.Services.AddSingleton(schemas);
// The factory runs on first resolution, so the HTTP client and cache folder are not created until
// a service asks for IFixProvider.
builder.Services.AddSingleton<IFixProvider>(_=>new BanxicoFixCache(BanxicoFixCache.CreateHttpClient(),Path.Combine(paths.Artifacts,"fix-cache"),TimeProvider.System));
builder.Services.AddSingleton<InvoiceValidator>();
builder.Services.AddSingleton<DraftXmlService>();
builder.Services.AddSingleton<PelnotroTxtReader>();
builder.Services.AddSingleton<PelnotroDocumentService>();
builder.Services.AddSingleton<PelnotroPaymentReader>();
// This lambda runs only when the service is first resolved, so a missing PythonPath throws then,
// not during startup.
builder.Services.AddSingleton(sp=>new PelnotroArchiveService(sp.GetRequiredService<PelnotroTxtReader>(),sp.GetRequiredService<PelnotroDocumentService>(),catalogs,paths.Artifacts,
 builder.Configuration["Agent:PythonPath"]??throw new InvalidDataException("Falta Agent:PythonPath."),Path.Combine(toolsRoot,"render-draft-pdf.py")));
if(effectiveMode == "FinkokDemoFull")
{
 var profilePath=Path.GetFullPath(builder.Configuration["Agent:ProfilePath"]??throw new InvalidDataException("Falta perfil Finkok demo."));
 // The appended separator stops a sibling such as "artifacts2\p.json" from passing a bare prefix
 // match on "artifacts".
 if(!profilePath.StartsWith(paths.Artifacts+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Perfil fuera de artefactos.");
 AgentPaths.Guard(profilePath);
 var fullProfile=JsonSerializer.Deserialize<FullAgentProfile>(File.ReadAllText(profilePath),new JsonSerializerOptions(JsonSerializerDefaults.Web))
  ?? throw new InvalidDataException("Perfil vacío.");
 // All three checks must hold, so a disabled profile, another provider, or a changed endpoint
 // aborts startup.
 if(!fullProfile.Enabled || fullProfile.Provider!="Finkok-demo" || fullProfile.Endpoint!=FinkokDemoClient.Endpoint)
  throw new InvalidDataException("Únicamente Finkok demo habilitado.");
 AgentPaths.Guard(fullProfile.CredentialsPath);
 var credentials=JsonSerializer.Deserialize<FinkokCredentials>(File.ReadAllText(fullProfile.CredentialsPath),new JsonSerializerOptions(JsonSerializerDefaults.Web))
  ?? throw new InvalidDataException("Accesos Finkok ausentes.");
 var xsltRoot=Path.Combine(paths.Artifacts,"sat-xslt");
 var xsltManifestBytes=File.ReadAllBytes(Path.Combine(xsltRoot,"manifest.json"));
 // Convert.ToHexString yields uppercase hex, and this comparison is ordinal, so the stored
 // constant must match exactly.
 if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(xsltManifestBytes))!=SatOriginalChain.ManifestSha256)throw new InvalidDataException("Manifiesto XSLT alterado.");
 using var xsltManifest=JsonDocument.Parse(xsltManifestBytes);
 // Each entry maps its "url" to the bytes of its local "file". All files are read here, before the
 // JsonDocument is disposed at the end of this block.
 var xsltFiles=xsltManifest.RootElement.GetProperty("files").EnumerateArray().ToDictionary(f=>f.GetProperty("url").GetString()!,f=>File.ReadAllBytes(Path.Combine(xsltRoot,f.GetProperty("file").GetString()!)));
 builder.Services.AddSingleton(new SatOriginalChain(xsltManifestBytes,xsltFiles));
 builder.Services.AddSingleton<SignedXmlVerifier>();
 builder.Services.AddSingleton<StampedXmlVerifier>();
 builder.Services.AddSingleton(fullProfile);
 builder.Services.AddSingleton<FullSigningRuntime>();
 builder.Services.AddSingleton<IFinkokDemoPac>(_=>new FinkokDemoClient(FinkokDemoClient.CreateHttpClient(),credentials));
 builder.Services.AddSingleton(new TestStampJournal(Path.Combine(paths.Artifacts,"agent-runtime","finkok-demo-journal")));
 builder.Services.AddSingleton<PaymentXmlValidator>();
 builder.Services.AddSingleton<PaymentXmlService>();
 builder.Services.AddSingleton(sp=>new PaymentReferences(Path.Combine(paths.Artifacts,"payment-references"),
  sp.GetRequiredService<SignedXmlVerifier>(),schemas,sp.GetRequiredService<PaymentXmlValidator>()));
 builder.Services.AddSingleton(sp=>new PaymentPipelineProcessor(
  sp.GetRequiredService<PelnotroPaymentReader>(),sp.GetRequiredService<PaymentReferences>(),sp.GetRequiredService<PaymentXmlService>(),
  sp.GetRequiredService<FullSigningRuntime>(),sp.GetRequiredService<IFinkokDemoPac>(),sp.GetRequiredService<TestStampJournal>(),
  sp.GetRequiredService<StampedXmlVerifier>(),paths,builder.Configuration["Agent:PythonPath"],
  Path.Combine(toolsRoot,"render-payment-pdf.py")));
 builder.Services.AddSingleton<IAgentProcessor>(sp=>new FullPipelineProcessor(sp.GetRequiredService<PelnotroTxtReader>(),
  sp.GetRequiredService<PelnotroDocumentService>(),sp.GetRequiredService<FullSigningRuntime>(),
  sp.GetRequiredService<IFinkokDemoPac>(),sp.GetRequiredService<TestStampJournal>(),sp.GetRequiredService<StampedXmlVerifier>(),
  paths,builder.Configuration["Agent:PythonPath"]?? throw new InvalidDataException("Falta Python."),
  Path.Combine(toolsRoot,"render-stamped-pdf.py"),
  sp.GetRequiredService<PelnotroPaymentReader>(),
  builder.Configuration.GetValue<bool>("Agent:EnablePaymentStamping")
   ? sp.GetRequiredService<PaymentPipelineProcessor>() : null));
}
else builder.Services.AddSingleton<IAgentProcessor,DraftAgentProcessor>();
builder.Services.AddSingleton<AgentEngine>();
// Hosted workers are registered only for service runs, so --once and --preflight never start a
// background loop.
if(!once&&!preflight)
{
 if(awaitingReaderMode)builder.Services.AddHostedService<AwaitingReaderWorker>();
 else builder.Services.AddHostedService<FolderWorker>();
}
using var host=builder.Build();
if(preflight)
{
 // Only FinkokDemoFull checks signing material here; other modes just print the message.
 if(effectiveMode=="FinkokDemoFull")host.Services.GetRequiredService<FullSigningRuntime>().ValidateMaterial();
 Console.WriteLine("Preflight correcto; sin enviar al PAC ni consumir TXT.");
 return;
}
if(once)
{
 if(awaitingReaderMode)throw new InvalidOperationException("No hay lector de cliente habilitado; no se consumen TXT.");
 // A single cycle runs with no cancellation. No workers are registered in this path, so the
 // process ends after it.
 await host.Services.GetRequiredService<AgentEngine>().Cycle(CancellationToken.None);
}
else await host.RunAsync();
