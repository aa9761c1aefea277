/*
 * Runs a callback on batches one at a time across threads. Each Process call counts itself before
 * it waits on a single-slot semaphore, so SubmittedCount also includes batches that are still
 * blocked behind the running one.
 */
using System;
using System.Threading;

namespace Mivanix.EslControl;

internal sealed class SerializedBatchProcessor<T>
{
    private readonly Action<T> _process;
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private int _submittedCount;

    internal SerializedBatchProcessor(Action<T> process)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
    }

    internal int SubmittedCount => Volatile.Read(ref _submittedCount);

    internal void Process(T batch)
    {
        Interlocked.Increment(ref _submittedCount);

        _semaphore.Wait();
        try
        {
            _process(batch);
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
