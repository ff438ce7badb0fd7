/*
 * Wraps the dictation service's REST endpoints behind one HttpClient whose handler checks the
 * server certificate against two public-key pins. Each public call builds a relative path and goes
 * through SendAsync, which adds SessionToken as a Bearer header when it is set and throws on a
 * non-success status. The typed calls then read the JSON body into their result type. SessionToken
 * is read at each send, so changing it affects only later requests.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Lanvatro.Models;

namespace Lanvatro.Services;

/// <summary>
/// HTTP client of the dictation service. Every call throws HttpRequestException (with its
/// StatusCode) on a non-success status, so callers can tell 401 and 4xx apart.
/// </summary>
public class ApiClient : IDisposable
{
    private const string BaseUrl = "https://api.dictation.example/";

    private readonly HttpClient _http;

    /// <summary>Sent as a Bearer token when set.</summary>
    public string? SessionToken { get; set; }

    /// <param name="baseUrl">Service root ending in "/". Defaults to the production host.</param>
    public ApiClient(string? baseUrl = null)
    {
        // The callback replaces the default check, so a connection succeeds only when
        // ValidateCertificate returns true.
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidateCertificate };
        // Relative paths such as "v1/plan" resolve against BaseAddress, so a root without a
        // trailing "/" would lose its last segment.
        _http = new HttpClient(handler) { BaseAddress = new Uri(baseUrl ?? BaseUrl) };
    }

    /// <summary>
    /// The same rule as the WebSocket: a valid chain, and one of its elements matching one of the
    /// two SPKI SHA-256 pins.
    /// </summary>
    public static bool ValidateCertificate(HttpRequestMessage request, X509Certificate2? cert,
        X509Chain? chain, SslPolicyErrors errors)
    {
        // Pinning adds to normal validation: any policy error, such as a name mismatch or an
        // untrusted root, rejects before any hash is compared.
        if (errors != SslPolicyErrors.None || chain == null) return false;
        // Every element from leaf to root is tried, so a pin on an intermediate or root key also
        // passes.
        foreach (var element in chain.ChainElements)
        {
            // The hash covers the DER SubjectPublicKeyInfo, so a renewed certificate that keeps
            // the same key still matches.
            var hash = Convert.ToBase64String(SHA256.HashData(element.Certificate.PublicKey.ExportSubjectPublicKeyInfo()));
            if (hash == "C5+lpZ7tcVwmwQIMcRtPbsQtWLABXhQzejna0wHFr8M=" ||
                hash == "diGVwiVYbubAI3RW4hB9xU8e/CH2GnkuvVFZE8zmgzI=") return true;
        }
        return false;
    }

    /// <summary>The plan name, e.g. "free" or "pro".</summary>
    public async Task<string?> FetchPlanAsync() => (await GetAsync<PlanResponse>("v1/plan")).Plan;

    public Task SignOutAsync() => SendAsync(HttpMethod.Post, "v1/auth/signout", null);

    public Task PostSessionStatsAsync(SessionStat[] sessions) =>
        SendAsync(HttpMethod.Post, "v1/stats/sessions", JsonContent.Create(new { sessions }));

    /// <summary>
    /// period is escaped because it is placed in the query string; the integer parameters of the
    /// other calls need no escaping.
    /// </summary>
    public Task<StatsResponse> FetchStatsAsync(string period) =>
        GetAsync<StatsResponse>($"v1/stats?period={Uri.EscapeDataString(period)}");

    public Task<HeatmapResponse> FetchHeatmapAsync(int months) =>
        GetAsync<HeatmapResponse>($"v1/stats/heatmap?months={months}");

    public Task<UsageResponse> FetchUsageAsync(string period) =>
        GetAsync<UsageResponse>($"v1/usage?period={Uri.EscapeDataString(period)}");

    public Task<WordUsageResponse> FetchWordUsageAsync() => GetAsync<WordUsageResponse>("v1/usage/words");

    public Task<SyncEventsResponse<DictionaryEvent>> PullDictionaryEventsAsync(long after) =>
        GetAsync<SyncEventsResponse<DictionaryEvent>>($"v1/dictionary/events?after={after}");

    public Task<SyncEventsResponse<SnippetEvent>> PullSnippetEventsAsync(long after) =>
        GetAsync<SyncEventsResponse<SnippetEvent>>($"v1/snippets/events?after={after}");

    public Task<EventAppliedResponse> PushDictionaryEventsAsync(DictionaryEvent[] events) =>
        PostAsync<EventAppliedResponse>("v1/dictionary/events", new { events });

    public Task<EventAppliedResponse> PushSnippetEventsAsync(SnippetEvent[] events) =>
        PostAsync<EventAppliedResponse>("v1/snippets/events", new { events });

    private async Task<T> GetAsync<T>(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null);
        // The null-forgiving operator only silences the compiler; a body of JSON null still yields
        // default(T).
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        using var response = await SendAsync(HttpMethod.Post, path, JsonContent.Create(body));
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// On success the response is returned undisposed; GetAsync and PostAsync dispose it after
    /// reading the body.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content)
    {
        // Disposing the request also disposes its content once the send completes.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (SessionToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
        var response = await _http.SendAsync(request);
        // EnsureSuccessStatusCode puts the status on the exception's StatusCode.
        return response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Only the "plan" property is mapped; any other fields in the body are ignored.
    /// </summary>
    private record PlanResponse([property: JsonPropertyName("plan")] string? Plan);

    public void Dispose() => _http.Dispose();
}
