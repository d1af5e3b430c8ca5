/* Stand-in for Windows' audio engine (Mmdevapi.dll): only what src/ProcessAudio.cs calls. It plays the f32 stereo
   48 kHz file named by WELBENO_STUB_AUDIO in real time (silence without it) and never signals the event. */
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
typedef int32_t HRESULT;typedef uint32_t GUID;/* its first field */
typedef struct{uint16_t tag,channels;uint32_t rate,bytesPerSecond;uint16_t align,bits;}__attribute__((packed))WAVEFORMATEX;
typedef struct{uint16_t vt,reserved[3];uint32_t size;int32_t*data;}PROPVARIANT;
enum{IUnknown=0,IAudioClient=0x1CB9AD4C,IAudioCaptureClient=0xC8ADBD64,IActivateAudioInterfaceAsyncOperation=0x72A22D78};
/* Operation, audio client or capture client; the first and last hold the audio client. */
typedef struct Obj{void**vtbl;GUID iid;struct Obj*client;void***handler;FILE*file;int started;int64_t t0,sent;uint8_t buf[3840];}Obj;
static long One(){return 1;}
static HRESULT Ok(){return 0;}
static HRESULT QueryInterface(Obj*o,const GUID*iid,void**out){*out=*iid!=IUnknown&&*iid!=o->iid?0:o;return *out?0:0x80004002;}
static Obj*New(void**vtbl,GUID iid,Obj*client){Obj*o=calloc(1,sizeof(Obj));o->vtbl=vtbl;o->iid=iid;o->client=client;return o;}
static int64_t Now(){struct timespec t;clock_gettime(CLOCK_MONOTONIC,&t);return t.tv_sec*1000000000LL+t.tv_nsec;}
static HRESULT GetNextPacketSize(Obj*c,uint32_t*frames){Obj*o=c->client;*frames=o->started&&(Now()-o->t0)/10000000>o->sent?480:0;return 0;}
static HRESULT GetBuffer(Obj*c,uint8_t**data,uint32_t*frames,uint32_t*flags){
 size_t n=c->client->file?fread(c->buf,1,3840,c->client->file):0;memset(c->buf+n,0,3840-n);*data=c->buf;*frames=480;*flags=n?0:2;return 0;}
static HRESULT ReleaseBuffer(Obj*c,uint32_t frames){c->client->sent++;return 0;}
static void*captureVtbl[]={QueryInterface,One,One,GetBuffer,ReleaseBuffer,GetNextPacketSize};
static HRESULT Initialize(Obj*o,int mode,uint32_t flags,int64_t duration,int64_t periodicity,const WAVEFORMATEX*f){
 if(mode||!(flags&0x20000)||f->tag!=3||f->channels!=2||f->rate!=48000||f->bits!=32)return 0x88890008;/* AUDCLNT_E_UNSUPPORTED_FORMAT */
 const char*path=getenv("WELBENO_STUB_AUDIO");if(path)o->file=fopen(path,"rb");return 0;}
static HRESULT Start(Obj*o){o->started=1;o->t0=Now();o->sent=0;return 0;}
static HRESULT Stop(Obj*o){if(o->file)fclose(o->file);o->file=0;o->started=0;return 0;}
static HRESULT GetService(Obj*o,const GUID*iid,void**out){*out=*iid!=IAudioCaptureClient?0:New(captureVtbl,*iid,o);return *out?0:0x80004002;}
static void*clientVtbl[]={QueryInterface,One,One,Initialize,0,0,0,0,0,0,Start,Stop,0,Ok,GetService};/* 0: not called */
static HRESULT GetActivateResult(Obj*op,HRESULT*hr,Obj**client){*hr=op->client?0:0x80070057;/* E_INVALIDARG */*client=op->client;return 0;}
static void*operationVtbl[]={QueryInterface,One,One,GetActivateResult};
static void*Complete(Obj*op){((HRESULT(*)(void*,Obj*))(*op->handler)[3])(op->handler,op);return 0;}/* ActivateCompleted, on another thread */
HRESULT ActivateAudioInterfaceAsync(const uint16_t*path,const GUID*iid,const PROPVARIANT*params,void***handler,Obj**operation){
 const char*want="VAD\\Process_Loopback";int i=0;while(want[i]&&path[i]==(uint8_t)want[i])i++;
 const int32_t*b=params->vt==65&&params->size==12?params->data:0;
 Obj*op=*operation=New(operationVtbl,IActivateAudioInterfaceAsyncOperation,0);op->handler=handler;
 if(!want[i]&&!path[i]&&*iid==IAudioClient&&b&&b[0]==1&&b[1]>0&&(uint32_t)b[2]<2&&!kill(b[1],0))op->client=New(clientVtbl,*iid,0);/* else the result is E_INVALIDARG */
 pthread_t t;pthread_create(&t,0,(void*(*)(void*))Complete,op);pthread_detach(t);return 0;}
