/*
 * Keeps a thread-safe health record for each worker, keyed by trimmed worker name with case
 * ignored. The four Mark methods all go through Update, which creates or replaces an immutable
 * entry with the new state and timestamp. Only MarkDegraded counts as a fault, so it alone raises
 * the fault count and sets the error and fault times. Snapshot returns the entries sorted by name.
 */
using System.Collections.Concurrent;

namespace GarvaTor.Service.Services
{
    sealed record ServiceWorkerHealthEntry(
        string WorkerName,
        string State,
        bool FatalPolicy,
        int FaultCount,
        string LastError,
        string LastUpdatedUtc,
        string FirstFaultUtc,
        string LastFaultUtc);

    sealed class ServiceWorkerHealthStore
    {
        /// <summary>
        /// Case-insensitive keys mean "Tor" and "tor" share one entry, and that entry keeps the
        /// casing of whichever call created it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServiceWorkerHealthEntry> _entries =
            new(StringComparer.OrdinalIgnoreCase);

        public void MarkStarting(string workerName, bool fatalPolicy)
        {
            Update(workerName, "starting", fatalPolicy, string.Empty, faulted: false);
        }

        public void MarkRunning(string workerName, bool fatalPolicy)
        {
            Update(workerName, "running", fatalPolicy, string.Empty, faulted: false);
        }

        public void MarkDegraded(string workerName, bool fatalPolicy, string lastError)
        {
            Update(workerName, "degraded", fatalPolicy, lastError, faulted: true);
        }

        public void MarkStopped(string workerName, bool fatalPolicy)
        {
            Update(workerName, "stopped", fatalPolicy, string.Empty, faulted: false);
        }

        public IReadOnlyList<ServiceWorkerHealthEntry> Snapshot()
        {
            return _entries.Values
                .OrderBy(x => x.WorkerName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Update(string workerName, string state, bool fatalPolicy, string lastError, bool faulted)
        {
            var normalizedWorkerName = (workerName ?? string.Empty).Trim();
            // Null, empty or all-space names are dropped silently, so no entry is ever stored
            // under an empty key.
            if (string.IsNullOrWhiteSpace(normalizedWorkerName))
            {
                return;
            }

            var nowUtc = DateTimeOffset.UtcNow.ToString("O");
            _entries.AddOrUpdate(
                normalizedWorkerName,
                _ => new ServiceWorkerHealthEntry(
                    normalizedWorkerName,
                    state,
                    fatalPolicy,
                    faulted ? 1 : 0,
                    faulted ? (lastError ?? string.Empty).Trim() : string.Empty,
                    nowUtc,
                    faulted ? nowUtc : string.Empty,
                    faulted ? nowUtc : string.Empty),
                (_, existing) =>
                {
                    // Fault count and first-fault time survive recoveries: degraded, then running,
                    // then degraded gives a count of 2, FirstFaultUtc from the first degrade and
                    // LastFaultUtc from the second.
                    var faultCount = faulted ? existing.FaultCount + 1 : existing.FaultCount;
                    var firstFaultUtc = faulted
                        ? (string.IsNullOrWhiteSpace(existing.FirstFaultUtc) ? nowUtc : existing.FirstFaultUtc)
                        : existing.FirstFaultUtc;
                    // A non-fault mark clears LastError but keeps LastFaultUtc, so the time of the
                    // last fault stays visible after the worker recovers.
                    return existing with
                    {
                        State = state,
                        FatalPolicy = fatalPolicy,
                        FaultCount = faultCount,
                        LastError = faulted ? (lastError ?? string.Empty).Trim() : string.Empty,
                        LastUpdatedUtc = nowUtc,
                        FirstFaultUtc = firstFaultUtc,
                        LastFaultUtc = faulted ? nowUtc : existing.LastFaultUtc
                    };
                });
        }
    }
}
