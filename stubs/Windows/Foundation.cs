// Stand-in for the UWP API (Windows.Foundation): the handler type of the UWP events, async operations, deferrals.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An operation that ends with a result; awaited through System.WindowsRuntimeSystemExtensions.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Func<TResult> work)
        {
            Task = System.Threading.Tasks.Task.Run(work);
        }

        internal Task<TResult> Task { get; private set; }
    }

    /// <summary>Lets an event handler finish its part later.</summary>
    public sealed class Deferral : IDisposable
    {
        private Action _completed;

        internal Deferral(Action completed)
        {
            _completed = completed;
        }

        public void Complete()
        {
            System.Threading.Interlocked.Exchange(ref _completed, null)?.Invoke();
        }

        public void Dispose()
        {
            Complete();
        }
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// True for the contracts this stand-in provides: every member it has is in UniversalApiContract 4.
        /// </summary>
        public static bool IsApiContractPresent(string contractName, ushort majorVersion)
        {
            return contractName == "Windows.Foundation.UniversalApiContract" && majorVersion <= 4;
        }
    }
}
