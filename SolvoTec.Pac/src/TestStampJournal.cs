/*
 * Records each test stamping submission as files named by the SHA-256 of the signed XML, so that
 * it is sent at most once. Begin binds an idempotency key to that hash through a key.keyhash file
 * and claims the hash with an exclusive .claim file. Save, PreserveReturned and SaveRecovery then
 * store outcomes, provider XML and reconciliation reports beside it, and Find, SubmissionTimeUtc
 * and ReadReturned read them back.
 */
using System.Text.Json;
using System.Security.Cryptography;
namespace SolvoTec.Pac;

public sealed class TestStampJournal
{
 private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){WriteIndented=true};
 private readonly string root;
 public TestStampJournal(string directory){root=Path.GetFullPath(directory);Directory.CreateDirectory(root);}
 private static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
 /// <summary>
 /// The .claim file's write time, set when Begin claims the hash, serves as the submission time;
 /// null means the hash was never claimed.
 /// </summary>
 public DateTime? SubmissionTimeUtc(string hash){if(hash.Length!=64||!hash.All(Uri.IsHexDigit))throw new InvalidDataException("Hash de operación inválido.");var path=Path.Combine(root,hash+".claim");return File.Exists(path)?File.GetLastWriteTimeUtc(path):null;}
 /// <summary>
 /// Returns null when the file is missing or larger than 4 MiB (4,194,304 bytes), so an oversized
 /// reply is never read into memory.
 /// </summary>
 public string? ReadReturned(string hash){if(hash.Length!=64||!hash.All(Uri.IsHexDigit))throw new InvalidDataException("Hash de operación inválido.");var file=new FileInfo(Path.Combine(root,hash+".returned.xml"));return file.Exists&&file.Length<=4_194_304?File.ReadAllText(file.FullName):null;}
 /// <summary>
 /// Rehashes the submitted XML and throws if it no longer matches the hash in its file name. The
 /// returned timestamp is the result file's write time, or the XML file's when no result exists.
 /// </summary>
 public (string submittedHash,string submittedXml,TestStampResult? lastResult,DateTime updatedUtc)? Find(Guid key)
 {var referencePath=Path.Combine(root,key.ToString("D")+".keyhash");if(!File.Exists(referencePath))return null;var submittedHash=File.ReadAllText(referencePath);
  if(submittedHash.Length!=64||!submittedHash.All(Uri.IsHexDigit))throw new InvalidDataException("Referencia de journal inválida.");
  var xmlPath=Path.Combine(root,submittedHash+".submitted.xml");if(!File.Exists(xmlPath))return null;var xml=File.ReadAllText(xmlPath);
  if(Hash(xml)!=submittedHash)throw new InvalidDataException("Integridad del XML enviado incorrecta.");var resultPath=Path.Combine(root,submittedHash+".result.json");
  return(submittedHash,xml,File.Exists(resultPath)?JsonSerializer.Deserialize<TestStampResult>(File.ReadAllText(resultPath),JsonOptions):null,File.Exists(resultPath)?File.GetLastWriteTimeUtc(resultPath):File.GetLastWriteTimeUtc(xmlPath));
 }
 /// <summary>
 /// Holding the exclusive stream is the lock, and disposing it releases the lock; null means
 /// another handle already has the file open.
 /// </summary>
 public IDisposable? TryReconciliationLock(string hash)
 {if(hash.Length!=64||!hash.All(Uri.IsHexDigit))throw new InvalidDataException("Hash de operación inválido.");
  try{return new FileStream(Path.Combine(root,hash+".reconcile.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
  catch(IOException){return null;}
 }
 public void SaveRecovery(string hash,TestRecoveryResult report,string? xml=null)
 {var stamp=DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff")+"-"+Guid.NewGuid().ToString("N");
  if(xml is not null)File.WriteAllText(Path.Combine(root,hash+".recovered."+stamp+".xml"),xml,new System.Text.UTF8Encoding(false));
  File.WriteAllText(Path.Combine(root,hash+".recovery."+stamp+".json"),JsonSerializer.Serialize(report,JsonOptions));
 }
 /// <summary>
 /// Reusing a key with the same XML passes on to the claim step, different XML gives
 /// IDEMPOTENCY_CONFLICT, and a keyhash that cannot be read gives IDEMPOTENCY_IN_PROGRESS. Only the
 /// caller that creates the .claim file gets Proceed true; later calls get the stored result or
 /// PAC_OUTCOME_UNKNOWN.
 /// </summary>
 public (bool Proceed,TestStampResult? Result) Begin(Guid key,string xml)
 {var hash=Hash(xml);var referencePath=Path.Combine(root,key.ToString("D")+".keyhash");
  try{using var reference=new FileStream(referencePath,FileMode.CreateNew,FileAccess.Write,FileShare.None);var bytes=System.Text.Encoding.ASCII.GetBytes(hash);reference.Write(bytes);reference.Flush(true);}
  catch(IOException) when(File.Exists(referencePath))
  {string existing;try{existing=File.ReadAllText(referencePath);}catch(IOException){return(false,Unknown(hash,"IDEMPOTENCY_IN_PROGRESS"));}
   if(existing!=hash)return(false,Unknown(hash,"IDEMPOTENCY_CONFLICT"));}
  try{using var claim=new FileStream(Path.Combine(root,hash+".claim"),FileMode.CreateNew,FileAccess.Write,FileShare.None);claim.WriteByte(1);claim.Flush(true);}
  catch(IOException) when(File.Exists(Path.Combine(root,hash+".claim")))
  {var resultPath=Path.Combine(root,hash+".result.json");return(false,File.Exists(resultPath)?JsonSerializer.Deserialize<TestStampResult>(File.ReadAllText(resultPath),JsonOptions)??Unknown(hash,"PAC_OUTCOME_UNKNOWN"):Unknown(hash,"PAC_OUTCOME_UNKNOWN"));}
  // The pending result is saved before returning. If the send never records an outcome, later
  // calls see PAC_SUBMISSION_PENDING instead of sending again.
  File.WriteAllText(Path.Combine(root,hash+".submitted.xml"),xml,new System.Text.UTF8Encoding(false));Save(Unknown(hash,"PAC_SUBMISSION_PENDING"));return(true,null);
 }
 /// <summary>
 /// The temp file is flushed to disk before it is moved over the result, so the result file is only
 /// ever replaced by a complete payload.
 /// </summary>
 public void Save(TestStampResult result){var path=Path.Combine(root,result.SubmittedXmlSha256+".result.json");var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";var payload=JsonSerializer.SerializeToUtf8Bytes(result,JsonOptions);using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(payload);s.Flush(true);}File.Move(temp,path,true);}
 public void PreserveReturned(string hash,string xml){File.WriteAllText(Path.Combine(root,hash+".returned.xml"),xml,new System.Text.UTF8Encoding(false));}
 public static TestStampResult Unknown(string hash,string code)=>new("outcome-unknown",true,false,null,null,hash,null,null,code,null,new[]{"Reconciliar con el PAC original antes de cualquier nuevo envío; no hay reintento automático."});
}
