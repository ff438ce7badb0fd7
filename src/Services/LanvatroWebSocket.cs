/*
 * Keeps one authenticated WebSocket session to a transcription service and runs request and reply
 * exchanges over it. ConnectAsync, or the background ReconnectLoopAsync, builds a new socket
 * through ConnectInternal. That method pins the certificate chain, sends an auth message with the
 * stored session token and waits for auth_ok before the session counts as usable. Audio goes
 * either as one metadata message plus one binary message (TranscribeAsync), or as a start message,
 * streamed binary chunks and an audio_end message. Every send takes _sendLock, and the next whole
 * text message received is taken as the reply, with no routing by request.
 */
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Lanvatro.Models;

namespace Lanvatro.Services;

/// <summary>
/// Raised when the server answers with an error that carries a non-empty code; errors without a
/// code surface as InvalidOperationException instead, so callers can tell the two apart by type.
/// </summary>
public class WsTerminalErrorException : Exception
{
    public string Code { get; }
    public WsTerminalErrorException(string code, string message) : base(message)
    {
        Code = code;
    }
}

public class LanvatroWebSocket : IDisposable
{
    private const string WsUrl = "wss://api.voice-service.example/v1/ws";
    /// <summary>
    /// Upper bound in milliseconds for _reconnectDelay; doubling from 1000 gives 2000, 4000, 8000,
    /// 16000 and then caps at 30000 after the fifth failure.
    /// </summary>
    private const int MaxReconnectDelay = 30000;

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Wait in milliseconds before each reconnect attempt; reset to 1000 after every successful
    /// authentication and doubled by ReconnectLoopAsync on each failure.
    /// </summary>
    private int _reconnectDelay = 1000;
    /// <summary>
    /// Serializes SendAsync calls, since a ClientWebSocket allows only one send in progress at a
    /// time; receives do not take this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    // Held for a whole connect, so ConnectAsync and the reconnect loop never replace each other's
    // socket while it is connecting.
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Kept from the last ConnectAsync so the reconnect loop can authenticate again; while it is
    /// null the loop never tries to connect.
    /// </summary>
    private string? _sessionToken;
    private readonly string _url;

    /// <param name="url">WebSocket endpoint. Defaults to the production endpoint.</param>
    public LanvatroWebSocket(string? url = null)
    {
        _url = url ?? WsUrl;
    }

    /// <summary>
    /// False once a failed auth has aborted the socket, and false after Disconnect, because _ws is
    /// then null.
    /// </summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open;

    /// <summary>
    /// Raised with (version, url) after a successful auth whose reply names both an update version
    /// and an update URL.
    /// </summary>
    public event Action<string, string>? OnUpdateAvailable;
    /// <summary>
    /// Copied from the auth_ok reply on each connect; false until the first successful
    /// authentication.
    /// </summary>
    public bool StreamingEnabled { get; private set; }
    /// <summary>
    /// Fed each format_delta text while SendAudioEndAndAwaitResultAsync waits; exceptions from
    /// handlers are swallowed so they cannot end that wait.
    /// </summary>
    public event Action<string>? FormatDeltaReceived;

    private string _platform = "windows";
    private string _appVersion = "";

    /// <summary>
    /// ConnectInternal reads these values when it builds the auth message, so they only take effect
    /// on the next connect.
    /// </summary>
    public void Configure(string platform, string appVersion)
    {
        _platform = platform;
        _appVersion = appVersion;
    }

    /// <summary>
    /// Stores the token, then connects and authenticates under _connectLock; socket, auth and
    /// cancellation errors reach the caller here, while the reconnect loop absorbs them.
    /// </summary>
    public async Task ConnectAsync(string sessionToken, CancellationToken ct = default)
    {
        _sessionToken = sessionToken;
        // This linked source is what Disconnect cancels. ReconnectLoopAsync runs on the token
        // passed to it instead. The previous source is disposed, which frees its link to the
        // earlier caller's token.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        await _connectLock.WaitAsync(token).ConfigureAwait(false);
        try { await ConnectInternal(token).ConfigureAwait(false); }
        finally { _connectLock.Release(); }
    }

