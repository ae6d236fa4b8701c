/*
 * Plays a trimmed window of an audio file as float samples, with optional looping and a linear
 * gain ramp that can end output once it fades to silence. Positions are interleaved sample indices
 * between first and last. Read, Fade and the properties share them under one lock, so Fade and the
 * properties can be used while Read is running.
 */
using System; using System.IO; using NAudio.Wave;
namespace BELNONEX
{
 public sealed class ClipSource : ISampleProvider,IDisposable
 {
  readonly object sync=new object();
  readonly WaveStream reader; readonly ISampleProvider source;
  readonly long first,last; long cursor; float gain=1,target=1,step; long ramp; bool stopAfter,stopped;
  public volatile bool Loop;
  public WaveFormat WaveFormat{get{return source.WaveFormat;}}
  public double Duration{get{return (double)(last-first)/(WaveFormat.SampleRate*WaveFormat.Channels);}}
  public double Position{get{lock(sync)return (double)(cursor-first)/(WaveFormat.SampleRate*WaveFormat.Channels);}}
  public float Gain{get{lock(sync)return gain;}} public bool IsStopped{get{lock(sync)return stopped;}}
  public ClipSource(string path,double start,double end,bool loop)
  {reader=Path.GetExtension(path).Equals(".ogg",StringComparison.OrdinalIgnoreCase)?(WaveStream)new NAudio.Vorbis.VorbisWaveReader(path):new AudioFileReader(path);
   try{ source=reader.ToSampleProvider(); double total=reader.TotalTime.TotalSeconds;
   // End may overshoot the file by up to 0.05 s, and an end of 0 means play to the end of the
   // file.
   if(start<0 || start>=total || end>total+.05 || (end>0 && end<=start))throw new InvalidDataException("Начало и конец должны находиться внутри файла; конец — после начала.");
   // Seconds become frame counts before being multiplied by channels, so both bounds sit on a
   // frame boundary: 1.5 s at 44100 Hz stereo gives first = 66150 × 2 = 132300.
   int channels=source.WaveFormat.Channels; first=(long)(start*source.WaveFormat.SampleRate)*channels; last=(long)((end>0?Math.Min(end,total):total)*source.WaveFormat.SampleRate)*channels;
   if(last<=first)throw new InvalidDataException("Фрагмент короче одного аудиосэмпла."); Loop=loop; Rewind();}catch{reader.Dispose();throw;}}
  void Rewind(){reader.CurrentTime=TimeSpan.FromSeconds((double)first/(source.WaveFormat.SampleRate*source.WaveFormat.Channels));cursor=first;}
  /// <summary>
  /// Ramp length is counted in frames: going from 1 to 0 over 0.5 s at 44100 Hz gives 22050 steps
  /// of −1/22050. Zero seconds applies the target at once.
  /// </summary>
  public void Fade(float value,double seconds,bool stop){lock(sync){target=value;stopAfter=stop;ramp=(long)(Math.Max(0,seconds)*WaveFormat.SampleRate);if(ramp==0){gain=target;stopped=stop;}else step=(target-gain)/ramp;}}
  /// <summary>
  /// The count is cut to whole frames, and gain advances once per frame. A zero-length read right
  /// after a rewind marks the clip stopped, so a loop cannot spin forever. A fade-out with stop set
  /// ends output at the frame where gain reaches zero, and only the samples up to that frame are
  /// returned.
  /// </summary>
  public int Read(float[] buffer,int offset,int count){lock(sync){if(stopped)return 0;int written=0,channels=WaveFormat.Channels;bool wrapped=false;count-=count%channels;while(written<count){if(cursor>=last){if(!Loop)break;Rewind();wrapped=true;}int max=(int)Math.Min(count-written,last-cursor);max-=max%channels;if(max<=0)break;int read=source.Read(buffer,offset+written,max);if(read<=0){if(!Loop)break;if(wrapped){stopped=true;break;}Rewind();wrapped=true;continue;}wrapped=false;int consumed=0;for(int i=0;i<read;i++){if(ramp>0){gain+=step;ramp--;if(ramp==0)gain=target;}for(int channel=0;channel<channels&&i+channel<read;channel++)buffer[offset+written+i+channel]*=gain;consumed=Math.Min(read,i+channels);if(ramp==0&&stopAfter&&gain<=0f){stopped=true;break;}i+=channels-1;}cursor+=consumed;written+=consumed;if(stopped)break;}return written;}}
  public void Dispose(){lock(sync){reader.Dispose();}}
 }
}
