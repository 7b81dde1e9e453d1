// Stand-in for the game's update server: signs manifests with its own RSA key and serves downloads/ over HTTP on this machine.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class GameServer {
 static readonly JavaScriptSerializer json=new JavaScriptSerializer();
 readonly RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(3072); readonly HttpListener listener=new HttpListener(); readonly string downloads;
 public readonly string Origin; public string PublicKey{get{return rsa.ToXmlString(false);}}
 public GameServer(string data,int port){
  downloads=Path.Combine(data,"downloads"); Directory.CreateDirectory(downloads); string key=Path.Combine(data,"key.xml");
  if(File.Exists(key))rsa.FromXmlString(File.ReadAllText(key)); else File.WriteAllText(key,rsa.ToXmlString(true));
  Origin="http://127.0.0.1:"+port; listener.Prefixes.Add(Origin+"/"); listener.Start(); new Thread(Serve){IsBackground=true}.Start();
 }
 void Serve(){ while(listener.IsListening){ var context=listener.GetContext(); string path=context.Request.Url.AbsolutePath, file=Path.Combine(downloads,Path.GetFileName(path)); using(var response=context.Response){ if(path!="/downloads/"+Path.GetFileName(path)||!File.Exists(file)){response.StatusCode=404;continue;} byte[] bytes=File.ReadAllBytes(file); response.ContentLength64=bytes.Length; response.OutputStream.Write(bytes,0,bytes.Length); } } }
 public byte[] Sign(byte[] payload){ return Encoding.UTF8.GetBytes(json.Serialize(new{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))})); }
 public void Publish(string zip,string version,long sequence){
  string archive=Path.GetFileName(zip), target=Path.Combine(downloads,archive); File.Copy(zip,target,true); string sha256;
  using(var sha=SHA256.Create())sha256=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(target))).Replace("-","").ToLowerInvariant();
  File.WriteAllBytes(Path.Combine(downloads,"manifest.json"),Sign(Encoding.UTF8.GetBytes(json.Serialize(new{version,sequence,archive,sha256,size=new FileInfo(target).Length}))));
 }
 /// <summary>GameServer.exe DATA CLIENTFOLDER VERSION SEQUENCE [PORT]</summary>
 static void Main(string[] args){
  string data=Path.GetFullPath(args[0]), zip=Path.Combine(data,"client-"+args[2]+".zip"); Directory.CreateDirectory(data); File.Delete(zip); ZipFile.CreateFromDirectory(args[1],zip);
  var server=new GameServer(data,args.Length>4?int.Parse(args[4]):8765); server.Publish(zip,args[2],long.Parse(args[3])); File.WriteAllText(Path.Combine(data,"public-key.xml"),server.PublicKey); Console.WriteLine(server.Origin); Thread.Sleep(Timeout.Infinite);
 }
}
