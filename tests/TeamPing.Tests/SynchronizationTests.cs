/*
 * Drives the timing layer between UDP input and delivery: the adaptive scheduler, jitter buffers
 * and smoothers, clock-offset estimation, team delay alignment, the Wi-Fi correction layer and
 * TeamSynchronizationManager. Timer-driven tests record deliveries in a Sink, await them under a
 * 10 s cap, and then check order and minimum hold against the receive times they supplied. Clock
 * tests instead feed four-timestamp exchanges built from the fixed instant T0.
 */
using System.Collections.Concurrent;
using TeamPing.Core.Synchronization;
using Level = TeamPing.Core.Synchronization.AdaptiveTransmissionScheduler.TransmissionLevel;

namespace TeamPing.Tests;

public class SynchronizationTests
{
    /// <summary>
    /// Caps every await, so a delivery that never happens fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Collects delivered packets with their delivery time and completes once <paramref name="count"/> arrived.</summary>
    private sealed class Sink(int count)
    {
        public readonly ConcurrentQueue<(byte Id, DateTime ReceivedAt, DateTime DeliveredAt)> Items = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread that
        /// raised PacketReady. TrySetResult tolerates deliveries beyond count.
        /// </summary>
        private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Add(byte[] data, DateTime receivedAt)
        {
            Items.Enqueue((data[0], receivedAt, DateTime.UtcNow));
            if (Items.Count >= count) _done.TrySetResult();
        }
        public Task Wait() => _done.Task.WaitAsync(Timeout);
        public byte[] Ids => Items.Select(i => i.Id).ToArray();
    }

    [Fact]
    public void Scheduler_NormalLevelClaimsSlotAndBatches()
    {
        using var s = new AdaptiveTransmissionScheduler();
        for (var i = 0; i < 3; i++) { s.UpdateRtt(40); s.UpdateLossRate(0.5); }
        var stats = s.GetStats();
        // Three 40 ms samples with 0.5% loss stay at Normal, whose send interval is 1000 ms.
        Assert.Equal((Level.Normal, 40.0, 3, 1000), (stats.CurrentLevel, stats.AverageRtt, stats.SampleCount, stats.CurrentIntervalMs));
        Assert.True(s.ShouldTransmit());
        // The first call claims the transmit slot, so an immediate second call must wait for the
        // interval.
        Assert.False(s.ShouldTransmit());
    }

    /// <summary>
    /// Slow and Emergency can come from the average or from a single peak: an average of 120 ms or
    /// a 151 ms peak gives Slow, and 210 ms or a 350 ms peak gives Emergency. One 6% loss gives
    /// Slow, while three give Emergency. The first row, with only two valid samples, stays Normal
    /// even at 300 ms and 50% loss.
    /// </summary>
    [Theory]
    [InlineData(new double[] { 300, 300 }, new double[] { 50, 50 }, Level.Normal)]
    [InlineData(new double[] { 120, 120, 120 }, new double[] { 0, 0, 0 }, Level.Slow)]
    [InlineData(new double[] { 50, 50, 151 }, new double[] { 0, 0, 0 }, Level.Slow)]
    [InlineData(new double[] { 50, 50, 50 }, new double[] { 0, 0, 6 }, Level.Slow)]
    [InlineData(new double[] { 210, 210, 210 }, new double[] { 0, 0, 0 }, Level.Emergency)]
    [InlineData(new double[] { 50, 50, 350 }, new double[] { 0, 0, 0 }, Level.Emergency)]
    [InlineData(new double[] { 50, 50, 50 }, new double[] { 6, 6, 6 }, Level.Emergency)]
    public void Scheduler_LevelFromAverageAndPeak(double[] rtts, double[] losses, Level level)
    {
        using var s = new AdaptiveTransmissionScheduler();
        foreach (var r in rtts) s.UpdateRtt(r);
        foreach (var l in losses) s.UpdateLossRate(l);
        // Every row gets these out-of-range -1 ms and 101% samples. The expected levels match the
        // valid samples alone, so these must be ignored.
        s.UpdateRtt(-1);
        s.UpdateLossRate(101);
        Assert.Equal(level, s.CurrentLevel);
    }

