/*
 * Checks how browser names for cookie import are cleaned up. It also checks the rule that extra
 * YouTube player clients are appended to the arguments only when cookies are supplied.
 */
using DalsaTia;
using Xunit;

namespace DalsaTia.Tests;

public class RequestOptionsTests
{
    /// <summary>
    /// Names are trimmed and lower-cased, and an unlisted name or null becomes empty.
    /// </summary>
    [Theory]
    [InlineData(" Chrome ", "chrome")]
    [InlineData("Microsoft-Edge ", "")]
    [InlineData(null, "")]
    public void Normalize_keeps_known_browsers_and_drops_the_rest(string? name, string expected)
    {
        Assert.Equal(expected, BrowserCookieSource.Normalize(name));
    }

    [Fact]
    public void Resolve_keeps_a_named_browser()
    {
        Assert.Equal("firefox", BrowserCookieSource.Resolve("Firefox"));
    }

    /// <summary>
    /// Any of three cookie sources counts: a browser, a cookies file or a Cookie header. Skip(4)
    /// shows that the two new arguments land after the URL.
    /// </summary>
    [Theory]
    [InlineData("--cookies-from-browser", "chrome")]
    [InlineData("--cookies", "cookies.txt")]
    [InlineData("--add-headers", "Cookie: SID=1")]
    public void Authenticated_clients_are_added_when_cookies_are_passed(string option, string value)
    {
        var args = new List<string> { option, value, "--", "https://www.youtube.com/watch?v=x" };

        YouTubeRequestOptions.AddAuthenticatedClients(args);

        Assert.Equal(["--extractor-args", "youtube:player_client=default,web_safari"], args.Skip(4));
    }

    [Fact]
    public void No_clients_are_added_without_cookies()
    {
        // A header that is not Cookie does not count, so the list keeps its four items.
        var args = new List<string> { "--add-headers", "Referer: https://example.org/", "--", "https://www.youtube.com/watch?v=x" };

        YouTubeRequestOptions.AddAuthenticatedClients(args);

        Assert.Equal(4, args.Count);
    }
}
