/*
 * Reads one JSON command per line from standard input and writes JSON replies to standard output,
 * until input ends. A "download" command starts a DownloadOperation in the background and stores
 * it in `running` under its task id; its completion callback removes the entry and disposes the
 * operation. "pause" and "cancel" look the operation up by task id. A bad line is answered with an
 * INVALID_REQUEST error and reading goes on. Once input is closed, the program waits for every
 * operation still registered before it exits.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace MirageSteamService;

internal static class Program
{
    private static async Task Main()
    {
        var downloader = new WorkshopDownloader(
            new Uri(Environment.GetEnvironmentVariable("MIRAGE_STEAM_WEB_API_URL") ?? "https://api.steampowered.com/"));
        var writer = new ProtocolWriter();
        var running = new ConcurrentDictionary<string, DownloadOperation>();
        while (await Console.In.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            // Reset for each line, so a line that fails before task_id is read is answered with an
            // empty task id.
            var taskId = "";
            try
            {
                var command = JsonSerializer.Deserialize<JsonElement>(line);
                taskId = command.GetProperty("task_id").GetString()!;
                switch (command.GetProperty("type").GetString())
                {
                    // A second download under a task id that is still running gets BUSY, and the
                    // first operation is left alone.
                    case "download" when running.ContainsKey(taskId):
                        await writer.SendErrorAsync(taskId, "BUSY", "download already running").ConfigureAwait(false);
                        break;
                    case "download":
                        var publishedFileId = command.GetProperty("published_file_id").GetString()!;
                        var operation = new DownloadOperation(command.GetProperty("destination").GetString()!);
                        // The operation is registered before it starts, so a pause or cancel on
                        // the very next line finds it.
                        running[taskId] = operation;
                        // The task is stored, not awaited, so the loop keeps reading commands
                        // while downloads run.
                        operation.Task = operation.RunAsync(
                            taskId,
                            token => downloader.DownloadAsync(publishedFileId, operation.Destination, token),
                            writer,
                            () => { running.TryRemove(taskId, out _); operation.Dispose(); });
                        break;
                    case "pause":
                        // A pause or cancel for an unknown or finished task id does nothing and
                        // sends no reply.
                        running.GetValueOrDefault(taskId)?.Pause();
                        break;
                    case "cancel":
                        running.GetValueOrDefault(taskId)?.Cancel();
                        break;
                    default:
                        throw new InvalidOperationException("unknown command type");
                }
            }
            catch (Exception exception)
            {
                // Invalid JSON, a missing property and an unknown type all end up here, and the
                // service keeps reading.
                await writer.SendErrorAsync(taskId, "INVALID_REQUEST", exception.Message).ConfigureAwait(false);
            }
        }

        // Only operations still in `running` are awaited; finished ones have already removed
        // themselves.
        await Task.WhenAll(running.Values.Select(operation => operation.Task)).ConfigureAwait(false);
    }
}
