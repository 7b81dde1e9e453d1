/*
 * Installs or updates a game client from a signed release manifest, then starts it from a Windows
 * Forms window. Run sends Install to a worker thread. Install fetches the manifest and checks its
 * RSA signature and fields with ReadManifest, then compares it with the stored installed.json. It
 * streams the archive while capping it at the signed size, checks it with Digest, unpacks it
 * through Extract and swaps the result into place. Report carries progress back to the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;

/// <summary>
/// Both fields are Base64: payload decodes to a Release as JSON, and signature is the RSA signature
/// over those decoded bytes.
/// </summary>
public class Envelope { public string payload, signature; }
/// <summary>
/// sequence orders releases so an older one can be refused, and size and sha256 bound and check the
/// downloaded archive.
/// </summary>
public class Release {
 public string version; public long sequence; public string archive, sha256; public long size;
}
public class Launcher : Form {
 /// <summary>
 /// Both values can be overridden by environment variables; the key is an RSA public key in .NET
 /// XML form, used only to verify manifests.
 /// </summary>
 static readonly string Origin=Environment.GetEnvironmentVariable("GALTARIA_ORIGIN")??"https://game-server.example";
 static readonly string PublicKey=Environment.GetEnvironmentVariable("GALTARIA_PUBLIC_KEY")??"<RSAKeyValue><Modulus>wJuP4IShm0uSuo9WPx/W+u3iXfCDDnL6bRy/pE9LypBSVZGPOX+NCNnRWeuWsFs+LO3OEbRpJp81eQkTBwHDrYCtDFdiIgHuUd3OCHgQQ/AfiaXzbTEWi6EQred3C3DAoLBprwMm9IhhO/8huQhz0lxyRoh6C61hq5FKH9p+Tm+7w9YAPH5Iw+ynyatM65cip6ojJVzopLgFXuYP2y0Q0BsrWbR2VYFTbzpV/fjzSSgRH80QIcMGjleTmVsJGOvdStvZ352TUWv90uqcl8SEezNJCSM7l6xKKIjl9vKhaJt8b0W8brCLKELJM4aOCmv5Q7TIelWnwxmGZIFeFnCvzmu7mTWrc2o/IVCpB2Q+AC6w1XKuTID5J6LjElyoVMuA8oqSwyosckGOgtwo7fKxNT34NrdYopGul2Z5y4a7DkMabT6zrSSmudBqC6Cizaz/q7aHaRnGpsZR2TBrNNvcpGXaO0g3PdKVTJAqnMPrbF8zMMf/He4ObWz8U8OUoFrX</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 const string ProductFolder="GaltariaLegacy";
 static readonly JavaScriptSerializer json=new JavaScriptSerializer();
 readonly string root; readonly Label status; readonly Button action; readonly ProgressBar progress;
 /// <summary>
 /// working blocks closing the form during Run; game keeps the last started client so Run can
 /// refuse to update while it runs.
 /// </summary>
 bool working; Process game;

 /// <summary>
 /// Returns lowercase hex with no separators, the same form ReadManifest requires for sha256, so
 /// plain string equality compares them.
 /// </summary>
 static string Digest(string file){ using(var f=File.OpenRead(file))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Input over 64 KiB is rejected before parsing, and the signature is checked over the decoded
 /// payload before any field is read. The archive name must match client-NAME.zip, so it cannot add
 /// path segments to the download URL.
 /// </summary>
 static Release ReadManifest(byte[] bytes){ if(bytes.Length>65536)throw new Exception("The update manifest is too large."); var envelope=json.Deserialize<Envelope>(Encoding.UTF8.GetString(bytes)); var payload=Convert.FromBase64String(envelope.payload); using(var rsa=new RSACryptoServiceProvider()){ rsa.FromXmlString(PublicKey); if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(envelope.signature)))throw new Exception("The update signature is invalid. Nothing was installed."); } var release=json.Deserialize<Release>(Encoding.UTF8.GetString(payload)); if(!Regex.IsMatch(release.version??"","^[0-9]+\\.[0-9]+\\.[0-9]+$")||release.sequence<1||!Regex.IsMatch(release.archive??"","^client-[a-zA-Z0-9._-]+\\.zip$")||!Regex.IsMatch(release.sha256??"","^[a-f0-9]{64}$")||release.size<1||release.size>2000000000L) throw new Exception("Invalid update information."); return release; }
 /// <summary>
 /// Entry names are rejected if they contain a colon, start with a slash, or have a segment that is
 /// . or .. or ends in a dot or space. The resolved path must stay under destination, and
 /// case-insensitive duplicates are refused. Declared sizes are summed, so 3,000,000,001 bytes in
 /// total aborts. ExtractToFile with false never overwrites a file, and the client executable must
 /// end up at the archive root.
 /// </summary>
 static void Extract(string archive,string destination){ long total=0; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); using(var zip=ZipFile.OpenRead(archive)) foreach(var entry in zip.Entries){ var name=entry.FullName.Replace('\\','/'); if(name.Contains(":")||name.StartsWith("/")||Array.Exists(name.Split('/'),p=>p==".."||p=="."||p.EndsWith(".")||p.EndsWith(" ")))throw new Exception("Unsafe path in update."); var full=Path.GetFullPath(Path.Combine(destination,name)); if(!full.StartsWith(Path.GetFullPath(destination)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!seen.Add(full))throw new Exception("Unsafe or duplicate path in update."); total+=entry.Length; if(total>3000000000||zip.Entries.Count>60000)throw new Exception("Update exceeds installation limits."); if(name.EndsWith("/"))Directory.CreateDirectory(full); else {Directory.CreateDirectory(Path.GetDirectoryName(full)); entry.ExtractToFile(full,false);} } if(!File.Exists(Path.Combine(destination,"Dofus Retro.exe")))throw new Exception("Client executable is missing from the update."); }
 public Launcher(string testRoot=null){
  // A testRoot replaces the per-user local application data folder; Main passes one in
  // install-only mode.
  root=testRoot==null?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),ProductFolder):Path.GetFullPath(testRoot); Text="Galtaria Legacy Launcher"; ClientSize=new Size(590,330); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=Color.FromArgb(19,36,29); ForeColor=Color.Beige;
  Controls.Add(new Label{Text="GALTARIA LEGACY",Font=new Font("Georgia",27F),AutoSize=true,Location=new Point(30,30)});
  Controls.Add(new Label{Text="Your adventure, kept up to date.",AutoSize=true,Location=new Point(33,85)});
  status=new Label{Text="Install or update the client, then play."}; status.SetBounds(33,130,520,60); Controls.Add(status);
  progress=new ProgressBar(); progress.SetBounds(33,200,520,18); Controls.Add(progress);
  // Run continues on the UI thread after its await, so its status changes need no marshalling.
  action=new Button{Text="Install / Update and Play"}; action.SetBounds(33,240,285,45); action.BackColor=Color.FromArgb(226,198,124); action.ForeColor=Color.Black; action.Click+= async delegate{await Run();}; Controls.Add(action);
  var account=new Button{Text="Create account",Location=new Point(335,240),Size=new Size(218,45)}; account.Click+=delegate{Process.Start(new ProcessStartInfo("https://game-server.example/#register"){UseShellExecute=true});}; Controls.Add(account);
  // Refusing to close while working keeps an install from being cut off during the folder swap.
  FormClosing+=delegate(object s,FormClosingEventArgs e){ if(working){e.Cancel=true;status.Text="Please wait for installation to finish.";} };
 }
 /// <summary>
 /// Posts the update to the UI thread and clamps the value to the bar's 0–100 range; without a
 /// window handle, as in install-only mode, updates are dropped.
 /// </summary>
 void Report(string message,int value){ if(IsHandleCreated)BeginInvoke(new Action(()=>{status.Text=message;progress.Value=Math.Max(0,Math.Min(100,value));})); }
 /// <summary>
 /// The button stays disabled for the whole run so a second click cannot start a parallel install;
 /// any exception becomes status text, and the client is not started.
 /// </summary>
 async Task Run(){ if(game!=null&&!game.HasExited){status.Text="The game is already running. Close it before updating.";return;} working=true; action.Enabled=false; try{ string executable=await Task.Run(Install); game=Process.Start(new ProcessStartInfo(executable,"--disable-gpu"){WorkingDirectory=Path.GetDirectoryName(executable)}); status.Text="Game started. Enjoy your adventure!"; action.Text="Check for updates and Play"; }catch(Exception e){status.Text="Could not update: "+e.Message;}finally{working=false;action.Enabled=true;} }
 string Install(){
  // client holds the live install, previous the one it replaced, and staging the unpacked new
  // release; installed.json keeps the raw signed manifest of the installed release.
  Directory.CreateDirectory(root); string current=Path.Combine(root,"client"), previous=Path.Combine(root,"previous"), staging=Path.Combine(root,"staging"), download=Path.Combine(root,"download.zip"), stateFile=Path.Combine(root,"installed.json");
  // Recovers when an earlier swap moved client aside but never replaced it.
  if(!Directory.Exists(current)&&Directory.Exists(previous))Directory.Move(previous,current);
  using(var client=new WebClient()){
   Report("Checking for updates…",0); byte[] manifestBytes=client.DownloadData(Origin+"/downloads/manifest.json"); Release release=ReadManifest(manifestBytes);
   // The stored manifest is re-verified as well. A lower sequence, or the same sequence with
   // another hash, is refused; the same hash with the executable present skips the download.
   if(File.Exists(stateFile)){ Release installed=ReadManifest(File.ReadAllBytes(stateFile)); if(release.sequence<installed.sequence)throw new Exception("An older release was offered. Update refused."); if(release.sequence==installed.sequence&&release.sha256!=installed.sha256)throw new Exception("Release number reused with different content."); if(release.sha256==installed.sha256&&File.Exists(Path.Combine(current,"Dofus Retro.exe"))){Report("Your client is up to date.",100);return Path.Combine(current,"Dofus Retro.exe");} }
   // Room is needed for the archive plus the 3,000,000,000-byte extraction cap used in Extract.
   if(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace<release.size+3000000000L)throw new Exception("Please free at least 4 GB of disk space.");
   Report("Downloading the client. First installation may take a few minutes…",10);
   // Progress maps the downloaded fraction onto 10–70, so halfway gives 10+30=40. Reading past the
   // signed size stops at once, and a short stream is refused after the loop.
   using(var source=client.OpenRead(Origin+"/downloads/"+release.archive))using(var output=File.Create(download)){ byte[] buffer=new byte[65536]; long read=0; int n; while((n=source.Read(buffer,0,buffer.Length))>0){read+=n; if(read>release.size)throw new Exception("Download exceeds the signed size."); output.Write(buffer,0,n); Report("Downloading client: "+(read/1048576)+" / "+(release.size/1048576)+" MB", 10+(int)(read*60/release.size));} if(read!=release.size)throw new Exception("The download was interrupted. Please try again."); }
   if(Digest(download)!=release.sha256)throw new Exception("Download verification failed. Nothing was installed.");
   Report("Verified download. Installing…",75); if(Directory.Exists(staging))Directory.Delete(staging,true); Directory.CreateDirectory(staging); Extract(download,staging);
   // Before the final move, the older previous is deleted and client moves to previous. If staging
   // cannot become client, previous is moved back before the exception is rethrown.
   if(Directory.Exists(previous))Directory.Delete(previous,true); if(Directory.Exists(current))Directory.Move(current,previous); try{Directory.Move(staging,current);}catch{if(Directory.Exists(previous)&&!Directory.Exists(current))Directory.Move(previous,current);throw;}
   // The manifest is saved only after the swap, so an interrupted install is retried on the next
   // run.
   File.WriteAllBytes(stateFile,manifestBytes); File.Delete(download); Report("Ready to play.",100); return Path.Combine(current,"Dofus Retro.exe");
  }
 }
 /// <summary>
 /// --verify FILE returns 0 or 2. --install-only ERRORFILE [ROOT] installs without a window and
 /// writes any error message to ERRORFILE. Otherwise a session-local mutex allows one window,
 /// returning 1 when another instance holds it.
 /// </summary>
 [STAThread] public static int Main(string[] args){ ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; if(args.Length>0&&args[0]=="--verify"){try{ReadManifest(File.ReadAllBytes(args[1]));return 0;}catch{return 2;}} if(args.Length>0&&args[0]=="--install-only"){try{new Launcher(args.Length>2?args[2]:null).Install();return 0;}catch(Exception e){File.WriteAllText(args[1],e.Message);return 2;}} bool created; using(var mutex=new Mutex(true,"Local\\GaltariaLegacyLauncher",out created)){if(!created)return 1;Application.EnableVisualStyles();Application.Run(new Launcher());} return 0; }
}