    private async Task ConnectInternal(CancellationToken ct)
    {
        // A fresh socket is built for each attempt, since a ClientWebSocket cannot be connected
        // again once it has been used.
        _ws?.Dispose();
        _ws = new ClientWebSocket();

        // SPKI SHA256 pins of the accepted intermediate certificates
        _ws.Options.RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
        {
            // Require a valid chain AND a matching pin
            if (errors != SslPolicyErrors.None) return false;
            if (chain == null) return false;
            using var sha256 = SHA256.Create();
            // Hashes each certificate's SubjectPublicKeyInfo in the chain with SHA-256 and
            // compares its Base64 form with the two pinned values; one match anywhere in the chain
            // accepts the connection.
            foreach (var element in chain.ChainElements)
            {
                var spki = element.Certificate.PublicKey.ExportSubjectPublicKeyInfo();
                var hash = Convert.ToBase64String(sha256.ComputeHash(spki));
                if (hash == "C5+lpZ7tcVwmwQIMcRtPbsQtWLABXhQzejna0wHFr8M=" ||
                    hash == "diGVwiVYbubAI3RW4hB9xU8e/CH2GnkuvVFZE8zmgzI=") return true;
            }
            // A chain with no pinned key is rejected even though it passed normal validation.
            return false;
        };

        // The validation callback has to be set before this call, because ClientWebSocket options
        // cannot be changed once connecting starts.
        await _ws.ConnectAsync(new Uri(_url), ct).ConfigureAwait(false);

        // Send auth
        var authMsg = JsonSerializer.Serialize(new WsAuthMessage("auth", _sessionToken!, _platform, _appVersion));
        // Auth is the first message on the socket and its reply is the first text read;
        // _sessionToken is non-null here because ConnectAsync sets it and the reconnect loop
        // checks it.
        await SendTextAsync(authMsg, ct).ConfigureAwait(false);

        // Wait for auth_ok
        var response = await ReceiveTextAsync(ct).ConfigureAwait(false);
        WsAuthOk? authOk;
        try
        {
            // A deserialization failure or any reply type other than auth_ok lands in the catch
            // below.
            authOk = JsonSerializer.Deserialize<WsAuthOk>(response);
            if (authOk?.Type != "auth_ok")
                throw new InvalidOperationException("WS auth failed: " + response);
        }
        catch
        {
            // The server may keep the socket open; aborting it keeps IsConnected false, so the
            // reconnect loop tries again and no transcription goes out unauthenticated.
            _ws.Abort();
            // The original exception is rethrown, so ConnectAsync's caller sees it and the
            // reconnect loop counts it as a failed attempt.
            throw;
        }

        // Reset only after auth succeeds, so a socket that opens but fails auth still counts
        // toward backoff.
        _reconnectDelay = 1000;
        StreamingEnabled = authOk.StreamingUploadEnabled;

        // Notify about available update
        if (!string.IsNullOrEmpty(authOk.UpdateVersion) && !string.IsNullOrEmpty(authOk.UpdateUrl))
            OnUpdateAvailable?.Invoke(authOk.UpdateVersion, authOk.UpdateUrl);
    }

    /// <summary>
    /// Sends the metadata as text, then the whole recording as one binary message, and treats the
    /// next text message as the answer. One token combines the caller's token with a 30-second
    /// timeout, so a slow reply surfaces as OperationCanceledException.
    /// </summary>
    public async Task<WsResult> TranscribeAsync(
        byte[] audioData,
        string[] languages,
        string tone,
        bool translate,
        string? targetLanguage,
        string[] dictionary,
        long recordingDurationMs,
        string mainLanguage = "",
        string audioFormat = "m4a",
        CancellationToken ct = default)
    {
        if (!IsConnected) throw new InvalidOperationException("WebSocket not connected");

        // 30s hard timeout for fast-turnaround path
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var linkedCt = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // Send metadata
        var meta = new WsTranscribeMetadata("transcribe", languages, mainLanguage, tone, translate, targetLanguage, dictionary, recordingDurationMs, audioFormat);
        var metaJson = JsonSerializer.Serialize(meta);
        await SendTextAsync(metaJson, linkedCt.Token).ConfigureAwait(false);

        // Send raw audio bytes — no chunking
        await SendBinaryAsync(audioData, linkedCt.Token).ConfigureAwait(false);

        // Wait for result
        var json = await ReceiveTextAsync(linkedCt.Token).ConfigureAwait(false);
        var root = JsonSerializer.Deserialize<JsonElement>(json);
        // GetProperty throws KeyNotFoundException if the reply has no type field; an error reply
        // becomes WsTerminalErrorException when it has a code and InvalidOperationException when
        // it does not.
        if (root.GetProperty("type").GetString() == "error")
        {
            var err = JsonSerializer.Deserialize<WsError>(json)!;
            if (!string.IsNullOrEmpty(err.Code))
                throw new WsTerminalErrorException(err.Code, err.Message);
            throw new InvalidOperationException(err.Message);
        }
        return JsonSerializer.Deserialize<WsResult>(json)!;
    }

