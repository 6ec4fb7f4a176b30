using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using myTube.Playback.Handlers;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.Web.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the video site stand-in once, maps www.youtube.com to it and gives the app a fresh local folder;
/// also the helpers the tests share.</summary>
public static class TestHost
{
    static readonly object gate = new object();

    public static VideoServer.Server Server;

    public static void Start()
    {
        lock (gate)
        {
            if (Server != null)
            {
                return;
            }
            var server = new VideoServer.Server();
            HostMap.Set("www.youtube.com", "127.0.0.1:" + server.Start());
            ApplicationData.LocalFolderPath = Directory.CreateTempSubdirectory("playback-tests").FullName;
            Server = server;
        }
    }

    static readonly TimeSpan uiTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Runs f on the UI dispatcher; fails after 30 s.</summary>
    public static Task Ui(Func<Task> f) => Window.Current.Dispatcher.RunTaskAsync(f).WaitAsync(uiTimeout);

    public static Task<T> Ui<T>(Func<Task<T>> f) => Window.Current.Dispatcher.RunAsync(f).WaitAsync(uiTimeout);

    /// <summary>Polls until the condition holds or ms pass, then asserts it.</summary>
    public static async Task Until(Func<bool> condition, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.ElapsedMilliseconds < ms)
        {
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    /// <summary>Runs f and returns what escaped to the UI thread meanwhile (the platform would end the app there).</summary>
    public static async Task<string> Unhandled(Func<Task> f)
    {
        var error = Console.Error;
        var escaped = new StringWriter();
        Console.SetError(escaped);
        try
        {
            await f();
            await Task.Delay(200);
        }
        finally
        {
            Console.SetError(error);
        }
        return escaped.ToString();
    }

    /// <summary>Hosts the handler in a fresh container laid out at 1280x720, as the app does. Call on the UI thread.</summary>
    public static async Task<myTubeHandlerContainer> HostAsync(IVideoHandler handler)
    {
        Start();
        var c = new myTubeHandlerContainer();
        Window.Current.Content = c;
        await c.Register();
        c.Arrange(new Rect(0, 0, 1280, 720));
        await c.SetCurrentVideoHandler(handler);
        return c;
    }
}
