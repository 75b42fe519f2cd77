namespace TeamPing.Core.Synchronization;

/// <summary>
/// Team Sync Manager
/// Manages UDP jitter smoothing, RTT/2 clock offset correction, and 60Hz tick alignment.
/// </summary>
public sealed class TeamSynchronizationManager : IDisposable
{
    private readonly UdpJitterSmoother _jitterSmoother;
    private readonly ClockOffsetCorrector _offsetCorrector;
    private readonly TeamTickAligner _tickAligner;
    private readonly object _lock = new();
    private bool _disposed;
    private bool _isActive;

    /// <summary>
    /// Whether sync mode is active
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
    /// Current 60Hz tick count
    /// </summary>
    public long CurrentTick => _tickAligner.CurrentTick;

    /// <summary>
    /// UDP jitter smoothing average
    /// </summary>
    public double AverageJitter => _jitterSmoother.AverageJitter;

    /// <summary>
    /// Current clock offset estimate (milliseconds)
    /// </summary>
    public double ClockOffset => _offsetCorrector.Offset;

    /// <summary>
    /// Initialize Team Sync Manager
    /// </summary>
    /// <param name="tickIntervalMs">Tick interval in milliseconds (default: 16ms for 60Hz)</param>
    /// <param name="jitterBufferSize">Jitter buffer size (default: 5 packets)</param>
    /// <param name="jitterTargetDelayMs">Target delivery delay (default: 50ms)</param>
    public TeamSynchronizationManager(
        int tickIntervalMs = 16,
        int jitterBufferSize = 5,
        int jitterTargetDelayMs = 50)
    {
        // The render interval is fixed at 16 ms here and does not follow tickIntervalMs, so
        // changing the tick rate leaves packet delivery on its own 16 ms timer.
        _jitterSmoother = new UdpJitterSmoother(jitterBufferSize, jitterTargetDelayMs, 16);
        // The smoother creates its render timer already running, so it must be stopped here;
        // otherwise packets could be released before Start is called.
        _offsetCorrector = new ClockOffsetCorrector(8);
        _tickAligner = new TeamTickAligner(tickIntervalMs);

        // Wire up event handlers
        _jitterSmoother.PacketReady += OnJitterSmoothedPacketReady;
        // Smoothed packets are handed on through PacketReady. The tick handler is attached only
        // so that Dispose can detach it; public listeners subscribe through TickReady, which
        // forwards straight to the aligner.
        _tickAligner.TickReady += OnTickReady;

        // Render timer stays idle until sync mode starts
        _jitterSmoother.Stop();
    }

    /// <summary>
    /// Start sync mode
    /// </summary>
    /// <param name="baseTime">Reference time for synchronization (default: current time)</param>
    public void Start(DateTime? baseTime = null)
    {
        // Start and Stop share one lock, so the aligner and smoother always change state together
        // and a repeated call does nothing.
        lock (_lock)
        {
            if (_isActive)
                return;

            _isActive = true;
            _tickAligner.Start(baseTime);
            _jitterSmoother.Start();
        }
    }

    /// <summary>
    /// Stop sync mode
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_isActive)
                return;

            _isActive = false;
            // Stop clears the buffer and the offset samples, so a later Start begins with no
            // leftover packets, jitter or clock estimate.
            _tickAligner.Stop();
            _jitterSmoother.Stop();
            _jitterSmoother.ClearBuffer();
            _offsetCorrector.ClearSamples();
        }
    }

    /// <summary>
    /// Process UDP packet (pass through jitter smoothing buffer)
    /// </summary>
    /// <param name="data">Packet data</param>
    /// <param name="receivedAt">Reception time</param>
    /// <param name="rtpTimestamp">RTP timestamp for RFC 3550 jitter calculation (optional)</param>
    public void OnUdpPacketReceived(byte[] data, DateTime receivedAt, long? rtpTimestamp = null)
    {
        lock (_lock)
        {
            // Packets that arrive while the session is inactive are dropped, not queued, so
            // nothing is held over into the next Start.
            if (!_isActive)
                return;

            _jitterSmoother.OnPacketReceived(data, receivedAt, rtpTimestamp);
        }
    }

    /// <summary>
    /// Set jitter value directly
    /// </summary>
    /// <param name="jitter">Jitter value in milliseconds</param>
    public void SetJitter(double jitter)
    {
        lock (_lock)
        {
            if (!_isActive)
                return;

            _jitterSmoother.SetJitter(jitter);
        }
    }

    /// <summary>
    /// Process NTP sync packet (T1, T2, T3, T4 four timestamps)
    /// </summary>
    /// <param name="t1">Client transmission time</param>
    /// <param name="t2">Server reception time</param>
    /// <param name="t3">Server transmission time</param>
    /// <param name="t4">Client reception time</param>
    public void OnSyncPacketReceived(DateTime t1, DateTime t2, DateTime t3, DateTime t4)
    {
        lock (_lock)
        {
            // Sync samples are ignored while inactive, which matches Stop clearing the corrector
            // so stale samples cannot mix with new ones.
            if (!_isActive)
                return;

            _offsetCorrector.OnSyncReceived(t1, t2, t3, t4);
        }
    }

    /// <summary>
    /// Smoothed packet delivery event
    /// </summary>
    public event Action<byte[], DateTime>? PacketReady;

    private void OnJitterSmoothedPacketReady(byte[] data, DateTime receivedAt)
    {
        PacketReady?.Invoke(data, receivedAt);
    }

    /// <summary>
    /// 60Hz tick generated event (subscribe for synchronous execution at tick unit)
    /// </summary>
    public event Action<long, DateTime>? TickReady
    {
        // Handlers are stored on the aligner itself, so they keep firing across Stop and Start and
        // are not removed when this manager is disposed.
        add => _tickAligner.TickReady += value;
        remove => _tickAligner.TickReady -= value;
    }

    private void OnTickReady(long tick, DateTime tickTime)
    {
    }

    /// <summary>
    /// Execute action on next tick
    /// </summary>
    public string ScheduleForNextTick(Action<long, DateTime> action, int intervalTicks = 0)
    {
        // This call skips the manager lock and the active check, so an action can be scheduled
        // while stopped; Stop clears the schedule table, though, so it is lost if a stop comes
        // later.
        return _tickAligner.ScheduleForNextTick(action, intervalTicks);
    }

    /// <summary>
    /// Convert local time to corrected time
    /// </summary>
    public DateTime GetCorrectedTime(DateTime localTime)
    {
        return _offsetCorrector.GetCorrectedTime(localTime);
    }

    /// <summary>
    /// Convert remote time to local time
    /// </summary>
    public DateTime RemoteToLocal(DateTime remoteTime)
    {
        return _offsetCorrector.RemoteToLocal(remoteTime);
    }

    /// <summary>
    /// Convert local time to remote time
    /// </summary>
    public DateTime LocalToRemote(DateTime localTime)
    {
        return _offsetCorrector.LocalToRemote(localTime);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before cleanup, so a second Dispose call returns at once.
        _disposed = true;

        _jitterSmoother.PacketReady -= OnJitterSmoothedPacketReady;
        _tickAligner.TickReady -= OnTickReady;

        // Stop runs before the parts are disposed, so their timers are halted and buffers cleared
        // while the objects are still usable.
        Stop();

        _jitterSmoother.Dispose();
        _tickAligner.Dispose();
    }
}
