/*
 * Recursively copies the contents of a source storage folder into a destination folder as a
 * thread-pool work item. The constructor stores both folders, Execute starts the copy, and
 * CopyFolder walks the tree depth-first, recreating each subfolder before copying that level's
 * files. Any exception ends the whole copy and goes to the crash report trace instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using System.IO;
using Com.ZalnoVel.Common.Crash;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// Copy Files To Resource Path by using FileSystem
    /// Do NOT use sync methods in Async functions like GetFilesAsync().GetResults, or you will block the main thread.
    /// </summary>
    public class CopyNativeBookData : Com.ZalnoVel.Service.ThreadPool.Work
    {
        public CopyNativeBookData(StorageFolder srcZipFolder, StorageFolder destFolder)
        {
            this.SrcFolder = srcZipFolder;
            this.DestFolder = destFolder;
        }

        private StorageFolder SrcFolder { get; set; }
        private StorageFolder DestFolder { get; set; }

        /// <summary>
        /// Sets up no arguments, because both folders come from the constructor.
        /// </summary>
        protected async override void ConstructArgs()
        {
        }

        public override async Task Execute()
        {
            try
            {
                await this.CopyFolder(this.SrcFolder, this.DestFolder);
            }
            catch (Exception ex)
            {
                // Because the error is logged and not rethrown, a partial copy can remain while
                // the returned task still completes normally.
                CrashReportTrace.WriteException(ex);
            }
        }

        //Recursive
        private async Task CopyFolder(StorageFolder srcFolder, StorageFolder destFolder)
        {
            {
                IReadOnlyList<StorageFile> files = await srcFolder.GetFilesAsync();
                IReadOnlyList<StorageFolder> folders = await srcFolder.GetFoldersAsync();
                //create folder
                foreach (StorageFolder subFolder in folders)
                {
                    // OpenIfExists reuses a destination folder that already exists, so a repeat
                    // run merges into it instead of failing.
                    StorageFolder newFolder = await destFolder.CreateFolderAsync(subFolder.Name, CreationCollisionOption.OpenIfExists);
                    await this.CopyFolder(subFolder, newFolder);
                }
                //create file
                foreach (StorageFile fileToCopy in files)
                {
                    // ReplaceExisting overwrites a file of the same name, while destination files
                    // with no source match stay untouched.
                    StorageFile fileCopied = await fileToCopy.CopyAsync(destFolder, fileToCopy.Name, NameCollisionOption.ReplaceExisting);
                }
            }
        }
    }
}
