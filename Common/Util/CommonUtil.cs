using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Com.ZalnoVel.Common.Util
{
    public static class CommonUtil
    {
        /// <summary>Local file name of a book's cover in the cover folder.</summary>
        public static string GenCoverFileName(int rpId, int bookId)
        {
            return rpId + "_" + bookId + ".jpg";
        }

        /// <summary>Whether the file exists in the folder; a `\` in the name separates folders.</summary>
        public static Task<bool> FileExists(StorageFolder folder, string relativeName)
        {
            if (folder == null || string.IsNullOrEmpty(relativeName))
                return Task.FromResult(false);
            string path = Path.Combine(folder.Path, relativeName.Replace('\\', Path.DirectorySeparatorChar));
            return Task.FromResult(File.Exists(path));
        }
    }
}
