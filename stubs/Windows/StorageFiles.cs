// Stand-in for the Windows Phone 8.1 runtime: the app's local folder (a real folder on this
// machine), its files and the random-access streams over them, and the System.IO extension that
// opens a file for writing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3
    }

    public sealed partial class ApplicationData
    {
        private StorageFolder localFolder;

        public StorageFolder LocalFolder
        {
            get
            {
                if (localFolder == null)
                {
                    // Under the program's own directory here, not the app's per-user data folder
                    // as on the platform.
                    string path = Path.Combine(AppContext.BaseDirectory, "LocalState");
                    Directory.CreateDirectory(path);
                    localFolder = new StorageFolder(path);
                }
                return localFolder;
            }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            string path = global::System.IO.Path.Combine(Path, desiredName);
            // GenerateUniqueName and ReplaceExisting both keep an existing folder here; the
            // platform makes a new name or replaces the folder.
            if (Directory.Exists(path) && options == CreationCollisionOption.FailIfExists)
            {
                throw new IOException("The folder " + desiredName + " already exists.");
            }
            Directory.CreateDirectory(path);
            return Task.FromResult(new StorageFolder(path));
        }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            string path = global::System.IO.Path.Combine(Path, desiredName);
            if (File.Exists(path) && options == CreationCollisionOption.FailIfExists)
            {
                throw new IOException("The file " + desiredName + " already exists.");
            }
            // GenerateUniqueName opens an existing file unchanged here, where the platform creates
            // a file under a new unique name.
            if (!File.Exists(path) || options == CreationCollisionOption.ReplaceExisting)
            {
                File.WriteAllBytes(path, new byte[0]);
            }
            return Task.FromResult(new StorageFile(path));
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            string path = global::System.IO.Path.Combine(Path, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The file " + name + " was not found.", path);
            }
            return Task.FromResult(new StorageFile(path));
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = Directory.GetFiles(Path).Select(f => new StorageFile(f)).ToList();
            return Task.FromResult(files);
        }
    }

    public interface IStorageFile
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name
        {
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        public Task DeleteAsync()
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            IRandomAccessStreamWithContentType stream = new InMemoryRandomAccessStream(File.OpenRead(Path));
            return Task.FromResult(stream);
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        Stream AsStream();

        void Seek(ulong position);
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    public class InMemoryRandomAccessStream : IRandomAccessStreamWithContentType
    {
        private readonly Stream stream;

        public InMemoryRandomAccessStream()
            : this(new MemoryStream())
        {
        }

        internal InMemoryRandomAccessStream(Stream stream)
        {
            this.stream = stream;
        }

        public Stream AsStream()
        {
            return stream;
        }

        public void Seek(ulong position)
        {
            stream.Position = (long)position;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    public static class RandomAccessStream
    {
        public static async Task<ulong> CopyAsync(IRandomAccessStream source, IRandomAccessStream destination)
        {
            var from = source.AsStream();
            long start = from.Position;
            await from.CopyToAsync(destination.AsStream());
            return (ulong)(from.Position - start);
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this global::Windows.Storage.IStorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(File.OpenWrite(windowsRuntimeFile.Path));
        }
    }
}
