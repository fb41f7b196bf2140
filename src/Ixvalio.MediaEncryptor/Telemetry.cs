using System.Net;
using System.Text.Json;
using Ixvalio.MediaEncryptor.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Ixvalio.MediaEncryptor;

/// <summary>Crash and usage telemetry.</summary>
public static class Telemetry
{
    private const string ErrorsUrl = "https://telemetry.visioforge.org/api/2/store/";

    private const string ErrorsAuth =
        "Sentry sentry_version=7, sentry_key=<sentry-key>, " +
        "sentry_client=ixvalio-media-encryptor/1";

    private const string UsageUrl = "https://analytics.visioforge.org/api/v0/events";
    private const string UsageKey = "<usage-app-key>";

    private const string Build =
#if RELEASE
        "release";
#else
        "debug";
#endif

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromHours(1);
    private static readonly object SessionLock = new();
    private static DateTime _lastEvent;
    private static string _sessionId = "";

    /// <summary>At most this many error events go out per app run.</summary>
    private const int MaxErrorsPerRun = 20;

    private static int _errors;
    private static readonly Queue<(DateTime At, string Page)> Pages = new();
    private const int MaxPages = 10;
    private static string _os = "", _osVersion = "", _model = "", _version = "", _buildNumber = "";
    private static string _pending = "";

    /// <summary>Registers the hooks.</summary>
    public static void Start(Application app)
    {
        try
        {
            _os = DeviceInfo.Current.Platform.ToString();
            _osVersion = DeviceInfo.Current.VersionString;
            _model = DeviceInfo.Current.Model;
            _version = AppInfo.Current.VersionString;
            _buildNumber = AppInfo.Current.BuildString;
            _pending = Path.Combine(FileSystem.Current.CacheDirectory, "pending-error.json");

            AppDomain.CurrentDomain.UnhandledException +=
                static (_, e) => Crashed(e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException +=
                static (_, e) => Error(e.Exception, "task");

            app.PageAppearing += static (_, page) =>
            {
                lock (Pages)
                {
                    Pages.Enqueue((DateTime.UtcNow, page.GetType().Name));
                    if (Pages.Count > MaxPages) Pages.Dequeue();
                }
            };

            SendPending();
            Track("app_started", ("pro", Purchases.IsPro ? "yes" : "no"));
        }
        catch (Exception)
        {
            // telemetry must never take the app down
        }

        try
        {
            VisioForge.Core.VisioForgeX.Debug_Telemetry = AppSettings.SendReports;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Reports a handled failure.</summary>
    /// <remarks>
    /// Cancellations and cryptographic failures are not reported.
    /// </remarks>
    public static void Error(Exception ex, string where)
    {
        var inner = ex is AggregateException agg
            ? agg.Flatten().InnerExceptions
            : [ex];
        if (inner.Count > 0 && inner.All(e => e is OperationCanceledException
            or System.Security.Cryptography.CryptographicException))
            return;

        Send(() => ErrorEvent(ex, where, false));
    }

    /// <summary>Reports a handled failure that has no exception to carry.</summary>
    public static void Error(string where)
        => Send(() => ErrorEvent(null, where, false));

    /// <summary>Sends a product-analytics event.</summary>
    public static void Track(string name, params (string Key, object Value)[] props)
    {
        if (!AppSettings.SendReports) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await PostAsync(UsageUrl, UsageEvent(name, props),
                    request => request.Headers.Add("App-Key", UsageKey));
            }
            catch (Exception)
            {
                // telemetry must never take the app down
            }
        });
    }

    /// <summary>File-size buckets, so per-size outcomes stay query-able without raw byte counts.</summary>
    public static string SizeBucket(long bytes)
        => bytes < 10L << 20 ? "<10MB"
            : bytes < 100L << 20 ? "10-100MB"
            : bytes < 1L << 30 ? "100MB-1GB"
            : bytes < 4L << 30 ? "1-4GB"
            : ">4GB";

    /// <summary>Duration buckets, so per-length outcomes stay query-able without raw durations.</summary>
    public static string DurationBucket(TimeSpan duration)
        => duration.TotalMinutes is <= 0 ? "none"
            : duration.TotalMinutes < 1 ? "<1min"
            : duration.TotalMinutes < 5 ? "1-5min"
            : duration.TotalMinutes < 30 ? "5-30min"
            : duration.TotalMinutes < 60 ? "30-60min"
            : ">1h";

