using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace selrodor.Api;

/// <summary>
/// Turns connection, DNS, TLS and time-out failures into a short message for the user. Any other
/// exception is not a network failure and gets no message here.
/// </summary>
public static class NetworkErrorMessages
{
    private const string TimeoutMessage = "网络请求超时，请检查网络后重试。";
    private const string DnsMessage = "无法解析服务器地址，请检查网络或 DNS 设置。";
    private const string ConnectionMessage = "无法连接到服务器，请检查网络后重试。";
    private const string TlsMessage = "安全连接失败，请检查系统时间或网络环境后重试。";

    public static bool TryGetUserMessage(Exception exception, out string message)
    {
        message = string.Empty;
        // The inner exceptions are walked too, since HttpClient wraps the socket or TLS error.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            var found = current switch
            {
                TaskCanceledException or TimeoutException => TimeoutMessage,
                AuthenticationException => TlsMessage,
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData } => DnsMessage,
                SocketException => ConnectionMessage,
                HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => DnsMessage,
                HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => TlsMessage,
                HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError } => ConnectionMessage,
                _ => null,
            };

            if (found is not null)
            {
                message = found;
                return true;
            }
        }

        return false;
    }

    public static string GetUserMessageOrDefault(Exception exception, string defaultMessage)
        => TryGetUserMessage(exception, out var message) ? message : defaultMessage;
}
