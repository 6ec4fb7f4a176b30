// Stand-in for the Windows platform: storage and streams over System.IO, buffer extensions, CryptographicBuffer.
using System;
using System.Collections.Generic;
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
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public partial class Buffer : IBuffer
    {
        internal readonly byte[] Data;
        public Buffer(uint capacity) { Data = new byte[capacity]; }
        internal Buffer(byte[] data) { Data = data; Length = (uint)data.Length; }
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }

    public enum InputStreamOptions { None, Partial, ReadAhead }

    public interface IInputStream : IDisposable
    {
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        Task<uint> WriteAsync(IBuffer buffer);
    }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; set; }
        ulong Position { get; }
        void Seek(ulong position);
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
        string ContentType { get; }
    }

    public partial class RandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;
        internal RandomAccessStream(Stream stream, string contentType = "") { Stream = stream; ContentType = contentType; }
        public string ContentType { get; }
        public ulong Size { get => (ulong)Stream.Length; set => Stream.SetLength((long)value); }
        public ulong Position => (ulong)Stream.Position;
        public void Seek(ulong position) => Stream.Position = (long)position;

        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var b = (WBuffer)buffer;
            int want = (int)Math.Min(count, b.Capacity), read = 0, n;
            while (read < want && (n = await Stream.ReadAsync(b.Data, read, want - read)) > 0)
            {
                read += n;
                if (options == InputStreamOptions.Partial)
                    break;
            }
            b.Length = (uint)read;
            return b;
        }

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
        Uri uri;
        public static RandomAccessStreamReference CreateFromUri(Uri uri) => new RandomAccessStreamReference { uri = uri };

        public async Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            if (uri.IsFile)
                return await (await StorageFile.GetFileFromPathAsync(uri.LocalPath)).OpenReadAsync();
            var r = await Web.Http.HostMap.GetBytesAsync(uri);
            return new RandomAccessStream(new MemoryStream(r.Item1, false), r.Item2);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static partial class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) => ((WBuffer)source).Data.Take((int)source.Length).ToArray();
        public static IBuffer AsBuffer(this byte[] source) => new WBuffer(source);
        public static Stream AsStream(this IRandomAccessStream stream) => ((RandomAccessStream)stream).Stream;
        public static Stream AsStreamForRead(this IInputStream stream) => ((RandomAccessStream)stream).Stream;
        public static IInputStream AsInputStream(this Stream stream) => new RandomAccessStream(stream);
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new RandomAccessStream(stream);
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8, Utf16LE, Utf16BE }

    public static partial class CryptographicBuffer
    {
        static Encoding Get(BinaryStringEncoding e) =>
            e == BinaryStringEncoding.Utf8 ? new UTF8Encoding(false) : new UnicodeEncoding(e == BinaryStringEncoding.Utf16BE, false);
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => new WBuffer(Get(encoding).GetBytes(value));
        public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer) => Get(encoding).GetString(buffer.ToArray());
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }
    public enum CreationCollisionOption { ReplaceExisting = 1, FailIfExists, OpenIfExists }

    public interface IStorageItem
    {
        string Path { get; }
        string Name { get; }
    }

    public interface IStorageFile : IStorageItem
    {
        string ContentType { get; }
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
        Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode);
    }

    public partial class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = IOPath.GetFullPath(path); }
        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);
        public string ContentType => IOPath.GetExtension(Path).ToLowerInvariant() switch
        {
            ".mp4" => "video/mp4", ".m4a" => "audio/mp4", ".webm" => "video/webm", ".jpg" => "image/jpeg", ".png" => "image/png",
            _ => "application/octet-stream",
        };

        public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
            ? Task.FromResult(new StorageFile(path))
            : Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", path));

        public async Task<IRandomAccessStreamWithContentType> OpenReadAsync() => new RandomAccessStream(File.OpenRead(Path), ContentType);

        public async Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode) => accessMode == FileAccessMode.Read
            ? await OpenReadAsync() : new RandomAccessStream(new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite), ContentType);
    }

    public partial class StorageFolder : IStorageItem
    {
        StorageFolder(string path) { Path = IOPath.GetFullPath(path); }
        public string Path { get; }
        public string Name => IOPath.GetFileName(IOPath.TrimEndingDirectorySeparator(Path));

        string Child(string name) => IOPath.Combine(Path, name);

        public static Task<StorageFolder> GetFolderFromPathAsync(string path) => Directory.Exists(path)
            ? Task.FromResult(new StorageFolder(path))
            : Task.FromException<StorageFolder>(new FileNotFoundException("The system cannot find the folder specified.", path));

        public Task<StorageFile> GetFileAsync(string name) => StorageFile.GetFileFromPathAsync(Child(name));
        public Task<StorageFolder> GetFolderAsync(string name) => GetFolderFromPathAsync(Child(name));

        public async Task<IStorageItem> TryGetItemAsync(string name) =>
            File.Exists(Child(name)) ? await GetFileAsync(name) : Directory.Exists(Child(name)) ? await GetFolderAsync(name) : null;

        public async Task<IReadOnlyList<StorageFile>> GetFilesAsync() =>
            Directory.GetFiles(Path).OrderBy(f => f, StringComparer.Ordinal).Select(f => new StorageFile(f)).ToList();

        public async Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options = CreationCollisionOption.FailIfExists)
        {
            var path = Child(desiredName);
            if (File.Exists(path) && options == CreationCollisionOption.FailIfExists)
                throw new IOException("Cannot create a file when that file already exists: " + path);
            if (!File.Exists(path) || options == CreationCollisionOption.ReplaceExisting)
                File.WriteAllBytes(path, Array.Empty<byte>());
            return new StorageFile(path);
        }
    }

    public partial class ApplicationData
    {
        public static string LocalFolderPath { get; set; } = IOPath.Combine(IOPath.GetTempPath(), "LocalState");
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder => StorageFolder.GetFolderFromPathAsync(Directory.CreateDirectory(LocalFolderPath).FullName).Result;
    }
}
