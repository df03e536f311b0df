using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SoftwareManager.Utils
{
    public static class ProcessExtensions
    {
        /// <summary>进程退出时完成（.NET Framework 4.8 没有 Process.WaitForExitAsync）</summary>
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
        {
            // Continuations run asynchronously, so awaiting code does not run on the Exited event
            // thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.EnableRaisingEvents = true;
            // The handler is attached before HasExited is checked, so an exit between the two
            // still completes the task. TrySetResult makes a second completion harmless.
            process.Exited += (s, e) => tcs.TrySetResult(true);
            if (process.HasExited) tcs.TrySetResult(true);
            // Cancelling only ends the wait; the process keeps running.
            cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            return tcs.Task;
        }
    }
}
