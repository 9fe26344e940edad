/*
 * Gives each string key its own one-slot semaphore, created on first use and counted by how many
 * callers hold or await it. The counts live in a dictionary guarded by a monitor lock. Disposing
 * the returned object releases the semaphore and lowers the count. With removeReleasedKeys set,
 * the entry is dropped when its last user leaves.
 */
namespace Oblatix.CyveTor.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key: holders of the same key wait for each other, other keys run on.
/// </summary>
public class AsyncLockWithKey(bool removeReleasedKeys)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            // The count rises before the wait starts, so a concurrent Leave cannot drop an entry
            // that another caller is about to wait on.
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait never took the semaphore, so only the count is undone and
            // Release is not called.
            Leave(key);
            throw;
        }

        return new Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1 && removeReleasedKeys)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
