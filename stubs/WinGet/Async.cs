// stubs/WinGet: stands in for the WinRT async types that the winget projection returns
// (Windows.Foundation.IAsyncOperation / IAsyncOperationWithProgress) and for the CsWinRT extension
// methods that turn them into Tasks (System.WindowsRuntimeSystemExtensions.AsTask / GetAwaiter).
// Here an operation is a Task underneath; progress reports go to the IProgress given to AsTask.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        TResult GetResults();
    }

    /// <summary>An operation that runs its body when it is awaited or asked for its results.</summary>
    internal sealed class StandInOperation<TResult, TProgress> : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly Func<CancellationToken, IProgress<TProgress>?, TResult> _body;

        public StandInOperation(Func<CancellationToken, IProgress<TProgress>?, TResult> body) => _body = body;

        public TResult GetResults() => _body(CancellationToken.None, null);

        internal static StandInOperation<TResult, TProgress> Of(object source)
            => source as StandInOperation<TResult, TProgress> ?? throw new NotSupportedException("Only the stand-in's own operations can be awaited.");

        public Task<TResult> AsTask(CancellationToken cancellationToken) => AsTask(cancellationToken, null);

        public Task<TResult> AsTask(CancellationToken cancellationToken, IProgress<TProgress>? progress)
            => Task.Run(() => _body(cancellationToken, progress), cancellationToken);
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
            => StandInOperation<TResult, object>.Of(source).AsTask(CancellationToken.None);

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
            => StandInOperation<TResult, TProgress>.Of(source).AsTask(CancellationToken.None, null);

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken)
            => StandInOperation<TResult, TProgress>.Of(source).AsTask(cancellationToken, null);

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken, IProgress<TProgress> progress)
            => StandInOperation<TResult, TProgress>.Of(source).AsTask(cancellationToken, progress);

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
            => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
            => source.AsTask().GetAwaiter();
    }
}
