using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>A request to the server that didn't work. <see cref="Status"/> is null when the reason wasn't
/// an answer at all (no connection, no server).</summary>
public class ApiException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
    /// <summary>
    /// Only errors without a status, i.e. no answer at all, count as unreachable.
    /// </summary>
    public bool Unreachable => Status == null;
}

/// <summary>Somebody got there first.</summary>
public class ConflictException : ApiException
{
    /// <summary>What's on the server now.</summary>
    public Order Current { get; }

    public ConflictException(Order current)
        : base("Someone else changed this order while you were editing it.", HttpStatusCode.Conflict) => Current = current;
}

/// <summary>The last sign-in this computer remembers: which server and who. The password itself is never
/// stored, only a token protected for the current Windows user.</summary>
public record SavedConnection(string ServerUrl, string Username, string? ProtectedToken);

/// <summary>Talks to the bakery server. Sign in once and the token is remembered on this computer, so the
/// next start gets straight back in -- until you sign out.</summary>
public static class Api
{
    public const string LocalServerUrl = "http://localhost:5080";

    /// <summary>The server a build is wired to: the assembly's DefaultServer metadata, else the local one.</summary>
    public static string DefaultServer { get; } = typeof(Api).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "DefaultServer")?.Value ?? LocalServerUrl;
    public static string? ServerUrl { get; private set; }
    public static User? Me { get; private set; }

    /// <summary>The account the computer remembers -- as far as it goes, since the token it keeps proves
    /// nothing until somebody asks the server.</summary>
    public static void UseSavedUser(User me) => Me = me;

    // HttpClient isn't meant to be re-targeted, so a different server is a different client.
    private static HttpClient? _http;
    private static string? _token;

    /// <summary>Mirrors the server's roles: Owner is everything, Manager adds the day-to-day of running the
    /// bakery.</summary>
    public static bool IsOwner => Me?.Role == Role.Owner;
    /// <summary>
    /// Owner counts as Manager too, so checks for manager rights let the owner through.
    /// </summary>
    public static bool IsManager => Me?.Role is Role.Owner or Role.Admin;

    /// <summary>While set, everything that would go to the server no longer tries and reports it unreachable.</summary>
    public static bool ServerAway { get; set; }

    /// <summary>Raised when the server no longer accepts the token this computer sent.</summary>
    public static event Action? SignedOut;

    private static HttpClient NewClient(string url) => new(new SocketsHttpHandler
    {
        // gzip in both directions; decompression is negotiated and transparent.
        AutomaticDecompression = DecompressionMethods.All,
        // Ten seconds is generous for a connection that works and short enough that a dead address doesn't
        // hold everything up.
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    {
        // Relative paths ("api/login") in every call.
        BaseAddress = new Uri(url.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(100),
    };

    /// <summary>The last sign-in, if there was one.</summary>
    public static SavedConnection? Saved => LocalFiles.Read<SavedConnection>(LocalFiles.Connection);

    /// <summary>Aim at another server.</summary>
    public static void UseServer(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (url == ServerUrl) return;
        ServerUrl = url;
        // The old client is dropped rather than disposed; calls already under way on it keep their
        // own reference.
        _http = NewClient(url);
    }

    /// <summary>Remember a sign-in on this computer.</summary>
    public static void SignedIn(SignedIn signedIn)
    {
        // The token is kept in memory for this run, and protected on disk for the next.
        _token = signedIn.Token;
        Me = signedIn.User;
        // CurrentUser scope: only the same Windows account on this computer can read it back.
        var protectedToken = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(signedIn.Token), null, DataProtectionScope.CurrentUser));
        // ServerUrl must already be set by UseServer before signing in.
        LocalFiles.Write(LocalFiles.Connection, new SavedConnection(ServerUrl!, signedIn.User.Username, protectedToken));
    }

    /// <summary>Pick up the last sign-in, if the server still remembers it. False means somebody has to type
    /// the password again.</summary>
    public static async Task<bool> ResumeAsync()
    {
        // No file, or a file kept after a sign-out (token null), means there is nothing to resume.
        if (Saved is not { ProtectedToken: { } protectedToken } saved) return false;
        UseServer(saved.ServerUrl);
        try
        {
            // Unprotect works only for the Windows user who protected it, so another account, or a
            // file that isn't valid Base64, ends up here and asks for the password.
            _token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
        try
        {
            // Any other failure (no connection, 403, 500) escapes as an ApiException rather than
            // returning false, so an unreachable server doesn't throw away the remembered sign-in.
            Me = await SendAsync<User>(HttpMethod.Get, "api/me");
            // A disabled account counts as not resumed, though the token and Me stay set.
            return Me.IsActive;
        }
        // Only the server answering no says the remembered sign-in is dead.
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        { return false; }
    }

    /// <summary>Forget the remembered token and keep everything else: the server and who.</summary>
    public static void ForgetSignIn()
    {
        _token = null;
        Me = null;
        // Same as the end of SignOut but without telling the server; the username and server stay
        // for the next sign-in form.
        if (Saved is { } saved)
            LocalFiles.Write(LocalFiles.Connection, saved with { ProtectedToken = null });
    }

    /// <summary>Forget the account on this computer: on the server, and the copy of the token it keeps. The
    /// server and the username stay until somebody signs in, as people expect of a sign-out.</summary>
    public static void SignOut()
    {
        // The server being away or refusing must not keep the computer from forgetting the token,
        // so failures are swallowed.
        try { Run(() => SendAsync<object>(HttpMethod.Post, "api/me/signout")); } catch (ApiException) { }
        _token = null;
        Me = null;
        if (Saved is { } saved)
            LocalFiles.Write(LocalFiles.Connection, saved with { ProtectedToken = null });
    }

    /// <summary>Blocking: each waits for the server's answer.</summary>
    public static T Get<T>(string path) => Run(() => SendAsync<T>(HttpMethod.Get, path));
    public static T Post<T>(string path, object? body = null) => Run(() => SendAsync<T>(HttpMethod.Post, path, body));
    public static void Post(string path, object? body = null) => Run(() => SendAsync<object>(HttpMethod.Post, path, body));
    public static T Put<T>(string path, object body) => Run(() => SendAsync<T>(HttpMethod.Put, path, body));
    public static void Put(string path, object body) => Run(() => SendAsync<object>(HttpMethod.Put, path, body));
    public static void Delete(string path) => Run(() => SendAsync<object>(HttpMethod.Delete, path));
    public static T Delete<T>(string path) => Run(() => SendAsync<T>(HttpMethod.Delete, path));

    /// <summary>Upload a picture's bytes; returns the name it's filed under.</summary>
    public static string Upload(string path, byte[] data, string contentType) =>
        Run(() => UploadAsync<UploadedPicture>(path, new MemoryStream(data), contentType)).Name;

    /// <summary>Download a file to a path (overwriting it).</summary>
    public static void Download(string path, string toFile) => Run(async () =>
    {
        await DownloadAsync(path, toFile);
        return true;
    });

    // The network call runs on a thread-pool thread so its continuations can't land on the UI thread —
    // that's what would deadlock. On the UI thread the wait cursor shows for the duration, so a slow
    // response doesn't look like a crash.
    private static T Run<T>(Func<Task<T>> call)
    {
        // Throws before any network attempt, so nothing touches the cursor or the server.
        if (ServerAway) throw Unreachable();
        // Only the UI thread may touch Mouse; from a background thread the call just blocks
        // without a cursor change.
        var onUiThread = Application.Current?.Dispatcher.CheckAccess() == true;
        if (onUiThread) Mouse.OverrideCursor = Cursors.Wait;
        // GetResult rethrows the ApiException itself, not an AggregateException, so callers can
        // catch it directly.
        try { return Task.Run(call).GetAwaiter().GetResult(); }
        finally { if (onUiThread) Mouse.OverrideCursor = null; }
    }

    public static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
        using var response = await SendRawAsync(request);
        // object means the caller wants no body, e.g. Delete and sign-out; reading one would fail
        // on an empty reply.
        if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object)) return default!;
        return await ReadAsync<T>(response);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // A reply cut off or malformed partway is reported as unreachable, the same as no
        // connection.
        try { return (await response.Content.ReadFromJsonAsync<T>(ApiJson.Options))!; }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException
            or TaskCanceledException or NotSupportedException) { throw Unreachable(); }
    }

    private static ApiException Unreachable() => new(
        $"Can't reach the bakery server ({ServerUrl}). Check the internet connection and try again.");

    /// <summary>A raw body up (picture upload, restore, import) -- the JSON helpers start by serialising `body` into one.</summary>
    public static async Task<T> UploadAsync<T>(string path, Stream content, string contentType)
    {
        // The stream is disposed with the request's content when the request is disposed.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StreamContent(content) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var response = await SendRawAsync(request, timeout: TimeSpan.FromMinutes(30));
        return response.StatusCode == HttpStatusCode.NoContent ? default! : await ReadAsync<T>(response);
    }

    /// <summary>A raw body down (picture or backup download), streamed to a temporary file and then moved into place.</summary>
    public static async Task DownloadAsync(string path, string toFile)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Headers only, so a large file isn't held in memory; the body's 30-minute limit is set
        // separately below.
        using var response = await SendRawAsync(request, timeout: TimeSpan.FromMinutes(30), wholeReply: false);
        // Writing beside the target and moving at the end leaves an existing file untouched until
        // the new one is complete.
        var temp = toFile + ".partial";
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            await using (var file = File.Create(temp))
                await response.Content.CopyToAsync(file, cancel.Token);
            // Overwrite replaces a file from an earlier download in one step.
            File.Move(temp, toFile, overwrite: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // A failure to delete the leftover must not hide the Unreachable message.
            try { File.Delete(temp); } catch (IOException) { }
            throw Unreachable();
        }
    }

    // A timeout surfaces as a TaskCanceledException, just as an unanswering server does — whichever, the
    // user sees the same message. wholeReply false leaves the body to be streamed by the caller. An answer
    // that isn't a success becomes an ApiException carrying its status.
    private static async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request,
        TimeSpan? timeout = null, bool wholeReply = true)
    {
        if (_token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        HttpResponseMessage response;
        try
        {
            // Default 60 seconds per request, under the client's 100-second Timeout, so this one
            // usually fires first; uploads and downloads pass 30 minutes, but the client's 100
            // seconds still bounds a send.
            using var cancel = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(60));
            response = await _http!.SendAsync(request,
                wholeReply ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead,
                cancel.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { throw Unreachable(); }
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            // Only a 409 from a path ending in "/api/orders" whose body reads as an Order becomes
            // a ConflictException; any other 409 falls through to the general message below.
            if (response.StatusCode == HttpStatusCode.Conflict
                && request.RequestUri?.AbsolutePath.EndsWith("/api/orders") == true
                && await TryRead<Order>(response) is { } current)
                throw new ConflictException(current);
            // A 401 with no token sent is a failed sign-in, not an expired session, so SignedOut
            // fires only when a token was attached.
            if (response.StatusCode == HttpStatusCode.Unauthorized && _token != null)
            {
                SignedOut?.Invoke();
                throw new ApiException("You've been signed out. Please sign in again.", response.StatusCode);
            }
            // Detail reads the body; a second read below still works because the body is already
            // buffered, except after a headers-only request.
            if (response.StatusCode == HttpStatusCode.Forbidden && await Detail(response) == null)
                throw new ApiException("Only the owner can do that.", response.StatusCode);
            throw new ApiException(await Detail(response)
                ?? $"The server couldn't do that ({(int)response.StatusCode} {response.ReasonPhrase}).",
                response.StatusCode);
        }
    }

    /// <summary>
    /// Returns null on a body that isn't an Order, letting the caller fall back to the ordinary
    /// error.
    /// </summary>
    private static async Task<T?> TryRead<T>(HttpResponseMessage response) where T : class
    {
        try { return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    private static async Task<string?> Detail(HttpResponseMessage response)
    {
        try
        {
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // A missing "detail", or a body that isn't JSON (an empty one included), gives null,
            // and the caller uses its own wording.
            return doc.RootElement.TryGetProperty("detail", out var element) ? element.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
