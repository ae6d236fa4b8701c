/*
 * Wraps one cue's playback as a ClipSource behind a volume stage and a WaveOutEvent. It exposes
 * flags the owner can check to learn when output ended or failed, and to restart looping clips.
 */
using System; using NAudio.Wave; using NAudio.Wave.SampleProviders;
namespace BELNONEX
{
 public sealed class Voice:IDisposable
 {
  volatile bool disposed;
  public Cue Cue; public ClipSource Source; public WaveOutEvent Output; public VolumeSampleProvider Volume;
  public Deck OwnerDeck; public int DeckIndex=-1; public int PadIndex=-1;
  public bool ManualStop; public volatile bool Ended;
  public DateTime Began=DateTime.Now; public Exception Error;
  public Voice(Cue cue,int device,bool fade,double seconds)
  { Cue=cue; try{
     Source=new ClipSource(Store.Resolve(cue),cue.Start,cue.End,cue.Loop);
     // Gain drops to 0 at once and then ramps to 1 over the given seconds.
     if(fade){Source.Fade(0,0,false);Source.Fade(1,seconds,false);}
     Volume=new VolumeSampleProvider(Source); Output=new WaveOutEvent{DeviceNumber=device,DesiredLatency=80,NumberOfBuffers=3}; Output.Init(Volume);
     // Because disposed is checked, a stop caused by Dispose never sets Ended or Error.
     Output.PlaybackStopped+=delegate(object s,StoppedEventArgs e){if(!disposed && (e.Exception!=null || ((WaveOutEvent)s).PlaybackState==PlaybackState.Stopped)){Error=e.Exception;Ended=true;}};}catch{Dispose();throw;}}
  public bool ContinueLoop()
  {
   if(!Source.Loop||Source.IsStopped||Error!=null)return false;
   Ended=false;
   if(Output.PlaybackState==PlaybackState.Stopped)
   {
    Output.Play();
   }
   return true;
  }
  public void SetLoop(bool loop)
  {
   Cue.Loop=loop;
   Source.Loop=loop;
   // Turning looping on restarts output if it had already stopped.
   if(loop)ContinueLoop();
  }
  public void Dispose(){disposed=true;if(Output!=null){Output.Stop();Output.Dispose();Output=null;}if(Source!=null){Source.Dispose();Source=null;}}
 }
}
