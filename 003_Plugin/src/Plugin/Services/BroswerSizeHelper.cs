/*
 * Throttles size changes for a browser source so that the provider sees at most about one update
 * per 50 ms window, and only the newest request in a burst survives. Each call bumps _version and
 * replaces _cts, which cancels the wait of the call before it. A call arriving inside the window
 * waits out the rest of it, then forwards the latest pending size if no newer call came in.
 * Forwarded updates go to the settings provider on a thread-pool task, and _lastExecutionTime and
 * _pendingSize are read and written under _syncRoot.
 */
namespace Plugin.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Calabash.Common;
    using global::Plugin.Abstract.Services;

    public class BroswerSizeHelper
    {
        private readonly object _syncRoot = new object();
        private CancellationTokenSource _cts;
        private DateTime _lastExecutionTime = DateTime.MinValue;
        private int _version = 0;
        /// <summary>
        /// Latest requested source id, width and height. A delayed call forwards this rather than
        /// its own arguments, and it is set back to null after each forward.
        /// </summary>
        private (string, int, int)? _pendingSize;

        protected readonly IBrowserSourceSettingProvider browserSourceSettingProvider;

        private const int DefaultDebounceDelayMs = 50;

        public BroswerSizeHelper(IBrowserSourceSettingProvider browserSourceSettingProvider)
        {
            this.browserSourceSettingProvider = browserSourceSettingProvider;
        }

        /// <summary>
        /// 设置源尺寸，带防抖功能
        /// </summary>
        /// <param name="sourceId">源ID</param>
        /// <param name="width">目标宽度</param>
        /// <param name="height">目标高度</param>
        public async Task SetSizeAsync(string sourceId, int width, int height)
        {
            // 更新版本号
            int currentVersion = Interlocked.Increment(ref _version);

            lock (_syncRoot)
            {
                _pendingSize = (sourceId, width, height);
            }

            _cts?.Cancel();
            var newCts = new CancellationTokenSource();
            _cts = newCts;

            DateTime now = DateTime.UtcNow;
            TimeSpan delta;
            lock(_syncRoot)
            {
                delta = now - _lastExecutionTime;
            }


            // Example: the last forward was at T and this call comes at T+20 ms, so delta is 20
            // and the call waits 30 ms. A call at T+70 ms skips the wait and forwards at once.
            if (delta.TotalMilliseconds < DefaultDebounceDelayMs)
            {
                try
                {
                    await Task.Delay(DefaultDebounceDelayMs - (int)delta.TotalMilliseconds, newCts.Token).ConfigureAwait(false);

                    // 检查版本是否仍然是最新的
                    if (currentVersion != Volatile.Read(ref _version))
                    {
                        return;
                    }

                    (string, int, int) pending;
                    lock(_syncRoot)
                    {
                        if (!_pendingSize.HasValue)
                        {
                            return;
                        }
                        pending = _pendingSize.Value;
                    }
                    newCts.Token.ThrowIfCancellationRequested();
                    ExecuteSizeUpdate(pending.Item1, pending.Item2, pending.Item3, now);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                // 检查版本是否仍然是最新的
                if (currentVersion != Volatile.Read(ref _version))
                {
                    return;
                }

                ExecuteSizeUpdate(sourceId, width, height, now);
            }
        }

        private void ExecuteSizeUpdate(string sourceId, int width, int height, DateTime now)
        {
            try
            {
                // SetSize is not awaited, so the timestamp below is stored as soon as the work is
                // queued, not when the provider finishes.
                Task.Run(() =>
                {
                    browserSourceSettingProvider.SetSize(sourceId, width, height);
                });
                lock(_syncRoot)
                {
                    _lastExecutionTime = now;
                    _pendingSize = null; // 执行后立即清空
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
