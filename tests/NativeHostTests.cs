/*
 * Drives NativeHost's message loop entirely in memory. A message is a 4-byte little-endian length
 * followed by UTF-8 JSON, and the reply must use the same framing. Instead of launching a process,
 * the start callback records the job file path in _started. That lets the tests read the job
 * NativeHost wrote into a temporary folder that belongs to this instance.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using DalsaTia;
using Xunit;

namespace DalsaTia.Tests;

public sealed class NativeHostTests : IDisposable
{
    private readonly string _jobsDir = Path.Combine(Path.GetTempPath(), "dalsatia-jobs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds every path handed to the launch callback, so an empty list means nothing was started.
    /// </summary>
    private readonly List<string> _started = new();

    public void Dispose()
    {
        if (Directory.Exists(_jobsDir))
            Directory.Delete(_jobsDir, true);
    }

    [Fact]
    public void Only_a_browser_extension_origin_is_a_native_host_launch()
    {
        Assert.True(NativeHost.IsNativeHostLaunch(["chrome-extension://abcdefghijklmnop/", "--parent-window=0"]));
        Assert.False(NativeHost.IsNativeHostLaunch(["--job", "job.json"]));
    }

    [Fact]
    public async Task A_message_becomes_a_job_file_and_starts_the_program_with_it()
    {
        var (code, answer) = await RunAsync("""
            {"url":"https://www.youtube.com/watch?v=x","operation":"part","quality":"720",
             "headers":{"cookie":"SID=1","Referer":"https://www.youtube.com/","Accept":"*/*"}}
            """);

        Assert.Equal(0, code);
        Assert.True(answer.GetProperty("ok").GetBoolean());
        var jobPath = Assert.Single(_started);
        Assert.Equal(_jobsDir, Path.GetDirectoryName(jobPath));
        var job = JsonSerializer.Deserialize<NativeJob>(File.ReadAllText(jobPath))!;
        Assert.Equal("https://www.youtube.com/watch?v=x", job.Url);
        Assert.Equal("part", job.Operation);
        Assert.Equal("720", job.Quality);
        // The lower-case "cookie" comes back as "Cookie", and only Cookie and Referer are kept, so
        // Accept is dropped.
        Assert.Equal(new Dictionary<string, string> { ["Cookie"] = "SID=1", ["Referer"] = "https://www.youtube.com/" }, job.Headers);
    }

    /// <summary>
    /// Cases: no url, a url of only spaces, text that is not JSON, and JSON that is not an object.
    /// </summary>
    [Theory]
    [InlineData("""{"operation":"media"}""")]
    [InlineData("""{"url":"  "}""")]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    public async Task A_message_without_a_link_is_refused_and_starts_nothing(string message)
    {
        var (code, answer) = await RunAsync(message);

        Assert.Equal(1, code);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrWhiteSpace(answer.GetProperty("error").GetString()));
        Assert.Empty(_started);
        // The folder may exist, but it must hold no job file.
        Assert.False(Directory.Exists(_jobsDir) && Directory.EnumerateFiles(_jobsDir).Any());
    }

    private async Task<(int Code, JsonElement Answer)> RunAsync(string message)
    {
        var body = Encoding.UTF8.GetBytes(message);
        var input = new MemoryStream();
        var header = new byte[4];
        // The prefix counts only the body bytes, not the 4 header bytes.
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        input.Write(header);
        input.Write(body);
        // Rewinds the stream so that NativeHost reads from the header onward.
        input.Position = 0;
        var output = new MemoryStream();

        var code = await NativeHost.RunAsync(input, output, _jobsDir, _started.Add);

        var written = output.ToArray();
        // The reply's prefix must equal the bytes after it; for example, a 20-byte reply makes a
        // 24-byte stream with prefix 20.
        Assert.Equal(written.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(written));
        // Clone makes an element that no longer depends on the parsed document.
        return (code, JsonDocument.Parse(written.AsMemory(4)).RootElement.Clone());
    }
}
