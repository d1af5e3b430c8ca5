/*
 * Runs one TCP connection as a local WebSocket endpoint that streams a chosen application's audio
 * to a web page. The handshake checks the request line, Host and Origin, and the user approves
 * through the approve callback before windowed processes are listed. Run then loops over client
 * frames; a select message, after a second approval, starts a background thread that passes the
 * pid to ProcessAudio.Run and forwards each buffer as a binary frame. Both threads send through
 * sendLock, and StopCapture runs before every list or select so that at most one capture thread
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
namespace WelbeNo{
 sealed class BridgeSession:IDisposable{
  readonly TcpClient client;
  readonly NetworkStream stream;
  readonly Action<string> status;
  readonly Func<string,bool> approve;
  readonly JavaScriptSerializer json=new JavaScriptSerializer();
  readonly object sendLock=new object();
  CancellationTokenSource captureCancel;
  Thread captureThread;string origin;
  /// <summary>
  /// Maps each listed pid to its UTC start time. A select is only accepted for a pid in the latest
  /// listing whose start time still matches, so a reused pid that now belongs to another process is
  /// refused.
  /// </summary>
  readonly Dictionary<int,DateTime>listed=new Dictionary<int,DateTime>();
  volatile bool disposed;
  public BridgeSession(TcpClient c,Action<string> s,Func<string,bool> a){client=c;stream=c.GetStream();status=s;approve=a;}
  public void Run(){
   // Handshake has already answered 403 or hit end of stream when it returns false; a
   // ReceiveTimeout of zero lets the read loop wait indefinitely between messages.
   if(!Handshake())return;client.ReceiveTimeout=0;
   if(!approve("Bu sitenin açık uygulama listesini görmesine izin verilsin mi?\r\n\r\n"+origin+"\r\n\r\nSes yakalanmadan önce oyun için ayrıca onay istenecek.")){SendJson(new{type="error",message="Yerel bağlantı izni verilmedi."});return;}
   SendApps();
   while(!disposed){
    // ReadFrame throws on end of stream or a malformed or oversized frame, which ends Run.
    byte opcode;var data=ReadFrame(out opcode);
    if(opcode==8)return;
    // Opcode 9 is a ping; it is answered with a pong (10) carrying the same payload.
    if(opcode==9){SendFrame(10,data);continue;}
    if(opcode==10)continue;
    if(opcode!=1)throw new IOException("Desteklenmeyen mesaj.");
    var obj=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(data));
    if(!obj.ContainsKey("type"))continue;
    var type=Convert.ToString(obj["type"]);
    if(type=="stop"){StopCapture();continue;}
    if(type=="list"){StopCapture();SendApps();continue;}
    if(type!="select")continue;
    StopCapture();int pid;string name;
    if(!obj.ContainsKey("pid")||!int.TryParse(Convert.ToString(obj["pid"]),out pid)||!listed.ContainsKey(pid)){SendError("Listeden geçerli bir uygulama seç.");continue;}
    // Any failure, including a start time that no longer matches the listing, is reported as
    // APP_GONE.
    try{using(var p=Process.GetProcessById(pid)){if(p.StartTime.ToUniversalTime()!=listed[pid])throw new Exception();name=p.ProcessName;}}catch{SendError("APP_GONE");continue;}
    if(!approve(origin+"\r\n\r\nYalnızca ‘"+name+"’ uygulaması ve onun alt süreçlerinin sesi bu siteye aktarılsın mı?\r\n\r\nBilgisayarın karışık sistem sesi yakalanmayacak.")){SendError("Uygulama sesi paylaşımına izin verilmedi.");continue;}
    captureCancel=new CancellationTokenSource();var token=captureCancel.Token;
    captureThread=new Thread(delegate(){try{
      // The start time is checked again on the capture thread, because the process may have been
      // replaced while the approval dialog was open.
      using(var target=Process.GetProcessById(pid)){if(target.StartTime.ToUniversalTime()!=listed[pid]){SendError("APP_GONE");return;}
      // The first delegate announces the stream format once; the second sends each buffer and
      // throws APP_GONE once the target has exited.
      ProcessAudio.Run(pid,token,delegate(){SendJson(new{type="audio",rate=48000,channels=2,format="f32",source=name});status(name+" sesi gönderiliyor · "+origin);},delegate(byte[] b){if(target.HasExited)throw new InvalidOperationException("APP_GONE");SendFrame(2,b);});}}
     catch(OperationCanceledException){}
     catch(Exception ex){var message=ex.Message=="APP_GONE"?"APP_GONE":"Uygulama sesi açılamadı (0x"+ex.HResult.ToString("X8")+"). Oyun açık mı? Windows güncellemelerini ve seçilen uygulamayı kontrol et.";status(message);try{SendError(message);}catch{}}
    });captureThread.IsBackground=true;captureThread.Name="WelbeNo process audio";captureThread.Start();
   }
  }
  void SendApps(){
   listed.Clear();
   var list=new List<object>();
   foreach(var process in Process.GetProcesses()){using(process){try{
    var name=process.ProcessName;var title=process.MainWindowTitle;
    // Processes whose names match these game names are listed even without a window title.
    bool known=name.IndexOf("valorant",StringComparison.OrdinalIgnoreCase)>=0||name.Equals("cs2",StringComparison.OrdinalIgnoreCase)||name.Equals("csgo",StringComparison.OrdinalIgnoreCase);
    // Untitled processes and this bridge's own process are skipped; any process that throws while
    // being read is silently left out.
    if((string.IsNullOrWhiteSpace(title)&&!known)||process.Id==Process.GetCurrentProcess().Id)continue;
    listed[process.Id]=process.StartTime.ToUniversalTime();
    list.Add(new{pid=process.Id,name=name,label=(string.IsNullOrWhiteSpace(title)?name:title)+" · "+name+" ("+process.Id+")"});
   }catch{}}}
   SendJson(new{type="apps",apps=list});status("Uygulama listesi gönderildi · "+origin);
  }
  bool Handshake(){
   var head=new List<byte>();
   // Reads one byte at a time up to a blank line, so no bytes after the header are consumed before
   // framing starts.
   while(head.Count<16384){int b=stream.ReadByte();if(b<0)return false;head.Add((byte)b);int n=head.Count;if(n>=4&&head[n-4]=='\r'&&head[n-3]=='\n'&&head[n-2]=='\r'&&head[n-1]=='\n')break;}
   var lines=Encoding.ASCII.GetString(head.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);var h=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   for(int i=1;i<lines.Length;i++){int c=lines[i].IndexOf(':');if(c>0)h[lines[i].Substring(0,c).Trim()]=lines[i].Substring(c+1).Trim();}
   Uri uri;string key;
   if(lines[0]!="GET /audio HTTP/1.1"||!h.ContainsKey("Host")||h["Host"]!=client.Client.LocalEndPoint.ToString()||!h.ContainsKey("Origin")||!Uri.TryCreate(h["Origin"],UriKind.Absolute,out uri)||((uri.Scheme!="https"&&(uri.Scheme!="http"||!uri.IsLoopback))||uri.UserInfo!=""||uri.AbsolutePath!="/"||uri.Query!=""||uri.Fragment!=""||!h.ContainsKey("Upgrade")||!h["Upgrade"].Equals("websocket",StringComparison.OrdinalIgnoreCase)||!h.ContainsKey("Connection")||h["Connection"].IndexOf("Upgrade",StringComparison.OrdinalIgnoreCase)<0||!h.ContainsKey("Sec-WebSocket-Version")||h["Sec-WebSocket-Version"]!="13"||!h.TryGetValue("Sec-WebSocket-Key",out key))){Reject();return false;}
   // A valid client key decodes to exactly 16 bytes.
   try{if(Convert.FromBase64String(key).Length!=16){Reject();return false;}}catch{Reject();return false;}
   origin=uri.GetLeftPart(UriPartial.Authority);
   // The accept value is the Base64 SHA-1 hash of the client key followed by the fixed suffix the
   // WebSocket standard defines.
   string accept;using(var sha=SHA1.Create())accept=Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
   var resp=Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "+accept+"\r\n\r\n");
   stream.Write(resp,0,resp.Length);return true;
  }
  void Reject(){var bytes=Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");stream.Write(bytes,0,bytes.Length);}
  /// <summary>
  /// Loops because Read may return fewer bytes than asked for; a zero-byte read means the peer
  /// closed.
  /// </summary>
  byte[] Exact(int count){var b=new byte[count];int o=0;while(o<count){int r=stream.Read(b,o,count-o);if(r==0)throw new EndOfStreamException();o+=r;}return b;}
  /// <summary>
  /// The top nibble must be 0x80: FIN set and RSV clear, so fragmented frames are refused. Client
  /// frames must also be masked.
  /// </summary>
  byte[] ReadFrame(out byte opcode){var h=Exact(2);opcode=(byte)(h[0]&0xf);if((h[0]&0xf0)!=0x80||(h[1]&0x80)==0)throw new IOException("Geçersiz WebSocket çerçevesi.");int len=h[1]&0x7f;
    // A length byte of 126 means a 16-bit length follows, so bytes 0x01 0x00 give 256. The 64-bit
    // form is refused, payloads are capped at 16384, and control frames at 125.
    if(len==126){var e=Exact(2);len=(e[0]<<8)|e[1];}else if(len==127)throw new IOException("Mesaj çok büyük.");if(len>16384||(opcode>=8&&len>125))throw new IOException("Mesaj çok büyük.");
    // Each payload byte is XORed with the mask byte at its position modulo 4.
    var mask=Exact(4);var p=Exact(len);for(int i=0;i<len;i++)p[i]^=mask[i%4];return p;}
  void SendJson(object value){SendFrame(1,Encoding.UTF8.GetBytes(json.Serialize(value)));}
  void SendError(string message){SendJson(new{type="error",message=message});}
  void SendFrame(byte opcode,byte[] data){byte[] hdr;lock(sendLock){if(disposed)throw new IOException("Bağlantı kapalı.");
    // Server frames are unmasked; lengths under 126 fit in the second byte, otherwise 126 is
    // followed by a 16-bit big-endian length.
    if(data.Length<126)hdr=new byte[]{(byte)(0x80|opcode),(byte)data.Length};else hdr=new byte[]{(byte)(0x80|opcode),126,(byte)(data.Length>>8),(byte)data.Length};stream.Write(hdr,0,hdr.Length);stream.Write(data,0,data.Length);}}
  /// <summary>
  /// Waits up to 4 seconds for the capture thread; if it is still running, the socket is closed and
  /// the exception ends Run.
  /// </summary>
  void StopCapture(){if(captureCancel!=null)captureCancel.Cancel();if(captureThread!=null&&!captureThread.Join(4000)){client.Close();throw new IOException("Önceki ses oturumu kapanıyor; yeniden bağlan.");}captureThread=null;if(captureCancel!=null)captureCancel.Dispose();captureCancel=null;}
  /// <summary>
  /// disposed is set first so that any later send throws instead of writing to the closed stream.
  /// </summary>
  public void Dispose(){disposed=true;client.Close();try{StopCapture();}catch{}status("Bir sekmenin ses bağlantısı sonlandı · Köprü açık.");}
 }

}