    private static void Send(Func<byte[]> build)
    {
        if (!AppSettings.SendReports) return;
        if (Interlocked.Increment(ref _errors) > MaxErrorsPerRun) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await PostAsync(ErrorsUrl, build(),
                    request => request.Headers.Add("X-Sentry-Auth", ErrorsAuth));
            }
            catch (Exception)
            {
                // telemetry must never take the app down
            }
        });
    }

    public static void Crashed(Exception? ex)
    {
        try
        {
            if (ex is not null && AppSettings.SendReports && _pending.Length > 0)
                File.WriteAllBytes(_pending, ErrorEvent(ex, "unhandled", true));
        }
        catch (Exception)
        {
        }
    }

    private static void SendPending()
    {
        if (!File.Exists(_pending)) return;
        if (!AppSettings.SendReports)
        {
            File.Delete(_pending);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var body = await File.ReadAllBytesAsync(_pending);
                var status = (int)await PostAsync(ErrorsUrl, body,
                    request => request.Headers.Add("X-Sentry-Auth", ErrorsAuth));
                // Delivered, or rejected for good; otherwise kept for the next start.
                if (status < 500 && status != 408 && status != 429) File.Delete(_pending);
            }
            catch (Exception)
            {
                // telemetry must never take the app down
            }
        });
    }

    private static async Task<HttpStatusCode> PostAsync(string url, byte[] body,
        Action<HttpRequestMessage> auth)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new("application/json");
        auth(request);
        using var response = await Http.SendAsync(request);
        return response.StatusCode;
    }

    private static byte[] ErrorEvent(Exception? ex, string where, bool fatal)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("event_id", Guid.NewGuid().ToString("N"));
            json.WriteString("timestamp", DateTime.UtcNow);
            json.WriteString("platform", "csharp");
            json.WriteString("level", fatal ? "fatal" : "error");
            json.WriteString("release", $"ixvalio-media-encryptor@{_version}+{_buildNumber}");
            json.WriteString("environment", Build);

            json.WriteStartObject("tags");
            json.WriteString("handled", fatal ? "no" : "yes");
            json.WriteString("where", where);
            json.WriteString("language", System.Globalization.CultureInfo.CurrentUICulture.Name);
            json.WriteEndObject();

            json.WriteStartObject("contexts");
            json.WriteStartObject("os");
            json.WriteString("name", _os);
            json.WriteString("version", _osVersion);
            json.WriteEndObject();
            json.WriteStartObject("device");
            json.WriteString("model", _model);
            json.WriteEndObject();
            json.WriteStartObject("app");
            json.WriteString("app_version", _version);
            json.WriteString("app_build", _buildNumber);
            json.WriteEndObject();
            json.WriteEndObject();

            if (ex is not null) ErrorReport.WriteException(json, ex);
            else json.WriteString("message", $"{where}: pipeline error");

            json.WriteStartObject("breadcrumbs");
            json.WriteStartArray("values");
            lock (Pages)
            {
                foreach (var (at, page) in Pages)
                {
                    json.WriteStartObject();
                    json.WriteString("timestamp", at);
                    json.WriteString("category", "navigation");
                    json.WriteString("message", page);
                    json.WriteEndObject();
                }
            }
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteEndObject();
        }

        return stream.ToArray();
    }

    private static string Session()
    {
        lock (SessionLock)
        {
            var now = DateTime.UtcNow;
            if (now - _lastEvent > SessionTimeout)
                _sessionId = new DateTimeOffset(now).ToUnixTimeSeconds()
                                 .ToString(System.Globalization.CultureInfo.InvariantCulture)
                             + Random.Shared.Next(10000000, 100000000)
                                 .ToString(System.Globalization.CultureInfo.InvariantCulture);
            _lastEvent = now;
            return _sessionId;
        }
    }

    /// <summary>
    /// A one-event batch for the usage endpoint.
    /// Events share a session until an hour of inactivity.
    /// </summary>
    private static byte[] UsageEvent(string name, (string Key, object Value)[] props)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartArray();
            json.WriteStartObject();
            json.WriteString("timestamp", DateTime.UtcNow);
            json.WriteString("sessionId", Session());
            json.WriteString("eventName", name);

            json.WriteStartObject("systemProps");
            json.WriteBoolean("isDebug", Build == "debug");
            json.WriteString("osName", _os);
            json.WriteString("osVersion", _osVersion);
            json.WriteString("locale", System.Globalization.CultureInfo.CurrentUICulture.Name);
            json.WriteString("appVersion", _version);
            json.WriteString("appBuildNumber", _buildNumber);
            json.WriteString("sdkVersion", "ixvalio-media-encryptor@1");
            json.WriteEndObject();

            json.WriteStartObject("props");
            foreach (var (key, value) in props)
            {
                if (value is int count) json.WriteNumber(key, count);
                else json.WriteString(key, value.ToString());
            }
            json.WriteEndObject();

            json.WriteEndObject();
            json.WriteEndArray();
        }

        return stream.ToArray();
    }
}
