/*
 * Derives one team-wide target delay from each member's RTT and jitter. It also tells callers how
 * long to hold a member's packet so that the hold plus that member's own latency reaches the
 * target. Every update or removal recomputes the target under the lock, using members updated in
 * the last 30 seconds. CalculateSendTime and GetTeamStats only read the target.
 */
namespace TeamPing.Core.Synchronization;

public sealed class DynamicTargetDelay
{
    private readonly Dictionary<string, TeamMemberMetrics> _teamMetrics = new();
    private readonly object _lock = new();

    private double _currentTargetDelay;
    private const double MinTargetDelay = 10;
    private const double MaxTargetDelay = 200;

    public double CurrentTargetDelay
    {
        get
        {
            lock (_lock)
                return _currentTargetDelay;
        }
    }

    public void UpdateTeamMemberMetrics(string userId, double rttMs, double jitterMs)
    {
        lock (_lock)
        {
            _teamMetrics[userId] = new TeamMemberMetrics
            {
                RttMs = rttMs,
                JitterMs = jitterMs,
                LastUpdated = DateTime.UtcNow
            };

            RecalculateTargetDelay();
        }
    }

    private void RecalculateTargetDelay()
    {
        if (_teamMetrics.Count == 0)
        {
            _currentTargetDelay = 0;
            return;
        }

        // Members not updated for 30 seconds are left out of the target but stay stored. With none
        // left the target is 0, and CalculateSendTime adds no delay.
        var cutoffTime = DateTime.UtcNow.AddSeconds(-30);
        var activeMembers = _teamMetrics.Values
            .Where(m => m.LastUpdated >= cutoffTime)
            .ToList();

        if (activeMembers.Count == 0)
        {
            _currentTargetDelay = 0;
            return;
        }

        var rawDelays = activeMembers.Select(m => m.RttMs + m.JitterMs * 1.5).ToList();
        rawDelays.Sort();
        
        var mid = rawDelays.Count / 2;
        var median = rawDelays.Count % 2 == 0 ? (rawDelays[mid - 1] + rawDelays[mid]) / 2.0 : rawDelays[mid];

        var averageJitter = activeMembers.Average(m => m.JitterMs);

        // For example, members with (RTT, jitter) of (40, 4), (60, 10) and (100, 20) give
        // latencies 46, 75 and 130, so the median is 75. The average jitter is 11.33, giving 75 +
        // 5.67 = 80.67, which is then clamped to the 10 to 200 range.
        var calculatedDelay = median + averageJitter * 0.5;
        _currentTargetDelay = Math.Max(MinTargetDelay, Math.Min(MaxTargetDelay, calculatedDelay));
    }

    public DateTime CalculateSendTime(string userId, DateTime receivedAt)
    {
        lock (_lock)
        {
            if (!_teamMetrics.ContainsKey(userId))
                return receivedAt;

            var metrics = _teamMetrics[userId];
            // This uses the stored metrics whether or not the member is still within the 30-second
            // window. With the example target of 80.67, the member at 46 ms is held for 34.67 ms.
            var userLatency = metrics.RttMs + metrics.JitterMs * 1.5;
            
            // User is faster than median: sendTime = localTime + (targetDelay - userLatency)
            if (userLatency < _currentTargetDelay && _currentTargetDelay > 0)
            {
                var artificialDelayMs = _currentTargetDelay - userLatency;
                return receivedAt.AddMilliseconds(Math.Max(0, artificialDelayMs));
            }

            return receivedAt; // User is within or slower than median: no extra delay
        }
    }

    public void RemoveTeamMember(string userId)
    {
        lock (_lock)
        {
            _teamMetrics.Remove(userId);
            RecalculateTargetDelay();
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            _teamMetrics.Clear();
            _currentTargetDelay = 0;
        }
    }

    public TeamDelayStats GetTeamStats()
    {
        lock (_lock)
        {
            if (_teamMetrics.Count == 0)
            {
                return new TeamDelayStats
                {
                    TeamSize = 0,
                    MedianRtt = 0,
                    AverageJitter = 0,
                    TargetDelay = 0
                };
            }

            // This covers every stored member, stale ones included, so TeamSize and MedianRtt can
            // differ from the set behind TargetDelay. MedianRtt is the raw RTT median, not the
            // jitter-weighted latency.
            var members = _teamMetrics.Values.ToList();
            var rtts = members.Select(m => m.RttMs).OrderBy(r => r).ToList();
            var mid = rtts.Count / 2;
            var medianRtt = rtts.Count % 2 == 0 ? (rtts[mid - 1] + rtts[mid]) / 2.0 : rtts[mid];

            return new TeamDelayStats
            {
                TeamSize = members.Count,
                MedianRtt = medianRtt,
                AverageJitter = members.Average(m => m.JitterMs),
                TargetDelay = _currentTargetDelay
            };
        }
    }

    private class TeamMemberMetrics
    {
        public double RttMs { get; set; }
        public double JitterMs { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class TeamDelayStats
    {
        public int TeamSize { get; set; }
        public double MedianRtt { get; set; }
        public double AverageJitter { get; set; }
        public double TargetDelay { get; set; }
    }
}
