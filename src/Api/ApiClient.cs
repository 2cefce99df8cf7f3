/*
 * Sends JSON requests to a base URL taken from an environment variable or a built-in default,
 * adding the bearer token when one is set. GET, POST and PUT go through SendWrappedAsync, which
 * reads a code/message/data envelope and throws ApiException on a nonzero code or null data;
 * GetRawAsync reads the body as the type itself. Each request first uses the system-proxy client,
 * and only a connection error while that proxy is a loopback port with no listener triggers one
 * resend without a proxy.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace selrodor.Api;

/// <summary>
/// Talks JSON to the service. Every endpoint but the raw ones wraps its answer as
/// {"code", "message", "data"}; code 0 is success.
/// </summary>
public sealed class ApiClient
{
    private const string DefaultBaseUrl = "https://api.app-site.example";
    private const string BaseUrlEnvironmentVariable = "SELRODOR_API_BASE_URL";
    private const string EmptyDataMessage = "服务端返回的数据为空。";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so the "code" field fills
    /// Code.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly string _baseUrl;
    // Follows the Windows proxy; the direct client is only used for the one retry below.
    private readonly HttpClient _httpClient = new() { Timeout = RequestTimeout };
    private readonly HttpClient _directHttpClient = new(new HttpClientHandler { UseProxy = false }) { Timeout = RequestTimeout };

    public ApiClient()
    {
        var baseUrl = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
        // Paths are appended with their leading slash, so trailing slashes are cut: a base ending
        // in "/" plus "/user/info" would otherwise give a double slash.
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/');
    }

    /// <summary>
    /// Read each time a request is built, so a change applies to later requests, the direct retry
    /// included.
    /// </summary>
    public string? BearerToken { get; set; }

    public Task<TResponse> GetAsync<TResponse>(string path, CancellationToken cancellationToken)
        => SendWrappedAsync<TResponse>(HttpMethod.Get, path, null, cancellationToken);

    /// <summary>
    /// Reads the body itself as the type, with no response wrapper.
    /// </summary>
    public async Task<TResponse> GetRawAsync<TResponse>(string path, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
        return await ReadBodyAsync<TResponse>(response, cancellationToken);
    }

    public Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken)
        => SendWrappedAsync<TResponse>(HttpMethod.Post, path, request, cancellationToken);

    public Task<TResponse> PutAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken)
        => SendWrappedAsync<TResponse>(HttpMethod.Put, path, request, cancellationToken);

    private async Task<TResponse> SendWrappedAsync<TResponse>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, path, body, cancellationToken);
        var envelope = await ReadBodyAsync<ApiResponse<TResponse>>(response, cancellationToken);
        // The code is checked before the data, so a failure message wins even when data came back.
        if (envelope.Code != 0)
        {
            throw new ApiException(envelope.Message ?? string.Empty);
        }

        // For a value-type TResponse a missing data field gives its default rather than this
        // exception.
        return envelope.Data ?? throw new ApiException(EmptyDataMessage);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Joined as text, so a path must start with "/" and may carry a query, as in
        // "/app/version?platform=windows".
        var uri = new Uri(_baseUrl + path);
        try
        {
            // A request message can be sent only once, so the retry builds a fresh one through
            // CreateRequest.
            return await _httpClient.SendAsync(CreateRequest(method, uri, body), cancellationToken);
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError && IsDeadLocalProxy(uri))
        {
            // Windows' proxy still points at the local port of a sing-box that is not running, so
            // the request is sent once more without any proxy.
            return await _directHttpClient.SendAsync(CreateRequest(method, uri, body), cancellationToken);
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, Uri uri, object? body)
    {
        var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(BearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
        }

        // The runtime type is serialised, not the declared one, so a derived type's extra
        // properties are sent too.
        if (body is not null)
        {
            // Serialised up front, so the request carries a Content-Length rather than a chunked body.
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonSerializerOptions), Encoding.UTF8, "application/json");
        }

        return request;
    }

    private static bool IsDeadLocalProxy(Uri uri)
    {
        var proxy = HttpClient.DefaultProxy;
        // With no proxy for this URI, or a proxy that is not loopback, the original exception
        // propagates.
        if (proxy.IsBypassed(uri) || proxy.GetProxy(uri) is not { IsLoopback: true } proxyUri)
        {
            return false;
        }

        // Any TCP listener on the proxy's port counts as alive, whatever address it is bound to;
        // with nothing on port 32081, for example, the direct retry runs.
        return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == proxyUri.Port);
    }

    private static async Task<T> ReadBodyAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Checked before EnsureSuccessStatusCode, so a 401 becomes a flagged ApiException rather
        // than an HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new ApiException("登录已失效，请重新登录。", isAuthorizationFailure: true);
        }

        response.EnsureSuccessStatusCode();
        // A body of JSON null gives the empty-data ApiException.
        return await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions, cancellationToken)
               ?? throw new ApiException(EmptyDataMessage);
    }

    private sealed class ApiResponse<T>
    {
        /// <summary>
        /// A body with no "code" field leaves this at 0 and is taken as success.
        /// </summary>
        public int Code { get; set; }

        public string? Message { get; set; }

        public T? Data { get; set; }
    }
}
