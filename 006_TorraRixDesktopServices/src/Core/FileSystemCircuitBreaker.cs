using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Reports the result of a circuit breaker state transition.
/// </summary>
/// <param name="oldState">The previous state before the transition.</param>
/// <param name="newState">The new state after the transition.</param>
/// <param name="failureCount">The number of failures recorded when the event was raised.</param>
public class CircuitStateChangedEventArgs(
    CircuitState oldState,
    CircuitState newState,
    int failureCount) : EventArgs
{
    /// <summary>
    /// Gets the previous circuit breaker state before the transition.
    /// </summary>
    public CircuitState OldState { get; } = oldState;

    /// <summary>
    /// Gets the new circuit breaker state after the transition.
    /// </summary>
    public CircuitState NewState { get; } = newState;

    /// <summary>
    /// Gets the failure count at the time the event was raised.
    /// </summary>
    public int FailureCount { get; } = failureCount;
}

/// <summary>
/// Circuit breaker implementation for file system operations.
/// </summary>
/// <remarks>
/// Implements the circuit breaker pattern to prevent cascading failures when
/// file system operations are consistently failing. Uses a lock-free state machine
/// with Interlocked operations for thread safety and minimal contention.
///
/// State machine: Closed -> Open -> HalfOpen -> Closed
/// - Closed: Normal operation, requests pass through
/// - Open: Requests are rejected immediately (fast-fail)
/// - HalfOpen: A single test request is allowed to determine recovery
///
/// <para>
/// Exponential backoff: each time the breaker opens after a
/// failed HalfOpen trial, the effective <see cref="RecoveryTimeout"/> grows
/// exponentially (up to a 10-minute cap) to prevent burst retry floods after a
/// long outage.  The trip counter resets on a successful close, restoring the
/// base timeout for the next outage.
/// </para>
/// </remarks>
public class FileSystemCircuitBreaker
{
    /// <summary>
    /// Reset only by RecordSuccess; read and written with Interlocked or Volatile so counts from
    /// concurrent callers are not lost.
    /// </summary>
    private int _failureCount;

    private long _openedAtTicks;

    /// <summary>
    /// Stores CircuitState as int so Interlocked.CompareExchange can drive the state transitions
    /// without a lock.
    /// </summary>
    private int _state;

    /// <summary>
    /// 1 while the single HalfOpen test request is outstanding, 0 when the slot is free.
    /// </summary>
    private int _halfOpenTrialInProgress;

    /// <summary>
    /// Count of failed HalfOpen trials since the last close; drives the exponential back-off.
    /// </summary>
    private int _consecutiveTrips;

    private readonly int _failureThreshold;

    private readonly TimeSpan _recoveryTimeout;

    private readonly TimeSpan _maxRecoveryTimeout = TimeSpan.FromMinutes(10);

    private readonly ILogger? _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemCircuitBreaker"/> class.
    /// </summary>
    /// <param name="failureThreshold">Number of failures before the circuit opens.</param>
    /// <param name="recoveryTimeout">Duration to wait before testing recovery (lower bound).</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    public FileSystemCircuitBreaker(int failureThreshold, TimeSpan recoveryTimeout, ILogger? logger)
    {
        // Zero or negative would open the circuit on the first failure or never make sense as a
        // count, so it is rejected up front.
        if (failureThreshold <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(failureThreshold), "Must be positive");
        }

        this._failureThreshold = failureThreshold;
        this._recoveryTimeout = recoveryTimeout;
        this._logger = logger;
        this._state = (int)CircuitState.Closed;
        this._failureCount = 0;
        this._openedAtTicks = 0;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemCircuitBreaker"/> class.
    /// </summary>
    /// <param name="failureThreshold">Number of failures before the circuit opens.</param>
    /// <param name="recoverySeconds">Seconds to wait before testing recovery.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    public FileSystemCircuitBreaker(int failureThreshold, int recoverySeconds, ILogger? logger)
        : this(failureThreshold, TimeSpan.FromSeconds(recoverySeconds), logger)
    {
    }

    /// <summary>
    /// Occurs when the circuit breaker changes state.
    /// </summary>
    public event EventHandler<CircuitStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Gets the current circuit breaker state for diagnostics.
    /// </summary>
    public CircuitState State => (CircuitState)Volatile.Read(ref this._state);

