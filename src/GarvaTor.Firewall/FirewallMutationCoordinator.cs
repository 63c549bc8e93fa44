namespace GarvaTor.Firewall;

public static class FirewallMutationCoordinator
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly AsyncLocal<LeaseState?> AmbientState = new();

    public static IDisposable Enter(CancellationToken cancellationToken)
    {
        var ambient = AmbientState.Value;
        if (ambient is not null && TryAddRef(ambient))
        {
            // Nested entry on the same logical flow, while the lease is still held, never waits on
            // Gate; it only bumps Depth, so re-entry cannot deadlock against the holder.
            return new SyncLease(ambient);
        }

        // Cancellation here throws before any state is set, so nothing needs releasing.
        Gate.Wait(cancellationToken);
        var state = new LeaseState();
        // Set in this synchronous method, so the value flows back to the caller and on to its
        // child tasks.
        AmbientState.Value = state;
        return new SyncLease(state);
    }

    public static ValueTask<IAsyncDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        var ambient = AmbientState.Value;
        if (ambient is not null && TryAddRef(ambient))
        {
            return ValueTask.FromResult<IAsyncDisposable>(new AsyncLease(ambient));
        }

        // The state is set here, outside the awaited part, so that it flows back to the caller.
        // Depth stays 0 until Gate is held, so no entry can join the lease before then.
        var state = new LeaseState { Depth = 0 };
        AmbientState.Value = state;
        return AcquireAsync();

        async ValueTask<IAsyncDisposable> AcquireAsync()
        {
            await Gate.WaitAsync(cancellationToken);
            Volatile.Write(ref state.Depth, 1);
            return new AsyncLease(state);
        }
    }

    private static bool TryAddRef(LeaseState state)
    {
        var depth = Volatile.Read(ref state.Depth);
        while (depth > 0)
        {
            var seen = Interlocked.CompareExchange(ref state.Depth, depth + 1, depth);
            if (seen == depth)
                return true;
            depth = seen;
        }
        return false;
    }

    private static void Release(LeaseState state)
    {
        // Only the lease that brings Depth to zero frees Gate; inner leases just decrement.
        if (Interlocked.Decrement(ref state.Depth) != 0)
            return;

        if (ReferenceEquals(AmbientState.Value, state))
            AmbientState.Value = null;
        Gate.Release();
    }

    private sealed class LeaseState
    {
        public int Depth = 1;
    }

    private sealed class SyncLease(LeaseState state) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange makes repeated Dispose calls a no-op, so Depth is decremented at most once
            // per lease.
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            FirewallMutationCoordinator.Release(state);
        }
    }

    private sealed class AsyncLease(LeaseState state) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                FirewallMutationCoordinator.Release(state);
            return ValueTask.CompletedTask;
        }
    }
}
