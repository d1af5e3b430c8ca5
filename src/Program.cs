/*
 * Opens a small window and serves WebSocket bridge sessions on loopback port 47800, one background
 * thread per connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
namespace WelbeNo{
 static class Program{
  [STAThread]
  static void Main(){
   var form=new Form{Text="WelbeNo",Width=520,Height=120};var label=new Label{Dock=DockStyle.Fill,Text="Köprü açık · ws://127.0.0.1:47800/audio"};form.Controls.Add(label);
   var listener=new TcpListener(IPAddress.Loopback,47800);listener.Start();
   // Status updates post without blocking; approval blocks the session thread on a Yes/No dialog
   // owned by the form.
   form.Load+=delegate{new Thread(delegate(){Accept(listener,delegate(string s){form.BeginInvoke((Action)delegate{label.Text=s;});},
    delegate(string text){return (bool)form.Invoke((Func<bool>)delegate{return MessageBox.Show(form,text,"WelbeNo",MessageBoxButtons.YesNo)==DialogResult.Yes;});});}){IsBackground=true}.Start();};
   Application.Run(form);
  }
  internal static void Accept(TcpListener listener,Action<string> status,Func<string,bool> approve){
   while(true){var client=listener.AcceptTcpClient();client.ReceiveTimeout=10000;
    // Swallowing exceptions keeps one failed session from ending the accept loop; each session is
    // disposed after Run.
    new Thread(delegate(){try{using(var session=new BridgeSession(client,status,approve))session.Run();}catch{}}){IsBackground=true}.Start();}
  }
 }
}
