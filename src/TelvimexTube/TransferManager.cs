using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace TelvimexTube
{
    /// <summary>The saved downloads: in the local folder, a folder per video id holding its video, audio and thumbnail files.</summary>
    public class TransferManager
    {
        public enum State { NotDownloaded, Downloaded }

        public const string VideoFileName = "video.mp4", AudioFileName = "audio.m4a", ThumbFileName = "thumbnail.jpg";

        readonly string folder;

        TransferManager(string folder) => this.folder = folder;

        public static TransferManager Current => new TransferManager(ApplicationData.Current.LocalFolder.Path);

        /// <summary>A video transfer is downloaded when its video file is there, a background one when its audio file is.</summary>
        public Task<State> GetTransferState(string id, TransferType type = TransferType.Video) => Task.FromResult(
            File.Exists(Path.Combine(folder, id, type == TransferType.Video ? VideoFileName : AudioFileName)) ? State.Downloaded : State.NotDownloaded);

        /// <summary>The saved files of an entry, null when it has none.</summary>
        public TransferInfo GetTransferInfo(YouTubeEntry entry) =>
            Directory.Exists(Path.Combine(folder, entry.ID)) ? new TransferInfo(Path.Combine(folder, entry.ID)) : null;

        public Task<StorageFile> GetThumbFile(string id) => Open(Path.Combine(folder, id, ThumbFileName));

        internal static async Task<StorageFile> Open(string path) => File.Exists(path) ? await StorageFile.GetFileFromPathAsync(path) : null;
    }

    /// <summary>The saved files of one video.</summary>
    public class TransferInfo(string folder)
    {
        /// <summary>Saved as separate video and audio files.</summary>
        public bool IsAdaptive => File.Exists(Path.Combine(folder, TransferManager.VideoFileName)) && File.Exists(Path.Combine(folder, TransferManager.AudioFileName));

        public Task<StorageFile> GetVideoStorageFile() => TransferManager.Open(Path.Combine(folder, TransferManager.VideoFileName));

        public Task<StorageFile> GetAudioStorageFile() => TransferManager.Open(Path.Combine(folder, TransferManager.AudioFileName));
    }
}
