/*
 * Bridges a browser extension to the desktop window. The message is parsed into a NativeJob, saved
 * on disk as a job file and handed to a new instance of the program, and the host returns after a
 * single reply. Parsing requires a url, fills in defaults for operation and quality, and copies
 * only a few listed headers. Reads and replies use the same 4-byte little-endian framing. Any
 * failure is logged through StartupDiagnostics and answered with an error reply and exit code 1.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DalsaTia;

/// <summary>A job the browser extension hands to the window through a file passed with --job.</summary>
internal sealed record NativeJob(string Url, string Operation, string Quality, Dictionary<string, string> Headers);

/// <summary>
/// The program started by a browser as its native messaging host: it reads one message (a 4-byte
/// little-endian length, then UTF-8 JSON), writes it as a job file, starts the program with
/// --job FILE and answers one message.
/// </summary>
internal static class NativeHost
{
    /// <summary>
    /// Only these headers are copied from the message into the job, and the dictionary keys use
    /// this exact casing whatever casing the message used.
    /// </summary>
    private static readonly string[] ForwardedHeaders = ["Cookie", "Referer", "User-Agent"];

    public static string JobsDir => Path.Combine(AppSettings.AppDataDir, "jobs");

    /// <summary>
    /// Any argument beginning with the extension-origin scheme, compared ignoring case, marks a
    /// host launch.
    /// </summary>
    public static bool IsNativeHostLaunch(string[] args)
        => args.Any(arg => arg.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase));

    public static Task<int> RunAsync()
        => RunAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(), JobsDir, StartJobWindow);

    /// <summary>
    /// The streams, jobs folder and launcher are parameters, so the exchange can run without the
    /// console or a real process; the parameterless overload binds console I/O, JobsDir and
    /// StartJobWindow.
    /// </summary>
    internal static async Task<int> RunAsync(Stream input, Stream output, string jobsDir, Action<string> startJob)
    {
        try
        {
            var job = ReadJob(await ReadMessageAsync(input));
            Directory.CreateDirectory(jobsDir);
            // A UTC timestamp to the millisecond plus a GUID gives names that sort by arrival and
            // still differ when two messages arrive in the same millisecond.
            var path = Path.Combine(jobsDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(job), Encoding.UTF8);
            // The file is fully written before the window is started. The ok reply is sent only
            // after the start call returns, so a launch failure produces an error reply instead.
            startJob(path);
            await WriteMessageAsync(output, new { ok = true });
            return 0;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.ReportFatal(ex);
            // Malformed JSON, a missing url, a short read and a failed launch all end here, with
            // the exception text as the error.
            await WriteMessageAsync(output, new { ok = false, error = ex.Message });
            return 1;
        }
    }

    private static async Task<byte[]> ReadMessageAsync(Stream input)
    {
        var header = new byte[4];
        await input.ReadExactlyAsync(header);
        // The header holds the body length in little-endian order, and ReadExactlyAsync throws if
        // the stream ends before that many bytes arrive.
        var message = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await input.ReadExactlyAsync(message);
        return message;
    }

    private static NativeJob ReadJob(byte[] message)
    {
        using var document = JsonDocument.Parse(message);
        var root = document.RootElement;
        var url = Text(root, "url");
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidDataException("The message has no url.");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("headers", out var headersElement) && headersElement.ValueKind == JsonValueKind.Object)
            foreach (var name in ForwardedHeaders)
                if (Text(headersElement, name) is { Length: > 0 } value)
                    headers[name] = value;
        // Example: {"URL":" a ","headers":{"cookie":"x","Accept":"y"}} gives Url "a", Operation
        // "media", Quality "best" and headers {Cookie:"x"}. An empty-string operation stays empty,
        // because only a missing or non-string value falls back to the default.
        return new NativeJob(url.Trim(), Text(root, "operation") ?? "media", Text(root, "quality") ?? "best", headers);
    }

    /// <summary>
    /// Returns the first string-valued property whose name matches ignoring case, or null;
    /// properties of other kinds are skipped, and a non-object element makes EnumerateObject throw.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.EnumerateObject()
            .Where(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
            .Select(property => property.Value.GetString())
            .FirstOrDefault();

    private static async Task WriteMessageAsync(Stream output, object answer)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(answer);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await output.WriteAsync(header);
        await output.WriteAsync(body);
        // Flushing makes the framed reply reach the browser before the method returns.
        await output.FlushAsync();
    }

    private static void StartJobWindow(string jobPath)
    {
        var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true };
        startInfo.ArgumentList.Add("--job");
        startInfo.ArgumentList.Add(jobPath);
        Process.Start(startInfo);
    }
}
