/*
 * Lowers the current thread's scheduling for background work and restores it when the returned
 * scope is disposed. Enter caps the managed priority at BelowNormal and asks Windows to put the
 * thread into background processing mode; Scope remembers the previous priority and whether that
 * mode was entered, and undoes both at most once. Dispose must run on the same thread as Enter,
 * because it ends background mode for whichever thread calls it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace NorviZo.Core
{
    // 后台工作让路。先降线程优先级，再试 THREAD_MODE_BACKGROUND。
    public static class WorkNice
    {
        private const int ThreadModeBackgroundBegin = 0x00010000;
        private const int ThreadModeBackgroundEnd = 0x00020000;

        public static IDisposable Enter()
        {
            var thread = Thread.CurrentThread;
            var previous = thread.Priority;
            // A priority already at or below BelowNormal is left alone.
            if (thread.Priority > ThreadPriority.BelowNormal)
                thread.Priority = ThreadPriority.BelowNormal;

            // A false result means Dispose will not try to end background mode.
            var background = Native.SetThreadPriority(
                Native.GetCurrentThread(), ThreadModeBackgroundBegin);
            return new Scope(thread, previous, background);
        }

        private sealed class Scope : IDisposable
        {
            private readonly Thread _thread;
            private readonly ThreadPriority _previous;
            private readonly bool _background;
            private bool _done;

            public Scope(Thread thread, ThreadPriority previous, bool background)
            {
                _thread = thread;
                _previous = previous;
                _background = background;
            }

            public void Dispose()
            {
                if (_done)
                    return;
                // Marking done first makes a second Dispose do nothing.
                _done = true;
                if (_background)
                    Native.SetThreadPriority(
                        Native.GetCurrentThread(), ThreadModeBackgroundEnd);
                _thread.Priority = _previous;
            }
        }

        private static class Native
        {
            [DllImport("kernel32.dll")]
            public static extern IntPtr GetCurrentThread();

            [DllImport("kernel32.dll")]
            public static extern bool SetThreadPriority(IntPtr thread, int priority);
        }
    }
}
