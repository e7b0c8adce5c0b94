/*
 * Tests the two reading engines. PDFEngine is checked against a two-page PDF built in memory with
 * PdfPig's document builder; SnbEngine is checked for a downloaded free chapter and for each of
 * its failure return codes. The SNB tests sign in and sync a book through TestEnv against a
 * started store, then open chapters by SD id, provider id, book id and chapter id.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.EBook;
using Com.ZalnoVel.Service.ThreadPool;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class ReadingTests
    {
        [Fact]
        public async Task PdfEngineReadsPagesAndSizesBitmaps()
        {
            string dir = await TestEnv.FreshAsync();
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            // Each page is 200 by 100 units; the bitmap sizes below are derived from this.
            builder.AddPage(200, 100).AddText("First page", 12, new PdfPoint(10, 50), font);
            builder.AddPage(200, 100).AddText("Second page", 12, new PdfPoint(10, 50), font);
            string file = Path.Combine(dir, "two.pdf");
            File.WriteAllBytes(file, builder.Build());

            // Page indexes are zero-based: ExtractPageText(0) reads the first page.
            var pdf = new PDFEngine(file);
            Assert.Equal(2, pdf.PageCount());
            Assert.Equal(file, pdf.FileName());
            Assert.Equal("First page", pdf.ExtractPageText(0));
            Assert.Equal("Second page", pdf.ExtractPageText(1));
            // At scale 1.5 the page gives 200×1.5 by 100×1.5 = 300 by 150. Rotation 270 swaps this
            // to 150 by 300.
            var flat = pdf.RenderBitmap(1, 1.5f, 0).Size;
            var turned = pdf.RenderBitmap(1, 1.5f, 270).Size;
            // The region spans 60−10 = 50 by 40−20 = 20 units, which at scale 2 gives 100 by 40.
            // Rotation 180 keeps width and height.
            var part = pdf.RenderBitmap(0, 2f, 180, new Rect<double> { iX1 = 10, iY1 = 20, iX2 = 60, iY2 = 40 }).Size;
            Assert.Equal((300, 150), (flat.iWidth, flat.iHeight));
            Assert.Equal((150, 300), (turned.iWidth, turned.iHeight));
            Assert.Equal((100, 40), (part.iWidth, part.iHeight));
        }

        [Fact]
        public async Task SnbEngineOpensDownloadedFreeChapter()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                // download: true lets the free chapters be opened straight away.
                string sdid = await TestEnv.SignInAndSync(1001, download: true);
                var text = await SnbEngine.OpenTextChapter(sdid, 1, 1001, 12);
                Assert.Equal(0, text.ReturnCode);
                Assert.Equal("整理书架时，她在一本旧诗集里发现了一封没有寄出的信。\n信纸已经发黄，字迹却依然清楚。", text.ContentStr);
                // A free chapter opens with a null SD id. OpenPDFChapter leaves ContentStr null
                // and returns the raw package text, an XML document, in Content.
                var raw = await SnbEngine.OpenPDFChapter(null, 1, 1001, 13);
                Assert.Equal(0, raw.ReturnCode);
                Assert.Null(raw.ContentStr);
                Assert.StartsWith("<?xml", System.Text.Encoding.UTF8.GetString(raw.Content));
                Assert.Contains("镇口的桃花开了", System.Text.Encoding.UTF8.GetString(raw.Content));
            }
        }

        /// <summary>-1 unknown chapter, -2 missing or broken package, -3 paid chapter without record, key or with a wrong key.</summary>
        [Fact]
        public async Task SnbEngineReturnCodes()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                string sdid = await TestEnv.SignInAndSync(1002);
                var paid = DBService.BookChapter(1, 1002, 23);
                // Fetches the package of paid chapter 23 without ordering it, so later opens fail
                // on the key, not on a missing file.
                var got = await TestEnv.Run(new DownloadSnb(paid, 0), w => ThreadPoolUtils.DownloadPayiedChapter(w));
                Assert.True(((ChapterDownloadResult)got.Result).IsSuccess);
                // A file that is not a package, placed where chapter 22 is looked up, gives -2
                // just like the never-downloaded chapter 21.
                string broken = Path.Combine(GlobleData.SNBStorageFolder.Path, "1_1002", "22.snb");
                Directory.CreateDirectory(Path.GetDirectoryName(broken));
                File.WriteAllText(broken, "not a package");

                Assert.Equal(-1, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 99)).ReturnCode);
                Assert.Equal(-2, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 21)).ReturnCode);
                Assert.Equal(-2, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 22)).ReturnCode);
                // The package exists, but neither another SD id nor a null one has an ordered
                // record with a key.
                Assert.Equal(-3, (await SnbEngine.OpenTextChapter("SD-other", 1, 1002, 23)).ReturnCode);
                Assert.Equal(-3, (await SnbEngine.OpenTextChapter(null, 1, 1002, 23)).ReturnCode);
                var record = DBService.FetchUserChapterByBizPK(sdid, 1, 1002, 23);
                // Even with the record marked ordered and a key present, a key that does not match
                // still gives -3, and Content stays null.
                record.IsOrdered = true;
                record.DecryptKey = "wrong-key";
                DBUtils.Update(record);
                var wrong = await SnbEngine.OpenPDFChapter(sdid, 1, 1002, 23);
                Assert.Equal(-3, wrong.ReturnCode);
                Assert.Null(wrong.Content);
            }
        }
    }
}
