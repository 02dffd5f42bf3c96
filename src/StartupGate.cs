using System.Globalization;

namespace MegabonkLevels;

/// <summary>
/// Holds custom-level startup behind a cover and a player hold until the player has been
/// placed in the level. Game events come in as calls, and the work goes out as commands for
/// the caller to carry out.
/// <para>
/// A covering or placing run that shows no progress before its deadline is released and left
/// open. A spawn portal that opens after placement brings the cover and the hold back until
/// the portal closes and the player has been placed again.
/// </para>
/// </summary>
public sealed class StartupGate
{
    public const float DefaultTimeoutSeconds = 8f;

    private readonly float _timeoutSeconds;
    private readonly float _spawnBurstSeconds;
    private readonly float _placeRetrySeconds;
    private readonly int _maxPlaceAttempts;

    private bool _custom;
    private bool _coverVisible;
    private bool _holding;
    private bool _holdIssued;
    private bool _pendingPlacement;
    private bool _waitingForPortal;
    private bool _ignoringPortal;
    private bool _placed;

    private float _deadline;
    private float? _portalDeadline;
    private float _nextAttemptAt;
    private float _now;
    private int _attempts;
    private float? _lastSpawnAt;

    /// <summary>
    /// A configured timeout. Anything that is not a positive finite number falls back to
    /// <see cref="DefaultTimeoutSeconds"/>.
    /// </summary>
    public static float ParseTimeoutSeconds(string value)
    {
        // NaN and the infinities can parse successfully, so they are rejected here; "!(seconds >
        // 0f)" also turns away zero and negatives.
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
            || !float.IsFinite(seconds)
            || !(seconds > 0f))
        {
            return DefaultTimeoutSeconds;
        }

