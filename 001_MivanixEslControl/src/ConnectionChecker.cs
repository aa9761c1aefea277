/*
 * Runs connection health probes for a configuration obtained from a capture delegate and tracks
 * whether a data recovery is owed. Concurrent CheckAsync callers share one running probe, which
 * repeats until the configuration stays unchanged across a probe. The result is then stored with
 * the configuration it describes. Recovery is tracked by two counters: UpdateAvailability raises
 * the requested count, and TryRecover or CompleteRecovery bring the completed count up to it. All
 * state is read and written under one lock.
 */
namespace Mivanix.EslControl;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

public sealed class ConnectionChecker
{
    private readonly Func<ConnectionHealthConfiguration> _capture;
    private readonly Func<ConnectionHealthConfiguration, Task<ConnectionHealthSnapshot>> _probe;
    private readonly object _gate = new();
    private ConnectionHealthConfiguration _completed, _observedConfiguration;
    private Task<ConnectionHealthSnapshot> _running;
    private ConnectionHealthSnapshot _latest;
    /// <summary>
    /// A recovery is pending while these differ; comparing the generation captured by TryRecover
    /// with the current request detects requests made during a repair.
    /// </summary>
    private int _recoveryRequested, _recoveryCompleted;
    private bool? _available;
    private long _nextRecoveryTimestamp;
    private string _recoveryError;

    public string RecoveryError
    {
        get { lock (_gate) return _recoveryError; }
    }

    public bool MonitoringSupported
    {
        get
        {
            lock (_gate)
                return _latest?.Status != ConnectionHealthStatus.Unsupported;
        }
    }

    public ConnectionChecker(Func<ConnectionHealthConfiguration> capture)
        : this(capture, configuration => configuration.CheckAsync())
    {
    }

    internal ConnectionChecker(Func<ConnectionHealthConfiguration> capture,
        Func<ConnectionHealthConfiguration, Task<ConnectionHealthSnapshot>> probe)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    /// <summary>
    /// Task.Run is called under the lock, so the run cannot clear _running before it is stored. The
    /// token only ends this caller's wait; the shared probe keeps running for the others.
    /// </summary>
    public Task<ConnectionHealthSnapshot> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var running = _running ?? (_running = Task.Run(RunAsync));
            return running.WaitAsync(cancellationToken);
        }
    }

    public bool IsCurrent(ConnectionHealthSnapshot result)
    {
        lock (_gate)
            return ReferenceEquals(result, _latest) &&
                _capture().SameAs(_completed);
    }

    public bool HasCurrentHealth
    {
        get
        {
            lock (_gate)
                return _latest is not null && _capture().SameAs(_completed);
        }
    }

    private async Task<ConnectionHealthSnapshot> RunAsync()
    {
        try
        {
            var configuration = _capture();
            while (true)
            {
                // Stamps the snapshot with the probed source type. If settings changed meanwhile,
                // the result is dropped and the new configuration is probed.
                var health = (await _probe(configuration)
                    .ConfigureAwait(false)) with { SourceType = configuration.SourceType };
                lock (_gate)
                {
                    var current = _capture();
                    if (!current.SameAs(configuration))
                    {
                        configuration = current;
                        continue;
                    }

                    _completed = configuration;
                    _latest = health;
                    _running = null;
                    return health;
                }
            }
        }
        catch
        {
            // Clearing _running lets the next CheckAsync start a fresh probe, and every waiter
            // sees the exception.
            lock (_gate)
                _running = null;
            throw;
        }
    }

    public bool RecoveryPending
    {
        get
        {
            lock (_gate) return _recoveryRequested != _recoveryCompleted;
        }
    }

    public bool RecoveryDue
    {
        get
        {
            lock (_gate)
                return RecoveryPending && _available == true &&
                    Stopwatch.GetTimestamp() >= _nextRecoveryTimestamp;
        }
    }

    /// <summary>
    /// Reports whether the last finished probe's configuration differs from the one seen on the
    /// previous call; the first call reports no change.
    /// </summary>
    internal bool UpdateConfiguration()
    {
        lock (_gate)
        {
            var changed = _observedConfiguration is not null &&
                !_observedConfiguration.SameAs(_completed);
            _observedConfiguration = _completed;
            return changed;
        }
    }

    /// <summary>
    /// A configuration change drops all pending recovery and returns true. Otherwise a request is
    /// added when availability falls from true or unknown to false, or returns with none pending.
    /// For example, unknown, then false, then true gives one request, which becomes due once
    /// available is true.
    /// </summary>
    public bool UpdateAvailability(bool available, bool wasUnavailable)
    {
        lock (_gate)
        {
            if (UpdateConfiguration())
            {
                _available = available;
                _recoveryCompleted = _recoveryRequested;
                _nextRecoveryTimestamp = 0;
                _recoveryError = null;
                return true;
            }

            var previous = _available;
            var restored = available && (previous == false || wasUnavailable);
            var pending = RecoveryPending;
            if (!available && previous != false || restored && !pending)
            {
                _recoveryRequested++;
                _nextRecoveryTimestamp = 0;
            }
            _available = available;
            return false;
        }
    }

    public void CompleteRecovery()
    {
        lock (_gate)
        {
            _recoveryCompleted = _recoveryRequested;
            _recoveryError = null;
        }
    }

    /// <summary>
    /// Runs repair outside the lock. Success marks the captured generation done and returns true
    /// only if no newer request arrived meanwhile. A false result or exception records an error and
    /// delays the next try by retryDelay, e.g. 5 seconds adds 5 × Stopwatch.Frequency ticks.
    /// </summary>
    internal bool TryRecover(Func<bool> repair, TimeSpan retryDelay = default)
    {
        int attempt;
        lock (_gate)
        {
            if (!RecoveryDue)
                return false;
            attempt = _recoveryRequested;
        }

        var reloaded = false;
        try
        {
            if (!repair())
                return false;
            reloaded = true;
            lock (_gate)
            {
                _recoveryCompleted = attempt;
                _recoveryError = null;
                return _recoveryRequested == _recoveryCompleted;
            }
        }
        catch (Exception exception)
        {
            lock (_gate)
                _recoveryError = exception.GetType().Name;
            throw;
        }
        finally
        {
            if (!reloaded)
            {
                lock (_gate)
                {
                    _recoveryError ??= "Required data could not be reloaded";
                    _nextRecoveryTimestamp = Stopwatch.GetTimestamp() +
                        (long)(retryDelay.TotalSeconds * Stopwatch.Frequency);
                }
            }
        }
    }
}
