// Stand-in for System.Runtime.WindowsRuntime (WindowsRuntimeSystemExtensions): awaiting UWP async operations from .NET.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            // Only operations made by this stub can be awaited, and any other IAsyncOperation
            // throws InvalidCastException, unlike the real AsTask.
            return ((AsyncOperation<TResult>)source).Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