    /// <summary>
    /// Gets the number of consecutive failures since the last reset.
    /// </summary>
    public int FailureCount => Volatile.Read(ref this._failureCount);

    /// <summary>
    /// Gets the base recovery timeout before the circuit transitions from Open to HalfOpen.
    /// Actual timeout grows exponentially on repeated trips (see <see cref="FileSystemCircuitBreaker"/> class summary).
    /// </summary>
    public TimeSpan RecoveryTimeout => this._recoveryTimeout;

    /// <summary>
    /// Checks if a request should be allowed through the circuit breaker.
    /// </summary>
    /// <returns>True if the request can proceed; false if it should be rejected.</returns>
    /// <remarks>
    /// This method is thread-safe and designed for high-frequency calls.
    /// When the circuit is Open and the recovery timeout has elapsed, it atomically
    /// transitions to HalfOpen and allows exactly one test request.
    /// The effective timeout grows exponentially with repeated trips (see class summary).
    /// </remarks>
    public bool AllowRequest()
    {
        CircuitState currentState = this.State;

        if (currentState == CircuitState.Closed)
        {
            return true;
        }

        if (currentState == CircuitState.HalfOpen)
        {
            // Only allow one test request in HalfOpen state
            return Interlocked.CompareExchange(ref this._halfOpenTrialInProgress, 1, 0) == 0;
        }

        // Circuit is Open - check if recovery timeout has elapsed
        long lastFailureTicks = Interlocked.Read(ref this._openedAtTicks);
        // Measured from when the circuit last opened, not from the latest failure; failures
        // recorded while Open do not push the window back.
        TimeSpan elapsed = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - lastFailureTicks);

        // Exponential backoff: effective timeout doubles with each repeated trip,
        // capped at _maxRecoveryTimeout to prevent permanent lockout.
        int trips = Volatile.Read(ref this._consecutiveTrips);
        // Exponent is capped at 10 so Math.Pow stays finite and the tick product cannot overflow
        // long. Example: base 30s, trips 3 gives 240s; trips 5 gives 960s, clamped to the 600s
        // cap.
        double backoffMultiplier = Math.Pow(2, Math.Min(trips, 10));
        TimeSpan effectiveTimeout = TimeSpan.FromTicks(
            (long)Math.Min(this._recoveryTimeout.Ticks * backoffMultiplier, this._maxRecoveryTimeout.Ticks));

        // After the effective timeout, only the caller that wins the Open to HalfOpen swap gets
        // the trial; the others fall through to the trial-flag check.
        if (elapsed >= effectiveTimeout)
        {
            // Atomic transition: Open -> HalfOpen
            if (Interlocked.CompareExchange(ref this._state, (int)CircuitState.HalfOpen, (int)CircuitState.Open) == (int)CircuitState.Open)
            {
                // This caller holds the single test request
                Interlocked.Exchange(ref this._halfOpenTrialInProgress, 1);
                this._logger?.LogInformation(
                    "Circuit breaker transitioning from Open to HalfOpen after {Elapsed}s (backoff: {Timeout}s, trips: {Trips})",
                    elapsed.TotalSeconds,
                    effectiveTimeout.TotalSeconds,
                    trips);
                this.OnStateChanged(CircuitState.Open, CircuitState.HalfOpen);

                // Allow the test request
                return true;
            }

            // Another thread already transitioned to HalfOpen - check if test is available
            return Interlocked.CompareExchange(ref this._halfOpenTrialInProgress, 1, 0) == 0;
        }

