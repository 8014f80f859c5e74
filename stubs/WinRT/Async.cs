// Stand-in for the Windows Runtime async types (Windows.Foundation IAsyncAction /
// IAsyncOperation<T>), System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run and the
// awaiting extensions of System.WindowsRuntimeSystemExtensions: each async object holds a Task.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
    }

    public interface IAsyncOperation<TResult>
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        // Nothing here cancels, so the token handed to the work is never set.
        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider)
        {
            return new AsyncTask<object>(AsResult(taskProvider(CancellationToken.None)));
        }

        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            return new AsyncTask<TResult>(taskProvider(CancellationToken.None));
        }

        static async Task<object> AsResult(Task task)
        {
            await task;
            return null;
        }
    }

    sealed class AsyncTask<TResult> : IAsyncAction, IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;

        internal AsyncTask(Task<TResult> task)
        {
            this.Task = task;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((Task)((System.Runtime.InteropServices.WindowsRuntime.AsyncTask<object>)source).Task).GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((System.Runtime.InteropServices.WindowsRuntime.AsyncTask<TResult>)source).Task.GetAwaiter();
        }
    }
}
