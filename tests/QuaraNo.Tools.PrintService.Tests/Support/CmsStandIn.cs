/*
 * Starts the prebuilt CmsStandIn.dll from the repository's stubs folder as a child dotnet process
 * on a loopback port, and gathers every line it writes to stdout or stderr. Tests synchronise on
 * that log. The constructor returns only once the process reports that it listens. WaitFor and
 * Count search the gathered lines, Send and Posted talk to the process over HTTP, and Dispose
 * kills it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests.Support;

/// <summary>
/// Runs the CMS stand-in from stubs/ on a loopback port and keeps the lines it logs.
/// </summary>
public sealed class CmsStandIn : IDisposable
{
    public readonly int Port;
    public readonly string Files;
    private readonly Process process;
    /// <summary>
    /// Filled by the output callbacks on other threads, so every read and write locks on this list.
    /// </summary>
    private readonly List<string> lines = new();
    private static readonly HttpClient http = new();

    public CmsStandIn(int? port = null, string? files = null)
    {
        // Passing a port lets a new instance take over the port of a disposed one.
        Port = port ?? FreePort();
        Files = files ?? Directory.CreateTempSubdirectory("cms-files").FullName;
        // TrimEnd drops a trailing slash so that Parent and Name give the last two folders of the
        // test output path, and the same two folders are then looked up under the stub's bin
        // folder.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var dll = Path.Combine(RepoRoot, "stubs", "CmsStandIn", "bin", output.Parent!.Name, output.Name, "CmsStandIn.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { dll, "--urls", Url, "--files", Files })
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        // Reading starts only after both handlers are attached, so no early line goes uncollected.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Blocks until the process logs that it is listening, so Url can be used as soon as the
        // constructor returns.
        WaitFor("Now listening on");
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until one contains stubs; at the file-system
            // root Parent is null, and the next loop check throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public string Url => $"http://127.0.0.1:{Port}";

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port, which is read back and released.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public int Count(string text)
    {
        lock (lines) return lines.Count(l => l.Contains(text));
    }

    public string WaitFor(string text, int seconds = 30)
    {
        // Polls every 100 ms until the deadline and returns the first matching line, including one
        // logged before the call; on timeout it fails the test and prints the whole log.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            lock (lines)
            {
                var line = lines.FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
            }
            Thread.Sleep(100);
        }
        lock (lines) Assert.Fail($"stand-in never logged '{text}':\n{string.Join("\n", lines)}");
        return null!;
    }

    /// <summary>
    /// Blocks on the POST and throws if the reply has a non-success status.
    /// </summary>
    public void Send(string json) => http.PostAsync(Url + "/send", new StringContent(json)).Result.EnsureSuccessStatusCode();

    /// <summary>What the service last posted to the path, or null.</summary>
    public string? Posted(string path, int seconds = 30)
    {
        // Waits for the process to log the post before fetching it; any earlier matching line also
        // satisfies the wait.
        WaitFor("posted " + path, seconds);
        return http.GetStringAsync(Url + path).Result;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and WaitForExit returns only once it is gone,
        // which frees the port for a new instance.
        process.Kill(true);
        process.WaitForExit();
    }
}