        // Still inside the back-off window, so the request is rejected without touching the file
        // system.
        return false;
    }

    /// <summary>
    /// Records a successful operation, potentially closing the circuit.
    /// </summary>
    /// <remarks>
    /// Resets the failure count and consecutive trip counter.  The trip counter
    /// reset restores the base recovery timeout for the next outage.
    /// </remarks>
    public void RecordSuccess()
    {
        // Reset failure count on any success
        if (Volatile.Read(ref this._failureCount) > 0)
        {
            // Checked first to avoid an interlocked write on every success in the common
            // no-failure case.
            Interlocked.Exchange(ref this._failureCount, 0);
        }

        // If in HalfOpen state, transition to Closed
        if (this.State == CircuitState.HalfOpen)
        {
            // Compare-exchange makes sure only one successful caller closes the circuit and raises
            // the event; concurrent successes see Closed and skip.
            if (Interlocked.CompareExchange(ref this._state, (int)CircuitState.Closed, (int)CircuitState.HalfOpen) == (int)CircuitState.HalfOpen)
            {
                // The trial flag must be cleared on close, or the next HalfOpen period would
                // reject its own test request.
                Interlocked.Exchange(ref this._halfOpenTrialInProgress, 0);
                // Resetting trips returns the next outage to the base timeout instead of the grown
                // back-off.
                Interlocked.Exchange(ref this._consecutiveTrips, 0);
                this._logger?.LogInformation("Circuit breaker closed after successful request in HalfOpen state");
                this.OnStateChanged(CircuitState.HalfOpen, CircuitState.Closed);
            }
        }
    }

    /// <summary>
    /// Records a failed operation, potentially opening the circuit.
    /// </summary>
    /// <remarks>
    /// Tracks failure count and opens the circuit when the threshold is exceeded.
    /// In HalfOpen state, any failure immediately re-opens the circuit (return to Open).
    ///
    /// Exponential backoff: when the circuit re-opens from HalfOpen (failed test),
    /// the consecutive trip counter increments, causing the next recovery timeout to
    /// be longer (see <see cref="AllowRequest"/>).  This prevents burst retry floods
    /// after a prolonged outage.
    /// </remarks>
    public void RecordFailure()
    {
        // Counted in every state, so failures while Open still raise the count reported in events
        // until a success resets it.
        int newCount = Interlocked.Increment(ref this._failureCount);
        CircuitState currentState = this.State;

        if (currentState == CircuitState.HalfOpen)
        {
            // Failed test request - re-open the circuit with an extended backoff
            if (Interlocked.CompareExchange(ref this._state, (int)CircuitState.Open, (int)CircuitState.HalfOpen) == (int)CircuitState.HalfOpen)
            {
                // Refresh the open time before publishing other fields, so AllowRequest measures
                // the new back-off window from this re-open.
                Interlocked.Exchange(ref this._openedAtTicks, DateTime.UtcNow.Ticks);
                // Release the trial slot so the next HalfOpen period can admit a fresh test
                // request.
                Interlocked.Exchange(ref this._halfOpenTrialInProgress, 0);
                // Only a failed HalfOpen trial lengthens the back-off; the first Closed to Open
                // trip leaves trips unchanged.
                int trips = Interlocked.Increment(ref this._consecutiveTrips);
                this._logger?.LogWarning(
                    "Circuit breaker re-opened from HalfOpen after failure (count: {Count}, consecutive trips: {Trips})",
                    newCount,
                    trips);
                this.OnStateChanged(CircuitState.HalfOpen, CircuitState.Open);
            }

            // A HalfOpen failure never falls through to the threshold check; one failed trial is
            // enough to re-open.
            return;
        }

        // Opens when the count reaches the threshold, so failureThreshold 3 trips on the third
        // consecutive failure.
        if (currentState == CircuitState.Closed && newCount >= this._failureThreshold)
        {
            // Open the circuit
            if (Interlocked.CompareExchange(ref this._state, (int)CircuitState.Open, (int)CircuitState.Closed) == (int)CircuitState.Closed)
            {
                // Trip time is stored as UTC ticks so the elapsed check in AllowRequest is not
                // affected by local clock offset changes.
                Interlocked.Exchange(ref this._openedAtTicks, DateTime.UtcNow.Ticks);
                // Logs the base timeout; the first open uses trips at 0, so the effective timeout
                // equals the base here.
                this._logger?.LogWarning(
                    "Circuit breaker tripped to Open after {Count} consecutive failures. Recovery in {Timeout}s",
                    newCount,
                    this._recoveryTimeout.TotalSeconds);
                this.OnStateChanged(CircuitState.Closed, CircuitState.Open);
            }
        }
    }

    /// <summary>
    /// Raises the <see cref="StateChanged"/> event.
    /// </summary>
    /// <param name="oldState">The previous circuit state.</param>
    /// <param name="newState">The new circuit state.</param>
    private void OnStateChanged(CircuitState oldState, CircuitState newState)
    {
        // Handlers run synchronously on the thread that won the transition; a throwing handler
        // propagates out of AllowRequest or Record calls.
        this.StateChanged?.Invoke(this, new CircuitStateChangedEventArgs(oldState, newState, Volatile.Read(ref this._failureCount)));
    }
}
