/*
 * Drives LanvatroWebSocket against a scripted local WebSocket server. Each WsPeer runs one script
 * that reads the client's frames and writes replies in a fixed order, so a test fails or hangs if
 * the client sends frames in another order or count. The tests cover the auth handshake and its
 * refusal, a reconnect loop running alongside a connect, whole-recording and streamed
 * transcription, and coded errors. Frame indices in the asserts count text frames only, because
 * binary frames are recorded just by size.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Lanvatro.Models;
using Lanvatro.Services;

namespace Lanvatro.Tests;

public class LanvatroWebSocketTests
{
    /// <summary>
    /// Serves one WebSocket session on 127.0.0.1: the script reads and writes frames, and every
    /// text frame the client sent is kept.
    /// </summary>
    private sealed class WsPeer : IDisposable
    {
        private readonly LocalServer _server;
        public List<string> Received { get; } = new();
        public List<int> BinarySizes { get; } = new();
        public string Url => _server.BaseUrl.Replace("http://", "ws://") + "v1/ws";

        public WsPeer(Func<WsPeer, WebSocket, Task> script, int acceptDelayMs = 0)
        {
            // Once the script returns, the handler keeps reading until the client closes, so the
            // script's replies reach the client before the socket goes away.
            _server = new LocalServer(async (ctx, _) =>
            {
                // The delay comes before the upgrade is accepted, so the client's connect stays
                // pending for that long.
                await Task.Delay(acceptDelayMs);
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                await script(this, ws);
                // Holds the socket open until the client closes it, then answers the close.
                try { while (true) await ReceiveAsync(ws); }
                catch { try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { } }
            });
        }

        public async Task<string> ReceiveAsync(WebSocket ws)
        {
            var buffer = new byte[65536];
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                // Throwing on a Close frame ends the holding loop in the constructor, which then
                // answers the close.
                if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed");
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            // A binary frame is logged by its byte count and returns an empty string; only text
            // frames are added to Received.
            if (r.MessageType == WebSocketMessageType.Binary) { BinarySizes.Add((int)ms.Length); return ""; }
            var text = Encoding.UTF8.GetString(ms.ToArray());
            Received.Add(text);
            return text;
        }

        /// <summary>
        /// Sent as one complete frame, with the end-of-message flag set.
        /// </summary>
        public static Task SendAsync(WebSocket ws, string json) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>Reads the auth frame and accepts it.</summary>
        public async Task AcceptAuthAsync(WebSocket ws, string extra = "")
        {
            await ReceiveAsync(ws);
            // The extra text is placed just before the closing brace, so it has to start with a
            // comma.
            await SendAsync(ws, "{\"type\":\"auth_ok\"" + extra + "}");
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>
    /// ToString on the element returns numbers as text, e.g. 1500 becomes "1500", so the asserts
    /// compare strings.
    /// </summary>
    private static string Prop(string json, string name) => JsonDocument.Parse(json).RootElement.GetProperty(name).ToString();

    [Fact]
    public async Task AuthHandshakeReportsUpdateAndStreamingAndRefusalFails()
    {
        using var peer = new WsPeer((p, ws) => p.AcceptAuthAsync(ws,
            ""","update_version":"1.5.0","update_url":"https://app-updates.example/x.exe","streaming_upload_enabled":true"""));
        using var client = new LanvatroWebSocket(peer.Url);
        client.Configure("windows", "1.4.2");
        (string, string)? update = null;
        // The handler stores the version and link from the auth_ok reply, so update stays null if
        // the event is never raised.
        client.OnUpdateAvailable += (v, u) => update = (v, u);

        await client.ConnectAsync("tok");

        Assert.True(client.IsConnected);
        Assert.True(client.StreamingEnabled);
        Assert.Equal(("1.5.0", "https://app-updates.example/x.exe"), update);
        var auth = peer.Received[0];
        Assert.Equal(("auth", "tok", "windows", "1.4.2"),
            (Prop(auth, "type"), Prop(auth, "token"), Prop(auth, "platform"), Prop(auth, "app_version")));

        using var refusing = new WsPeer(async (p, ws) =>
        {
            await p.ReceiveAsync(ws);
            await WsPeer.SendAsync(ws, """{"type":"error","message":"bad token"}""");
        });
        using var refused = new LanvatroWebSocket(refusing.Url);
        // An error reply to the auth frame makes ConnectAsync throw instead of completing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.ConnectAsync("bad"));
        // The refused socket is still open on the server's side, but it must not count as connected.
        Assert.False(refused.IsConnected);
    }

    [Fact]
    public async Task ReconnectLoopLeavesAConnectInProgressAlone()
    {
        // The server answers the upgrade after the loop's first retry (1 s) is due.
        using var peer = new WsPeer((p, ws) => p.AcceptAuthAsync(ws), acceptDelayMs: 2000);
        using var client = new LanvatroWebSocket(peer.Url);
        using var stop = new CancellationTokenSource();

        // The connect is started but not awaited, so the reconnect loop begins while it is still
        // pending.
        var connect = client.ConnectAsync("tok");
        var loop = client.ReconnectLoopAsync(stop.Token);
        await connect;

        Assert.True(client.IsConnected);
        stop.Cancel();
        // The loop has to finish normally once cancelled; an exception from it would fail the
        // test.
        await loop;
    }

    [Fact]
    public async Task TranscriptionSendsMetadataThenAudioAndReturnsTheResult()
    {
        using var peer = new WsPeer(async (p, ws) =>
        {
            await p.AcceptAuthAsync(ws);
            // The server reads the transcribe metadata frame and then the audio frame before it
            // answers.
            await p.ReceiveAsync(ws);
            await p.ReceiveAsync(ws);
            await WsPeer.SendAsync(ws, """{"type":"result","text":"Hello there.","raw_text":"hello there","provider":"p","latency_ms":12}""");
            await p.ReceiveAsync(ws);
            await p.ReceiveAsync(ws);
            await WsPeer.SendAsync(ws, """{"type":"error","message":"no speech"}""");
        });
        using var client = new LanvatroWebSocket(peer.Url);
        await client.ConnectAsync("tok");

        // The 320 audio bytes reach the server as one binary frame, checked through
        // BinarySizes[0].
        var result = await client.TranscribeAsync(new byte[320], ["en", "uk"], "neutral", false, "", ["Lanvatro"], 1500, "en", "wav");

        Assert.Equal(("Hello there.", "hello there"), (result.Text, result.RawText));
        // Index 1, because the auth frame is Received[0] and the audio frame is not listed.
        var meta = peer.Received[1];
        Assert.Equal(("transcribe", "wav", "1500", "en"),
            (Prop(meta, "type"), Prop(meta, "audio_format"), Prop(meta, "recording_duration_ms"), Prop(meta, "main_language")));
        Assert.Equal(320, peer.BinarySizes[0]);

        // The second call runs on the same connection, and an error without a code comes back as
        // InvalidOperationException carrying the server's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.TranscribeAsync(new byte[2], ["en"], "neutral", false, "", [], 10));
        Assert.Equal("no speech", error.Message);
    }

    [Fact]
    public async Task StreamedSessionRaisesFormatDeltasAndEndsWithTheResult()
    {
        using var peer = new WsPeer(async (p, ws) =>
        {
            await p.AcceptAuthAsync(ws, ""","streaming_upload_enabled":true""");
            await p.ReceiveAsync(ws); // transcribe_start
            await p.ReceiveAsync(ws); // chunk
            await p.ReceiveAsync(ws); // chunk
            await p.ReceiveAsync(ws); // audio_end
            // The progress frame between the two deltas must not show up in the collected deltas.
            await WsPeer.SendAsync(ws, """{"type":"format_delta","text":"Hel"}""");
            await WsPeer.SendAsync(ws, """{"type":"progress"}""");
            await WsPeer.SendAsync(ws, """{"type":"format_delta","text":"lo."}""");
            await WsPeer.SendAsync(ws, """{"type":"result","text":"Hello.","raw_text":"hello","provider":"p","latency_ms":5,"streamed":true}""");
        });
        using var client = new LanvatroWebSocket(peer.Url);
        await client.ConnectAsync("tok");
        var deltas = new List<string>();
        // Each format_delta text is added to the list in arrival order.
        client.FormatDeltaReceived += deltas.Add;

        await client.SendTranscribeStartAsync(new WsTranscribeStartMessage("transcribe_start", "s1", ["en"], "", "neutral", false, "", [], 0, "pcm"));
        await client.SendAudioChunkAsync(new byte[100]);
        await client.SendAudioChunkAsync(new byte[60]);
        // The call sends audio_end and returns only when the result frame arrives, after both
        // deltas.
        var result = await client.SendAudioEndAndAwaitResultAsync("s1", 2500);

        Assert.True(result.Streamed);
        Assert.Equal("Hello.", result.Text);
        Assert.Equal(new[] { "Hel", "lo." }, deltas);
        Assert.Equal(new[] { 100, 60 }, peer.BinarySizes);
        // The two chunks are binary frames, so Received[2] is audio_end, which carries the session
        // id and the recording duration.
        Assert.Equal(("s1", "s1", "2500"), (Prop(peer.Received[1], "session_id"), Prop(peer.Received[2], "session_id"),
            Prop(peer.Received[2], "recording_duration_ms")));
    }

    [Fact]
    public async Task CodedErrorIsTerminal()
    {
        using var peer = new WsPeer(async (p, ws) =>
        {
            await p.AcceptAuthAsync(ws);
            await p.ReceiveAsync(ws);
            // The error carries a code, which the client turns into WsTerminalErrorException
            // instead of a plain failure.
            await WsPeer.SendAsync(ws, """{"type":"error","message":"Word limit reached","code":"limit_reached"}""");
            await p.ReceiveAsync(ws); // transcribe
            await p.ReceiveAsync(ws); // audio
            await WsPeer.SendAsync(ws, """{"type":"error","message":"Weekly word limit reached","code":"limit_reached"}""");
        });
        using var client = new LanvatroWebSocket(peer.Url);
        await client.ConnectAsync("tok");

        // Only audio_end is sent here; the coded error reply ends the wait.
        var error = await Assert.ThrowsAsync<WsTerminalErrorException>(() => client.SendAudioEndAndAwaitResultAsync("s1", 100));
        Assert.Equal(("limit_reached", "Word limit reached"), (error.Code, error.Message));
        // The second coded error reaches a later TranscribeAsync call on the same connection, so
        // the connection is still usable after the first one.
        var whole = await Assert.ThrowsAsync<WsTerminalErrorException>(() =>
            client.TranscribeAsync(new byte[2], ["en"], "neutral", false, "", [], 10));
        Assert.Equal(("limit_reached", "Weekly word limit reached"), (whole.Code, whole.Message));
    }
}
