/*
 * Keeps the desktop app's signed-in session: the token, its expiry, a device id and profile
 * fields. These are persisted through CredentialStore and copied into ApiClient.SessionToken so
 * API calls carry the token. The constructor restores stored values and, while the session is
 * unexpired, hands the token to the API client and starts a profile fetch without awaiting it.
 * Sign-in opens the browser at the server's start endpoint, then waits on a local HttpListener for
 * the redirect that carries the token, the expiry and the echoed state. SignOutAsync and
 * HandleUnauthorized clear the session and raise OnAuthLost, and property-change events let bound
 * UI follow each transition.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lanvatro.Helpers;
using Microsoft.Win32;

namespace Lanvatro.Services;

public class AuthManager : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    private readonly ApiClient _api;
    /// <summary>
    /// Both token and expiry must be set for IsAuthenticated to be true. A token without an expiry
    /// counts as signed out.
    /// </summary>
    private string? _sessionToken;
    private DateTime? _expiresAt;
    private string? _deviceId;  // loaded from CredentialStore, created lazily if missing
    /// <summary>
    /// Cancellation source of the browser flow in progress, if any. CancelOAuthFlow and a newer
    /// flow cancel it through this field.
    /// </summary>
    private CancellationTokenSource? _oauthCts;

    /// <summary>
    /// A null _expiresAt makes the lifted comparison false, so a missing or unparseable expiry
    /// means not authenticated.
    /// </summary>
    public bool IsAuthenticated => _sessionToken is not null && _expiresAt > DateTime.UtcNow;
    public string? SessionToken => _sessionToken;
    /// <summary>
    /// The first read creates and persists a GUID when the store had none. Later reads return the
    /// cached value.
    /// </summary>
    public string? DeviceId => _deviceId ??= GetOrCreateDeviceId();
    public string? UserEmail { get; private set; }
    public string? AuthProvider { get; private set; }  // "google" or "apple"
    public string? FirstName { get; private set; }
    public string? LastName { get; private set; }

    /// <summary>
    /// Joins only non-blank parts: "Ana" and "" give "Ana", while two blank names give null rather
    /// than an empty string.
    /// </summary>
    public string? DisplayName =>
        !string.IsNullOrWhiteSpace(FirstName) || !string.IsNullOrWhiteSpace(LastName)
            ? string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : null;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event Action? OnAuthLost;

    public AuthManager(ApiClient api)
    {
        _api = api;
        // Must run before the IsAuthenticated check below, which reads the restored token and
        // expiry.
        LoadCredentials();
        if (IsAuthenticated)
        {
            // Lets API calls made before any new sign-in reuse the stored session.
            _api.SessionToken = _sessionToken;
            // Names are kept in memory only, so the profile is fetched on every start; this also
            // fills in an email that is not stored yet.
            _ = FetchAndSaveUserInfo();
        }
    }

    private void LoadCredentials()
    {
        _sessionToken = CredentialStore.Get("session_token");
        var expiresStr = CredentialStore.Get("session_expires");
        // Parsed with the same culture and RoundtripKind settings that SaveCredentials uses, so
        // the stored string round-trips. If parsing fails, _expiresAt stays null.
        if (expiresStr is not null && DateTime.TryParse(expiresStr, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var exp))
            _expiresAt = exp;
        // Device ID is created lazily by the DeviceId getter when first needed.
        _deviceId = CredentialStore.Get("device_id");
        UserEmail = CredentialStore.Get("user_email");
        AuthProvider = CredentialStore.Get("auth_provider");
    }

    /// <summary>
    /// Stores the raw expiry string unchanged so LoadCredentials can parse it the same way on the
    /// next start. The sign-in methods here pass no email or provider, so those come from the
    /// profile fetch instead.
    /// </summary>
    private void SaveCredentials(string token, string expiresAt, string? email = null, string? provider = null)
    {
        _sessionToken = token;
        _expiresAt = DateTime.Parse(expiresAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
        _api.SessionToken = token;
        CredentialStore.Set("session_token", token);
        CredentialStore.Set("session_expires", expiresAt);
        if (email is not null) { UserEmail = email; CredentialStore.Set("user_email", email); }
        if (provider is not null) { AuthProvider = provider; CredentialStore.Set("auth_provider", provider); }
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(UserEmail));
        OnPropertyChanged(nameof(AuthProvider));
    }

    /// <summary>
    /// Rereads the store before creating an id, so an id persisted earlier is reused across
    /// restarts.
    /// </summary>
    private string GetOrCreateDeviceId()
    {
        var existing = CredentialStore.Get("device_id");
        if (existing is not null) return existing;
        var id = Guid.NewGuid().ToString();
        CredentialStore.Set("device_id", id);
        return id;
    }

    /// <summary>Start Google Sign-In by redirecting to server OAuth endpoint.</summary>
    public async Task<bool> SignInWithGoogleAsync()
    {
        // Both the token and the expiry are required before anything is saved.
        var (token, expires) = await OAuthBrowserFlow("google");
        if (token is not null && expires is not null)
        {
            SaveCredentials(token, expires);
            // Awaited so that the email, provider and names are filled in before the method
            // reports success.
            await FetchAndSaveUserInfo();
            return true;
        }
        return false;
    }

    /// <summary>Start Apple Sign-In by redirecting to server OAuth endpoint.</summary>
    public async Task<bool> SignInWithAppleAsync()
    {
        var (token, expires) = await OAuthBrowserFlow("apple");
        if (token is not null && expires is not null)
        {
            SaveCredentials(token, expires);
            await FetchAndSaveUserInfo();
            return true;
        }
        return false;
    }

    /// <summary>Fetch user info from /v1/me and save to the credential store.
    /// Called after sign-in and on startup.</summary>
    public async Task FetchAndSaveUserInfo()
    {
        try
        {
            // Builds its own client with ApiClient's certificate check and sends the current token
            // as a bearer header.
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = ApiClient.ValidateCertificate };
            using var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _sessionToken);
            var response = await client.GetAsync("https://api.dictation.example/v1/me");
            // On a failed status the method returns and every profile field keeps its previous
            // value.
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadAsStringAsync();
            var me = System.Text.Json.JsonSerializer.Deserialize<MeResponse>(json);
            if (me is null) return;

            // An empty email or provider leaves the existing value in place. The names are always
            // replaced, with null becoming "".
            if (!string.IsNullOrEmpty(me.email))
            {
                UserEmail = me.email;
                CredentialStore.Set("user_email", me.email);
            }
            if (!string.IsNullOrEmpty(me.provider))
            {
                AuthProvider = me.provider;
                CredentialStore.Set("auth_provider", me.provider);
            }
            FirstName = me.first_name ?? "";
            LastName = me.last_name ?? "";
            OnPropertyChanged(nameof(UserEmail));
            OnPropertyChanged(nameof(AuthProvider));
            OnPropertyChanged(nameof(FirstName));
            OnPropertyChanged(nameof(LastName));
            OnPropertyChanged(nameof(DisplayName));
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// The lower-case property names match the JSON keys, which the default case-sensitive
    /// deserializer requires.
    /// </summary>
    private record MeResponse(string? email, string? provider, string? first_name, string? last_name);

    // ── Loopback OAuth ────────────────────────────────────────────────────────

    /// <summary>Cancel any in-progress OAuth flow (e.g. user navigated away from sign-in UI).</summary>
    public void CancelOAuthFlow() => _oauthCts?.Cancel();

    private async Task<(string? token, string? expiresAt)> OAuthBrowserFlow(string provider)
    {
        // Cancelling an earlier flow makes its wait throw, so that flow returns nulls and its
        // finally block stops its listener.
        _oauthCts?.Cancel();

        int port = 0;
        System.Net.HttpListener? listener = null;
        // Tries ports 19847 through 19856 in order, ten in all, and keeps the first listener that
        // starts. If none starts, the method returns nulls without opening the browser.
        for (int p = 19847; p <= 19856; p++)
        {
            try
            {
                listener = new System.Net.HttpListener();
                listener.Prefixes.Add($"http://localhost:{p}/");
                listener.Start();
                port = p;
                break;
            }
            catch { listener?.Close(); listener = null; }
        }

        if (listener is null)
            return (null, null);

        // State embeds a unique nonce + port + device_id so the server can redirect
        // back to the correct listener and attribute the login to this device.
        var state = $"{Guid.NewGuid()}:{port}:{DeviceId}";
        // UseShellExecute opens the URL in the default browser. The state is escaped because it
        // contains colons.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            $"https://api.dictation.example/v1/auth/desktop/start?provider={provider}&state={Uri.EscapeDataString(state)}")
        { UseShellExecute = true });

        // Times out after 120 seconds. The local copy is kept so the finally block clears the
        // field only if it still holds this flow's source.
        var oauthCts = _oauthCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        try
        {
            // WaitAsync gives up on timeout or cancellation, and the listener is then stopped in
            // the finally block.
            var context = await listener.GetContextAsync().WaitAsync(oauthCts.Token);
            var req = context.Request;
            var sessionToken = req.QueryString["session_token"];
            var expiresAt = req.QueryString["expires_at"];
            var returnedState = req.QueryString["state"];

            // Rejects a redirect whose state differs from this flow's nonce, port and device id.
            if (returnedState != state)
            {
                await RespondAndClose(context, Resources.Strings.Auth_InvalidState);
                return (null, null);
            }

            if (sessionToken is not null)
            {
                await RespondAndClose(context, "<html><body><h2>" + Resources.Strings.Auth_SignedIn + "</h2></body></html>");
                // expiresAt may be null here. The callers only save the session when both values
                // are present.
                return (sessionToken, expiresAt);
            }

            // Reached when the state matched but no token came back.
            await RespondAndClose(context, Resources.Strings.Auth_Failed);
            return (null, null);
        }
        catch (OperationCanceledException) { return (null, null); }
        finally
        {
            // Cleared so that CancelOAuthFlow becomes a no-op once this flow has finished, unless a
            // newer flow has already put its own source there.
            Interlocked.CompareExchange(ref _oauthCts, null, oauthCts);
            // Runs on every outcome, so the port is freed for the next attempt.
            listener.Stop();
            listener.Close();
        }
    }

    private static async Task RespondAndClose(System.Net.HttpListenerContext context, string body)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        // The content type is chosen by the first character, so the sign-in page wrapped in html
        // tags is sent as HTML and the other messages as plain text.
        context.Response.ContentType = body.StartsWith("<") ? "text/html; charset=utf-8" : "text/plain; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    // ── Sign out / invalidate ─────────────────────────────────────────────────

    public async Task SignOutAsync()
    {
        // A failed server call is ignored, and local sign-out proceeds anyway.
        try { await _api.SignOutAsync(); } catch { }
        _sessionToken = null;
        _expiresAt = null;
        UserEmail = null;
        AuthProvider = null;
        FirstName = null;
        LastName = null;
        _api.SessionToken = null;
        // The device id is not removed, so the device keeps its identity across accounts.
        CredentialStore.Remove("session_token");
        CredentialStore.Remove("session_expires");
        CredentialStore.Remove("user_email");
        CredentialStore.Remove("auth_provider");
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(UserEmail));
        OnPropertyChanged(nameof(AuthProvider));
        OnPropertyChanged(nameof(DisplayName));
        OnAuthLost?.Invoke();
    }

    /// <summary>
    /// Clears only the token and expiry and makes no server call. Unlike SignOutAsync, it keeps the
    /// email, provider and names in memory and in the store.
    /// </summary>
    public void HandleUnauthorized()
    {
        _sessionToken = null;
        _expiresAt = null;
        _api.SessionToken = null;
        CredentialStore.Remove("session_token");
        CredentialStore.Remove("session_expires");
        OnPropertyChanged(nameof(IsAuthenticated));
        OnAuthLost?.Invoke();
    }

    public void Dispose() { }

    /// <summary>
    /// CallerMemberName supplies the name when it is omitted. The callers here pass names
    /// explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
