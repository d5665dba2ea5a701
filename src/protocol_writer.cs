/*
 * Serializes each reply as one JSON object on its own line of standard output.
 */
using System.Text.Json;

namespace MirageSteamService;

internal sealed class ProtocolWriter
{
    public Task SendJsonAsync(object message) => Console.Out.WriteLineAsync(JsonSerializer.Serialize(message));

    /// <summary>
    /// The anonymous type's property names become the JSON keys, in the order task_id, type, code,
    /// message.
    /// </summary>
    public Task SendErrorAsync(string taskId, string code, string message) =>
        SendJsonAsync(new { task_id = taskId, type = "error", code, message });
}
