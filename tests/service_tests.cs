using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MirageSteamService.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string steamUrl;
    private readonly Process steam;

    public ServiceTests()
    {
        Directory.CreateDirectory(folder + "/1");
        File.WriteAllText(folder + "/1/one.txt", "one");
        Directory.CreateDirectory(folder + "/2");
        File.WriteAllBytes(folder + "/2/two.bin", new byte[20_000_000]);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        steamUrl = $"http://127.0.0.1:{port}/";
        steam = Start($"SteamStandIn.dll {port} {folder}", []);
        steam.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        steam.Kill();
        Directory.Delete(folder, true);
    }

    private Process Start(string arguments, Dictionary<string, string> environment)
    {
        var info = new ProcessStartInfo("dotnet", arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.Environment["MIRAGE_STEAM_WEB_API_URL"] = steamUrl;
        foreach (var (name, value) in environment)
        {
            info.Environment[name] = value;
        }
        return Process.Start(info)!;
    }

    private string Run(Dictionary<string, string> environment, params string[] commands)
    {
        using var service = Start("MirageSteamService.dll", environment);
        service.StandardInput.Write(string.Concat(commands.Select(command => command + "\n")));
        // Closing standard input ends the service's read loop, so ReadToEnd returns after the
        // service has waited for its downloads and exited.
        service.StandardInput.Close();
        return service.StandardOutput.ReadToEnd() + service.StandardError.ReadToEnd();
    }

    private string Download(string taskId, string item) =>
        $$"""{"type":"download","task_id":"{{taskId}}","published_file_id":"{{item}}","destination":"{{folder}}/out"}""";

    private static string Complete(string taskId, int changedFiles, int reusedBytes, int changedBytes) =>
        $$"""{"task_id":"{{taskId}}","type":"download_complete","files":1,"changed_files":{{changedFiles}},"reused_bytes":{{reusedBytes}},"changed_bytes":{{changedBytes}},"observed_total_bytes":{{reusedBytes + changedBytes}}}""";

    private static string Error(string taskId, string code, string message) =>
        $$"""{"task_id":"{{taskId}}","type":"error","code":"{{code}}","message":"{{message}}"}""" + "\n";

    [Fact]
    public void DownloadWritesChangedFilesAndReusesUnchangedOnes()
    {
        // The second run reuses the same out folder, so item 1 is found unchanged: 0 changed files
        // and 3 reused bytes.
        var first = Run([], Download("a", "1"), Download("b", "2"));
        var again = Run([], Download("a", "1"));

        Assert.Contains(Complete("a", 1, 0, 3), first);
        Assert.Contains(Complete("b", 1, 0, 20_000_000), first);
        Assert.Contains(Complete("a", 0, 3, 0), again);
        Assert.Equal("one", File.ReadAllText(folder + "/out/one.txt"));
    }

    [Fact]
    public void PauseAndCancelStopTheDownloadAndACancelIsNeverTurnedIntoAPause()
    {
        // The pause arrives while the 20 MB download is still running; Equal checks that the
        // paused error is the only output.
        var paused = Run([], Download("p", "2"), """{"type":"pause","task_id":"p"}""");
        var cancelled = Run(
            [], Download("c", "2"), Download("c", "2"), """{"type":"cancel","task_id":"c"}""", """{"type":"pause","task_id":"c"}""");

        Assert.Equal(Error("p", "DOWNLOAD_PAUSED", "download paused"), paused);
        Assert.Equal(Error("c", "BUSY", "download already running") + Error("c", "BUSY", "download cancelled"), cancelled);
    }

    [Fact]
    public void AMissingItemOrALineThatIsNoCommandIsAnsweredAndTheServiceGoesOn()
    {
        // "{}" has no task_id, so its error carries an empty task id; the download after it must
        // still complete.
        var output = Run([], Download("m", "3"), "{}", Download("a", "1"));

        Assert.Contains(Error("m", "ITEM_NOT_FOUND", "workshop item 3 was not found"), output);
        Assert.Contains("""{"task_id":"","type":"error","code":"INVALID_REQUEST",""", output);
        Assert.Contains(Complete("a", 1, 0, 3), output);
    }

    [Fact]
    public void TheProxySettingSendsSteamTrafficThroughTheProxyOrStopsTheStart()
    {
        var proxied = Run(
            new()
            {
                ["MIRAGE_HTTP_PROXY_ENABLED"] = "1",
                ["MIRAGE_HTTP_PROXY_URL"] = steamUrl,
                ["MIRAGE_STEAM_WEB_API_URL"] = "http://steam.invalid/",
            },
            Download("a", "1"));

        Assert.Contains(Complete("a", 1, 0, 3), proxied);
        // These runs send no commands; they check that a bad proxy URL or mode is reported in the
        // output.
        Assert.Contains(
            "Invalid HTTP proxy configuration",
            Run(new() { ["MIRAGE_HTTP_PROXY_ENABLED"] = "1", ["MIRAGE_HTTP_PROXY_URL"] = "https://127.0.0.1:1/" }));
        Assert.Contains("Invalid HTTP proxy mode", Run(new() { ["MIRAGE_HTTP_PROXY_ENABLED"] = "yes" }));
    }
}
