/*
 * Positional records define the JSON payloads of a session-token exchange, an authentication
 * handshake, a transcription request sent either as one metadata object or as a streamed
 * start/chunks/end sequence, and result, delta and error replies. The `property:` target puts each
 * JsonPropertyName on the generated property, so System.Text.Json reads and writes snake_case
 * keys. A `type` field in most records carries the message kind.
 */
using System.Text.Json.Serialization;

namespace Lanvatro.Models;

/// <summary>
/// Both fields are plain strings, so `expires_at` is kept as text and not parsed as a date here.
/// </summary>
public record AuthResponse(
    [property: JsonPropertyName("session_token")] string SessionToken,
    [property: JsonPropertyName("expires_at")]   string ExpiresAt);

/// <summary>
/// Platform and AppVersion default to null, so callers can build the message from type and token
/// alone.
/// </summary>
public record WsAuthMessage(
    [property: JsonPropertyName("type")]        string Type,
    [property: JsonPropertyName("token")]       string Token,
    [property: JsonPropertyName("platform")]    string? Platform  = null,
    [property: JsonPropertyName("app_version")] string? AppVersion = null);

/// <summary>
/// When the JSON omits `streaming_upload_enabled`, the constructor default applies and the flag
/// reads false.
/// </summary>
public record WsAuthOk(
    [property: JsonPropertyName("type")]           string Type,
    [property: JsonPropertyName("update_version")] string? UpdateVersion  = null,
    [property: JsonPropertyName("update_url")]     string? UpdateUrl      = null,
    [property: JsonPropertyName("streaming_upload_enabled")]
    bool   StreamingUploadEnabled = false);

/// <summary>
/// Carries the same fields as WsTranscribeStartMessage minus `session_id`; MainLanguage is nullable
/// but has no default, so every construction must pass it.
/// </summary>
public record WsTranscribeMetadata(
    [property: JsonPropertyName("type")]                 string Type,
    [property: JsonPropertyName("languages")]            string[] Languages,
    [property: JsonPropertyName("main_language")]        string? MainLanguage,
    [property: JsonPropertyName("tone")]                 string Tone,
    [property: JsonPropertyName("translate")]            bool Translate,
    [property: JsonPropertyName("target_language")]      string TargetLanguage,
    [property: JsonPropertyName("dictionary")]           string[] Dictionary,
    [property: JsonPropertyName("recording_duration_ms")] long RecordingDurationMs,
    [property: JsonPropertyName("audio_format")]         string AudioFormat);

/// <summary>
/// Opens a streamed session: the same fields as WsTranscribeMetadata, then PCM chunks as binary
/// frames and a WsAudioEndMessage.
/// </summary>
public record WsTranscribeStartMessage(
    [property: JsonPropertyName("type")]                 string Type,
    [property: JsonPropertyName("session_id")]           string SessionId,
    [property: JsonPropertyName("languages")]            string[] Languages,
    [property: JsonPropertyName("main_language")]        string? MainLanguage,
    [property: JsonPropertyName("tone")]                 string Tone,
    [property: JsonPropertyName("translate")]            bool Translate,
    [property: JsonPropertyName("target_language")]      string TargetLanguage,
    [property: JsonPropertyName("dictionary")]           string[] Dictionary,
    [property: JsonPropertyName("recording_duration_ms")] long RecordingDurationMs,
    [property: JsonPropertyName("audio_format")]         string AudioFormat);

/// <summary>
/// `session_id` and `recording_duration_ms` reuse the start message's key names, so both ends of a
/// stream share one identifier.
/// </summary>
public record WsAudioEndMessage(
    [property: JsonPropertyName("type")]                  string Type,
    [property: JsonPropertyName("session_id")]            string SessionId,
    [property: JsonPropertyName("recording_duration_ms")] long RecordingDurationMs);

/// <summary>
/// Holds only a type and a text fragment.
/// </summary>
public record WsFormatDelta(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("text")] string Text);

/// <summary>
/// Streamed defaults to false when the key is absent; `raw_text` sits beside `text`.
/// </summary>
public record WsResult(
    [property: JsonPropertyName("type")]        string Type,
    [property: JsonPropertyName("text")]        string Text,
    [property: JsonPropertyName("raw_text")]    string RawText,
    [property: JsonPropertyName("provider")]    string Provider,
    [property: JsonPropertyName("latency_ms")]  long   LatencyMs,
    [property: JsonPropertyName("streamed")]    bool   Streamed = false);

/// <summary>
/// Code is optional and null when not sent.
/// </summary>
public record WsError(
    [property: JsonPropertyName("type")]    string Type,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("code")]    string? Code = null);
