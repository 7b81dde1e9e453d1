/*
 * Tests the launcher against a local GameServer through its entry point and its window. The static
 * constructor starts one server and exports its origin and public key before any case runs the
 * launcher. Each case publishes releases with Publish, then runs Install or Verify and checks the
 * exit code, the message and the files under its own root. In these cases 0 means success, 2 a
 * refused update or manifest, and 1 a second launcher in the session.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// One class: the launcher reads its two settings once, and the cases share one stand-in server.
public class LauncherTests {
 /// <summary>
 /// work is unique to each test run. client is the path of the assembly holding the Client stub,
 /// and executable is the entry name it gets inside published archives.
 /// </summary>
 static readonly string work=Path.Combine(Path.GetTempPath(),"galtaria-tests-"+Guid.NewGuid().ToString("N")), client=typeof(Client).Assembly.Location, executable=Path.GetFileName(client);
 static readonly GameServer server;
 static LauncherTests(){
  // Binding port 0 lets the OS pick a free port, which is released again so the server can listen
  // on it.
  var probe=new TcpListener(IPAddress.Loopback,0); probe.Start(); int port=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
  server=new GameServer(Path.Combine(work,"server"),port); Environment.SetEnvironmentVariable("GALTARIA_ORIGIN",server.Origin); Environment.SetEnvironmentVariable("GALTARIA_PUBLIC_KEY",server.PublicKey);
 }
 /// <summary>
 /// xUnit creates a new instance for each case, so every case installs into a fresh root.
 /// </summary>
 readonly string root=Path.Combine(work,Guid.NewGuid().ToString("N"));
 /// <summary>
 /// Matches GameServer's layout, where downloads sits under the data folder passed in the static
 /// constructor.
 /// </summary>
 static string Served(string name){ return Path.Combine(work,"server","downloads",name); }
 string At(string path){ return Path.Combine(root,path); }

 /// <summary>Publishes an archive of the client executable (unless withClient is false) and files holding the version; returns the served archive.</summary>
 static string Publish(string version,long sequence,bool withClient=true,params string[] files){
  // ZipArchiveMode.Create will not open an existing file, so an archive left by an earlier case
  // with the same version is deleted first.
  string zip=Path.Combine(work,"client-"+version+".zip"); File.Delete(zip);
  // Each entry holds only the version text, so cases read data.txt to tell which release is
  // installed. Names such as "../evil.txt" are stored as given.
  using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create)){ if(withClient)archive.CreateEntryFromFile(client,executable); foreach(var name in files.Length>0?files:new[]{"data.txt"})using(var writer=new StreamWriter(archive.CreateEntry(name).Open()))writer.Write(version); }
  // Returns the server's copy, so a case can corrupt the archive after its hash and size were
  // signed.
  server.Publish(zip,version,sequence); return Served(Path.GetFileName(zip));
 }
 /// <summary>Runs --install-only: "0", or the exit code and the message it wrote.</summary>
 string Install(){ string error=Path.Combine(work,Guid.NewGuid().ToString("N")); int code=Launcher.Main(new[]{"--install-only",error,root}); return code==0?"0":code+" "+File.ReadAllText(error); }
 /// <summary>
 /// The manifest goes to a unique file because --verify takes a path.
 /// </summary>
 static int Verify(byte[] manifest){ string file=Path.Combine(work,Guid.NewGuid().ToString("N")); File.WriteAllBytes(file,manifest); return Launcher.Main(new[]{"--verify",file}); }

 [Fact] public void VerifyAcceptsOnlyASignedSafeManifestWithinTheSizeCap(){
  Publish("1.0.0",1); byte[] manifest=File.ReadAllBytes(Served("manifest.json")); Assert.Equal(0,Verify(manifest));
  // Flipping one bit of signature byte 10 keeps the envelope valid JSON but breaks the signature.
  var json=new JavaScriptSerializer(); var envelope=json.Deserialize<Envelope>(Encoding.UTF8.GetString(manifest)); byte[] signature=Convert.FromBase64String(envelope.signature); signature[10]^=1; envelope.signature=Convert.ToBase64String(signature);
  Assert.Equal(2,Verify(Encoding.UTF8.GetBytes(json.Serialize(envelope))));
  // The signature is genuine here, so the refusal must come from the archive name's parent
  // segment.
  Assert.Equal(2,Verify(server.Sign(Encoding.UTF8.GetBytes(json.Serialize(new Release{version="1.0.0",sequence=1,archive="../client-1.zip",sha256=new string('a',64),size=1})))));
  // The trailing spaces leave the JSON valid but push the file past 65536 bytes, so the refusal
  // rests on size alone.
  Assert.Equal(2,Verify(manifest.Concat(Enumerable.Repeat((byte)' ',65536)).ToArray()));
 }
 [Fact] public void InstallOnlyInstallsThenUpdatesKeepingThePreviousClient(){
  Publish("1.0.0",1); Assert.Equal("0",Install());
  // installed.json must equal the served manifest byte for byte, and the temporary download.zip
  // must be gone.
  Assert.True(File.Exists(At("client/"+executable))); Assert.Equal("1.0.0",File.ReadAllText(At("client/data.txt"))); Assert.Equal(File.ReadAllBytes(Served("manifest.json")),File.ReadAllBytes(At("installed.json"))); Assert.False(File.Exists(At("download.zip")));
  Publish("1.0.1",2); Assert.Equal("0",Install()); Assert.Equal("1.0.1",File.ReadAllText(At("client/data.txt"))); Assert.Equal("1.0.0",File.ReadAllText(At("previous/data.txt")));
 }
 [Fact] public void AnUpToDateClientIsNotDownloadedAgainEvenAfterAnInterruptedUpdate(){
  // With the served archive deleted, any further download would fail, so each later "0" proves
  // nothing was fetched.
  string archive=Publish("1.0.0",1); Assert.Equal("0",Install()); File.Delete(archive);
  // Moving client to previous copies a stop partway through an update. Since the archive is gone,
  // the client can only come back from previous.
  Assert.Equal("0",Install()); Directory.Move(At("client"),At("previous")); Assert.Equal("0",Install()); Assert.True(File.Exists(At("client/"+executable)));
 }
 [Fact] public void UpdatesThatAreOlderReusedOrDoNotMatchTheSignatureAreRefused(){
  Publish("1.0.1",2); Assert.Equal("0",Install());
  Publish("1.0.0",1); Assert.Equal("2 An older release was offered. Update refused.",Install());
  // Sequence 2 equals the installed one but its version differs.
  Publish("1.0.2",2); Assert.Equal("2 Release number reused with different content.",Install());
  // The last byte is flipped after signing, so the SHA-256 no longer matches.
  string archive=Publish("1.0.3",3); byte[] bytes=File.ReadAllBytes(archive); bytes[bytes.Length-1]^=1; File.WriteAllBytes(archive,bytes);
  Assert.Equal("2 Download verification failed. Nothing was installed.",Install()); Assert.Equal("1.0.1",File.ReadAllText(At("client/data.txt")));
  File.WriteAllBytes(archive,bytes.Concat(new byte[1]).ToArray()); Assert.Equal("2 Download exceeds the signed size.",Install());
  // The file is now the signed archive minus its last byte.
  File.WriteAllBytes(archive,bytes.Take(bytes.Length-1).ToArray()); Assert.Equal("2 The download was interrupted. Please try again.",Install());
 }
 [Fact] public void UnsafeArchivesAreRefused(){
  // The client folder is under root, so "../evil.txt" would land at root/evil.txt. Both that path
  // and one level higher are checked.
  Publish("1.0.0",1,true,"../evil.txt"); Assert.Equal("2 Unsafe path in update.",Install()); Assert.False(File.Exists(At("evil.txt"))); Assert.False(File.Exists(Path.Combine(work,"evil.txt")));
  // The names differ only in case and must be refused as one path.
  Publish("1.0.0",1,true,"a.txt","A.txt"); Assert.Equal("2 Unsafe or duplicate path in update.",Install());
  Publish("1.0.0",1,false); Assert.Equal("2 Client executable is missing from the update.",Install());
 }
 [Fact] public void TheWindowInstallsAndStartsTheClientAndCannotCloseMeanwhile(){
  // Lets work posted back to the UI thread run here whenever DoEvents pumps messages.
  SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); Publish("1.0.0",1);
  using(var window=new Launcher(root)){
   window.Show(); var button=window.Controls.OfType<Button>().First(b=>b.Text=="Install / Update and Play"); button.PerformClick();
   // Close during installation must be ignored, leaving the window visible with a notice.
   window.Close(); Assert.True(window.Visible); Assert.Contains(window.Controls.OfType<Label>(),l=>l.Text=="Please wait for installation to finish.");
   // The button is re-enabled when the run ends. Messages are pumped for at most 60 seconds.
   var deadline=DateTime.Now.AddSeconds(60); while(!button.Enabled&&DateTime.Now<deadline){Application.DoEvents();Thread.Sleep(10);}
   Assert.Contains(window.Controls.OfType<Label>(),l=>l.Text=="Game started. Enjoy your adventure!"); Assert.Equal("Check for updates and Play",button.Text);
   // The Client stub appends its arguments to client.log in its working directory, so this checks
   // that it started in client with "--disable-gpu" alone.
   string log=At("client/client.log"); while(!File.Exists(log)&&DateTime.Now<deadline)Thread.Sleep(50); Assert.Equal("--disable-gpu\n",File.ReadAllText(log));
  }
 }
 [Fact] public void ASecondLauncherInTheSessionExitsWithOne(){
  // Holding the session-wide named mutex stands in for a running launcher.
  using(new Mutex(true,"Local\\GaltariaLegacyLauncher"))Assert.Equal(1,Launcher.Main(new string[0]));
 }
}