    [Fact]
    public void Scheduler_BatchDropsNullsAndCutsToLevelSize()
    {
        using var s = new AdaptiveTransmissionScheduler();
        for (var i = 0; i < 3; i++) { s.UpdateRtt(120); s.UpdateLossRate(0); }
        var big = new byte[600];
        var small = new byte[10];
        // At Slow, packets are cut to 512 bytes, nulls are dropped, and a short packet passes
        // through as the same array.
        var batched = s.BatchPackets(new List<byte[]> { big, null!, small });
        Assert.Equal(new[] { 512, 10 }, batched.Select(p => p.Length));
        Assert.Same(small, batched[1]);
        Assert.Equal(3000, s.GetCurrentIntervalMs());
    }

    [Fact]
    public async Task AdaptiveBuffer_ReleasesInOrder()
    {
        using var buffer = new AdaptiveUdpJitterBuffer(initialTarget: 2, min: 2, max: 16, tickMs: 10);
        var sink = new Sink(3);
        buffer.PacketReady += sink.Add;
        var now = DateTime.UtcNow;
        for (byte i = 1; i <= 3; i++) buffer.OnPacketReceived(new[] { i }, now.AddMilliseconds(i * 20));
        await sink.Wait();
        Assert.Equal(new byte[] { 1, 2, 3 }, sink.Ids);
    }

    [Fact]
    public void AdaptiveBuffer_TargetFollowsJitterWithinBounds()
    {
        // A 600000 ms tick keeps the release timer from firing, so every packet stays queued while
        // the target is measured.
        using var buffer = new AdaptiveUdpJitterBuffer(initialTarget: 2, min: 2, max: 8, tickMs: 600000);
        var t = DateTime.UtcNow;
        foreach (var gap in new[] { 0, 0, 40, 0, 40 })
            buffer.OnPacketReceived(new byte[1], t = t.AddMilliseconds(gap));
        // Arrival gaps of 0, 40, 0, 40 ms give 20 ms of jitter, for which the target is 7 within
        // the 2–8 range.
        Assert.Equal(20, buffer.GetInterArrivalJitter());
        Assert.Equal(7, buffer.GetTargetBuffer());
        foreach (var gap in new[] { 0, 1000, 0, 1000, 0 })
            buffer.OnPacketReceived(new byte[1], t = t.AddMilliseconds(gap));
        Assert.Equal(8, buffer.GetTargetBuffer());
        // Gaps of 1000 ms push the target to its maximum of 8; ten packets went in with nothing
        // released, yet only 8 remain.
        Assert.Equal(8, buffer.GetCurrentBufferSize());
    }

    /// <summary>
    /// A fixed UTC instant keeps the exchange arithmetic exact and independent of the wall clock.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Models a remote clock offsetMs ahead, with oneWayMs each way and a 2 ms remote turnaround.
    /// ((T2 − T1) + (T3 − T4)) / 2 recovers offsetMs, and (T4 − T1) − (T3 − T2) gives 2 × oneWayMs.
    /// </summary>
    private static void Exchange(ClockOffsetCorrector c, double offsetMs, double oneWayMs) =>
        c.OnSyncReceived(T0, T0.AddMilliseconds(oneWayMs + offsetMs), T0.AddMilliseconds(oneWayMs + offsetMs + 2),
            T0.AddMilliseconds(2 * oneWayMs + 2));

