namespace TeamPing.Core.Synchronization;

/// <summary>
/// Estimates the clock offset and round-trip delay to a peer from four-timestamp exchanges, keeping
/// the lowest-delay samples.
/// </summary>
public sealed class ClockOffsetCorrector
{
    private readonly Queue<SyncSample> _samples = new();
    private readonly object _lock = new();
    private readonly int _sampleSize;

    private double _offset; // Положительный означает локальный clock отстает
    private double _delay;
    private DateTime _lastSyncTime = DateTime.MinValue;

    public double Offset
    {
        get
        {
            lock (_lock)
                return _offset;
        }
    }

    public double Delay
    {
        get
        {
            lock (_lock)
                return _delay;
        }
    }

    public DateTime LastSyncTime
    {
        get
        {
            lock (_lock)
                return _lastSyncTime;
        }
    }

    public ClockOffsetCorrector(int sampleSize = 8)
    {
        _sampleSize = sampleSize;
    }

    /// <summary>
    /// t1 and t4 are local send and receive times, t2 and t3 the remote receive and send times of
    /// the same exchange.
    /// </summary>
    public void OnSyncReceived(DateTime t1, DateTime t2, DateTime t3, DateTime t4)
    {
        lock (_lock)
        {
            double offset, delay;
            try
            {
                // Защита от арифметического переполнения (например, при мусорном t2/t3)
                var offsetTs = ((t2 - t1) + (t3 - t4)) / 2.0;
                // Round trip minus the remote processing time; the same example gives 20 - 2 = 18
                // ms.
                var delayTs = (t4 - t1) - (t3 - t2);
                offset = offsetTs.TotalMilliseconds;
                delay = delayTs.TotalMilliseconds;
            }
            catch (OverflowException)
            {
                return; // Мусорные таймстампы — отбрасываем сэмпл
            }

            // Дополнительная проверка: отклоняем заведомо невалидные значения
            if (double.IsNaN(offset) || double.IsInfinity(offset) || Math.Abs(offset) > 86400000.0) // > 24 часов
                return;
            // A negative delay means the timestamps contradict each other, so the sample is
            // dropped rather than averaged in.
            if (double.IsNaN(delay) || double.IsInfinity(delay) || delay < 0 || delay > 60000.0) // > 60 сек
                return;

            _samples.Enqueue(new SyncSample
            {
                Offset = offset,
                Delay = delay,
                Timestamp = DateTime.UtcNow
            });

            // Keeps only the newest sampleSize samples, so old network conditions age out.
            while (_samples.Count > _sampleSize)
                _samples.Dequeue();

            // Выбираем лучшие сэмплы по минимальной задержке (но только если есть хотя бы 3 сэмпла)
            if (_samples.Count >= 3)
            {
                // Low-delay exchanges have the least queuing asymmetry, so their offsets are
                // averaged and slower samples ignored.
                var sorted = _samples.OrderBy(s => s.Delay).ToList();
                var best = sorted.Take(Math.Min(3, sorted.Count)).ToList();

                _offset = best.Average(s => s.Offset);
                _delay = best.Average(s => s.Delay);
            }
            else if (_samples.Count > 0)
            {
                // Если сэмплов меньше 3, используем простое среднее
                _offset = _samples.Average(s => s.Offset);
                _delay = _samples.Average(s => s.Delay);
            }

            // Updated on every accepted sample, even if the estimate barely moved; rejected
            // samples leave it untouched.
            _lastSyncTime = DateTime.UtcNow;
        }
    }

    public DateTime GetCorrectedTime(DateTime localTime)
    {
        lock (_lock)
        {
            // Same direction as LocalToRemote: local time plus offset.
            return localTime.AddMilliseconds(_offset);
        }
    }

    /// <summary>
    /// Конвертирует таймстамп из удалённого clock в локальный clock.
    /// Использовать при входящих пакетах: remote -> local.
    /// </summary>
    public DateTime RemoteToLocal(DateTime remoteTime)
    {
        lock (_lock)
        {
            // offset > 0: локальные часы позади -> вычитаем offset
            return remoteTime.AddMilliseconds(-_offset);
        }
    }

    /// <summary>
    /// Конвертирует таймстамп из локального clock в удалённый clock.
    /// Использовать при исходящих пакетах: local -> remote.
    /// </summary>
    public DateTime LocalToRemote(DateTime localTime)
    {
        lock (_lock)
        {
            // offset > 0: локальные часы позади -> добавляем offset
            return localTime.AddMilliseconds(_offset);
        }
    }

    public void ClearSamples()
    {
        lock (_lock)
        {
            _samples.Clear();
            _offset = 0;
            _delay = 0;
            _lastSyncTime = DateTime.MinValue;
        }
    }

    private class SyncSample
    {
        public double Offset { get; set; }
        public double Delay { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
