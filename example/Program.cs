/*
 * Runs one playback handler end to end from the command line. The first argument picks the handler
 * (default mediaplayer) and the second picks the video id. Main starts a local server, registers
 * its address for the site's host, gives app data a temporary folder, then runs Run on the
 * window's dispatcher and stops the server afterwards. Run loads the video info, hosts a handler
 * container in the window, opens the video at 720p, prints the quality menu, switches to another
 * quality, and prints the status. Exit codes are 0 on success, 1 when opening fails, and 2 for an
 * unknown handler name or an id whose info fails to load.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using myTube.Playback.Handlers;
using TelvimexTube;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.Web.Http;

// Plays the app's part: starts the video site stand-in, hosts the container in the window, opens a
// video with the chosen handler and prints what comes back.
class Program
{
    const string Usage = "usage: dotnet run --project example -- [mediaplayer|mediaelement|webview] [video id]";

    static int Main(string[] args)
    {
        var handlerName = args.Length > 0 ? args[0] : "mediaplayer";
        Func<IVideoHandler> create = handlerName switch
        {
            "mediaplayer" => () => new MediaPlayerHandler(),
            "mediaelement" => () => new MediaElementHandler(),
            "webview" => () => new WebViewHandler(),
            _ => null,
        };
        if (create == null)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var server = new VideoServer.Server();
        // The value returned by Start is appended as the port after 127.0.0.1.
        HostMap.Set("www.youtube.com", "127.0.0.1:" + server.Start());
        ApplicationData.LocalFolderPath = Directory.CreateTempSubdirectory("playback-example").FullName;
        try
        {
            // Result blocks Main until Run completes, so the finally stops the server only after
            // playback ends or throws.
            return Window.Current.Dispatcher.RunAsync(() => Run(create, args.Length > 1 ? args[1] : "tvxSample01")).Result;
        }
        finally
        {
            server.Stop();
        }
    }

    static async Task<int> Run(Func<IVideoHandler> create, string id)
    {
        YouTubeInfo entry;
        try
        {
            // Any exception while loading, such as from a bad id, is treated like bad arguments:
            // usage and exit code 2.
            entry = await new VideoInfoLoader().LoadInfoAllMethods(id, new[] { new VideoInfoLoaderParams(false, false), new VideoInfoLoaderParams(true, true) });
        }
        catch (Exception)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var container = new myTubeHandlerContainer();
        container.CurrentStateChanged += (s, state) => Console.WriteLine($"state: {state}");
        Window.Current.Content = container;
        await container.Register();
        container.Arrange(new Rect(0, 0, 1280, 720));
        var handler = create();
        await container.SetCurrentVideoHandler(handler);

        Console.WriteLine($"opening {entry.ID} \"{entry.Title}\" with {handler.GetType().Name}");
        YouTubeQuality opened;
        try
        {
            opened = await handler.OpenVideo(entry, YouTubeQuality.Q720p, TimeSpan.Zero);
        }
        catch (Exception e)
        {
            Console.WriteLine($"open failed: {e.Message}");
            return 1;
        }
        Console.WriteLine($"opened quality: {opened}");
        // The media control polls the duration; the web player answers a read on the next one.
        _ = container.Duration;
        // The pause gives the duration read above time to be answered and lets playback advance
        // before the position is printed.
        await Task.Delay(1500);
        var menu = container.Menus[0];
        Console.WriteLine("menu: " + string.Join(" ", menu.Items.Where(i => i.IsVisible).Select(i => i.Selected ? $"[{i.Text}]" : i.Text)));
        Console.WriteLine($"position: {await handler.GetPosition():mm\\:ss\\.f} of {container.Duration:mm\\:ss}");

        // First throws when the menu has no visible, unselected item other than Auto; each item's
        // Tag must hold a YouTubeQuality.
        var other = menu.Items.First(i => i.IsVisible && !i.Selected && (YouTubeQuality)i.Tag != YouTubeQuality.Auto);
        // Subscribing before the click lets the resulting change be printed.
        handler.QualityChanged += (s, e) => Console.WriteLine($"quality changed: {e.NewQuality}");
        Console.WriteLine($"clicking {other.Text}: handled {await menu.ClickItem(other)}");
        await Task.Delay(1000);
        Console.WriteLine("selected: " + container.GetFocusMenuItem()?.Text);
        Console.WriteLine($"position: {await handler.GetPosition():mm\\:ss\\.f}");
        Console.WriteLine(handler.GetStatus());

        // Playback is stopped before the container deregisters.
        await container.Stop();
        await container.Deregister();
        return 0;
    }
}