    [Fact]
    public void ClockOffset_FromFourTimestamps()
    {
        var c = new ClockOffsetCorrector();
        Exchange(c, offsetMs: 5, oneWayMs: 10);
        Assert.Equal((5.0, 20.0), (c.Offset, c.Delay));
        Assert.Equal(T0.AddMilliseconds(5), c.LocalToRemote(T0));
        Assert.Equal(T0.AddMilliseconds(-5), c.RemoteToLocal(T0));
    }

    [Fact]
    public void ClockOffset_AveragesLowestDelaySamplesAndDropsBadOnes()
    {
        var c = new ClockOffsetCorrector();
        Exchange(c, 4, 5);
        Exchange(c, 100, 50);
        Exchange(c, 6, 10);
        Exchange(c, 8, 15);
        // 6 is the mean of the offsets 4, 6 and 8 from the three lowest-delay exchanges (10, 20
        // and 30 ms). The exchange with 100 ms delay and offset 100 is left out.
        Assert.Equal(6, c.Offset, 6);
        // A T4 before T1 and a remote time at DateTime.MaxValue are both rejected, so the offset
        // stays at 6.
        c.OnSyncReceived(T0, T0, T0, T0.AddMilliseconds(-1));
        c.OnSyncReceived(T0, DateTime.MaxValue, DateTime.MaxValue, T0);
        Assert.Equal(6, c.Offset, 6);
    }

    [Fact]
    public async Task PreciseClockSync_RequestsAndCompletes()
    {
        using var sync = new PreciseClockSync(1000);
        var completed = new TaskCompletionSource<(double, double)>();
        // T2 − T1 = 15 and T3 − T4 = −5 give an offset of (15 − 5) / 2 = 5 and a delay of 22 − 2 =
        // 20.
        sync.RequestSync += () => Task.FromResult(new PreciseClockSync.SyncResult
        {
            T1 = T0, T2 = T0.AddMilliseconds(15), T3 = T0.AddMilliseconds(17), T4 = T0.AddMilliseconds(22)
        });
        sync.SyncCompleted += (offset, delay) => completed.TrySetResult((offset, delay));
        sync.Start();
        Assert.Equal((5.0, 20.0), await completed.Task.WaitAsync(Timeout));
        Assert.Equal(5.0, sync.CurrentOffset);
    }

    [Fact]
    public void DelayBuffer_TeamMedian()
    {
        using var buffer = new DelayBuffer();
        foreach (var (id, rtt) in new[] { ("a", 30.0), ("b", 50.0), ("c", 80.0), ("d", 100.0) })
            buffer.UpdateTeamMemberRtt(id, rtt);
        // With four RTTs the median is the mean of the middle two, (50 + 80) / 2 = 65. Adding 10
        // makes five values, whose middle value is 50.
        Assert.Equal(65, buffer.TeamMedianRtt);
        buffer.UpdateTeamMemberRtt("e", 10);
        Assert.Equal(50, buffer.TeamMedianRtt);
    }

    [Fact]
    public async Task DelayBuffer_HoldsFasterMemberAfterRamp()
    {
        using var buffer = new DelayBuffer();
        // With RTTs of 20, 100 and 100 the team median is 100, so the fast member is the one held
        // back.
        buffer.UpdateTeamMemberRtt("fast", 20);
        buffer.UpdateTeamMemberRtt("slow", 100);
        buffer.UpdateTeamMemberRtt("slow2", 100);
        var order = new ConcurrentQueue<(string Id, DateTime ReceivedAt, DateTime DeliveredAt)>();
        var done = new TaskCompletionSource();
        buffer.PacketReady += (id, _, receivedAt) =>
        {
            order.Enqueue((id, receivedAt, DateTime.UtcNow));
            if (order.Count == 3) done.TrySetResult();
        };
        buffer.BufferPacket("fast", new byte[1], DateTime.UtcNow);
        // The pause lets the ramp named by the test pass before the timed pair is sent.
        await Task.Delay(4700);
        var now = DateTime.UtcNow;
        buffer.BufferPacket("fast", new byte[1], now);
        buffer.BufferPacket("slow", new byte[1], now);
        await done.Task.WaitAsync(Timeout);
        var items = order.ToArray();
        // The early fast packet comes out first. The slow packet then overtakes the second fast
        // packet buffered at the same instant, which is held for at least 40 ms.
        Assert.Equal(new[] { "fast", "slow", "fast" }, items.Select(i => i.Id));
        Assert.True((items[2].DeliveredAt - now).TotalMilliseconds >= 40);

        buffer.BufferPacket("fast", new byte[1], DateTime.UtcNow.AddSeconds(5));
        buffer.SetEnabled(false);
        // Disabling the buffer empties it, including a packet whose receive time is 5 s in the
        // future.
        Assert.Equal(0, buffer.BufferedPacketCount);
    }

