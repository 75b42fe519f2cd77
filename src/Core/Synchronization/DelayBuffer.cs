/*
 * Delays packets from team members whose round-trip time is below the team median, so their
 * traffic lines up more closely with slower members. UpdateTeamMemberRtt keeps a per-user RTT map
 * and recomputes the median. BufferPacket gives each packet a target send time from that median,
 * an optional one-way-delay estimate, a safety margin and the clock-sync offset, then queues it
 * per user. A periodic timer releases due packets and raises PacketReady outside the lock, and
 * holds ramp in gradually and are capped and stepped.
 */
namespace TeamPing.Core.Synchronization;

public sealed class DelayBuffer : IDisposable
{
    private readonly Dictionary<string, Queue<BufferedPacket>> _buffers = new();
    private readonly Dictionary<string, DateTime> _targetSendTimes = new();
    private readonly Dictionary<string, double> _teamMemberRtts = new();
    private readonly Dictionary<string, double> _teamMemberOwds = new();
    private readonly object _lock = new();
    private readonly Timer _flushTimer;
    private bool _disposed;
    private int _flushIntervalMs = 16;

    private double _teamMedianRtt;
    public event Action<string, byte[], DateTime>? PacketReady;
    private PreciseClockSync? _clockSync;

    public double TeamMedianRtt
    {
        get
        {
            lock (_lock)
                return _teamMedianRtt;
        }
    }
    
    // Параметры односторонней выравнивающей задержки
    private const double MAX_HOLD_MS = 20.0;
    /// <summary>
    /// Holds above 40 ms are cut to 40, and holds above 20 ms are rounded to multiples of STEP_MS.
    /// As a result, any hold that ends up above 20 ms is 25, 30, 35 or 40.
    /// </summary>
    private const double MAX_HOLD_HARD_LIMIT_MS = 40.0;
    private const double STEP_MS = 5.0;
    /// <summary>
    /// This is the time over which a new hold grows from zero to its full value in ApplyRamp.
    /// </summary>
    private const double RAMP_DURATION_SEC = 4.5;
    private const double SAFETY_MARGIN_MS = 3.0;

    /// <summary>
    /// Per-user ramp state records when the ramp started and the last hold it returned. ClearAll
    /// and SetEnabled clear both maps together.
    /// </summary>
    private readonly Dictionary<string, DateTime> _rampStartTimes = new();
    private readonly Dictionary<string, double> _currentRampDelays = new();
    /// <summary>
    /// Scratch array reused by the median sort; it is replaced by one twice the member count when
    /// too small.
    /// </summary>
    private double[] _rttSortBuffer = Array.Empty<double>();
    private bool _isEnabled = true;

    public DelayBuffer(int flushIntervalMs = 16, PreciseClockSync? clockSync = null)
    {
        _flushIntervalMs = flushIntervalMs;
        _clockSync = clockSync;
        _flushTimer = new Timer(FlushReadyPackets, null, _flushIntervalMs, _flushIntervalMs);
    }

