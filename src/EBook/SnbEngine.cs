/*
 * Reads one book chapter out of an SNB package file and returns its bytes, or for text chapters
 * the inner text of its text element. OpenChapter does the shared work: it looks up the chapter
 * record, finds the user's decrypt key for chapters that are not free, opens the package in the
 * SNB storage folder, parses it from memory, applies the key and joins the segments.
 * OpenTextChapter and OpenPDFChapter both call it, and every outcome is reported through
 * ReturnCode rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Com.ZalnoVel.Model.DataBaseModel;
using System.IO;
using SnbDecodeWinRT;
using Windows.Data.Xml.Dom;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Crash;

namespace Com.ZalnoVel.Service.EBook
{
    public class SnbEngine
    {
        public class SnbResult
        {
            /// <summary>
            /// 0 means success, -1 that the chapter record is missing, -2 that the package file
            /// could not be opened or parsed, and -3 that there is no key or decoding failed.
            /// </summary>
            public int ReturnCode { get; set; }
            public byte[] Content { get; set; }
            public string ContentStr { get; set; }
        }
        private static async Task<SnbResult> OpenChapter(string strSDID, int rpId, int bookId, int chapterId)
        {
            // Stays null for free chapters and is passed to SetLicense as it is.
            string key = null;
            SnbResult result = new SnbResult();
            result.ReturnCode = 0;
            result.Content = null;

            Chapter chapter = Database.DBService.FetchChapterByBizPK(rpId, bookId, chapterId);
            if (chapter == null)
            {
                result.ReturnCode = -1;
                return result;
            }
            if (chapter.IsFree == false)
            {
                // With no SDID given, the purchase lookup uses the current user's SDID.
                if (string.IsNullOrEmpty(strSDID))
                {
                    var user = Database.DBService.CurrentUser();
                    strSDID = user.Sdid;
                }
                var userChapter = Database.DBService.FetchUserChapterByBizPK(strSDID, rpId, bookId, chapterId);
                // A paid chapter with no user record, or with an empty key, cannot be read, so
                // both cases return -3.
                if (userChapter == null)
                {
                    result.ReturnCode = -3;
                    return result;
                }
                if (string.IsNullOrEmpty(userChapter.DecryptKey))
                {
                    result.ReturnCode = -3;
                    return result;
                }
                key = userChapter.DecryptKey;
            }

            // Declared outside the try so the later blocks can dispose it.
            IRandomAccessStream packageStream = null;
            try
            {
     
                StorageFile file = await GlobleData.SNBStorageFolder.GetFileAsync(chapter.SNBPath);
                packageStream = await file.OpenAsync(FileAccessMode.Read);
            }
            catch (Exception)
            {
                if (packageStream != null)
                    packageStream.Dispose();
                result.ReturnCode = -2;
                return result;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                SnbPackage package = null;
                try
                {
                    // Parse the package
                    using (Stream input = packageStream.GetInputStreamAt(0).AsStreamForRead())
                    {
                        input.CopyTo(memoryStream);
                    }
                    // The copy leaves the buffer at its end, so it is rewound before SnbPackage
                    // reads it.
                    memoryStream.Position = 0;

                    BinaryReader reader = new BinaryReader(memoryStream);                    
                    package = new SnbPackage(reader);
                }
                catch (Exception ex)
                {
                    CrashReportTrace.WriteException(ex);
                    result.ReturnCode = -2;
                    // Disposed here because the finally below covers only the decoding block.
                    packageStream.Dispose();
                    return result;

                }

                try
                {

                    package.SetLicense(key);

                    using (MemoryStream contentStream = new MemoryStream())
                    {
                        // Each segment of file 0 is read and appended in index order, forming one
                        // content array.
                        for (int i = 0; i < package.GetSegmentCount(0); ++i)
                        {
                            byte[] data = package.ReadFileContent(package.GetFile(0), i);
                            await contentStream.WriteAsync(data, 0, data.Length);
                        }
                        result.Content = contentStream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    CrashReportTrace.WriteException(ex);
                    // A decoding failure gives -3, the same code as a missing key.
                    result.ReturnCode = -3;
                    return result;

                }
                finally
                {
                    packageStream.Dispose();
                }
            }
            return result;
        }
        private static string ParseTextData(String srcData)
        {
            XmlDocument xmlDoc = new XmlDocument();
            String firstSplit = "text>";
            int index = srcData.IndexOf(firstSplit);
            int lastIndex = srcData.LastIndexOf(firstSplit);

            // The slice runs from the character before the first "text>" to the end of the last
            // one; for "ab<text>hi</text>c" the first index is 3 and the last is 12, so
            // Substring(2, 15) yields "<text>hi</text>".
            srcData = srcData.Substring(index - 1, (lastIndex + firstSplit.Length) - index + 1);

            xmlDoc.LoadXml(srcData);
            IXmlNode textNode = xmlDoc.SelectSingleNode("//text");
            // Only newline and carriage-return characters at the two ends are removed.
            return textNode.InnerText.Trim('\n', '\r');
            
        }

        public static async Task<SnbResult> OpenTextChapter(string strSDID, int rpId, int bookId, int chapterId)
        {
            SnbResult result = await OpenChapter(strSDID, rpId, bookId, chapterId);

            // Decoding and parsing run only on success with non-empty content; otherwise
            // ContentStr stays null.
            if (result.ReturnCode == 0 && result.Content != null && result.Content.Length > 0)
            {
                result.ContentStr = System.Text.Encoding.UTF8.GetString(result.Content, 0, result.Content.Length);

                if (!string.IsNullOrEmpty(result.ContentStr))
                {
                    result.ContentStr = ParseTextData(result.ContentStr);
                }
            }
          
            return result;
        }

        public static async Task<SnbResult> OpenPDFChapter(string strSDID, int rpId, int bookId, int chapterId)
        {
            // PDF content is returned as raw bytes, and ContentStr is left unset.
            return await OpenChapter(strSDID, rpId, bookId, chapterId);
        }
    }
}
