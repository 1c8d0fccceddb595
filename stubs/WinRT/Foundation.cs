// Stand-in for the Windows Runtime's Windows.Foundation async and event types and the projection's
// System.WindowsRuntimeSystemExtensions, for the net10.0 build where the Windows Runtime can't run.
// Only the members that the library calls. The stand-in's operations complete as they are made.
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// An asynchronous operation that gives a result.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
        /// <summary>
        /// Returns the result of the operation.
        /// </summary>
        TResult GetResults();
    }

    /// <summary>
    /// An event handler with a typed sender and typed arguments.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// The stand-in's operation: a task that holds the result computed when it was made.
    /// </summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(TResult result)
        {
            Task = System.Threading.Tasks.Task.FromResult(result);
        }

        internal Task<TResult> Task { get; }

        public TResult GetResults()
        {
            return Task.Result;
        }
    }
}

namespace System
{
    /// <summary>
    /// Turns Windows Runtime operations into tasks, so they can be awaited.
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task;
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            return source.AsTask().WaitAsync(cancellationToken);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
