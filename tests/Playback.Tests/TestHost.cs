using System.IO;
using Windows.Storage;
using Windows.Web.Http;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the video site stand-in once, maps www.youtube.com to it and gives the app a fresh local folder.</summary>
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
}
