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
        // AsyncLocal changes flow to child tasks but not back to the caller, so this value is
        // visible only below this point.
        AmbientState.Value = state;
        return new SyncLease(state);
    }

    public static async ValueTask<IAsyncDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        var ambient = AmbientState.Value;
        if (ambient is not null && TryAddRef(ambient))
        {
            return new AsyncLease(ambient);
        }

        await Gate.WaitAsync(cancellationToken);
        var state = new LeaseState();
        AmbientState.Value = state;
        return new AsyncLease(state);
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
