/*
 * Fetches one Workshop item. It asks the Web API's GetPublishedFileDetails for the item's
 * metadata, downloads the whole file from file_url into memory, and writes it under `destination`
 * unless an identical file is already there. The metadata call and the file download use two
 * separate HttpClients, and SteamProxyPolicy.Current is applied to both handlers. The returned
 * DownloadResult says whether the file was written or reused.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MirageSteamService;

internal sealed class WorkshopDownloadException(string code, string message) : Exception(message)
{
    /// <summary>
    /// A machine-readable code such as ITEM_NOT_FOUND, kept apart from the message text.
    /// </summary>
    public string Code { get; } = code;
}

internal sealed class WorkshopDownloader
{
    private readonly HttpClient api;
    private readonly HttpClient files;

    /// <summary>
    /// Files is always 1 here, and ObservedTotalBytes equals ReusedBytes plus ChangedBytes.
    /// </summary>
    internal sealed record DownloadResult(int Files, int ChangedFiles, long ReusedBytes, long ChangedBytes, long ObservedTotalBytes);

    public WorkshopDownloader(Uri webApi)
    {
        var apiHandler = new HttpClientHandler();
        SteamProxyPolicy.Current.Apply(apiHandler);
        // The relative endpoint path is resolved against this base address, so the base needs its
        // trailing slash; without it, the base's last path segment would be replaced.
        api = new HttpClient(apiHandler) { BaseAddress = webApi };
        var filesHandler = new SocketsHttpHandler();
        SteamProxyPolicy.Current.Apply(filesHandler);
        // No base address is set, because file_url is an absolute URL.
        files = new HttpClient(filesHandler);
    }

    public async Task<DownloadResult> DownloadAsync(string publishedFileId, string destination, CancellationToken token)
    {
        using var response = await api.PostAsync(
            "ISteamRemoteStorage/GetPublishedFileDetails/v1/",
            new FormUrlEncodedContent([new("itemcount", "1"), new("publishedfileids[0]", publishedFileId)]),
            token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var details = await response.Content.ReadFromJsonAsync<JsonElement>(token).ConfigureAwait(false);
        // Only one id is requested, so only the first entry is read.
        var item = details.GetProperty("response").GetProperty("publishedfiledetails")[0];
        // A result of 1 means the item exists; any other value is reported as not found.
        if (item.GetProperty("result").GetInt32() != 1)
        {
            throw new WorkshopDownloadException("ITEM_NOT_FOUND", $"workshop item {publishedFileId} was not found");
        }

        var bytes = await files.GetByteArrayAsync(item.GetProperty("file_url").GetString(), token).ConfigureAwait(false);
        Directory.CreateDirectory(destination);
        // Path.GetFileName drops any directory part of the reported name, so the file lands
        // directly in `destination`.
        var path = Path.Combine(destination, Path.GetFileName(item.GetProperty("filename").GetString()!));
        // For example, if item 1's three bytes "one" are already there, the result is (1, 0, 3, 0,
        // 3) and nothing is written.
        if (File.Exists(path) && (await File.ReadAllBytesAsync(path, token).ConfigureAwait(false)).AsSpan().SequenceEqual(bytes))
        {
            return new DownloadResult(1, 0, bytes.Length, 0, bytes.Length);
        }

        await File.WriteAllBytesAsync(path, bytes, token).ConfigureAwait(false);
        return new DownloadResult(1, 1, 0, bytes.Length, bytes.Length);
    }
}
