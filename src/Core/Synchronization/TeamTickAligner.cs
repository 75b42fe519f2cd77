using System.Collections.Concurrent;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// Team Action Tick Alignment Clock
/// Independent 60Hz timer standard for all team members
/// </summary>
public sealed class TeamTickAligner : IDisposable
{
    private readonly int _tickIntervalMs;
    private readonly Dictionary<string, TickSchedule> _schedules = new();
    private readonly object _lock = new();
    private Timer? _tickTimer;
    private long _currentTick;
    private bool _disposed;
    private bool _isActive;
    private long _scheduleEpoch;

    /// <summary>
    /// Current tick count (0 if stopped)
    /// </summary>
    public long CurrentTick
    {
        get
        {
            lock (_lock)
            {
                return _currentTick;
            }
        }
    }

    /// <summary>
    /// Whether currently active
    /// </summary>
    public bool IsActive
    {
        get
        {
            lock (_lock)
            {
                return _isActive;
            }
        }
    }

    /// <summary>
    /// Tick event (called on each tick interval)
    /// </summary>
    public event Action<long, DateTime>? TickReady;

    /// <summary>
    /// Initialize Tick Align Clock
    /// </summary>
    /// <param name="tickIntervalMs">Tick interval in milliseconds (default: 16ms for 60Hz)</param>
    public TeamTickAligner(int tickIntervalMs = 16)
    {
        // A zero interval would make the division in CalculateNextTickTime fail and the timer
        // period invalid, so it is rejected up front.
        if (tickIntervalMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(tickIntervalMs), tickIntervalMs, "Tick interval must be greater than zero.");

        _tickIntervalMs = tickIntervalMs;
    }

    /// <summary>
    /// Start tick clock
    /// </summary>
    /// <param name="baseTime">Reference time for first tick (default: current time)</param>
    public void Start(DateTime? baseTime = null)
    {
        lock (_lock)
        {
            if (_isActive)
                return;

            _isActive = true;
            // The tick count restarts at 0 each time Start is called, so a tick number only makes
            // sense within one active period.
            _currentTick = 0;

            var startTime = baseTime ?? DateTime.UtcNow;
            // Calculate next tick boundary
            var nextTickTime = CalculateNextTickTime(startTime);
            // The delay is measured from the real current time, not from baseTime, so a baseTime
            // in the past gives a negative delay, which is then clamped to fire at once.
            var delay = nextTickTime - DateTime.UtcNow;

            if (delay.TotalMilliseconds < 0)
                delay = TimeSpan.Zero;

            // The first tick waits for the next multiple of the interval counted from the Unix
            // epoch, so machines with matching clocks tick at the same moments. For example, with
            // 16 ms, a start at epoch+1000005 ms gives a first tick at epoch+1000016.
            _tickTimer = new Timer(OnTick, null, delay, TimeSpan.FromMilliseconds(_tickIntervalMs));
        }
    }

