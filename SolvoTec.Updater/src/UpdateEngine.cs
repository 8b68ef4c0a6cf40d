/*
 * Installs a staged release over program and data directories as a crash-recoverable transaction.
 * Apply checks the staged files, writes a pending record, quiesces and stops the host, backs up
 * every affected file, copies in the new files, restarts the host and commits. The pending file is
 * the shared state between steps. Its phase decides what Recover, or Apply's own failure handler,
 * does next: Intent cancels, Applying rolls back from backups, Committed just releases
 * maintenance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
namespace SolvoTec.Updater;
public sealed class UpdateEngine {
 string program,data,root;IUpdateHost host;
 public UpdateEngine(string programRoot,string dataRoot,string updateRoot,IUpdateHost host){program=programRoot;data=dataRoot;root=updateRoot;this.host=host;}
 public string StatePath=>Path.Combine(root,"installed.json");string Pending=>Path.Combine(root,"pending.json");
 /// <summary>
 /// Writes to a uniquely named temp file, flushes it to disk, then moves it over the target, so
 /// readers see either the old or the new JSON.
 /// </summary>
 public static void Atomic(string path,object value){ReleaseSecurity.NoLinks(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(JsonSerializer.SerializeToUtf8Bytes(value,ReleaseSecurity.Json));f.Flush(true);}File.Move(tmp,path,true);}
 public InstalledState Installed()=>JsonSerializer.Deserialize<InstalledState>(File.ReadAllBytes(StatePath),ReleaseSecurity.Json)??throw new InvalidDataException("UPDATE_INSTALLED_STATE");
 /// <summary>
 /// Paths starting "program/" map under the program root and all others under the data root, after
 /// the first segment is dropped. For example "program/bin/a.dll" gives program/bin/a.dll and
 /// "cfg/x.json" gives data/x.json. The separator-suffixed prefix check rejects results outside the
 /// root and the root itself.
 /// </summary>
 string Target(string relative){ReleaseSecurity.SafeRelative(relative);var targetRoot=relative.StartsWith("program/",StringComparison.Ordinal)?program:data;var suffix=relative[(relative.IndexOf('/')+1)..];var target=Path.GetFullPath(Path.Combine(targetRoot,suffix));if(!target.StartsWith(Path.GetFullPath(targetRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("UPDATE_TARGET_ESCAPE");ReleaseSecurity.NoLinks(target);return target;}
 /// <summary>
 /// The id must be a 32-hex-digit GUID, so it is a single folder name under backups.
 /// </summary>
 string BackupPath(UpdateTransaction transaction,string relative){if(!Guid.TryParseExact(transaction.Id,"N",out _))throw new InvalidDataException("UPDATE_TRANSACTION_ID");ReleaseSecurity.SafeRelative(relative);var target=Path.Combine(root,"backups",transaction.Id,relative);ReleaseSecurity.NoLinks(target);return target;}
 static void Copy(string source,string target){ReleaseSecurity.NoLinks(source);ReleaseSecurity.NoLinks(target);Directory.CreateDirectory(Path.GetDirectoryName(target)!);var tmp=target+"."+Guid.NewGuid().ToString("N")+".update";using(var input=File.OpenRead(source))using(var output=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}File.Move(tmp,target,true);}
 async Task Rollback(UpdateTransaction transaction){
  await host.Quiesce(transaction.Nonce);await host.Stop();
  // Backed-up files are restored only if their backup still hashes to the recorded value. Files
  // that did not exist before the update are deleted.
  foreach(var file in transaction.Files){var target=Target(file.Path);if(file.Existed){var backup=BackupPath(transaction,file.Path);if(ReleaseSecurity.FileHash(backup)!=file.Sha256)throw new InvalidDataException("UPDATE_BACKUP_ALTERED");Copy(backup,target);}else if(File.Exists(target))File.Delete(target);}
  // The pending file is deleted last, so a rollback that throws leaves the Applying record for
  // Recover to retry.
  Atomic(StatePath,transaction.Previous);await host.Preflight();if(transaction.WasRunning){await host.Start();await host.Health(transaction.Nonce);}await host.ReleaseMaintenance(transaction.Nonce);File.Delete(Pending);
 }
 public async Task<bool> Recover(){
  ReleaseSecurity.NoLinks(Pending);
  // Returns false when no transaction is outstanding, and true after one has been resolved.
  if(!File.Exists(Pending))return false;
  var transaction=JsonSerializer.Deserialize<UpdateTransaction>(File.ReadAllBytes(Pending),ReleaseSecurity.Json)??throw new InvalidDataException("UPDATE_TRANSACTION");
  if(transaction.Phase is not("Intent" or "Applying" or "Committed"))throw new InvalidDataException("UPDATE_TRANSACTION_PHASE");
  if(transaction.Phase=="Intent")await CancelIntent(transaction);else if(transaction.Phase=="Committed"){await host.ReleaseMaintenance(transaction.Nonce);File.Delete(Pending);}else await Rollback(transaction);
  return true;
 }
 async Task CancelIntent(UpdateTransaction transaction){
  // Restarts only if the host was running at intent time and is not running now.
  if(transaction.WasRunning&&!await host.IsRunning()){await host.Preflight();await host.Start();await host.Health(transaction.Nonce);}
  await host.ReleaseMaintenance(transaction.Nonce);File.Delete(Pending);
 }
 public async Task Apply(Release release,string stage){
  // A release must be strictly newer than the installed version.
  if(File.Exists(Pending))throw new IOException("UPDATE_RECOVERY_REQUIRED");var previous=Installed();if(ReleaseSecurity.Version(release.Version)<=ReleaseSecurity.Version(previous.Version))throw new InvalidDataException("UPDATE_DOWNGRADE");
  foreach(var file in release.Files){var source=Path.Combine(stage,ReleaseSecurity.SafeRelative(file.Path));ReleaseSecurity.NoLinks(source);if(new FileInfo(source).Length!=file.Bytes||ReleaseSecurity.FileHash(source)!=file.Sha256)throw new InvalidDataException("UPDATE_STAGE_ALTERED");}
  // The Intent record is persisted before the host is touched, so a crash from here on is
  // recoverable.
  var nonce=Guid.NewGuid().ToString("N");bool running=await host.IsRunning();var transaction=new UpdateTransaction(Guid.NewGuid().ToString("N"),"Intent",running,nonce,previous,release.Version,Array.Empty<BackupFile>());Atomic(Pending,transaction);
  try{
   await host.Quiesce(nonce);await host.Stop();var backups=new List<BackupFile>();transaction=transaction with{Phase="Applying",Files=backups};
   // Covers the union of old and new paths, deduplicated case-insensitively. Missing files get a
   // null hash, so rollback deletes them.
   foreach(var path in previous.Files.Select(f=>f.Path).Concat(release.Files.Select(f=>f.Path)).Distinct(StringComparer.OrdinalIgnoreCase)){var target=Target(path);bool existed=File.Exists(target);var hash=existed?ReleaseSecurity.FileHash(target):null;backups.Add(new BackupFile(path,existed,hash));if(existed)Copy(target,BackupPath(transaction,path));}
   // Applying is persisted only after every backup is copied, so a crash during backup stays
   // Intent and leaves files untouched.
   Atomic(Pending,transaction);
   foreach(var file in release.Files)Copy(Path.Combine(stage,file.Path),Target(file.Path));
   var newPaths=release.Files.Select(f=>f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(var file in previous.Files.Where(f=>!newPaths.Contains(f.Path))){var target=Target(file.Path);if(File.Exists(target))File.Delete(target);}
   // Installed state is written before Committed. A crash between the two still rolls back to the
   // previous state.
   await host.Preflight();if(running){await host.Start();await host.Health(nonce);}Atomic(StatePath,new InstalledState(release.Version,release.Files));Atomic(Pending,transaction with{Phase="Committed"});await host.ReleaseMaintenance(nonce);File.Delete(Pending);
  }catch{
    // Resolves according to the last persisted phase, then rethrows the original exception.
    if(File.Exists(Pending)){var interrupted=JsonSerializer.Deserialize<UpdateTransaction>(File.ReadAllBytes(Pending),ReleaseSecurity.Json)!;if(interrupted.Phase=="Intent")await CancelIntent(interrupted);else if(interrupted.Phase!="Committed")await Rollback(interrupted);}else{if(running){await host.Start();await host.Health(nonce);}await host.ReleaseMaintenance(nonce);}
   throw;
  }
 }
}
