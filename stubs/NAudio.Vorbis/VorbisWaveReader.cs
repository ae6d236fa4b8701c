// Stand-in for the NAudio.Vorbis package, which the registry does not serve: a WaveStream of
// 32-bit float PCM over NVorbis 0.10.5's VorbisReader, with only the members ClipSource uses.
using System;
using NAudio.Wave;

namespace NAudio.Vorbis
{
    public sealed class VorbisWaveReader : WaveStream
    {
        readonly NVorbis.VorbisReader reader;
        readonly WaveFormat format;
        float[] samples = new float[0];
        public VorbisWaveReader(string path)
        {
            reader = new NVorbis.VorbisReader(path);
            format = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }
        public override WaveFormat WaveFormat => format;
        public override long Length => reader.TotalSamples * format.BlockAlign;
        public override long Position
        {
            get => reader.SamplePosition * format.BlockAlign;
            set => reader.SamplePosition = Math.Max(0, Math.Min(value, Length)) / format.BlockAlign;
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int wanted = count / 4;
            wanted -= wanted % format.Channels;
            if (samples.Length < wanted) samples = new float[wanted];
            int read = reader.ReadSamples(samples, 0, wanted);
            Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
            return read * 4;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