    /// <summary>
    /// Stop tick clock
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_isActive)
                return;

            _isActive = false;
            _currentTick = 0;
            _tickTimer?.Dispose();
            _tickTimer = null;
            _schedules.Clear();
            // Raising the epoch tells any OnTick call already running outside the lock to stop
            // before it runs actions from the cleared schedule table.
            _scheduleEpoch++;
        }
    }

    /// <summary>
    /// Calculate next tick time
    /// </summary>
    private DateTime CalculateNextTickTime(DateTime currentTime)
    {
        // Calculate ticks since UTC epoch
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var totalMs = (long)(currentTime - epoch).TotalMilliseconds;
        // Integer division rounds down to the current boundary. For example, 1000005 / 16 * 16 =
        // 1000000, so the next boundary is 1000016.
        var currentTickInMs = (totalMs / _tickIntervalMs) * _tickIntervalMs;
        var nextTickInMs = currentTickInMs + _tickIntervalMs;

        return epoch.AddMilliseconds(nextTickInMs);
    }

    /// <summary>
    /// Process on tick
    /// </summary>
    private void OnTick(object? state)
    {
        // The timer callback can still run after Dispose, so it leaves early instead of counting a
        // tick.
        if (_disposed)
            return;

        long currentTick;
        DateTime tickTime;
        List<TickSchedule> schedulesToRun;
        long scheduleEpoch;

        lock (_lock)
        {
            if (!_isActive)
                return;

            // The count goes up by one per timer callback and is not worked out from wall time, so
            // late callbacks do not skip tick numbers.
            _currentTick++;
            currentTick = _currentTick;
            tickTime = DateTime.UtcNow;
            scheduleEpoch = _scheduleEpoch;

            // Identify schedules to run
            schedulesToRun = _schedules.Values
                .Where(s => s.NextTick <= currentTick)
                .ToList();

            // Update next tick for recurring schedules
            foreach (var schedule in schedulesToRun)
            {
                // A recurring schedule is moved forward inside the lock and a one-time schedule is
                // removed, both before its action runs, so a tick that overlaps this one cannot
                // pick up the same entry again.
                if (schedule.Interval > 0)
                {
                    schedule.NextTick = currentTick + schedule.Interval;
                }
                else
                {
                    _schedules.Remove(schedule.Id);
                }
            }
        }

        // Propagate tick event
        try
        {
            // Handlers and actions run outside the lock, so they can schedule or cancel work
            // without deadlocking. An exception is logged and does not stop the timer.
            TickReady?.Invoke(currentTick, tickTime);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"TickReady exception: {ex.Message}");
        }

        // Execute scheduled actions
        foreach (var schedule in schedulesToRun)
        {
            lock (_lock)
            {
                // If the aligner was stopped or cleared during this tick, the rest of the
                // collected actions are dropped.
                if (!_isActive || _scheduleEpoch != scheduleEpoch)
                    return;
            }

            try
            {
                schedule.Action?.Invoke(currentTick, tickTime);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Schedule action {schedule.Id} exception: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Execute on next tick
    /// </summary>
    /// <param name="action">Action to execute</param>
    /// <param name="intervalTicks">Recurrence interval in ticks (0 = one time only)</param>
    /// <returns>Schedule ID</returns>
    public string ScheduleForNextTick(Action<long, DateTime> action, int intervalTicks = 0)
    {
        lock (_lock)
        {
            var scheduleId = Guid.NewGuid().ToString();
            _schedules[scheduleId] = new TickSchedule
            {
                Id = scheduleId,
                Action = action,
                NextTick = _currentTick + 1,
                Interval = intervalTicks
            };

            return scheduleId;
        }
    }

    /// <summary>
    /// Execute at specific tick count
    /// </summary>
    /// <param name="targetTick">Target tick count</param>
    /// <param name="action">Action to execute</param>
    /// <returns>Schedule ID</returns>
    public string ScheduleForTick(long targetTick, Action<long, DateTime> action)
    {
        lock (_lock)
        {
            var scheduleId = Guid.NewGuid().ToString();
            _schedules[scheduleId] = new TickSchedule
            {
                Id = scheduleId,
                Action = action,
                NextTick = targetTick,
                Interval = 0
            };

            return scheduleId;
        }
    }

    /// <summary>
    /// Cancel schedule
    /// </summary>
    public void CancelSchedule(string scheduleId)
    {
        lock (_lock)
        {
            _schedules.Remove(scheduleId);
        }
    }

    /// <summary>
    /// Clear all schedules
    /// </summary>
    public void ClearSchedules()
    {
        lock (_lock)
        {
            _schedules.Clear();
            _scheduleEpoch++;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Tick Schedule Information
    /// </summary>
    private class TickSchedule
    {
        public string Id { get; set; } = string.Empty;
        public Action<long, DateTime>? Action { get; set; }
        public long NextTick { get; set; }
        public int Interval { get; set; }
    }
}
