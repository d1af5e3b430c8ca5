/*
 * Drives Program.Accept over real loopback sockets with hand-built WebSocket frames, the test
 * answering approval prompts itself. Each test gets a fresh listener on an ephemeral port and a
 * live process named cs2 to list, select and kill.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
namespace WelbeNo.Tests{
 // Through Program.Accept, the test answering the dialogs; the app is a copy of /bin/sleep named cs2.
 public class BridgeTests:IDisposable{
  readonly Process app;string reply;
  /// <summary>
  /// A copied sleep binary gives a process whose name is cs2, alive for 60 seconds.
  /// </summary>
  public BridgeTests(){var cs2=Directory.CreateDirectory(Path.GetTempPath()+Guid.NewGuid()).FullName+"/cs2";File.Copy("/bin/sleep",cs2);app=Process.Start(cs2,"60");}
  public void Dispose(){try{app.Kill();}catch{}}
  NetworkStream Connect(Func<string,bool> approve,string origin="https://site.example"){
   var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();new Thread(()=>Program.Accept(listener,s=>{},approve)){IsBackground=true}.Start();
   var stream=new TcpClient("127.0.0.1",((IPEndPoint)listener.LocalEndpoint).Port).GetStream();stream.ReadTimeout=5000;
   var request=Encoding.ASCII.GetBytes("GET /audio HTTP/1.1\r\nHost: "+listener.LocalEndpoint+"\r\nOrigin: "+origin+"\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
   // The handshake reply is read byte by byte up to the blank line, leaving the stream at the
   // first frame.
   stream.Write(request,0,request.Length);for(reply="";!reply.EndsWith("\r\n\r\n");)reply+=(char)stream.ReadByte();return stream;
  }
  /// <summary>
  /// The six leading bytes reserve the header and mask key; payloads must stay under 126 bytes
  /// since only the 7-bit length is written.
  /// </summary>
  static void Send(Stream s,int opcode,string text){var f=Encoding.ASCII.GetBytes("\0\0\0\0\0\0"+text);f[0]=(byte)(0x80|opcode);f[1]=(byte)(0x80|text.Length);s.Write(f,0,f.Length);}
  /// <summary>
  /// Server frames are read unmasked, with lengths up to 65535 through the 16-bit form.
  /// </summary>
  static byte[] Read(Stream s,out int opcode){var r=new BinaryReader(s);var h=r.ReadBytes(2);opcode=h[0]&15;int n=h[1]&127;if(n==126)n=r.ReadByte()<<8|r.ReadByte();return r.ReadBytes(n);}
  /// <summary>
  /// Binary audio frames are skipped so the next control or text reply is returned.
  /// </summary>
  static string Text(Stream s){int opcode;byte[] b;do b=Read(s,out opcode);while(opcode==2);return Encoding.UTF8.GetString(b);}
  string Select(Stream s,int pid){Send(s,1,"{\"type\":\"select\",\"pid\":"+pid+"}");return Text(s);}
  [Fact] public void HandshakeAcceptsKeyAndRefusesBadOrigin(){
   Connect(t=>true);Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n",reply);
   Connect(t=>true,"http://site.example");Assert.StartsWith("HTTP/1.1 403 ",reply);}
  [Fact] public void SiteRefused()=>Assert.Contains("Yerel bağlantı izni verilmedi.",Text(Connect(t=>false)));
  [Fact] public void AppListOnConnectAndOnList(){
   var s=Connect(t=>true);var entry="{\"pid\":"+app.Id+",\"name\":\"cs2\",";Assert.Contains(entry,Text(s));Send(s,1,"{\"type\":\"list\"}");Assert.Contains(entry,Text(s));}
  [Fact] public void PingGetsPong(){var s=Connect(t=>true);Text(s);Send(s,9,"hi");int opcode;Assert.Equal("hi",Encoding.ASCII.GetString(Read(s,out opcode)));Assert.Equal(10,opcode);}
  [Fact] public void SelectRefusesUnlistedPidAndRefusedApp(){
   // Approval refuses only prompts naming cs2, so the site passes while the app is refused; pid 0
   // is not listed.
   var s=Connect(t=>!t.Contains("cs2"));Text(s);Assert.Contains("Listeden geçerli bir uygulama seç.",Select(s,0));Assert.Contains("Uygulama sesi paylaşımına izin verilmedi.",Select(s,app.Id));}
  [Fact] public void SelectStreamsAppAudioUntilStop(){
   // 96000 bytes are 12000 frames of 8 bytes, 250 ms at 48 kHz.
   var audio=new byte[96000];new Random(7).NextBytes(audio);var file=Path.GetTempFileName();File.WriteAllBytes(file,audio);Environment.SetEnvironmentVariable("WELBENO_STUB_AUDIO",file);
   var s=Connect(t=>true);Text(s);Assert.Equal("{\"type\":\"audio\",\"rate\":48000,\"channels\":2,\"format\":\"f32\",\"source\":\"cs2\"}",Select(s,app.Id));
   // 38400 bytes are 100 ms of audio, matched against the start of the file.
   var got=new MemoryStream();int opcode;while(got.Length<38400){var b=Read(s,out opcode);Assert.Equal(2,opcode);got.Write(b,0,b.Length);}
   Assert.Equal(audio.Take((int)got.Length),got.ToArray());
   // The pong proves the stop was handled; any audio before it is drained.
   Send(s,1,"{\"type\":\"stop\"}");Send(s,9,"");do Read(s,out opcode);while(opcode==2);// then no frame after the pong
   s.ReadTimeout=300;Assert.Throws<IOException>(()=>Read(s,out opcode));}
  [Fact] public void AppExitingMidCaptureGone(){var s=Connect(t=>true);Text(s);Select(s,app.Id);app.Kill();Assert.Contains("APP_GONE",Text(s));}
 }
}
