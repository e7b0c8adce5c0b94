// Stand-in for the Windows Runtime's Windows.Storage (host stand-in, not the real API): StorageFolder and
// StorageFile over a real directory and file of the host's file system, with only the members the project calls.
// The *Async methods return Task / Task<T> so `await` works; a '\' in a relative name is a folder separator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    /// <summary>Only the value the project uses.</summary>
    public enum CreationCollisionOption
    {
        OpenIfExists = 3
    }

    /// <summary>Only the value the project uses.</summary>
    public enum NameCollisionOption
    {
        ReplaceExisting = 1
    }

    /// <summary>Only the value the project uses.</summary>
    public enum FileAccessMode
    {
        Read = 0
    }

    /// <summary>
    /// A folder over a real directory.
    /// </summary>
    public sealed class StorageFolder
    {
        /// <summary>
        /// Opens the directory at path (made when missing).
        /// </summary>
        public StorageFolder(string path)
        {
            Path = IOPath.GetFullPath(path);
            Directory.CreateDirectory(Path);
        }

        /// <summary>Full path of the directory.</summary>
        public string Path { get; private set; }

        public string Name
        {
            get { return IOPath.GetFileName(IOPath.TrimEndingDirectorySeparator(Path)); }
        }

        /// <summary>Files directly in this folder, by name.</summary>
        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return Task.Run(() => (IReadOnlyList<StorageFile>)Directory.GetFiles(Path).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => new StorageFile(p)).ToList());
        }

        /// <summary>Folders directly in this folder, by name.</summary>
        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            return Task.Run(() => (IReadOnlyList<StorageFolder>)Directory.GetDirectories(Path).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => new StorageFolder(p)).ToList());
        }

        /// <summary>Makes the subfolder, or opens it when it exists.</summary>
        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return Task.Run(() => new StorageFolder(Combine(desiredName)));
        }

        /// <summary>
        /// The file at a relative name ('\' or '/' separates folders); FileNotFoundException when missing.
        /// </summary>
        public Task<StorageFile> GetFileAsync(string name)
        {
            return Task.Run(() =>
            {
                string path = Combine(name);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("File not found: " + name, path);
                }
                return new StorageFile(path);
            });
        }

        private string Combine(string relativeName)
        {
            var parts = relativeName.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return IOPath.Combine(new[] { Path }.Concat(parts).ToArray());
        }
    }

    /// <summary>
    /// A file over a real file.
    /// </summary>
    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        /// <summary>Full path of the file.</summary>
        public string Path { get; private set; }

        public string Name
        {
            get { return IOPath.GetFileName(Path); }
        }

        /// <summary>Copies the file into the folder under the name, replacing a file of that name.</summary>
        public Task<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            return Task.Run(() =>
            {
                string dest = IOPath.Combine(destinationFolder.Path, desiredNewName);
                File.Copy(Path, dest, true);
                return new StorageFile(dest);
            });
        }

        /// <summary>Opens the file for reading.</summary>
        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.Run(() => (IRandomAccessStream)new FileRandomAccessStream(File.OpenRead(Path)));
        }
    }
}