        return seconds;
    }

    public StartupGate(
        float timeoutSeconds = DefaultTimeoutSeconds,
        float spawnBurstSeconds = 0.25f,
        float placeRetrySeconds = 0.1f,
        int maxPlaceAttempts = 100)
    {
        _timeoutSeconds = timeoutSeconds;
        _spawnBurstSeconds = spawnBurstSeconds;
        _placeRetrySeconds = placeRetrySeconds;
        _maxPlaceAttempts = maxPlaceAttempts;
    }

    public StartupGatePhase Phase { get; private set; } = StartupGatePhase.Idle;

    public bool ShouldHoldPlayer => _holding;

    /// <summary>
    /// Placement is only attempted after a request, while no spawn portal is pending, under the
    /// attempt cap, and once the retry delay has run out.
    /// </summary>
    public bool ShouldAttemptPlace =>
        Phase != StartupGatePhase.Idle
        && !_waitingForPortal
        && _pendingPlacement
        && _attempts < _maxPlaceAttempts
        && _nextAttemptAt <= _now;

    public bool Placed => _placed;

    private readonly List<StartupGateCommand> _commands = new();

    public IReadOnlyList<StartupGateCommand> Drain()
    {
        if (_commands.Count == 0)
        {
            return Array.Empty<StartupGateCommand>();
        }

        // Hands out a copy so that commands added after the drain never show up in a list the
        // caller already holds.
        List<StartupGateCommand> drained = new(_commands);
        _commands.Clear();
        return drained;
    }

    public void RunStarted(bool customLevel, float now, bool waitForPortal = false)
    {
        _now = now;
        // Release runs before Reset so that a run still covering or holding emits its HideCover
        // and ReleaseHold commands before the flags are cleared.
        Release();
        Reset();
        if (!customLevel)
        {
            return;
        }

        _custom = true;
        _waitingForPortal = waitForPortal;
        Phase = StartupGatePhase.Covering;
        _coverVisible = true;
        _deadline = now + _timeoutSeconds;
        _commands.Add(new StartupGateCommand(StartupGateCommandKind.ShowCover, "custom run started"));
    }

    /// <summary>
    /// The game has spawned the player somewhere. The first spawn is held where it landed;
    /// once placement has begun, a spawn asks for the player to be placed again.
    /// </summary>
    public void GameSpawnedPlayer(float now)
    {
        _now = now;
        if (Phase == StartupGatePhase.Idle)
        {
            return;
        }

        // Spawns that arrive in one burst count as a single move.
        if (_lastSpawnAt is float lastSpawnAt && now - lastSpawnAt < _spawnBurstSeconds)
        {
            return;
        }

        _lastSpawnAt = now;

        // A spawn by the game overrides a kept harness position, so placement can be requested
        // again.
        _ignoringPortal = false;
        if (Phase == StartupGatePhase.Placing || Phase == StartupGatePhase.Open)
        {
            RequestPlacement("the game moved the player");
        }
        else if (!_holdIssued)
        {
            _holdIssued = true;
            _holding = true;
            _commands.Add(new StartupGateCommand(
                StartupGateCommandKind.HoldPlayer, "held where the game put the player"));
        }
    }

    public void ContentReady(float now)
    {
        _now = now;
        if (!_custom || Phase == StartupGatePhase.Idle)
        {
            return;
        }

        if (Phase == StartupGatePhase.Covering)
        {
            Phase = StartupGatePhase.Placing;
        }

        Progress(now);
        // After a harness teleport the harness position stands, so content being ready does not
        // ask for placement.
        if (!_ignoringPortal)
        {
            RequestPlacement("level content ready");
        }
    }

    /// <summary>Pushes the deadline out while the run is still covering or placing.</summary>
    public void Progress(float now)
    {
        if (Phase == StartupGatePhase.Covering || Phase == StartupGatePhase.Placing)
        {
            // Open and Idle runs have no deadline, so progress cannot revive a timeout there.
            _deadline = now + _timeoutSeconds;
        }
    }

    public void PortalClosed(float now)
    {
        // _now is updated only after this check, unlike in the other handlers.
        if (Phase == StartupGatePhase.Idle || !_waitingForPortal)
        {
            return;
        }

        _now = now;
        _waitingForPortal = false;
        _portalDeadline = null;
        Progress(now);
        if (_ignoringPortal)
        {
            Release("harness teleport kept");
            Phase = StartupGatePhase.Open;
            return;
        }

        // The spawn portal may have moved a player that was already placed.
        if (_placed && !_pendingPlacement)
        {
            RequestPlacement("the spawn portal moved the player");
        }
    }

    public void PortalOpened(float now)
    {
        _now = now;
        if (!_custom || Phase == StartupGatePhase.Idle || _ignoringPortal)
        {
            return;
        }

        _waitingForPortal = true;
        // Both deadlines start from now: the run deadline can be pushed out by progress, but the
        // portal deadline cannot.
        _deadline = now + _timeoutSeconds;
        _portalDeadline = now + _timeoutSeconds;
        if (Phase == StartupGatePhase.Open)
        {
            // An open run goes back to placing so that Tick can time it out again.
            Phase = StartupGatePhase.Placing;
        }
        if (_placed)
        {
            // The portal owns a player that was already placed: cover and hold again.
            if (!_coverVisible)
            {
                _coverVisible = true;
                _commands.Add(new StartupGateCommand(
                    StartupGateCommandKind.ShowCover, "a spawn portal owns the player"));
            }
            if (!_holding)
            {
                _holding = true;
                _commands.Add(new StartupGateCommand(
                    StartupGateCommandKind.HoldPlayer, "held while the spawn portal runs"));
            }
        }
    }

    /// <summary>
    /// A harness moved the player. Its position is kept: startup ends now, or when the spawn
    /// portal closes if one is still running.
    /// </summary>
    public void HarnessTeleported(float now)
    {
        _now = now;
        if (!_custom || Phase == StartupGatePhase.Idle)
        {
            return;
        }

        // Drops any pending placement so that placement retries cannot override the harness
        // position.
        _pendingPlacement = false;
        _attempts = 0;
        _ignoringPortal = true;
        _portalDeadline = null;
        // While a portal is running, release is left to PortalClosed, which checks
        // _ignoringPortal.
        if (_waitingForPortal)
        {
            return;
        }

        Release("harness teleport kept");
        Phase = StartupGatePhase.Open;
    }

    public void PlacementCompleted(float now)
    {
        _now = now;
        if (Phase == StartupGatePhase.Idle)
        {
            return;
        }

        _pendingPlacement = false;
        _placed = true;
        if (Phase == StartupGatePhase.Placing)
        {
            Phase = StartupGatePhase.Open;
        }
        // Called with no reason, so no Log command is added, and hide and release say "startup
        // finished".
        Release();
    }

    public void Cancelled(string reason)
    {
        Abort(reason);
    }

    public void Failed(string reason)
    {
        Abort(reason);
    }

    /// <summary>
    /// Releases a covering or placing run whose deadline has passed, and gives up on a
    /// spawn portal whose own deadline has passed too.
    /// </summary>
    public void Tick(float now)
    {
        _now = now;
        if (Phase != StartupGatePhase.Covering && Phase != StartupGatePhase.Placing)
        {
            return;
        }

        if (now <= _deadline)
        {
            return;
        }

        Release("startup cover released after the timeout");
        Phase = StartupGatePhase.Open;
        // The portal wait is cleared only if its own deadline has passed as well; otherwise
        // ShouldAttemptPlace stays blocked until the portal closes.
        if (_portalDeadline is float portalDeadline && now > portalDeadline)
        {
            _waitingForPortal = false;
            _portalDeadline = null;
        }
    }

    public void PlaceAttemptFailed(string reason, float now)
    {
        _now = now;
        // Failures that come in after placement ended or hit the cap are ignored, so the count
        // never passes the cap.
        if (!_pendingPlacement)
        {
            return;
        }

        _attempts++;
        _nextAttemptAt = now + _placeRetrySeconds;
        // An equality test is enough because the count stops growing once _pendingPlacement is
        // false.
        if (_attempts == _maxPlaceAttempts)
        {
            _pendingPlacement = false;
            _commands.Add(new StartupGateCommand(StartupGateCommandKind.Log, "no player to place: " + reason));
        }
    }

    private void Abort(string reason)
    {
        if (Phase == StartupGatePhase.Idle)
        {
            return;
        }

        Release(reason);
        // The remaining flags stay set until the next RunStarted, but Idle makes every handler and
        // ShouldAttemptPlace do nothing.
        Phase = StartupGatePhase.Idle;
    }

    private void RequestPlacement(string reason)
    {
        // A request that is already pending keeps its attempt count, so repeated triggers cannot
        // reset the retry cap.
        if (_pendingPlacement)
        {
            return;
        }

        _pendingPlacement = true;
        _attempts = 0;
        // Zero makes the first attempt due at once.
        _nextAttemptAt = 0f;
        _commands.Add(new StartupGateCommand(StartupGateCommandKind.PlacePlayer, reason));
    }

    private void Release(string? reason = null)
    {
        if (_holding)
        {
            _holding = false;
            _commands.Add(
                new StartupGateCommand(
                    StartupGateCommandKind.ReleaseHold,
                    reason ?? "startup finished"));
        }

        if (_coverVisible)
        {
            _coverVisible = false;
            _commands.Add(
                new StartupGateCommand(
                    StartupGateCommandKind.HideCover,
                    reason ?? "startup finished"));
        }

        if (reason is not null)
        {
            _commands.Add(new StartupGateCommand(StartupGateCommandKind.Log, reason));
        }
    }

    private void Reset()
    {
        _custom = false;
        _coverVisible = false;
        _holding = false;
        _holdIssued = false;
        _pendingPlacement = false;
        _waitingForPortal = false;
        _ignoringPortal = false;
        _portalDeadline = null;
        _placed = false;
        _attempts = 0;
        _nextAttemptAt = 0f;
        _lastSpawnAt = null;
        Phase = StartupGatePhase.Idle;
    }
}