    [Fact]
    public void DynamicTargetDelay_TargetSendTimeAndRemoval()
    {
        var d = new DynamicTargetDelay();
        d.UpdateTeamMemberMetrics("a", 40, 4);
        d.UpdateTeamMemberMetrics("b", 60, 6);
        d.UpdateTeamMemberMetrics("c", 90, 8);
        // With RTTs of 40, 60 and 90 the target is 72 ms. The fastest member waits 26 ms, while
        // the slowest member and an unknown id send at once.
        Assert.Equal(72, d.CurrentTargetDelay, 6);
        Assert.Equal(T0.AddMilliseconds(26), d.CalculateSendTime("a", T0));
        Assert.Equal(T0, d.CalculateSendTime("c", T0));
        Assert.Equal(T0, d.CalculateSendTime("x", T0));
        d.RemoveTeamMember("b");
        // Removing b moves the target to 77. A 900 ms member then drives it to a 200 ms cap, a
        // lone 1 ms member gives 10, and an empty team gives 0.
        Assert.Equal(77, d.CurrentTargetDelay, 6);
        Assert.Equal(2, d.GetTeamStats().TeamSize);
        d.UpdateTeamMemberMetrics("c", 900, 0);
        Assert.Equal(200, d.CurrentTargetDelay);
        d.RemoveTeamMember("c");
        d.UpdateTeamMemberMetrics("a", 1, 0);
        Assert.Equal(10, d.CurrentTargetDelay);
        d.RemoveTeamMember("a");
        Assert.Equal(0, d.CurrentTargetDelay);
    }

    [Fact]
    public void Ewma_SeedsUpdatesAndIgnoresBadInput()
    {
        var e = new EwmaRttCalculator();
        e.UpdateRtt(100);
        e.UpdateRtt(double.NaN);
        e.UpdateRtt(-5);
        e.UpdateRtt(200);
        // The first valid sample seeds 100, and NaN and -5 are skipped. 200 then moves the value
        // to 120, a step of 0.2 of the difference.
        Assert.Equal(120, e.CurrentRtt, 6);
        e.Alpha = 5;
        Assert.Equal(1.0, e.Alpha);
        e.Alpha = double.NaN;
        e.Alpha = 0;
        // Alpha is clamped to the range 0.001–1.
        Assert.Equal(0.001, e.Alpha);
        e.Reset();
        Assert.False(e.IsActive);
    }

    [Fact]
    public void JitterBuffer_Rfc3550UpdateAndDelay()
    {
        var j = new JitterBuffer();
        Assert.Equal(0, j.GetOptimalDelayMs());
        j.UpdateStats(100, 100);
        // The transit difference is (152 − 120) − (100 − 100) = 32, and J += (|D| − J) / 16 takes
        // J from 0 to 2.
        j.UpdateStats(120, 152);
        Assert.Equal(2, j.CurrentJitter, 6);
        Assert.Equal(3, j.GetOptimalDelayMs(gameMode: true));
        // Game mode gives a shorter delay than normal mode at the same jitter.
        Assert.Equal(4, j.GetOptimalDelayMs(gameMode: false));
    }

