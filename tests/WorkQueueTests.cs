using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.ApplicationModel.Core;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class WorkQueueTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        class Log
        {
            public readonly List<string> Order = new List<string>();
            public int Running, Max;
            public string[] Snapshot() { lock (this) return Order.ToArray(); }
        }

        /// <summary>Logs its start and how many run at once, then waits on its gate.</summary>
        class Probe : Work
        {
            readonly string name;
            readonly Log log;
            public readonly TaskCompletionSource Gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource<bool> Ui = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Probe(string name, Log log, bool open = true)
            {
                this.name = name;
                this.log = log;
                if (open) Gate.SetResult();
                Ended += (s, e) => Ui.TrySetResult(CoreApplication.MainView.Dispatcher.HasThreadAccess);
            }

            public override async Task Execute()
            {
                lock (log) { log.Order.Add(name); log.Max = Math.Max(log.Max, ++log.Running); }
                Started.TrySetResult();
                await Gate.Task;
                lock (log) log.Running--;
            }
        }

        class Batch : CollectionWorkWrapper
        {
            readonly Queue<Work> items;
            public Batch(params Work[] works) { items = new Queue<Work>(works); }
            public override bool HasNext { get { lock (items) return items.Count > 0; } }
            public override Work Next { get { lock (items) return items.Dequeue(); } }
        }

        static Probe[] Held(string name, int n, Log log) =>
            Enumerable.Range(0, n).Select(i => new Probe(name + i, log, false)).ToArray();

        static Task Ended(IEnumerable<Probe> works) => Task.WhenAll(works.Select(w => w.Ui.Task)).WaitAsync(Wait);

        static void Open(IEnumerable<Probe> works) { foreach (var w in works) w.Gate.TrySetResult(); }

        /// <summary>Works queued on Common all run, and each Ended is raised on the UI thread.</summary>
        [Fact]
        public async Task QueuedWorksRunAndEndOnUiThread()
        {
            await TestEnv.FreshAsync();
            var log = new Log();
            var works = Enumerable.Range(0, 4).Select(i => new Probe("w" + i, log)).ToList();
            ThreadPoolUtils.Common(works.Cast<Work>().ToList());
            await Ended(works);
            Assert.All(works, w => Assert.True(w.Ui.Task.Result));
            Assert.Equal(4, log.Snapshot().Length);
        }

        /// <summary>Common has three slots: a fourth work waits until one frees, and no more than three ever run.</summary>
        [Fact]
        public async Task QueueRunsNoMoreThanItsSlots()
        {
            await TestEnv.FreshAsync();
            var log = new Log();
            var works = Held("w", 5, log);
            try
            {
                ThreadPoolUtils.Common(works);
                await Task.WhenAll(works.Take(3).Select(w => w.Started.Task)).WaitAsync(Wait);
                Assert.False(works[3].Started.Task.IsCompleted);
                works[0].Gate.SetResult();
                await works[3].Started.Task.WaitAsync(Wait);
                Assert.False(works[4].Started.Task.IsCompleted);
                Open(works);
                await Ended(works);
                Assert.Equal(3, log.Max);
            }
            finally { Open(works); }
        }

        /// <summary>DownloadBook inserts ahead of SyncBook works that were added earlier and are still waiting; the works
        /// already running are not run again.</summary>
        [Fact]
        public async Task InsertedWorksRunAheadOfAddedOnes()
        {
            await TestEnv.FreshAsync();
            var log = new Log();
            var held = Held("h", 6, log);
            Probe a1 = new Probe("a1", log), a2 = new Probe("a2", log), i1 = new Probe("i1", log), i2 = new Probe("i2", log);
            try
            {
                ThreadPoolUtils.SyncBook(held);
                await Task.WhenAll(held.Select(w => w.Started.Task)).WaitAsync(Wait);
                ThreadPoolUtils.SyncBook(a1, a2);
                ThreadPoolUtils.DownloadBook(i1, i2);
                held[0].Gate.SetResult();
                await i2.Started.Task.WaitAsync(Wait);
                Open(held);
                await Ended(new[] { a1, a2, i1, i2 });
                Assert.Equal(new[] { "i1", "i2" }, log.Snapshot().Where(n => n[0] != 'h').Take(2));
                Assert.Equal(6, log.Snapshot().Count(n => n[0] == 'h'));
            }
            finally { Open(held); }
        }

        /// <summary>A SyncChapter batch queued after an earlier one has run out runs too.</summary>
        [Fact]
        public async Task ChapterBatchAfterAnEndedOneRuns()
        {
            await TestEnv.FreshAsync();
            var log = new Log();
            Probe first = new Probe("first", log), second = new Probe("second", log);
            ThreadPoolUtils.SyncChapter(new Batch(first));
            await Ended(new[] { first });
            ThreadPoolUtils.SyncChapter(new Batch(second));
            await Ended(new[] { second });
        }

        /// <summary>Chapter futures: a suspended batch keeps its rest (also across a later Insert) until Resume; a cancelled one never runs.</summary>
        [Fact]
        public async Task ChapterFuturesSuspendResumeAndCancel()
        {
            await TestEnv.FreshAsync();
            var log = new Log();
            var fill = Held("f", 50, log);
            Probe s = new Probe("s", log), c = new Probe("c", log), n = new Probe("n", log);
            try
            {
                var batch = ThreadPoolUtils.DownloadChapter(new Batch(fill.Append(s).ToArray())).Single();
                await Task.WhenAll(fill.Select(w => w.Started.Task)).WaitAsync(Wait);
                var cancelled = ThreadPoolUtils.SyncChapter(new Batch(c)).Single();
                Assert.True(batch.Suspend());
                Assert.True(cancelled.Cancel());
                Open(fill);
                await Ended(fill);
                Assert.Single(ThreadPoolUtils.DownloadChapter(new Batch(n)));
                await Ended(new[] { n });
                Assert.Equal(new[] { "n" }, log.Snapshot().Where(x => x[0] != 'f'));
                Assert.True(batch.IsSuspended());
                Assert.True(batch.Resume());
                await Ended(new[] { s });
                Assert.False(c.Started.Task.IsCompleted);
            }
            finally { Open(fill); }
        }
    }
}