    /// <summary>
    /// Whether buffering is on; SetEnabled(false) turns it off until SetEnabled(true).
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            lock (_lock)
                return _isEnabled;
        }
    }

    public void SetEnabled(bool enabled)
    {
        lock (_lock)
        {
            _isEnabled = enabled;
            // Disabling drops every queued packet and all ramp state, and ClearAll re-enters the
            // same lock, which C# lock allows. Enabling resets the ramps so holds grow in again
            // from zero.
            if (!enabled)
            {
                ClearAll();
            }
            else
            {
                _rampStartTimes.Clear();
                _currentRampDelays.Clear();
            }
        }
    }

    public void UpdateOwEstimate(string userId, double owdEstimateMs)
    {
        lock (_lock)
        {
            _teamMemberOwds[userId] = owdEstimateMs;
        }
    }

    public void UpdateTeamMemberRtt(string userId, double rttMs)
    {
        lock (_lock)
        {
            _teamMemberRtts[userId] = rttMs;

            // Обновляем медиану RTT для команды
            if (_teamMemberRtts.Count > 0)
            {
                var count = _teamMemberRtts.Count;
                if (_rttSortBuffer.Length < count)
                    _rttSortBuffer = new double[count * 2];

                _teamMemberRtts.Values.CopyTo(_rttSortBuffer, 0);
                // Only the first count slots are sorted, because the array may be longer than the
                // member list. For example, RTTs 30, 50, 90 and 100 give mid 2 and a median of (50
                // + 90) / 2 = 70.
                Array.Sort(_rttSortBuffer, 0, count);

                var mid = count / 2;
                _teamMedianRtt = count % 2 == 0
                    ? (_rttSortBuffer[mid - 1] + _rttSortBuffer[mid]) / 2.0
                    : _rttSortBuffer[mid];
            }
        }
    }

    public void BufferPacket(string userId, byte[] data, DateTime receivedAt)
    {
        if (_disposed || string.IsNullOrEmpty(userId) || data == null)
            return;

        lock (_lock)
        {
            if (!_buffers.ContainsKey(userId))
                _buffers[userId] = new Queue<BufferedPacket>();

            // Every packet goes through the queue even when it gets no hold. A zero-hold packet is
            // released on the next flush tick.
            var targetSendTime = CalculateTargetSendTime(userId, receivedAt);

            _buffers[userId].Enqueue(new BufferedPacket
            {
                Data = data,
                ReceivedAt = receivedAt,
                TargetSendTime = targetSendTime
            });

            _targetSendTimes[userId] = targetSendTime;
        }
    }

    private DateTime CalculateTargetSendTime(string userId, DateTime receivedAt)
    {
        // Users with no RTT recorded yet, and all users while buffering is disabled, get no hold.
        if (!_isEnabled || !_teamMemberRtts.ContainsKey(userId))
            return receivedAt; // Без задержки, если нет информации

        double userRtt = _teamMemberRtts[userId];
        double holdMs = 0;

        // Если этот человек быстрее медианы (задержка меньше)
        if (userRtt < _teamMedianRtt && _teamMedianRtt > 0)
        {
            // Only members faster than a positive median are held; members at or above the median
            // pass straight through.
            var targetDelayMs = _teamMedianRtt - userRtt;
            
            // Берем OWD:
            double owdEstimate;
            if (_teamMemberOwds.TryGetValue(userId, out double ow))
                owdEstimate = ow;
            else
                owdEstimate = userRtt / 2.0;

            // Поправка на рассинхрон часов между участниками:
            // HoldMs = TargetDelay - OW - SAFETY_MARGIN - |ClockOffset|
            var offset = _clockSync?.CurrentOffset ?? 0;
            // For example, with median 80, user RTT 40, no OWD estimate (so 20 is used) and offset
            // 0, the hold is 40 - 20 - 3 - 0 = 17 ms before ramping and limits.
            holdMs = targetDelayMs - owdEstimate - SAFETY_MARGIN_MS - Math.Abs(offset);
            if (holdMs < 0) holdMs = 0;
            
            // Интерполяция (Ramping In) для плавного входа в задержку
            holdMs = ApplyRamp(userId, holdMs);

            // Применяем шаги и жесткие лимиты
            holdMs = ApplyBoundaries(holdMs);
        }

        return receivedAt.AddMilliseconds(holdMs);
    }

    private double ApplyRamp(string userId, double targetDelay)
    {
        if (!_rampStartTimes.ContainsKey(userId))
        {
            _rampStartTimes[userId] = DateTime.UtcNow;
            _currentRampDelays[userId] = 0;
        }

        // elapsed counts from the first ramp call for this user, but startDelay is the last value
        // returned. Each call therefore closes the fraction elapsed/4.5 of the remaining gap:
        // target 17 at 2.25 s from a stored 0 gives 8.5.
        var elapsed = (DateTime.UtcNow - _rampStartTimes[userId]).TotalSeconds;
        var startDelay = _currentRampDelays[userId];
        
        if (elapsed >= RAMP_DURATION_SEC)
        {
            _currentRampDelays[userId] = targetDelay;
            return targetDelay;
        }

        var progress = elapsed / RAMP_DURATION_SEC;
        var interpolated = startDelay + (targetDelay - startDelay) * progress;
        
        // A lower target applies at once instead of easing down.
        if (targetDelay < startDelay)
        {
            interpolated = targetDelay;
            _currentRampDelays[userId] = targetDelay; // уменьшение происходит мгновенно
        }
        else
        {
            _currentRampDelays[userId] = interpolated; 
        }

        return interpolated;
    }

    private double ApplyBoundaries(double delay)
    {
        if (delay > MAX_HOLD_HARD_LIMIT_MS)
        {
            delay = MAX_HOLD_HARD_LIMIT_MS;
        }
        
        if (delay > MAX_HOLD_MS)
        {
            // Math.Round rounds halves to even. So 33 becomes 35, and 22.5 becomes 20.
            delay = Math.Round(delay / STEP_MS) * STEP_MS;
        }
        
        return delay;
    }

    private void FlushReadyPackets(object? state)
    {
        if (_disposed)
            return;

        var now = DateTime.UtcNow;
        var packetsToFlush = new List<(string userId, byte[] data, DateTime receivedAt)>();

        lock (_lock)
        {
            // The loop iterates a snapshot of the entries because emptied queues are removed from
            // _buffers inside it.
            foreach (var kvp in _buffers.ToList())
            {
                var userId = kvp.Key;
                var queue = kvp.Value;

                while (queue.Count > 0)
                {
                    var packet = queue.Peek();
                    // The loop stops at the first packet not yet due, so packets leave in arrival
                    // order even if a later one has an earlier target time.
                    if (packet.TargetSendTime <= now)
                    {
                        queue.Dequeue();
                        packetsToFlush.Add((userId, packet.Data, packet.ReceivedAt));
                    }
                    else
                    {
                        break;
                    }
                }

                if (queue.Count == 0)
                {
                    _buffers.Remove(userId);
                    _targetSendTimes.Remove(userId);
                }
            }
        }

        // Вызываем события вне lock
        foreach (var (userId, data, receivedAt) in packetsToFlush)
        {
            // A handler that throws is swallowed, so the remaining packets of this flush are still
            // delivered.
            try
            {
                PacketReady?.Invoke(userId, data, receivedAt);
            }
            catch (Exception)
            {
                // Не прерываем цикл
            }
        }
    }

    public void ClearBuffer(string userId)
    {
        lock (_lock)
        {
            if (_buffers.ContainsKey(userId))
            {
                _buffers[userId].Clear();
                _buffers.Remove(userId);
            }

            _targetSendTimes.Remove(userId);
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            _buffers.Clear();
            _targetSendTimes.Clear();
            _rampStartTimes.Clear();
            _currentRampDelays.Clear();
        }
    }

    public int BufferedPacketCount
    {
        get
        {
            lock (_lock)
            {
                return _buffers.Values.Sum(q => q.Count);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Setting this flag makes BufferPacket and later flush callbacks return early.
        _disposed = true;
        _flushTimer?.Dispose();

        lock (_lock)
        {
            _buffers.Clear();
            _targetSendTimes.Clear();
            _teamMemberRtts.Clear();
        }
    }

    private class BufferedPacket
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public DateTime ReceivedAt { get; set; }
        public DateTime TargetSendTime { get; set; }
    }
}
