/*
 * Installs one game from a JSON catalogue fetched over HTTPS into a folder under a chosen root.
 * LoadAsync downloads the catalogue with a size cap, and Validate checks the shape and totals of
 * every entry. InstallAsync runs a loop over the game's archives: DownloadAsync fetches or resumes
 * each archive into a staging folder and checks its SHA-256, then ExtractAsync unpacks it into
 * that same folder. A state file is saved after each archive, so a later call with the same root
 * skips archives that are already done. Only after every archive is extracted is a marker written
 * and the staging folder renamed to the target, which IsInstalled checks later.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Belnonex.Installation;
public sealed class Installer(HttpClient http)
{
 const long GiB=1024L*1024*1024;
 /// <summary>
 /// There is no overall timeout, so long archive downloads are allowed; stalls are caught by the
 /// per-read 60 second limit in DownloadAsync. Decompression is off so that received byte counts
 /// match Content-Length and the catalogue sizes.
 /// </summary>
 public static HttpClient CreateHttp()=>new(new SocketsHttpHandler{ConnectTimeout=TimeSpan.FromSeconds(20),AutomaticDecompression=DecompressionMethods.None}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
 /// <summary>
 /// Allows https, or plain http only to a loopback host, and rejects any user info. Callers run it
 /// before a request and again on the final request URI, after any redirects.
 /// </summary>
 public static void ValidateUri(Uri uri) {if(uri.Scheme!="https"&&!(uri.Scheme=="http"&&uri.IsLoopback))throw new InvalidDataException("Le téléchargement doit utiliser HTTPS.");if(!string.IsNullOrEmpty(uri.UserInfo))throw new InvalidDataException("Adresse de téléchargement invalide.");}
 public static void Validate(Catalog catalog)
 {
  // Also reused by InstallAsync, which wraps a single game in a one-game catalogue.
  if(catalog.Format!=1||catalog.Games.Count<1||catalog.Games.Count>8)throw new InvalidDataException("Catalogue d'installation incompatible.");
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var game in catalog.Games)
  {
   // Ids must be 1 to 30 lowercase letters, digits or hyphens and unique, and names must be 1 to
   // 100 characters.
   if(!Regex.IsMatch(game.Id,"^[a-z0-9-]{1,30}$")||!ids.Add(game.Id)||game.Name.Length is <1 or>100||string.IsNullOrEmpty(game.Version))throw new InvalidDataException("Jeu invalide dans le catalogue.");
   if(game.Folder.Contains('/')||game.Folder.Contains('\\'))throw new InvalidDataException("Dossier de jeu invalide.");
   // The folder, launcher and part paths go through SafePath.Resolve against the temp folder only
   // for its checks; the result is discarded.
   SafePath.Resolve(Path.GetTempPath(),game.Folder);SafePath.Resolve(Path.GetTempPath(),game.Launcher);if(!game.Launcher.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||game.Parts.Count is <1 or>2048||game.InstalledBytes<=0||game.InstalledBytes>250L*GiB||game.FileCount is <1 or>200000)throw new InvalidDataException("Volumes du jeu invalides.");
   var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;int files=0;
   // The sums use checked arithmetic, so they throw OverflowException instead of wrapping.
   foreach(var p in game.Parts){SafePath.Resolve(Path.GetTempPath(),p.Path);if(!p.Path.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||!names.Add(p.Path)||p.Bytes<=0||p.Bytes>32L*GiB||p.UnpackedBytes<0||p.UnpackedBytes>100L*GiB||p.Files<1||!Regex.IsMatch(p.Sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException("Archive d'installation invalide.");total=checked(total+p.UnpackedBytes);files=checked(files+p.Files);}
   // The parts must add up exactly: for example, parts of 3 and 5 GiB unpacked need InstalledBytes
   // of 8 GiB.
   if(total!=game.InstalledBytes||files!=game.FileCount)throw new InvalidDataException("Totaux du catalogue incohérents.");
  }
 }
 public async Task<Catalog> LoadAsync(Uri uri,CancellationToken ct)
 {
  ValidateUri(uri);
  // Reading only the headers lets the size cap apply before the body is buffered. Re-checking the
  // final URI makes a redirect to plain http fail.
  using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();ValidateUri(response.RequestMessage!.RequestUri!);
  if(response.Content.Headers.ContentLength>4L*1024*1024)throw new InvalidDataException("Catalogue trop volumineux.");
  // Content-Length can be missing, so the 4 MiB cap is also enforced while copying.
  await using var stream=await response.Content.ReadAsStreamAsync(ct);using var memory=new MemoryStream();var b=new byte[32768];int n;while((n=await stream.ReadAsync(b,ct))>0){if(memory.Length+n>4L*1024*1024)throw new InvalidDataException("Catalogue trop volumineux.");memory.Write(b,0,n);}
  var catalog=JsonSerializer.Deserialize<Catalog>(memory.ToArray(),Format.Json)??throw new InvalidDataException("Catalogue vide.");Validate(catalog);return catalog;
 }
 public async Task DownloadAsync(Uri uri,Part part,string destination,Action<long,double>? progress,CancellationToken ct)
 {
  ValidateUri(uri);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);SafePath.NoLinks(destination);
  // There are two attempts: a hash mismatch or a refused resume deletes the file and restarts
  // once. A second failure reaches the final throw.
  for(int attempt=0;attempt<2;attempt++)
  {
   // An existing file is resumed from its length. A file longer than the archive cannot be a
   // prefix, so it is discarded.
   long offset=File.Exists(destination)?new FileInfo(destination).Length:0;if(offset>part.Bytes){File.Delete(destination);offset=0;}
   if(offset<part.Bytes)
   {
    using var request=new HttpRequestMessage(HttpMethod.Get,uri);if(offset>0)request.Headers.Range=new RangeHeaderValue(offset,null);
    using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);ValidateUri(response.RequestMessage!.RequestUri!);
    // A 416 means the server cannot serve from this offset. The partial file is dropped, and the
    // retry uses up the second attempt.
    if(response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable&&offset>0){File.Delete(destination);continue;}
    response.EnsureSuccessStatusCode();
    // A 206 must start exactly at the local length and report the full archive size. A 200 carries
    // the whole file, so writing restarts from zero with FileMode.Create.
    if(response.StatusCode==HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;if(range is null||range.From!=offset||range.Length!=part.Bytes)throw new InvalidDataException("Reprise de téléchargement incorrecte.");}
    else if(response.StatusCode==HttpStatusCode.OK)offset=0;
    else throw new InvalidDataException("Réponse de téléchargement inattendue.");
    // For example, resuming at 600 of 1000 bytes requires a Content-Length of 400.
    if(response.Content.Headers.ContentLength is {} length&&length!=part.Bytes-offset)throw new InvalidDataException("Taille de téléchargement incorrecte.");
    await using(var source=await response.Content.ReadAsStreamAsync(ct))await using(var output=new FileStream(destination,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,131072,true))
    {var buffer=new byte[131072];long copied=offset,startedAt=offset;var timer=Stopwatch.StartNew();long lastReport=0;while(true){using var read=CancellationTokenSource.CreateLinkedTokenSource(ct);read.CancelAfter(TimeSpan.FromSeconds(60));var k=await source.ReadAsync(buffer,read.Token);if(k==0)break;if(copied+k>part.Bytes)throw new InvalidDataException("Archive reçue trop volumineuse.");await output.WriteAsync(buffer.AsMemory(0,k),ct);copied+=k;if(timer.ElapsedMilliseconds-lastReport>=180){progress?.Invoke(copied,(copied-startedAt)/Math.Max(timer.Elapsed.TotalSeconds,.01));lastReport=timer.ElapsedMilliseconds;}}
    // A short body keeps the partial file, so a later call resumes from it.
    await output.FlushAsync(ct);if(copied!=part.Bytes)throw new IOException("Téléchargement interrompu. Clique sur Reprendre pour continuer.");progress?.Invoke(copied,0);}
   }
   ct.ThrowIfCancellationRequested();
   await using var input=File.OpenRead(destination);
   // The hash covers the whole file, including resumed bytes. A file already at full size skips
   // the download and is only hashed.
   if(Convert.ToHexStringLower(await SHA256.HashDataAsync(input,ct))==part.Sha256)return;
   // The stream is closed first because the file is still open when it is deleted.
   input.Close();File.Delete(destination);
  }
  throw new InvalidDataException("La vérification de l'archive a échoué. Aucun jeu n'a été lancé.");
 }
 public static async Task ExtractAsync(string archive,string root,Part part,Action<string>? detail,CancellationToken ct)
 {
  SafePath.NoLinks(root);using var zip=ZipFile.OpenRead(archive);long total=0;int count=0;
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var entry in zip.Entries)
  {
   // Directory entries are skipped; folders are created from the file paths.
   ct.ThrowIfCancellationRequested();if(entry.FullName.EndsWith('/'))continue;
   var path=SafePath.Resolve(root,entry.FullName);
   // The upper 16 bits of the external attributes hold the Unix mode, where type 0xA000 is a
   // symbolic link. 0x0400 is the Windows reparse point attribute.
   if((entry.ExternalAttributes>>16&0xF000)==0xA000||(entry.ExternalAttributes&0x0400)!=0)throw new InvalidDataException("Lien interdit dans l'archive.");
   // Duplicate target paths, negative sizes, or a running total above the part's UnpackedBytes are
   // rejected before any data for the entry is written.
   if(!seen.Add(path)||entry.Length<0||(total=checked(total+entry.Length))>part.UnpackedBytes)throw new InvalidDataException("Contenu de l'archive incorrect.");
   Directory.CreateDirectory(Path.GetDirectoryName(path)!);SafePath.NoLinks(path);
   // Every file is extracted to a temporary file first, so an interrupted copy
   // never leaves a half-written file in place.
   var temp=path+".belnonex-part";
   try
   {
    await using(var src=entry.Open())await using(var dst=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None,131072,true))
    {
     await src.CopyToAsync(dst,131072,ct);
     if(dst.Length!=entry.Length)throw new InvalidDataException("Fichier extrait incomplet.");
    }
    // Overwriting lets an archive that was interrupted before its state was saved be extracted
    // again over its own files.
    File.Move(temp,path,true);
   }
   finally{if(File.Exists(temp))File.Delete(temp);}
   detail?.Invoke(entry.FullName);count++;
  }
  // An archive whose entries are all valid still fails if it holds fewer files than the catalogue
  // lists.
  if(total!=part.UnpackedBytes||count!=part.Files)throw new InvalidDataException("Contenu de l'archive différent du catalogue.");
 }
 public static string Target(string root,Game game)=>SafePath.Resolve(root,game.Folder);
 public static bool IsInstalled(string target,Game game)=>File.Exists(Path.Combine(target,".belnonex-installed.json"))&&File.Exists(SafePath.Resolve(target,game.Launcher));
 public async Task<string> InstallAsync(Uri catalogUri,Game game,string root,IProgress<InstallProgress>? progress,CancellationToken ct)
 {
  // The given game is checked with the same rules as a full catalogue.
  Validate(new(){Games=[game]});
  string target=Target(root,game);SafePath.NoLinks(target);if(Directory.Exists(target)&&Directory.EnumerateFileSystemEntries(target).Any())throw new IOException("Ce dossier contient déjà des fichiers. Choisis un autre dossier ou ouvre le patcher existant.");
  string stage=target+".belnonex-installing",statePath=Path.Combine(stage,".belnonex-state.json");SafePath.NoLinks(stage);
  string fingerprint=Format.Fingerprint(game);
  // A non-empty staging folder with no state file is refused rather than mixed into.
  if(Directory.Exists(stage)&&Directory.EnumerateFileSystemEntries(stage).Any()&&!File.Exists(statePath))throw new IOException("Le dossier temporaire existe déjà sans état d'installation. Choisis un autre dossier.");
  // The lock file is held with FileShare.None until the method ends, so a second install of the
  // same target cannot open it.
  Directory.CreateDirectory(stage);SafePath.NoLinks(target+".belnonex-lock");using var claim=new FileStream(target+".belnonex-lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  InstallState state;
  if(File.Exists(statePath))
  {
   state=JsonSerializer.Deserialize<InstallState>(await File.ReadAllTextAsync(statePath,ct),Format.Json)??throw new IOException("État d'installation illisible.");
   // Progress is keyed by game as well as by the exact catalogue fingerprint,
   // so an old catalogue is never mixed with a newer download.
   if(state.Game!=game.Id)throw new IOException("Ce téléchargement interrompu concerne un autre jeu. Choisis un autre dossier d'installation.");
   if(state.Fingerprint!=fingerprint)
   {
    // Use the exact catalogue remembered with this installation only if it is
    // the same game, then continue with any missing parts.
    var old=state.Snapshot?? throw new IOException("Cette ancienne installation ne peut pas être reprise avec ce catalogue. Choisis un autre dossier.");
    Validate(new(){Games=[old]});
    // The snapshot must match the fingerprint stored with it and keep the same id, folder and
    // launcher.
    if(old.Id!=game.Id||old.Folder!=game.Folder||old.Launcher!=game.Launcher||Format.Fingerprint(old)!=state.Fingerprint)throw new InvalidDataException("État de reprise incompatible.");
    // From here on, the remaining parts come from the remembered catalogue.
    game=old;
   }
  }
  else
  {
   state=new(){Game=game.Id,Fingerprint=fingerprint,Snapshot=game};
   // The state is saved without the token, so a cancelled start cannot leave a staging folder
   // without a state file, which a later call would refuse.
   await SaveState(statePath,state,CancellationToken.None);
  }
  // Each archive is deleted after extraction, so the space needed is the remaining unpacked bytes
  // plus the largest remaining archive.
  if(state.Completed.Any(n=>!game.Parts.Any(p=>p.Path==n)))throw new InvalidDataException("État de reprise incorrect.");long needed=game.Parts.Where(p=>!state.Completed.Contains(p.Path)).Sum(p=>p.UnpackedBytes),needPackages=game.Parts.Where(p=>!state.Completed.Contains(p.Path)).Select(p=>p.Bytes).DefaultIfEmpty(0).Max();
  // For example, 5 GiB left unpacked with a largest archive of 1 GiB needs 6 GiB plus a 128 MiB
  // margin.
  if(new DriveInfo(Path.GetPathRoot(stage)!).AvailableFreeSpace<needed+needPackages+128L*1024*1024)throw new IOException("Espace insuffisant. Il faut encore environ "+Format.Size(needed+needPackages+128L*1024*1024)+" disponibles.");
  long totalDownload=game.Parts.Sum(p=>p.Bytes),finished=game.Parts.Where(p=>state.Completed.Contains(p.Path)).Sum(p=>p.Bytes);
  int index=0;
  foreach(var part in game.Parts)
  {
   index++;if(state.Completed.Contains(part.Path))continue;ct.ThrowIfCancellationRequested();
   // Part paths resolve relative to the catalogue URI and must stay on its host.
   var url=new Uri(catalogUri,part.Path);ValidateUri(url);if(url.Host!=catalogUri.Host)throw new InvalidDataException("Hôte de téléchargement inattendu.");
   var package=Path.Combine(stage,".belnonex-downloads",Path.GetFileName(part.Path)+".part");
   // Downloading fills 0 to 90 percent of the bar. The lambda captures finished, which grows later
   // in the loop, so prior fixes its value for this part. With 4 GiB done, 0.5 GiB received and 10
   // GiB in total, the bar shows 40.5.
   long prior=finished;await DownloadAsync(url,part,package,(n,speed)=>progress?.Report(new("Téléchargement",$"Archive {index}/{game.Parts.Count}",(prior+n)*90d/totalDownload,prior+n,totalDownload,speed)),ct);
   progress?.Report(new("Installation",$"Extraction de l'archive {index}/{game.Parts.Count}",(finished+part.Bytes)*90d/totalDownload,finished,totalDownload,0));
   // Report the file being extracted at most every 300 ms.
   var extractTimer=Stopwatch.StartNew();long lastExtractReport=0;await ExtractAsync(package,stage,part,name=>{if(extractTimer.ElapsedMilliseconds-lastExtractReport>300){progress?.Report(new("Installation",name,(prior+part.Bytes)*90d/totalDownload,prior+part.Bytes,totalDownload,0));lastExtractReport=extractTimer.ElapsedMilliseconds;}},ct);
   // The state is saved before the archive is deleted, so an interruption after the save never
   // downloads this archive again.
   state.Completed.Add(part.Path);await SaveState(statePath,state,ct);File.Delete(package);finished+=part.Bytes;
  }
  ct.ThrowIfCancellationRequested();if(!File.Exists(SafePath.Resolve(stage,game.Launcher)))throw new InvalidDataException("Le patcher du jeu est absent du client téléchargé.");
  progress?.Report(new("Finalisation","Préparation du lancement…",98,totalDownload,totalDownload,0));
  // The marker is written inside the staging folder, so the target only ever appears with it.
  await File.WriteAllTextAsync(Path.Combine(stage,".belnonex-installed.json"),JsonSerializer.Serialize(new{game=game.Id,Name=game.Name,Version=game.Version,installed=DateTimeOffset.UtcNow},Format.Json),ct);
  // An existing target was checked to be empty, so deleting it only frees the name for the move.
  if(Directory.Exists(target))Directory.Delete(target);Directory.Move(stage,target);progress?.Report(new("Installation terminée","Le patcher habituel est prêt.",100,totalDownload,totalDownload,0));
  return target;
 }
 static async Task SaveState(string path,InstallState state,CancellationToken ct)
 {
  // Writing to a temporary file and then replacing keeps the previous state intact if the write is
  // cut short.
  SafePath.NoLinks(path);string tmp=path+".tmp";await File.WriteAllTextAsync(tmp,JsonSerializer.Serialize(state,Format.Json),ct);File.Move(tmp,path,true);
 }
}