    [Fact]
    public async Task Smoother_HoldsForTargetDelay()
    {
        using var smoother = new UdpJitterSmoother(targetDelayMs: 50);
        var sink = new Sink(1);
        smoother.PacketReady += sink.Add;
        var now = DateTime.UtcNow;
        smoother.OnPacketReceived(new byte[] { 7 }, now);
        await sink.Wait();
        var item = sink.Items.Single();
        // The original receive time is passed through, and delivery waits at least the 50 ms
        // target after it.
        Assert.Equal(now, item.ReceivedAt);
        Assert.True((item.DeliveredAt - now).TotalMilliseconds >= 50);
    }

    [Fact]
    public async Task Smoother_RtpModeSetsTargetFromJitter()
    {
        using var smoother = new UdpJitterSmoother(targetDelayMs: 50);
        var sink = new Sink(2);
        smoother.PacketReady += sink.Add;
        var now = DateTime.UtcNow;
        smoother.OnPacketReceived(new byte[] { 1 }, now.AddMilliseconds(-1600), rtpTimestamp: 0);
        smoother.OnPacketReceived(new byte[] { 2 }, now, rtpTimestamp: 0);
        // Equal RTP timestamps arriving 1600 ms apart give D = 1600 and a jitter of 1600 / 16 =
        // 100 ms, which then sets the hold.
        Assert.Equal(100, smoother.AverageJitter, 6);
        await sink.Wait();
        Assert.True((sink.Items.Last().DeliveredAt - now).TotalMilliseconds >= 100);
    }

    [Fact]
    public async Task Smoother_StopHoldsPacketsBack()
    {
        using var smoother = new UdpJitterSmoother(bufferSize: 2);
        var sink = new Sink(2);
        smoother.PacketReady += sink.Add;
        smoother.Stop();
        var old = DateTime.UtcNow.AddSeconds(-1);
        // While stopped, nothing is released even though the packets are a second old, and the
        // two-slot buffer keeps only the newest two.
        for (byte i = 1; i <= 3; i++) smoother.OnPacketReceived(new[] { i }, old);
        await Task.Delay(100);
        Assert.Empty(sink.Items);
        Assert.Equal(2, smoother.BufferSize);
        smoother.Start();
        await sink.Wait();
        Assert.Equal(new byte[] { 2, 3 }, sink.Ids);
    }

    [Fact]
    public async Task WiFi_ForwardsPacketsAndStepsCorrection()
    {
        using var smoother = new UdpJitterSmoother();
        using var wifi = new WiFiCorrectionOptimizer(smoother);
        var sink = new Sink(1);
        wifi.PacketReady += sink.Add;
        wifi.EnableWiFiMode(12);
        Assert.Equal(12, wifi.CurrentCorrectionMs);
        // One loss against 19 sends reads as 5%. After each receive the correction is 10 ms at 5%
        // and 15 ms at 10%, and after 20 more sends it drops to 5 ms.
        for (var i = 0; i < 19; i++) wifi.OnPacketSent();
        wifi.OnPacketLost();
        Assert.Equal(5, wifi.CurrentLossRate);
        wifi.OnPacketReceived(new byte[] { 9 }, DateTime.UtcNow);
        Assert.Equal(10, wifi.CurrentCorrectionMs);
        wifi.OnPacketLost();
        Assert.Equal(10, wifi.CurrentLossRate);
        wifi.OnPacketReceived(new byte[] { 9 }, DateTime.UtcNow);
        Assert.Equal(15, wifi.CurrentCorrectionMs);
        for (var i = 0; i < 20; i++) wifi.OnPacketSent();
        wifi.OnPacketReceived(new byte[] { 9 }, DateTime.UtcNow);
        Assert.Equal(5, wifi.CurrentCorrectionMs);
        await sink.Wait();
        Assert.Equal(9, sink.Ids[0]);
    }

