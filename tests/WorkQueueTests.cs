/*
 * Checks how the library's work queues schedule, order, suspend, resume and cancel works. Probe
 * works log their start and current concurrency into a shared Log, then block on a gate that the
 * test opens, so a test can fill every slot, queue more, release one slot and see what starts
 * next. Batch and SlowBatch feed probes to the collection queues, and Counted drives
 * AbstractWork's callbacks directly. Tests that use the ThreadPoolUtils queues or StateManager
 * call TestEnv.FreshAsync first, while the others build factories of their own. Every wait is
 * bounded by Wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.ApplicationModel.Core;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class WorkQueueTests
    {
        /// <summary>
        /// Limit on every wait for a work to start or end, so a stalled queue fails the test with a
        /// timeout instead of hanging it.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Order, Running and Max are changed only under a lock on the Log itself, and Snapshot
        /// takes the same lock, so the test reads a consistent copy while probes run on other
        /// threads.
        /// </summary>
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
            /// <summary>
            /// Execute awaits Gate, so a probe holds its slot until the test opens it. Started
            /// completes when Execute begins, and Ui when Ended is raised.
            /// RunContinuationsAsynchronously keeps the test's awaits from running inline on the
            /// thread that sets the result.
            /// </summary>
            public readonly TaskCompletionSource Gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource<bool> Ui = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Probe(string name, Log log, bool open = true)
            {
                this.name = name;
                this.log = log;
                // With open set, the gate is already complete, so the probe logs itself and ends
                // straight away.
                if (open) Gate.SetResult();
                // Records whether Ended was raised on the main view's dispatcher thread.
                // TrySetResult ignores a second Ended.
                Ended += (s, e) => Ui.TrySetResult(CoreApplication.MainView.Dispatcher.HasThreadAccess);
            }

            public override async Task Execute()
            {
                // Incrementing and taking the maximum in one lock makes Max the exact peak of
                // concurrent runs; three probes held at once give Max 3.
                lock (log) { log.Order.Add(name); log.Max = Math.Max(log.Max, ++log.Running); }
                Started.TrySetResult();
                await Gate.Task;
                lock (log) log.Running--;
            }
        }

        /// <summary>
        /// Hands out its works in the order given; HasNext and Next each take the lock on their
        /// own.
        /// </summary>
        class Batch : CollectionWorkWrapper
        {
            readonly Queue<Work> items;
            public Batch(params Work[] works) { items = new Queue<Work>(works); }
            public override bool HasNext { get { lock (items) return items.Count > 0; } }
            public override Work Next { get { lock (items) return items.Dequeue(); } }
        }

        /// <summary>A batch whose start awaits on another thread before its first item is taken.</summary>
        class SlowBatch : Batch
        {
            public SlowBatch(params Work[] works) : base(works) { }
            public override async Task<bool> PreExecute()
            {
                // ConfigureAwait(false) resumes on a pool thread, so base.PreExecute and the
                // handing out of items run away from the thread that started the batch.
                await Task.Delay(10).ConfigureAwait(false);
                return await base.PreExecute();
            }
        }

        class Throwing : Probe
        {
            /// <summary>
            /// Named x. Its PreExecute throws synchronously instead of returning a faulted task.
            /// </summary>
            public Throwing(Log log) : base("x", log) { }
            public override Task<bool> PreExecute() => throw new InvalidOperationException();
        }

        class Counted : AbstractWork
        {
            /// <summary>
            /// Counters bumped by AbstractWork's callbacks, read back after each PreExecute or
            /// Execute.
            /// </summary>
            public int Runs, Successes, Suspensions;
            public override void DoExecute() { Runs++; }
            public override void OnSuccess() { Successes++; }
            public override void OnSuspended() { Suspensions++; }
        }

        /// <summary>
        /// n probes named name0, name1 and so on, all with closed gates.
        /// </summary>
        static Probe[] Held(string name, int n, Log log) =>
            Enumerable.Range(0, n).Select(i => new Probe(name + i, log, false)).ToArray();

        /// <summary>
        /// Completes once every given probe has raised Ended, or fails after Wait.
        /// </summary>
        static Task Ended(IEnumerable<Probe> works) => Task.WhenAll(works.Select(w => w.Ui.Task)).WaitAsync(Wait);

        /// <summary>
        /// TrySetResult allows the finally blocks to open gates the test already opened.
        /// </summary>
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
                // Five held probes: the first three take the slots and stay there, so w3 and w4
                // must wait.
                ThreadPoolUtils.Common(works);
                await Task.WhenAll(works.Take(3).Select(w => w.Started.Task)).WaitAsync(Wait);
                Assert.False(works[3].Started.Task.IsCompleted);
                // Freeing one slot should start w3 only, since w1 and w2 still hold theirs.
                works[0].Gate.SetResult();
                await works[3].Started.Task.WaitAsync(Wait);
                Assert.False(works[4].Started.Task.IsCompleted);
                Open(works);
                await Ended(works);
                // A peak of 3 shows the queue never ran more than three at once.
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
                // The test expects these six held probes to occupy every SyncBook slot, so a1 and
                // a2 have to wait.
                ThreadPoolUtils.SyncBook(held);
                await Task.WhenAll(held.Select(w => w.Started.Task)).WaitAsync(Wait);
                ThreadPoolUtils.SyncBook(a1, a2);
                ThreadPoolUtils.DownloadBook(i1, i2);
                // One slot frees. i1 and i2 are open and end at once, so they should take it
                // before a1 and a2 get a turn.
                held[0].Gate.SetResult();
                await i2.Started.Task.WaitAsync(Wait);
                Open(held);
                await Ended(new[] { a1, a2, i1, i2 });
                Assert.Equal(new[] { "i1", "i2" }, log.Snapshot().Where(n => n[0] != 'h').Take(2));
                // Each held probe ran exactly once.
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
                // One future comes back for the whole batch of fifty held probes followed by s.
                var batch = ThreadPoolUtils.DownloadChapter(new Batch(fill.Append(s).ToArray())).Single();
                await Task.WhenAll(fill.Select(w => w.Started.Task)).WaitAsync(Wait);
                var cancelled = ThreadPoolUtils.SyncChapter(new Batch(c)).Single();
                // All fifty have started, so s is the only item left in the batch, and suspending
                // now holds back exactly s.
                Assert.True(batch.Suspend());
                Assert.True(cancelled.Cancel());
                Open(fill);
                await Ended(fill);
                // n is queued while the batch is suspended. It still gets its own future and runs.
                Assert.Single(ThreadPoolUtils.DownloadChapter(new Batch(n)));
                await Ended(new[] { n });
                // Of the non-fill probes only n has run: s is held by the suspension and c by the
                // cancel.
                Assert.Equal(new[] { "n" }, log.Snapshot().Where(x => x[0] != 'f'));
                Assert.True(batch.IsSuspended());
                Assert.True(batch.Resume());
                await Ended(new[] { s });
                // c was cancelled before it started and is never run.
                Assert.False(c.Started.Task.IsCompleted);
            }
            finally { Open(fill); }
        }

        /// <summary>A work whose PreExecute throws still ends and frees its slot; a batch whose start awaits on another
        /// thread still hands out its items.</summary>
        [Fact]
        public async Task FailingOrAwaitingStartsDoNotStallTheQueue()
        {
            var log = new Log();
            Probe failing = new Throwing(log), after = new Probe("after", log), item = new Probe("item", log);
            // after is queued behind failing on the same factory. Both must still raise Ended
            // within Wait.
            new WorkFacotry<Work>(1).Add(new Work[] { failing, after });
            new CollectionWorkFactory<Work>(1).Add(new Work[] { new SlowBatch(item) });
            await Ended(new[] { failing, after, item });
            // Sorted because the two factories run independently. With no "x" in the list, the
            // throwing probe's Execute must never have run.
            Assert.Equal(new[] { "after", "item" }, log.Snapshot().OrderBy(n => n));
        }

        /// <summary>A suspended work that is the last one queued waits, and runs once it is resumed.</summary>
        [Fact]
        public async Task SuspendedLastWorkRunsWhenResumed()
        {
            var log = new Log();
            var factory = new WorkFacotry<Work>(1);
            Probe held = new Probe("h", log, false), last = new Probe("last", log);
            try
            {
                factory.Add(new Work[] { held });
                await held.Started.Task.WaitAsync(Wait);
                // AsEnumerable makes the call resolve to the IEnumerable<Work> overload of Add,
                // whose result yields one future for last.
                IFuture future = factory.Add(new Work[] { last }.AsEnumerable()).Single();
                Assert.True(future.Suspend());
                held.Gate.SetResult();
                await Ended(new[] { held });
                // Gives the freed slot 200 ms so that a suspended last would be seen if it wrongly
                // started.
                await Task.Delay(200);
                Assert.False(last.Started.Task.IsCompleted);
                Assert.True(future.Resume());
                await Ended(new[] { last });
            }
            finally { held.Gate.TrySetResult(); }
        }

        /// <summary>AbstractWork: a suspended work is reported suspended; resumed, it runs once through PreExecute or
        /// Execute, with OnSuccess.</summary>
        [Fact]
        public async Task AbstractWorkRunsAfterSuspendAndResume()
        {
            // While suspended, PreExecute returns false and calls OnSuspended once without
            // running. After Resume, PreExecute runs DoExecute and OnSuccess once each. second
            // takes the Execute path instead.
            var first = new Counted();
            Assert.True(first.Suspend());
            Assert.False(await first.PreExecute());
            Assert.Equal(1, first.Suspensions);
            Assert.True(first.Resume());
            Assert.True(await first.PreExecute());
            Assert.Equal((1, 1), (first.Runs, first.Successes));
            var second = new Counted();
            Assert.True(second.Suspend() && second.Resume());
            Assert.True(second.Execute());
            Assert.Equal((1, 1), (second.Runs, second.Successes));
        }

        /// <summary>A book's download prepared again replaces its future; a Resume that fails is reported.</summary>
        [Fact]
        public async Task PreparedAgainReplacesTheFuture()
        {
            await TestEnv.FreshAsync();
            var first = new SyncBook(9, 99, "10001");
            var second = new SyncBook(9, 99, "10001");
            try
            {
                StateManager.Instance.OnBookChapterDownloadPrepared(9, 99, new FutureImpl(first));
                // The second registration for book 99 at 9 replaces the first, so
                // TrySuspendSyncBook reaches only second.
                StateManager.Instance.OnBookChapterDownloadPrepared(9, 99, new FutureImpl(second));
                Assert.True(StateManager.Instance.TrySuspendSyncBook(9, 99));
                Assert.True(second.IsSuspended && !first.IsSuspended);
                Assert.True(second.Cancel());
                // second is cancelled, so the resume through the registered future fails and
                // reports false.
                Assert.False(StateManager.Instance.TryResumeSyncBook(9, 99));
            }
            finally
            {
                // Removes the entry from the StateManager singleton so later tests do not find it.
                StateManager.Instance.Unregister(9, 99);
            }
        }
    }
}
