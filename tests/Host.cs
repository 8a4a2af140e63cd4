using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AdServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

/// <summary>
/// The host's part in the tests: work on the phone's UI thread, and the stand-in ad server
/// (started once, reached through the HTTP proxy setting as a run reaches it through http_proxy).
/// </summary>
static class Host
{
    private static readonly Lazy<string> server = new Lazy<string>(() =>
    {
        var app = StandInAdServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    /// <summary>Points the process's HTTP proxy at the stand-in ad server.</summary>
    public static void UseAdServer()
    {
        HttpClient.DefaultProxy = new WebProxy(server.Value);
    }

    public static Task Ui(Action work)
    {
        return CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => work());
    }

    public static async Task<T> Read<T>(Func<T> read)
    {
        T value = default(T);
        await Ui(() => value = read());
        return value;
    }

    /// <summary>Waits for the task, failing the test after the given time.</summary>
    public static async Task Within(Task task, int seconds = 20)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
        {
            throw new TimeoutException("Nothing came within " + seconds + " s.");
        }
        await task;
    }

    /// <summary>
    /// A server that answers every request with the given body, in place of the stand-in ad
    /// server until disposed; Paths lists what it was asked for.
    /// </summary>
    public sealed class Reply : IDisposable
    {
        private readonly WebApplication app;

        public readonly ConcurrentQueue<string> Paths = new ConcurrentQueue<string>();

        public Reply(string body)
        {
            app = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();
            app.Run(context =>
            {
                Paths.Enqueue(context.Request.Path.Value);
                return context.Response.WriteAsync(body);
            });
            app.StartAsync().GetAwaiter().GetResult();
            HttpClient.DefaultProxy = new WebProxy(app.Urls.First());
        }

        public void Dispose()
        {
            UseAdServer();
            app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
