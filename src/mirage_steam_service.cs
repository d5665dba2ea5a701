/*
 * Tracks one cancellable download and reports its outcome through a protocol writer. It also sets
 * an HTTP proxy policy for Steam networking from environment variables. DownloadOperation owns a
 * cancellation source. Pause and Cancel both trip that source but record different reasons, and
 * RunAsync turns the recorded reason into an error code once the action returns or throws.
 * SteamProxyPolicy checks the proxy address once, when Current is initialised. When the policy is
 * enabled, it limits SteamKit2 to WebSocket and sends HTTP handlers through a proxy that is never
 * bypassed.
 */
namespace MirageSteamService;

internal sealed class DownloadOperation : IDisposable
{
    private readonly CancellationTokenSource cancellation = new();
    private readonly object gate = new();
    private bool disposed;
    private string? stopReason;

    public string Destination { get; }
    public CancellationToken Token { get; }
    public Task Task { get; set; } = Task.CompletedTask;

    public DownloadOperation(string destination)
    {
        Destination = destination;
        Token = cancellation.Token;
    }

    public void Pause() => Stop("paused");

    public void Cancel() => Stop("cancelled");

    private void Stop(string reason)
    {
        lock (gate)
        {
            // After Dispose the source is gone, so Stop returns instead of calling Cancel on a
            // disposed source.
            if (disposed)
            {
                return;
            }

            // The cancelled reason sticks: if Cancel runs and then Pause, the outcome is still
            // reported as BUSY, not DOWNLOAD_PAUSED.
            if (stopReason != "cancelled")
            {
                stopReason = reason;
            }

            try
            {
                cancellation.Cancel();
            }
            catch (AggregateException)
            {
                // A registered callback cannot prevent the worker from observing cancellation.
            }
        }
    }

    public async Task RunAsync(
        string taskId,
        Func<CancellationToken, Task<WorkshopDownloader.DownloadResult>> action,
        ProtocolWriter writer,
        Action release)
    {
        try
        {
            var result = await action(Token).ConfigureAwait(false);
            // The action may finish normally even though a stop was requested. Checking the token
            // here turns that result into the paused or cancelled error instead of
            // download_complete.
            if (Token.IsCancellationRequested)
            {
                if (stopReason == "cancelled")
                {
                    await writer.SendErrorAsync(taskId, "BUSY", "download cancelled").ConfigureAwait(false);
                }
                else if (stopReason == "paused")
                {
                    await writer.SendErrorAsync(taskId, "DOWNLOAD_PAUSED", "download paused").ConfigureAwait(false);
                }
                return;
            }

            await writer.SendJsonAsync(new
            {
                task_id = taskId,
                type = "download_complete",
                files = result.Files,
                changed_files = result.ChangedFiles,
                reused_bytes = result.ReusedBytes,
                changed_bytes = result.ChangedBytes,
                observed_total_bytes = result.ObservedTotalBytes,
            }).ConfigureAwait(false);
        }
        catch (WorkshopDownloadException exception)
        {
            // Exception messages go through Sanitize before they reach the writer.
            await writer.SendErrorAsync(taskId, exception.Code, SteamAccountFlow.Sanitize(exception.Message))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (Token.IsCancellationRequested)
        {
            // Any reason other than cancelled is reported as DOWNLOAD_PAUSED.
            var code = stopReason == "cancelled" ? "BUSY" : "DOWNLOAD_PAUSED";
            var message = stopReason == "cancelled" ? "download cancelled" : "download paused";
            await writer.SendErrorAsync(taskId, code, message).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await writer.SendErrorAsync(taskId, "INTERNAL_DOWNLOAD_ERROR", SteamAccountFlow.Sanitize(exception.Message))
                .ConfigureAwait(false);
        }
        finally
        {
            // Release runs on every path, after the completion or error message has been awaited,
            // even if sending that message throws.
            release();
        }
    }

    public void Dispose()
    {
        // The shared lock makes disposal happen only once and keeps it from overlapping a Stop
        // call.
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            cancellation.Dispose();
        }
    }
}

internal sealed class SteamProxyPolicy
{
    internal static readonly SteamProxyPolicy Current = FromEnvironment();
    private readonly System.Net.IWebProxy? proxy;

    internal bool Enabled { get; }

    internal SteamProxyPolicy(bool enabled, string? address)
    {
        Enabled = enabled;
        if (!enabled)
        {
            return;
        }
        if (!Uri.TryCreate(address, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != "http" ||
            string.IsNullOrEmpty(endpoint.Host) ||
            endpoint.Port is < 1 or > 65535 ||
            !string.IsNullOrEmpty(endpoint.UserInfo) ||
            endpoint.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(endpoint.Query) ||
            !string.IsNullOrEmpty(endpoint.Fragment))
        {
            throw new InvalidOperationException("Invalid HTTP proxy configuration; direct connections are disabled.");
        }
        proxy = new RequiredProxy(endpoint);
    }

    private static SteamProxyPolicy FromEnvironment()
    {
        var mode = Environment.GetEnvironmentVariable("MIRAGE_HTTP_PROXY_ENABLED");
        // An unset variable means the proxy is disabled. Any value other than 0 or 1 stops
        // startup.
        if (mode is not null and not "0" and not "1")
        {
            throw new InvalidOperationException("Invalid HTTP proxy mode; refusing to start Steam networking.");
        }
        return new SteamProxyPolicy(mode == "1", Environment.GetEnvironmentVariable("MIRAGE_HTTP_PROXY_URL"));
    }

    internal void Configure(SteamKit2.ISteamConfigurationBuilder builder)
    {
        if (Enabled)
        {
            // When the proxy is enabled, SteamKit2 may use only WebSocket connections.
            builder.WithProtocolTypes(SteamKit2.ProtocolTypes.WebSocket);
        }
    }

    internal void Apply(System.Net.Http.SocketsHttpHandler handler)
    {
        // When the policy is disabled, the handler's proxy settings are left as they are.
        if (!Enabled)
        {
            return;
        }
        handler.UseProxy = true;
        handler.Proxy = proxy;
    }

    internal void Apply(System.Net.Http.HttpClientHandler handler)
    {
        if (!Enabled)
        {
            return;
        }
        handler.UseProxy = true;
        handler.Proxy = proxy;
    }

    private sealed class RequiredProxy : System.Net.IWebProxy
    {
        private readonly Uri endpoint;

        public RequiredProxy(Uri endpoint)
        {
            this.endpoint = endpoint;
        }

        public System.Net.ICredentials? Credentials { get; set; }

        /// <summary>
        /// Every destination maps to the configured endpoint, and IsBypassed always returns false,
        /// so no host is reached directly.
        /// </summary>
        public Uri? GetProxy(Uri destination) => endpoint;

        public bool IsBypassed(Uri host) => false;
    }
}
