// Stand-in for the Windows platform: storage and streams over System.IO, buffer extensions, CryptographicBuffer.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using IOPath = System.IO.Path;
using WBuffer = Windows.Storage.Streams.Buffer;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public partial class Buffer : IBuffer
    {
        internal readonly byte[] Data;
        internal Buffer(byte[] data) { Data = data; }
        public uint Length => (uint)Data.Length;
    }

    public interface IInputStream : IDisposable { }

    public interface IRandomAccessStream : IInputStream
    {
        void Seek(ulong position);
    }

    public partial class RandomAccessStream : IRandomAccessStream
    {
        internal readonly Stream Stream;
        internal RandomAccessStream(Stream stream) { Stream = stream; }
        public void Seek(ulong position) => Stream.Position = (long)position;

        public async Task<uint> WriteAsync(IBuffer buffer)
        {
            await Stream.WriteAsync(((WBuffer)buffer).Data, 0, (int)buffer.Length);
            return buffer.Length;
        }

        public void Dispose() => Stream.Dispose();
    }

    public partial class InMemoryRandomAccessStream : RandomAccessStream
    {
        public InMemoryRandomAccessStream() : base(new MemoryStream()) { }
    }

    public partial class RandomAccessStreamReference
    {
        /// <summary>
        /// The URI is ignored and the reference holds nothing in this stub, while the Windows call
        /// keeps it to open that resource later.
        /// </summary>
        public static RandomAccessStreamReference CreateFromUri(Uri uri) => new RandomAccessStreamReference();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static partial class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) => ((WBuffer)source).Data.ToArray();
        public static IBuffer AsBuffer(this byte[] source) => new WBuffer(source);
        public static Stream AsStreamForRead(this IInputStream stream) => ((RandomAccessStream)stream).Stream;
        public static IInputStream AsInputStream(this Stream stream) => new RandomAccessStream(stream);
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 }

    public static partial class CryptographicBuffer
    {
        /// <summary>
        /// The encoding argument is ignored and UTF-8 is always used. The Windows enum also offers
        /// UTF-16 forms.
        /// </summary>
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => new WBuffer(Encoding.UTF8.GetBytes(value));
    }
}

namespace Windows.Storage
{
    public partial class StorageFile
    {
        internal StorageFile(string path) { Path = IOPath.GetFullPath(path); }
        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
            ? Task.FromResult(new StorageFile(path))
            : Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", path));

        public async Task<IRandomAccessStream> OpenReadAsync() => new RandomAccessStream(File.OpenRead(Path));
    }

    public partial class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }
        public string Path { get; }
    }

    public partial class ApplicationData
    {
        public static string LocalFolderPath { get; set; } = IOPath.Combine(IOPath.GetTempPath(), "LocalState");
        public static ApplicationData Current { get; } = new ApplicationData();

        /// <summary>
        /// The folder lies under the temp path or a set LocalFolderPath, not under the app's data
        /// folder as in Windows.
        /// </summary>
        public StorageFolder LocalFolder => new StorageFolder(Directory.CreateDirectory(LocalFolderPath).FullName);
    }
}
