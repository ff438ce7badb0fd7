using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Lanvatro.Models;

namespace Lanvatro.Services;

/// <summary>
/// Runs one dictation: Idle → Recording → Processing → Idle. Audio is streamed to the server while
/// recording when the connection allows it, otherwise the whole WAV is sent after the stop.
/// </summary>
public class LanvatroEngine : INotifyPropertyChanged
{
    private readonly AudioRecorder _recorder;
    private readonly LanvatroWebSocket _ws;
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly Stopwatch _stopwatch = new();

    // Guards the streamed session: chunks arrive on the recording thread.
    private readonly object _streamLock = new();
    // Set while the current recording is streamed.
    private string? _sessionId;
    // Every send of the session is chained on the one before, so the start message, the chunks
    // and finally audio_end reach the server in order.
    private Task _sendChain = Task.CompletedTask;

    private bool _isLimitReached;

    public LanvatroState State { get; private set; }
    /// <summary>Raised on every state change, on whichever thread made it.</summary>
    public event Action<LanvatroState>? StateChanged;
    /// <summary>The last failure's message; cleared when a recording starts.</summary>
    public string? Error { get; private set; }
    public bool IsProUser { get; set; }
    public long LastRecordingDurationMs { get; private set; }
    public event Action<string>? ResultReady;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Set when the server refuses a transcription with "limit_reached"; the next success clears
    /// it.
    /// </summary>
    public bool IsLimitReached
    {
        get => _isLimitReached;
        private set
        {
            if (_isLimitReached == value) return;
            _isLimitReached = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLimitReached)));
        }
    }

    public LanvatroEngine(AudioRecorder recorder, LanvatroWebSocket ws, DatabaseService db, SettingsService settings)
    {
        _recorder = recorder;
        _ws = ws;
        _db = db;
        _settings = settings;
        _recorder.AudioChunkAvailable += OnAudioChunk;
    }

    public void StartRecording()
    {
        if (State != LanvatroState.Idle) return;
        Error = null;
        LastRecordingDurationMs = 0;

        var streaming = _ws.StreamingEnabled && _ws.IsConnected;
        try
        {
            // Held across the start so the first chunk cannot be forwarded before the session's
            // start message is queued.
            lock (_streamLock)
            {
                _recorder.Start();
                _stopwatch.Restart();
                if (streaming)
                {
                    var s = _settings.Settings;
                    _sessionId = Guid.NewGuid().ToString();
                    var start = new WsTranscribeStartMessage("transcribe_start", _sessionId,
                        s.SelectedLanguages.ToArray(), s.SourceLanguage, s.Tone, s.TranslateMode,
                        s.TargetLanguage, DictionaryWords(_db.GetDictionaryEntries()), 0, "pcm");
                    _sendChain = _ws.SendTranscribeStartAsync(start);
                }
            }
        }
        catch (Exception ex)
        {
            // State stays Idle; the event still fires so views show the error.
            Error = ex.Message;
            StateChanged?.Invoke(State);
            return;
        }
        SetState(LanvatroState.Recording);
    }

    public async Task StopAndProcessAsync()
    {
        if (State != LanvatroState.Recording) return;
        try
        {
            _stopwatch.Stop();
            // Stop returns after the last buffer, so every chunk is already on the send chain.
            var wav = _recorder.Stop();
            var durationMs = _stopwatch.ElapsedMilliseconds;
            LastRecordingDurationMs = durationMs;
            SetState(LanvatroState.Processing);

            string? sessionId;
            Task sendChain;
            lock (_streamLock)
            {
                sessionId = _sessionId;
                sendChain = _sendChain;
                _sessionId = null;
                _sendChain = Task.CompletedTask;
            }

            var s = _settings.Settings;
            var entries = _db.GetDictionaryEntries();
            WsResult result;
            if (sessionId != null)
            {
                // audio_end goes only after the last chunk has been sent.
                await sendChain;
                result = await _ws.SendAudioEndAndAwaitResultAsync(sessionId, durationMs);
            }
            else
            {
                result = await _ws.TranscribeAsync(wav, s.SelectedLanguages.ToArray(), s.Tone,
                    s.TranslateMode, s.TargetLanguage, DictionaryWords(entries), durationMs,
                    s.SourceLanguage, audioFormat: "wav");
            }

            var text = ApplyReplacements(result.Text, entries);
            _db.AddTranscription(result.RawText, text, s.TranslateMode ? text : "",
                s.SourceLanguage, s.TranslateMode, durationMs);
            IsLimitReached = false;
            ResultReady?.Invoke(text);
        }
        catch (WsTerminalErrorException ex) when (ex.Code == "limit_reached")
        {
            Error = ex.Message;
            IsLimitReached = true;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            // Error is already set here, so StateChanged handlers read the final value.
            SetState(LanvatroState.Idle);
        }
    }

    private void OnAudioChunk(byte[] pcm)
    {
        lock (_streamLock)
        {
            if (_sessionId == null) return;
            _sendChain = ForwardChunkAsync(_sendChain, pcm);
        }
    }

    private async Task ForwardChunkAsync(Task previous, byte[] pcm)
    {
        try { await previous.ConfigureAwait(false); } catch { /* reported by audio_end instead */ }
        try { await _ws.SendAudioChunkAsync(pcm).ConfigureAwait(false); }
        catch { /* a lost chunk must not break the chain; audio_end still follows */ }
    }

    private static string[] DictionaryWords(List<DictionaryEntry> entries) =>
        entries.Select(e => e.Text).ToArray();

    /// <summary>
    /// Replaces each dictionary word that has a replacement, as a whole word and ignoring case.
    /// Lookarounds instead of \b keep words that start or end with a symbol (e.g. "C++")
    /// matchable.
    /// </summary>
    private static string ApplyReplacements(string text, List<DictionaryEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry.Replacement)) continue;
            var replacement = entry.Replacement;
            // The evaluator inserts the replacement literally, so "$" in it is not a group
            // reference.
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(entry.Text)}(?!\w)", _ => replacement,
                RegexOptions.IgnoreCase);
        }
        return text;
    }

    private void SetState(LanvatroState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }
}