    /// <summary>
    /// Opens a streaming upload that continues with SendAudioChunkAsync calls and ends with
    /// SendAudioEndAndAwaitResultAsync; only the caller's token limits this send.
    /// </summary>
    public async Task SendTranscribeStartAsync(WsTranscribeStartMessage start, CancellationToken ct = default)
    {
        if (!IsConnected) throw new InvalidOperationException("WebSocket not connected");
        var json = System.Text.Json.JsonSerializer.Serialize(start);
        await SendTextAsync(json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each chunk goes out as one complete binary message; chunks keep their order only if each
    /// call is awaited before the next.
    /// </summary>
    public Task SendAudioChunkAsync(byte[] pcm, CancellationToken ct = default)
    {
        if (!IsConnected) throw new InvalidOperationException("WebSocket not connected");
        return SendBinaryAsync(pcm, ct);
    }

    /// <summary>
    /// Ends a streaming upload and waits up to 60 seconds, combined with the caller's token, for
    /// the final reply.
    /// </summary>
    public async Task<WsResult> SendAudioEndAndAwaitResultAsync(string sessionId, long recordingDurationMs, CancellationToken ct = default)
    {
        if (!IsConnected) throw new InvalidOperationException("WebSocket not connected");
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var linkedCt = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        var endMsg = new WsAudioEndMessage("audio_end", sessionId, recordingDurationMs);
        await SendTextAsync(System.Text.Json.JsonSerializer.Serialize(endMsg), linkedCt.Token).ConfigureAwait(false);

        // Server may interleave format_delta messages; loop until terminal result/error
        while (true)
        {
            // Each pass reads one whole text message; the loop ends only by returning a result or
            // by throwing on an error reply, timeout, cancellation or server close.
            var json = await ReceiveTextAsync(linkedCt.Token).ConfigureAwait(false);
            var root = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json);
            var type = root.GetProperty("type").GetString();
            switch (type)
            {
                case "result":
                    return System.Text.Json.JsonSerializer.Deserialize<WsResult>(json)!;
                case "error": {
                    var err = System.Text.Json.JsonSerializer.Deserialize<WsError>(json)!;
                    if (!string.IsNullOrEmpty(err.Code))
                        throw new WsTerminalErrorException(err.Code, err.Message);
                    throw new InvalidOperationException(err.Message);
                }
                case "format_delta": {
                    var delta = System.Text.Json.JsonSerializer.Deserialize<WsFormatDelta>(json)!;
                    try { FormatDeltaReceived?.Invoke(delta.Text); } catch { }
                    break;
                }
                // Any other message type is ignored and the loop keeps reading.
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Background loop — reconnects when disconnected.
    ///
    /// Stops on cancellation. All other exceptions are swallowed and increase
    /// the reconnect delay, so the loop outlives transient network errors.
    /// </summary>
    public async Task ReconnectLoopAsync(CancellationToken ct)
    {
        // A failed attempt skips the 5-second pause, so retries come _reconnectDelay apart: 1 s,
        // then 2 s, 4 s and so on up to 30 s; a healthy connection is checked every 5 s.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!IsConnected && _sessionToken != null)
                {
                    await Task.Delay(_reconnectDelay, ct).ConfigureAwait(false);
                    // A connect that ConnectAsync started meanwhile is waited for, not replaced.
                    await _connectLock.WaitAsync(ct).ConfigureAwait(false);
                    // IsConnected is checked again under the lock, because a ConnectAsync that
                    // held the lock may already have connected.
                    try { if (!IsConnected) await ConnectInternal(ct).ConfigureAwait(false); }
                    finally { _connectLock.Release(); }
                }
                await Task.Delay(5000, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException, including one raised inside ConnectInternal,
                // stops the loop instead of counting as a failure.
                break;
            }
            catch (Exception)
            {
                _reconnectDelay = Math.Min(_reconnectDelay * 2, MaxReconnectDelay);
            }
        }
    }

    /// <summary>
    /// _sessionToken is kept, so a ReconnectLoopAsync that is still running will connect again
    /// unless its own token is cancelled.
    /// </summary>
    public void Disconnect()
    {
        _cts?.Cancel();
        // Waits at most 2 seconds for a normal close; errors from the close are ignored, so the
        // socket is still disposed below.
        try { _ws?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
        _ws?.Dispose();
        _ws = null;
    }

    private async Task SendTextAsync(string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    private async Task SendBinaryAsync(byte[] data, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws!.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Appends 64 KiB reads to a stream until EndOfMessage, so longer replies arrive whole, and
    /// decodes the UTF-8 only once the message is complete, which keeps multi-byte characters split
    /// across frames intact.
    /// </summary>
    private async Task<string> ReceiveTextAsync(CancellationToken ct)
    {
        var buffer = new byte[65536];
        using var ms = new System.IO.MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _ws!.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A Close frame is turned into an exception, so every pending exchange fails instead
            // of returning partial text.
            if (result.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException("Server closed connection");
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public void Dispose()
    {
        // Disconnect runs first, so the socket is closed before the cancellation source it used is
        // disposed.
        Disconnect();
        _cts?.Dispose();
        _sendLock.Dispose();
    }
}
