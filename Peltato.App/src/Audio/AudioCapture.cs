/*
 * Records the default microphone as 16 kHz, 16-bit mono PCM between Start and StopAndCollect,
 * which waits for the recording to stop (so the last buffer is in) and hands back the samples as
 * a WAV with a plain 44-byte header. Each buffer's peak level is raised as a 0..1 value on the
 * capture thread for the HUD's bars.
 */
using System.IO;
using NAudio.Wave;

namespace Peltato.App.Audio;

public sealed class AudioCapture : IDisposable
{
    private const int SampleRate = 16000;

    private readonly object _gate = new();
    private WaveIn? _waveIn;
    private MemoryStream? _pcm;
    private ManualResetEventSlim? _stopped;

    /// <summary>Peak level of the latest buffer, 0..1, raised on the capture thread.</summary>
    public event Action<float>? LevelChanged;

    public void Start()
    {
        // A recording that was never collected is dropped.
        StopAndCollect();

        // NAudio raises RecordingStopped through the creating thread's SynchronizationContext;
        // created without one it is raised on the capture thread, so StopAndCollect can wait for
        // it on the UI thread. (WaveIn is NAudio 3's name for WaveInEvent.)
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        WaveIn waveIn;
        try { waveIn = new WaveIn { WaveFormat = new WaveFormat(SampleRate, 16, 1), BufferMilliseconds = 50 }; }
        finally { SynchronizationContext.SetSynchronizationContext(context); }

        var pcm = new MemoryStream();
        var stopped = new ManualResetEventSlim();
        waveIn.DataAvailable += (_, e) =>
        {
            lock (_gate) pcm.Write(e.Buffer, 0, e.BytesRecorded);
            LevelChanged?.Invoke(Peak(e.Buffer, e.BytesRecorded));
        };
        waveIn.RecordingStopped += (_, _) => stopped.Set();
        try { waveIn.StartRecording(); }
        catch
        {
            waveIn.Dispose();
            throw;
        }
        _waveIn = waveIn;
        _pcm = pcm;
        _stopped = stopped;
    }

    /// <summary>Stops the recording and returns it as WAV bytes; empty when nothing is recording.</summary>
    public byte[] StopAndCollect()
    {
        if (_waveIn is not { } waveIn) return [];
        _waveIn = null;
        try
        {
            waveIn.StopRecording();
            _stopped!.Wait(TimeSpan.FromSeconds(2));
        }
        finally
        {
            waveIn.Dispose();
            _stopped!.Dispose();
        }
        byte[] pcm;
        lock (_gate) pcm = _pcm!.ToArray();
        _pcm = null;
        return ToWav(pcm);
    }

    private static float Peak(byte[] buffer, int count)
    {
        var peak = 0;
        for (var i = 0; i + 1 < count; i += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
        return peak / 32768f;
    }

    private static byte[] ToWav(byte[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8);
        w.Write(36 + pcm.Length);
        w.Write("WAVEfmt "u8);
        w.Write(16);                 // fmt chunk size
        w.Write((short)1);           // PCM
        w.Write((short)1);           // mono
        w.Write(SampleRate);
        w.Write(SampleRate * 2);     // bytes per second
        w.Write((short)2);           // block align
        w.Write((short)16);          // bits per sample
        w.Write("data"u8);
        w.Write(pcm.Length);
        w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    public void Dispose() => StopAndCollect();
}