    [Fact]
    public async Task WiFi_EnableAppliesBasePlusCorrection()
    {
        using var smoother = new UdpJitterSmoother();
        using var wifi = new WiFiCorrectionOptimizer(smoother);
        var sink = new Sink(3);
        smoother.PacketReady += sink.Add;
        smoother.Stop();
        var now = DateTime.UtcNow;
        for (byte i = 1; i <= 3; i++) smoother.OnPacketReceived(new[] { i }, now);
        wifi.EnableWiFiMode(10);
        smoother.Start();
        await sink.Wait();
        // Enabling Wi-Fi mode after packets are queued still applies to them: the 60 ms minimum
        // covers the smoother's default delay plus the 10 ms correction.
        Assert.True((sink.Items.First().DeliveredAt - now).TotalMilliseconds >= 60);
    }

    [Fact]
    public async Task TeamSync_HandsOnSmoothedPackets()
    {
        using var manager = new TeamSynchronizationManager(jitterTargetDelayMs: 50);
        var sink = new Sink(2);
        manager.PacketReady += sink.Add;
        manager.Start();
        var now = DateTime.UtcNow;
        manager.OnUdpPacketReceived(new byte[] { 1 }, now);
        manager.OnUdpPacketReceived(new byte[] { 2 }, now);
        await sink.Wait();
        Assert.Equal(new byte[] { 1, 2 }, sink.Ids);
        Assert.True((sink.Items.First().DeliveredAt - now).TotalMilliseconds >= 50);
    }

    [Fact]
    public async Task TeamSync_InactiveDropsInputAndStopClears()
    {
        using var manager = new TeamSynchronizationManager();
        var sink = new Sink(1);
        manager.PacketReady += sink.Add;
        manager.OnUdpPacketReceived(new byte[] { 1 }, DateTime.UtcNow.AddSeconds(-1));
        manager.OnSyncPacketReceived(T0, T0.AddMilliseconds(15), T0.AddMilliseconds(17), T0.AddMilliseconds(22));
        // Before Start, both the packet and the sync exchange are ignored; the same exchange
        // afterwards gives a 5 ms offset.
        Assert.Equal(0, manager.ClockOffset);

        manager.Start();
        manager.OnSyncPacketReceived(T0, T0.AddMilliseconds(15), T0.AddMilliseconds(17), T0.AddMilliseconds(22));
        Assert.Equal(5, manager.ClockOffset);
        var once = 0;
        var recurring = new TaskCompletionSource();
        var recurringRuns = 0;
        manager.ScheduleForNextTick((_, _) => Interlocked.Increment(ref once));
        manager.ScheduleForNextTick((_, _) => { if (Interlocked.Increment(ref recurringRuns) == 3) recurring.TrySetResult(); }, intervalTicks: 2);
        await recurring.Task.WaitAsync(Timeout);
        Assert.Equal(1, once);
        // Three runs two ticks apart span four ticks, and the tick is expected to have reached at
        // least 5. The one-shot callback ran only once, and the packet sent before Start never
        // arrives.
        Assert.True(manager.CurrentTick >= 5);
        Assert.Empty(sink.Items);

        manager.Stop();
        var runs = recurringRuns;
        Assert.Equal(0, manager.ClockOffset);
        manager.Start();
        await Task.Delay(200);
        // Stop resets the offset and drops the scheduled callbacks, so after a restart the
        // recurring callback no longer runs.
        Assert.Equal(runs, recurringRuns);
    }

    [Fact]
    public async Task TickAligner_StopResetsTick()
    {
        using var aligner = new TeamTickAligner(16);
        var ticked = new TaskCompletionSource();
        aligner.TickReady += (tick, _) => { if (tick >= 3) ticked.TrySetResult(); };
        aligner.Start();
        await ticked.Task.WaitAsync(Timeout);
        aligner.Stop();
        Assert.Equal(0, aligner.CurrentTick);
    }
}
