using System;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// The mutable receipt behind the mod's ready state, deliberately
    /// split from its evidence.
    ///
    /// Surface evidence and mutation authority are held separately:
    /// mutation authority is a claim that a runner is alive, so it is
    /// given away the moment that runner can no longer do the work.
    ///
    /// Disappearance is retryable, but bounded. Ensurance is budgeted
    /// per loss: at most <see cref="MaxEnsureAttempts" /> create attempts
    /// (and create FAILURES) per loss, and a disappearance re-funds the
    /// budget only while fewer than <see cref="MaxRunnerRecoveries" />
    /// recoveries have already happened. Past that cap the readiness is
    /// closed for good.
    /// </summary>
    public sealed class SentryLeaseReadiness
    {
        /// <summary>
        /// Create ATTEMPTS per loss, and also create failures: a create
        /// delegate that keeps returning false burns the same budget as
        /// one that succeeds, so no caller can spin on a persistently
        /// unrunnable thread.
        /// </summary>
        public const int MaxEnsureAttempts = 16;

        /// <summary>
        /// Post-runner-ready disappearances accepted before the
        /// readiness closes permanently, each re-funding
        /// <see cref="MaxEnsureAttempts" />.
        /// </summary>
        public const int MaxRunnerRecoveries = 8;

        private bool _surfaceOk;
        private bool _runnerOk;
        /// <summary>
        /// Charged only by TryBeginEnsure and reset to zero only by a recovery in Reconcile. A
        /// successful create leaves it as it is.
        /// </summary>
        private int _ensureAttempts;
        private int _recoveries;
        private string _lastError = string.Empty;

        public SentryLeaseReadiness(bool surfaceOk)
        {
            _surfaceOk = surfaceOk;
        }

        /// <summary>
        /// Mutation authority. True only while the surface is confirmed
        /// AND the runner is recorded as alive.
        /// </summary>
        public bool CanApply => _surfaceOk && _runnerOk;

        /// <summary>
        /// Queue-REDUCTION authority, deliberately weaker than
        /// <see cref="CanApply" />: true while the runner is alive,
        /// whether or not the surface itself is confirmed.
        /// </summary>
        public bool CanQueueFlush => _runnerOk;

        public bool SurfaceOk => _surfaceOk;

        public bool RunnerOk => _runnerOk;

        public int EnsureAttempts => _ensureAttempts;

        public int Recoveries => _recoveries;

        /// <summary>
        /// The last runner failure reason, or the empty string.
        /// </summary>
        public string LastError => _lastError;

        /// <summary>
        /// Reconciles the readiness against whether the runner is alive
        /// right now, and returns that liveness for convenience.
        ///
        /// A runner that was ready and is now dead drops the field
        /// synchronously and re-funds the attempt budget while the
        /// recovery cap has room; past the cap the budget stays spent.
        /// </summary>
        public bool Reconcile(bool runnerAliveNow)
        {
            if (runnerAliveNow)
            {
                // A live runner leaves both the attempt counter and the recovery counter
                // untouched.
                _runnerOk = true;
                _lastError = string.Empty;
                return true;
            }

            // A runner that never became ready, through failed creates only, is not counted as a
            // recovery, so failed creates cannot re-fund the budget.
            if (!_runnerOk)
            {
                // Already not ready: there is nothing to drop.
                return false;
            }

            _runnerOk = false;
            // Worst case: 16 initial attempts plus 16 for each of 8 recoveries allow 144 create
            // calls in all.
            if (_recoveries < MaxRunnerRecoveries)
            {
                _recoveries++;
                _ensureAttempts = 0;
                _lastError = "the runtime host disappeared after it had started" +
                             " (recovery " + _recoveries + "/" + MaxRunnerRecoveries + ")";
            }
            else
            {
                // Permanent: the attempt budget stays spent.
                _ensureAttempts = MaxEnsureAttempts;
                _lastError = "the runtime host keeps disappearing" +
                             " (recovery cap " + MaxRunnerRecoveries + " reached)";
            }

            return false;
        }

        /// <summary>
        /// One bounded ensure pass: reconcile, charge one create attempt
        /// against the budget, and record the result. The caller passes
        /// the existing-runner check and the create step as delegates so
        /// this stays free of any Unity handle.
        /// </summary>
        public bool TryEnsure(System.Func<bool> runnerAliveNow, System.Func<bool> create,
            System.Func<string> lastError)
        {
            // A null liveness check counts as "not alive".
            if (runnerAliveNow is not null && runnerAliveNow())
            {
                Reconcile(true);
                return true;
            }

            // Reconciling before charging lets a disappearance re-fund the budget before this pass
            // is charged against it.
            Reconcile(false);

            if (!TryBeginEnsure())
            {
                return false;
            }

            bool created;
            try
            {
                // A null create delegate counts as a failed attempt and still uses up budget.
                created = create is not null && create();
            }
            catch (System.Exception createException)
            {
                // A create that throws is a failed attempt like any
                // other: the budget has already been charged and the
                // exception must not escape.
                MarkRunnerFailed(createException.GetType().Name + ": " + createException.Message);
                return false;
            }

            if (created)
            {
                MarkRunnerReady();
                return true;
            }

            // The caller's error text is read only after a false create, so it describes this
            // attempt.
            MarkRunnerFailed(lastError is not null ? lastError() : string.Empty);
            return false;
        }

        /// <summary>
        /// Charges one bounded create attempt. Returns false when the
        /// runner is already ready or when this loss's budget is spent.
        /// A true return is permission to create exactly one runner;
        /// callers report its outcome with one
        /// <see cref="MarkRunnerReady" /> or
        /// <see cref="MarkRunnerFailed" /> call.
        /// </summary>
        public bool TryBeginEnsure()
        {
            // No attempt is charged while the runner is ready.
            if (_runnerOk)
            {
                return false;
            }

            if (_ensureAttempts >= MaxEnsureAttempts)
            {
                return false;
            }

            _ensureAttempts++;
            return true;
        }

        /// <summary>
        /// Records a successfully started runner. A later disappearance
        /// is handled by <see cref="Reconcile" />.
        /// </summary>
        public void MarkRunnerReady()
        {
            _runnerOk = true;
            _lastError = string.Empty;
        }

        /// <summary>
        /// Records a create that did not produce a running thread, with
        /// the runner's own reason for the log.
        /// </summary>
        public void MarkRunnerFailed(string? reason)
        {
            _runnerOk = false;
            _lastError = reason ?? string.Empty;
        }

        public string Describe()
        {
            // Example: "surface=True runner=False ensureAttempts=3 recoveries=1 lastError='...'".
            // The lastError part is left out when it is empty.
            return "surface=" + _surfaceOk + " runner=" + _runnerOk +
                   " ensureAttempts=" + _ensureAttempts + " recoveries=" + _recoveries +
                   (_lastError.Length == 0 ? string.Empty : " lastError='" + _lastError + "'");
        }
    }
}
