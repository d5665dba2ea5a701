// Stand-in for Steam's Web API and download server, which can't be reached here, and for an HTTP proxy
// to them: `SteamStandIn PORT FOLDER` serves FOLDER/<published file id>/<its one file>.
using System.Net;
using System.Text.Json;
using System.Web;

var listener = new HttpListener();
listener.Prefixes.Add($"http://*:{args[0]}/");
listener.Start();
Console.WriteLine($"Steam stand-in listening on port {args[0]}");
while (true)
{
    var context = await listener.GetContextAsync().ConfigureAwait(false);
    _ = Task.Run(() => ServeAsync(context.Request, context.Response));
}

async Task ServeAsync(HttpListenerRequest request, HttpListenerResponse response)
{
    var path = request.Url!.AbsolutePath;
    try
    {
        if (path.EndsWith("/ISteamRemoteStorage/GetPublishedFileDetails/v1/"))
        {
            var form = await new StreamReader(request.InputStream).ReadToEndAsync().ConfigureAwait(false);
            var id = HttpUtility.ParseQueryString(form)["publishedfileids[0]"]!;
            var item = Path.Combine(args[1], id);
            var name = Directory.Exists(item) ? Path.GetFileName(Directory.GetFiles(item)[0]) : null;
            object details = name is null
                ? new { result = 9 }
                : new { publishedfileid = id, result = 1, filename = name, file_url = $"http://{request.UserHostName}/ugc/{id}/{name}" };
            var body = new { response = new { result = 1, resultcount = 1, publishedfiledetails = new[] { details } } };
            await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body)).ConfigureAwait(false);
        }
        else
        {
            await using var file = File.OpenRead(Path.Combine(args[1], path["/ugc/".Length..]));
            response.ContentLength64 = file.Length;
            await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
        }

        response.Close();
    }
    catch (Exception)
    {
        // A client that dropped mid-file, or a file that isn't here.
        response.Abort();
    }
}
