/*
 * Runs decode jobs on a small pool of background threads and hands finished jobs back to the game
 * thread. Add queues a job, urgent ones ahead of the rest, and starts another thread while fewer
 * than MaxThreads exist and none is idle. A thread runs the job's Work, or without Work decodes
 * the PNG at Path straight into Dst, bottom row first as Unity keeps raw texture data. PumpOne
 * calls Done for one finished job on the calling thread; with no thread running it takes a
 * queued job and runs it right there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Exuvia
{
    // Одно задание на расшифровку: что читать, куда писать и что вышло.
    internal sealed class DecodeJob
    {
        internal string Path;
        // По этой метке DropQueued снимает задания одного заказчика.
        internal object Owner;
        internal object Tag;
        internal int W;
        internal int H;
        /// <summary>
        /// Memory of DstLen bytes that receives W×H RGBA pixels, bottom row first; it must stay
        /// alive until Done runs or DropQueued returns the job.
        /// </summary>
        internal IntPtr Dst;
        internal long DstLen;
        // Заодно приготовить пустую PNG размера W×H (Png.Blank).
        internal bool NeedBlank;
        internal bool Urgent;
        // Своя работа вместо расшифровки Path; идёт в фоновом потоке.
        internal Action<DecodeJob> Work;
        // Вызывается в потоке, который позвал PumpOne.
        internal Action<DecodeJob> Done;
        // null — получилось, иначе причина.
        internal string Problem;
        // Сколько миллисекунд шла работа.
        internal double Ms;
    }

    // Пул фоновых потоков для расшифровки картинок.
    internal static class DecodeJobs
    {
        internal static int MaxThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));

        private static readonly object gate = new object();
        private static readonly Queue<DecodeJob> urgent = new Queue<DecodeJob>();
        private static readonly Queue<DecodeJob> normal = new Queue<DecodeJob>();
        private static readonly Queue<DecodeJob> done = new Queue<DecodeJob>();
        private static readonly List<Thread> threads = new List<Thread>();
        private static int running;     // задания, которые сейчас выполняются
        private static bool stopping;

        internal static void Add(DecodeJob job)
        {
            lock (gate)
            {
                (job.Urgent ? urgent : normal).Enqueue(job);
                // A thread is started only when every existing one is busy, so idle threads are
                // reused; if starting fails, PumpOne runs the jobs on the game thread instead.
                if (!stopping && threads.Count < MaxThreads && threads.Count - running < urgent.Count + normal.Count)
                {
                    try
                    {
                        var t = new Thread(Loop);
                        t.IsBackground = true;
                        t.Name = "Exuvia decode";
                        t.Start();
                        threads.Add(t);
                    }
                    catch (Exception) { }
                }
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Calls Done for one finished job, or, when no thread is running, runs one queued job here
        /// and calls its Done. False when there was nothing to do.
        /// </summary>
        internal static bool PumpOne()
        {
            DecodeJob job = null;
            bool here = false;
            lock (gate)
            {
                if (done.Count > 0) job = done.Dequeue();
                else if (threads.Count == 0 && (job = Take()) != null) { running++; here = true; }
            }
            if (job == null) return false;
            if (here)
            {
                Run(job);
                lock (gate) running--;
            }
            if (job.Done != null) job.Done(job);
            return true;
        }

        // Есть готовые задания, которых ещё не отдал PumpOne.
        internal static bool HasDone
        {
            get { lock (gate) return done.Count > 0; }
        }

        // Задания в очереди и в работе.
        internal static int Outstanding
        {
            get { lock (gate) return urgent.Count + normal.Count + running; }
        }

        // Подождать готового задания, но не дольше ms.
        internal static void WaitDone(int ms)
        {
            lock (gate)
            {
                if (done.Count == 0) Monitor.Wait(gate, ms);
            }
        }

        /// <summary>
        /// Removes the owner's jobs that no thread has taken and returns them; their Done is never
        /// called. Jobs already running are not affected.
        /// </summary>
        internal static List<DecodeJob> DropQueued(object owner)
        {
            var dropped = new List<DecodeJob>();
            lock (gate)
            {
                Drop(urgent, owner, dropped);
                Drop(normal, owner, dropped);
            }
            return dropped;
        }

        // Остановить потоки при выходе из игры, ждать не дольше ms.
        internal static void Shutdown(int ms)
        {
            Thread[] all;
            lock (gate)
            {
                stopping = true;
                urgent.Clear();
                normal.Clear();
                all = threads.ToArray();
                Monitor.PulseAll(gate);
            }
            var sw = Stopwatch.StartNew();
            foreach (var t in all)
            {
                int left = (int)Math.Max(0, ms - sw.ElapsedMilliseconds);
                try { t.Join(left); } catch (Exception) { }
            }
        }

        private static void Drop(Queue<DecodeJob> queue, object owner, List<DecodeJob> dropped)
        {
            int n = queue.Count;
            for (int i = 0; i < n; i++)
            {
                var job = queue.Dequeue();
                if (job.Owner == owner) dropped.Add(job);
                else queue.Enqueue(job);
            }
        }

        // Следующее задание из очереди (срочные первыми) или null. Только под gate.
        private static DecodeJob Take()
        {
            if (urgent.Count > 0) return urgent.Dequeue();
            if (normal.Count > 0) return normal.Dequeue();
            return null;
        }

        private static void Loop()
        {
            while (true)
            {
                DecodeJob job;
                lock (gate)
                {
                    while (!stopping && urgent.Count + normal.Count == 0) Monitor.Wait(gate);
                    if (stopping)
                    {
                        threads.Remove(Thread.CurrentThread);
                        return;
                    }
                    job = Take();
                    running++;
                }
                Run(job);
                lock (gate)
                {
                    running--;
                    done.Enqueue(job);
                    Monitor.PulseAll(gate);
                }
            }
        }

        // Выполнить задание; исключения становятся Problem.
        private static void Run(DecodeJob job)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                if (job.Work != null) job.Work(job);
                else if (job.Path != null) Decode(job);
                if (job.NeedBlank) Png.Blank(job.W, job.H);
            }
            catch (Exception e)
            {
                if (job.Problem == null) job.Problem = e.Message;
            }
            job.Ms = sw.Elapsed.TotalMilliseconds;
        }

        // PNG из Path в Dst, нижняя строка первой.
        private static unsafe void Decode(DecodeJob job)
        {
            int len;
            byte[] data = Png.ReadFile(job.Path, out len);
            PngHead head = Png.Parse(data, len);
            if (head.Problem != null) { job.Problem = head.Problem; return; }
            if (head.Width != job.W || head.Height != job.H) { job.Problem = "размер картинки не тот, что ожидался"; return; }
            // The top row goes to the last row of Dst and each next row one row lower, e.g. for
            // 4×2 the top row starts at byte 16 and the bottom one at byte 0.
            long row = 4L * job.W;
            byte* last = (byte*)job.Dst + (job.H - 1) * row;
            job.Problem = Png.Decode(data, head, last, -row, job.DstLen);
        }
    }
}
