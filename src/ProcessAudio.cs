/*
 * Captures the audio of one process tree as 48 kHz stereo 32-bit float bytes through the
 * process-loopback virtual device. Run fills a native activation blob, waits for asynchronous
 * activation or cancellation, initializes event-driven shared capture, then drains packets into
 * data until the token cancels.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using static System.Runtime.InteropServices.ComInterfaceType;
namespace WelbeNo{
 // Windows' process-loopback capture: the audio of pid's process tree, float 48 kHz stereo.
 static class ProcessAudio{
  [ComImport,Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),InterfaceType(InterfaceIsIUnknown)]
  interface IActivateAudioInterfaceCompletionHandler{void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);}
  [ComImport,Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),InterfaceType(InterfaceIsIUnknown)]
  interface IAgileObject{}
  [ComImport,Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),InterfaceType(InterfaceIsIUnknown)]
  interface IActivateAudioInterfaceAsyncOperation{void GetActivateResult(out int hr,[MarshalAs(UnmanagedType.IUnknown)]out object client);}
  [ComImport,Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"),InterfaceType(InterfaceIsIUnknown)]
  interface IAudioClient{
   void Initialize(int shareMode,uint flags,long duration,long periodicity,ref WaveFormat format,IntPtr session);
   void GetBufferSize();void GetStreamLatency();void GetCurrentPadding();void IsFormatSupported();void GetMixFormat();void GetDevicePeriod();// not called
   void Start();void Stop();void Reset();void SetEventHandle(IntPtr handle);
   IAudioCaptureClient GetService(ref Guid iid);
  }
  [ComImport,Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"),InterfaceType(InterfaceIsIUnknown)]
  interface IAudioCaptureClient{void GetBuffer(out IntPtr data,out int frames,out int flags,out long position,out long qpc);void ReleaseBuffer(int frames);int GetNextPacketSize();}
  struct WaveFormat{public short tag,channels;public int rate,bytesPerSecond;public short align,bits,size;}
  /// <summary>
  /// The handler only signals Done; Run reads the activation result itself after waking.
  /// </summary>
  sealed class Completion:IActivateAudioInterfaceCompletionHandler,IAgileObject{public readonly ManualResetEvent Done=new ManualResetEvent(false);public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op){Done.Set();}}
  [DllImport("Mmdevapi.dll")]
  static extern int ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)]string path,ref Guid iid,IntPtr parameters,IActivateAudioInterfaceCompletionHandler handler,out IActivateAudioInterfaceAsyncOperation op);
  public static void Run(int pid,CancellationToken token,Action started,Action<byte[]> data){
   // The 40 bytes hold the 24-byte PROPVARIANT and then the 12-byte blob it points at.
   var p=Marshal.AllocHGlobal(40);var done=new Completion();IAudioClient running=null;var ready=new AutoResetEvent(false);
   // Writing 12 as a 64-bit value at offset 8 sets the blob size and zeroes the 4 bytes after it;
   // the blob pointer is at 16 on 64-bit and 12 on 32-bit.
   try{
    // PROPVARIANT VT_BLOB {12, p+24}; blob: process loopback, pid, include its tree
    Marshal.WriteInt64(p,0,65);Marshal.WriteInt64(p,8,12);Marshal.WriteIntPtr(p,IntPtr.Size==8?16:12,p+24);Marshal.WriteInt32(p,24,1);Marshal.WriteInt32(p,28,pid);Marshal.WriteInt32(p,32,0);
    var iid=typeof(IAudioClient).GUID;IActivateAudioInterfaceAsyncOperation op;Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(@"VAD\Process_Loopback",ref iid,p,done,out op));
    // Cancelling before activation finishes throws here, skipping GetActivateResult.
    WaitHandle.WaitAny(new[]{done.Done,token.WaitHandle});token.ThrowIfCancellationRequested();
    int hr;object activated;op.GetActivateResult(out hr,out activated);Marshal.ThrowExceptionForHR(hr);var client=(IAudioClient)activated;
    // bytesPerSecond is 48000 × 8 and align is 2 channels × 4 bytes.
    var format=new WaveFormat{tag=3,channels=2,rate=48000,bytesPerSecond=384000,align=8,bits=32};
    // The duration is in 100-ns units, so 200000 asks for 20 ms.
    client.Initialize(0,0x80060000,200000,0,ref format,IntPtr.Zero);// shared; loopback | event callback | auto-convert PCM
    client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());iid=typeof(IAudioCaptureClient).GUID;var capture=client.GetService(ref iid);
    // running is set only after Start, so finally stops only a started client.
    client.Start();running=client;started();
    while(true){
     // The 10 ms timeout keeps the loop polling without events; the loop ends only by exception.
     WaitHandle.WaitAny(new[]{ready,token.WaitHandle},10);token.ThrowIfCancellationRequested();
     while(!token.IsCancellationRequested&&capture.GetNextPacketSize()>0){IntPtr d;int frames,flags;long position,qpc;capture.GetBuffer(out d,out frames,out flags,out position,out qpc);
      // At 8 bytes a frame, 480 frames give 3840 bytes; flag 2 marks silence, left as zeros. The
      // buffer is released before data runs.
      var b=new byte[frames*format.align];if((flags&2)==0)Marshal.Copy(d,b,0,b.Length);capture.ReleaseBuffer(frames);data(b);}
    }
   }finally{if(running!=null)running.Stop();ready.Dispose();Marshal.FreeHGlobal(p);}
  }
 }
}
