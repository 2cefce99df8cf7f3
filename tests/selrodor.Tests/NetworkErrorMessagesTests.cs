/*
 * Checks how NetworkErrorMessages maps exceptions to short user messages. Transport failures (name
 * resolution, refused connection, TLS and timeout) return true with a message that contains the
 * expected fragment, and GetUserMessageOrDefault must return that same message. An HTTP status
 * failure or an ApiException returns false, and the caller's default is used instead.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using selrodor.Api;
using Xunit;

namespace selrodor.Tests;

public class NetworkErrorMessagesTests
{
    /// <summary>
    /// The last case wraps a TryAgain SocketException in an unrelated InvalidOperationException, so
    /// the lookup must search inner exceptions and not only the outer type.
    /// </summary>
    public static TheoryData<Exception, string> NetworkFailures => new()
    {
        { new HttpRequestException(HttpRequestError.NameResolutionError, "no such host", new SocketException((int)SocketError.HostNotFound)), "无法解析服务器地址" },
        { new HttpRequestException(HttpRequestError.ConnectionError, "refused", new SocketException((int)SocketError.ConnectionRefused)), "无法连接到服务器" },
        { new HttpRequestException(HttpRequestError.SecureConnectionError, "ssl", new AuthenticationException("bad certificate")), "安全连接失败" },
        { new TaskCanceledException("timeout", new TimeoutException()), "网络请求超时" },
        { new InvalidOperationException("outer", new SocketException((int)SocketError.TryAgain)), "无法解析服务器地址" },
    };

    [Theory]
    [MemberData(nameof(NetworkFailures))]
    public void NetworkFailuresGetAShortMessage(Exception exception, string expected)
    {
        Assert.True(NetworkErrorMessages.TryGetUserMessage(exception, out var message));
        Assert.Contains(expected, message);
        // Both entry points must agree, so the default argument is never returned for a recognised
        // failure.
        Assert.Equal(message, NetworkErrorMessages.GetUserMessageOrDefault(exception, "默认"));
    }

    [Fact]
    public void OtherFailuresAreLeftToTheCaller()
    {
        // A 500 status is an answer from the server, not a transport failure, so it gets no
        // network message.
        var exception = new HttpRequestException("Response status code does not indicate success: 500.", null, System.Net.HttpStatusCode.InternalServerError);

        Assert.False(NetworkErrorMessages.TryGetUserMessage(exception, out _));
        Assert.False(NetworkErrorMessages.TryGetUserMessage(new ApiException("余额不足"), out _));
        Assert.Equal("默认", NetworkErrorMessages.GetUserMessageOrDefault(exception, "默认"));
    }
}
