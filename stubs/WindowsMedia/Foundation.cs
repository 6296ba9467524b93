// Stands in for Windows.Foundation's IAsyncOperation<T> and AsyncStatus, as FenreRen.NowPlaying
// and MusicProgressReader use them: polled through Status/GetResults/ErrorCode, or awaited.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        TResult GetResults();
        TaskAwaiter<TResult> GetAwaiter();
    }

    /// <summary>An operation running on the thread pool.</summary>
    internal sealed class AsyncOp<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> _task;
        internal AsyncOp(Func<TResult> work) { _task = Task.Run(work); }

        public AsyncStatus Status =>
            !_task.IsCompleted ? AsyncStatus.Started
            : _task.IsCanceled ? AsyncStatus.Canceled
            : _task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
        public Exception ErrorCode => _task.Exception?.InnerException;
        public TResult GetResults() => _task.GetAwaiter().GetResult();
        public TaskAwaiter<TResult> GetAwaiter() => _task.GetAwaiter();
    }
}
