/*
 * Runs one job at a time on a dedicated background thread, claiming a busy flag atomically on the
 * caller's thread so a second TryStart returns false until the first job finishes.
 */
using System;
using System.Threading;

namespace NorviZo.Core
{
    // 后台互斥。在调用线程上先占忙标，再起线程跑 work。
    public sealed class ExclusiveBgJob
    {
        private int _busy;

        public bool TryStart(Func<string> work, Action<string, Exception> onComplete)
        {
            if (work == null) throw new ArgumentNullException("work");
            // Only one caller can move the flag from 0 to 1; the others see 1 and return false
            // without starting a thread.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return false;
            var t = new Thread(delegate ()
            {
                string msg = null;
                Exception err = null;
                try
                {
                    msg = work();
                }
                catch (Exception ex)
                {
                    err = ex;
                }
                try
                {
                    if (onComplete != null)
                        onComplete(msg, err);
                }
                finally
                {
                    // The flag is cleared only after onComplete returns, and even if it throws, so
                    // the callback itself still runs under exclusion.
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
            t.IsBackground = true;
            t.Name = "TalnonixManualRun";
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
            return true;
        }
    }
}
