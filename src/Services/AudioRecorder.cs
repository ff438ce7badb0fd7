using System.IO;
using NAudio.Wave;

namespace Lanvatro.Services;

/// <summary>
/// Id is the WinMM device number as a string.
/// </summary>
public record AudioDevice(string Id, string Name);

/// <summary>
/// Records the selected microphone as 16 kHz 16-bit mono PCM, keeping the whole recording as WAV
/// and handing out each buffer as it arrives.
/// </summary>
public class AudioRecorder
{
    private static readonly WaveFormat Format = new(16000, 16, 1);

    private readonly SettingsService _settings;
    private readonly ManualResetEventSlim _stopped = new(false);
    private WaveIn? _waveIn;
    private MemoryStream? _buffer;
    private WaveFileWriter? _writer;

    /// <summary>Peak of each buffer, 0..1. Raised on the recording thread.</summary>
    public event Action<float>? AudioLevelChanged;
    /// <summary>A copy of each raw PCM buffer. Raised on the recording thread.</summary>
    public event Action<byte[]>? AudioChunkAvailable;

    public AudioRecorder(SettingsService settings)
    {
        _settings = settings;
    }

    public List<AudioDevice> GetDevices()
    {
        var devices = new List<AudioDevice>();
        for (var n = 0; n < WaveIn.DeviceCount; n++)
            devices.Add(new AudioDevice(n.ToString(), WaveIn.GetCapabilities(n).ProductName));
        return devices;
    }

    public void Start()
    {
        // An empty or stale id records from -1, the WAVE_MAPPER default device.
        var deviceNumber = int.TryParse(_settings.Settings.SelectedMicrophoneId, out var n)
            && n >= 0 && n < WaveIn.DeviceCount ? n : -1;

        // WaveIn posts RecordingStopped to the SynchronizationContext current at construction.
        // Stop blocks the calling (UI) thread until that event, so the recorder is built without
        // one and raises it on its own recording thread instead.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            _waveIn = new WaveIn { DeviceNumber = deviceNumber, WaveFormat = Format };
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }

        _buffer = new MemoryStream();
        _writer = new WaveFileWriter(_buffer, Format);
        _stopped.Reset();
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += (_, _) => _stopped.Set();
        try
        {
            _waveIn.StartRecording();
        }
        catch
        {
            // A missing or busy device fails here; release what was opened before rethrowing.
            _waveIn.Dispose();
            _waveIn = null;
            _writer.Dispose();
            _writer = null;
            _buffer = null;
            throw;
        }
    }

    /// <summary>
    /// Returns the whole recording as WAV bytes.
    /// </summary>
    public byte[] Stop()
    {
        _waveIn!.StopRecording();
        // The remaining buffers are delivered on the recording thread before RecordingStopped, so
        // after this wait the writer holds everything.
        _stopped.Wait();
        _waveIn.Dispose();
        _waveIn = null;

        // Disposing the writer fills in the RIFF sizes; ToArray still works on the closed stream.
        _writer!.Dispose();
        var wav = _buffer!.ToArray();
        _writer = null;
        _buffer = null;
        return wav;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _writer!.Write(e.Buffer, 0, e.BytesRecorded);

        float peak = 0;
        for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            var sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
            if (sample > peak) peak = sample;
        }
        AudioLevelChanged?.Invoke(peak);

        // NAudio reuses its buffers, so subscribers get their own copy.
        AudioChunkAvailable?.Invoke(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
    }
}
