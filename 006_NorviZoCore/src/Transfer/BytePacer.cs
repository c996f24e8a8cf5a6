/*
 * Throttles a byte stream to a KB/s cap with a one-second window: Take adds each chunk's size and,
 * once the window's total exceeds the cap, sleeps out the rest of the window. A lock makes it
 * usable from several threads, and a cap of 0 or less disables it.
 */
using System;
using System.Threading;
using NorviZo.Contracts;
using NorviZo.Contracts.Dto;

namespace NorviZo.Core.Transfer
{
    // 有上限 KB/s，单一窗口累计量；0 不限。
    public sealed class BytePacer
    {
        private readonly int _bytesPerSecond;
        private int _windowStart;
        private int _used;
        private readonly object _gate = new object();

        public BytePacer(int maxKbps)
        {
            // Example: 100 KB/s gives 102400 bytes per second.
            _bytesPerSecond = maxKbps <= 0 ? 0 : maxKbps * 1024;
        }

        public void Take(int bytes)
        {
            if (_bytesPerSecond <= 0 || bytes <= 0)
                return;
            lock (_gate)
            {
                var now = Environment.TickCount;
                // A _windowStart of 0 means no window yet; unchecked subtraction keeps working
                // when TickCount wraps around.
                if (_windowStart == 0
                    || unchecked(now - _windowStart) >= 1000)
                {
                    _windowStart = now;
                    _used = 0;
                }
                _used += bytes;
                if (_used <= _bytesPerSecond)
                    return;
                var elapsed = unchecked(now - _windowStart);
                var delay = 1000 - elapsed;
                if (delay > 0 && delay <= 1000)
                    Thread.Sleep(delay);
                _windowStart = Environment.TickCount;
                // The chunk that overflowed opens the new window.
                _used = bytes;
            }
        }
    }
}
