/*
 * Exercises the packet layer: FecOptimizer parity recovery, and NackRetransmissionManager caching,
 * retransmission and RTO. PacketReorderBuffer is checked for ordering, duplicates, gaps and
 * sequence wrap, and PacketTelemetry for averages, time windows and size limits. The reorder tests
 * go through the Reorder helper, which records what each buffer event reports.
 */
using TeamPing.Core.Synchronization;

namespace TeamPing.Tests;

public class PacketTests
{
    private static readonly byte[] A = { 1, 2, 3, 4 };
    private static readonly byte[] B = { 9, 8, 7, 6 };

    [Fact]
    public void Fec_RecoversEitherPacketFromParity()
    {
        var fec = new FecOptimizer();
        var parity = fec.EncodeParity(A, B, 1, 2);
        Assert.Equal(A, fec.RecoverPackets(null, B, parity, 1, 2).RecoveredA);
        // Only the missing packet is returned, and the slot of the packet that was passed in comes
        // back null.
        var (recoveredA, recoveredB) = fec.RecoverPackets(A, null, parity, 1, 2);
        Assert.Null(recoveredA);
        Assert.Equal(B, recoveredB);
    }

    [Fact]
    public void Fec_NothingToRecoverWhenBothOrNeitherPresent()
    {
        var fec = new FecOptimizer();
        var parity = fec.EncodeParity(A, new byte[] { 5, 5 }, 1, 2);
        // Parity of a 4-byte and a 2-byte packet is 2 bytes long.
        Assert.Equal(2, parity.Length);
        Assert.Equal((null, null), fec.RecoverPackets(A, B, parity, 1, 2));
        Assert.Equal((null, null), fec.RecoverPackets(null, null, parity, 1, 2));
        Assert.Equal((null, null), fec.RecoverPackets(null, B, null, 1, 2));
    }

    [Fact]
    public void Nack_RetransmitsCachedPacketToItsTarget()
    {
        var nack = new NackRetransmissionManager();
        var sent = new List<(string, ushort, byte[])>();
        nack.RetransmissionRequested += (target, seq, data) => sent.Add((target, seq, data));
        nack.CachePacket("u1", 5, A);
        // Sequence 6 was never cached and is skipped without an event.
        nack.HandleNackRequest("u1", new List<ushort> { 5, 6 });
        Assert.Equal(new[] { ("u1", (ushort)5, A) }, sent);
    }

    [Fact]
    public void Nack_WrongTargetOrExpiredIsNotRetransmitted()
    {
        var nack = new NackRetransmissionManager();
        var sent = 0;
        nack.RetransmissionRequested += (_, _, _) => sent++;
        nack.CachePacket("u1", 5, A);
        nack.CachePacket("u2", 5, B);
        // Sequence 5 stays cached for u1 after u2 caches its own 5. So u2's request sends nothing,
        // and u1's sends once.
        nack.HandleNackRequest("u2", new List<ushort> { 5 });
        Assert.Equal(0, sent);
        nack.HandleNackRequest("u1", new List<ushort> { 5 });
        Assert.Equal(1, sent);
        nack.CachePacket("u1", 7, A);
        // Waiting 2.1 seconds expires packet 7 and the already sent 5, and the expired entries
        // leave the cache.
        Thread.Sleep(2100);
        nack.HandleNackRequest("u1", new List<ushort> { 5, 7 });
        Assert.Equal(1, sent);
        Assert.Equal(0, nack.CacheSize);
    }

    [Fact]
    public void Nack_RaisesRequestAndClampsRto()
    {
        var nack = new NackRetransmissionManager();
        List<ushort>? requested = null;
        nack.NackRequested += (_, missing) => requested = missing;
        nack.SendNack("u1", new List<ushort> { 3, 4 });
        Assert.Equal(new ushort[] { 3, 4 }, requested);

        // Unknown peers and a negative RTT give 100. RTTs of 100, 10 and 1000 give 150, 50 and
        // 300, the last two at the lower and upper clamp.
        Assert.Equal(100, nack.GetRto("x"));
        nack.UpdateRtt("x", -1);
        Assert.Equal(100, nack.GetRto("x"));
        nack.UpdateRtt("a", 100);
        Assert.Equal(150, nack.GetRto("a"));
        nack.UpdateRtt("b", 10);
        Assert.Equal(50, nack.GetRto("b"));
        nack.UpdateRtt("c", 1000);
        Assert.Equal(300, nack.GetRto("c"));
    }

    private sealed class Reorder
    {
        public readonly PacketReorderBuffer Buffer = new();
        public readonly List<ushort> Ready = new(), Duplicates = new();
        public readonly List<List<ushort>> Gaps = new();
        public Reorder()
        {
            Buffer.PacketReady += (_, seq) => Ready.Add(seq);
            Buffer.DuplicateDetected += Duplicates.Add;
            Buffer.GapDetected += Gaps.Add;
        }
        public void Receive(ushort seq, DateTimeOffset at) => Buffer.OnPacketReceived(new byte[] { (byte)seq }, seq, at);
    }

    private static readonly DateTimeOffset T0 = DateTimeOffset.UtcNow;

    [Fact]
    public void Reorder_DeliversInOrder()
    {
        var r = new Reorder();
        // The first packet sets the expected sequence, so 3 is held until 2 arrives, and
        // ExpectedSequence ends at 5.
        foreach (ushort seq in new ushort[] { 1, 3, 2, 4 }) r.Receive(seq, T0);
        Assert.Equal(new ushort[] { 1, 2, 3, 4 }, r.Ready);
        Assert.Equal(5, r.Buffer.ExpectedSequence);
    }

    [Fact]
    public void Reorder_ReportsDuplicates()
    {
        var r = new Reorder();
        r.Receive(1, T0);
        r.Receive(3, T0);
        r.Receive(3, T0);
        r.Receive(1, T0);
        // A repeat of the buffered 3 and a repeat of the delivered 1 are both reported, in arrival
        // order.
        Assert.Equal(new ushort[] { 3, 1 }, r.Duplicates);
    }

    [Fact]
    public void Reorder_SkipsStaleGap()
    {
        var r = new Reorder();
        // 12 is held while 11 is missing. When 13 arrives 20 ms later the gap is given up and 12
        // and 13 are delivered, with the gap [11] reported twice.
        r.Receive(10, T0);
        r.Receive(12, T0);
        Assert.Equal(new ushort[] { 10 }, r.Ready);
        r.Receive(13, T0.AddMilliseconds(20));
        Assert.Equal(new ushort[] { 10, 12, 13 }, r.Ready);
        Assert.All(r.Gaps, g => Assert.Equal(new ushort[] { 11 }, g));
        Assert.Equal(2, r.Gaps.Count);
    }

    [Fact]
    public void Reorder_WrapsAround()
    {
        var r = new Reorder();
        // 0 after 65534 counts as ahead of it rather than as a duplicate, and is held until 65535.
        foreach (ushort seq in new ushort[] { 65534, 0, 65535, 1 }) r.Receive(seq, T0);
        Assert.Equal(new ushort[] { 65534, 65535, 0, 1 }, r.Ready);
        Assert.Empty(r.Duplicates);
    }

    [Fact]
    public void Telemetry_StatsOverWindow()
    {
        using var t = new PacketTelemetry();
        var now = DateTime.UtcNow;
        // Averages are (10+30)/2=20 and (2+4)/2=3, with jitter 2 and loss 1. The maxima are 30 and
        // 4, and there is one rollback.
        t.RecordPacketMetrics("u", now, now, 10, 2, jitter: 1, lossRate: 0.5);
        t.RecordPacketMetrics("u", now, now, 30, 4, jitter: 3, lossRate: 1.5, isRollback: true);
        var s = t.GetStats("u", TimeSpan.FromMinutes(1));
        Assert.Equal((20.0, 3.0, 2.0, 1.0, 30.0, 4.0, 1, 2),
            (s.AvgOwEstimate, s.AvgArrivalDelta, s.AvgJitter, s.AvgLossRate, s.MaxOwEstimate, s.MaxArrivalDelta, s.RollbackCount, s.SampleCount));
        // After 50 ms a 10 ms window holds no samples, and an unknown user has none either.
        Thread.Sleep(50);
        Assert.Equal(0, t.GetStats("u", TimeSpan.FromMilliseconds(10)).SampleCount);
        Assert.Equal(0, t.GetStats("nobody", TimeSpan.FromMinutes(1)).SampleCount);
    }

    [Fact]
    public void Telemetry_HistoryCappedAtThousand()
    {
        using var t = new PacketTelemetry();
        // Of 1005 samples the oldest five are dropped, so the smallest OwEstimate left is 5.
        for (var i = 0; i < 1005; i++) t.RecordPacketMetrics("u", DateTime.UtcNow, DateTime.UtcNow, i, 0);
        var all = t.GetRecentMetrics("u", 5000);
        Assert.Equal(1000, all.Count);
        Assert.Equal(5, all.Min(m => m.OwEstimate));
    }

    [Fact]
    public void Telemetry_ClearedUsersFreeTheirPlaces()
    {
        using var t = new PacketTelemetry();
        // Records 256 users and clears all but u0. A and B are still tracked afterwards, and u0
        // keeps its sample.
        for (var i = 0; i < 256; i++) t.RecordPacketMetrics("u" + i, DateTime.UtcNow, DateTime.UtcNow, i, 0);
        for (var i = 1; i < 256; i++) t.ClearMetrics("u" + i);
        t.RecordPacketMetrics("A", DateTime.UtcNow, DateTime.UtcNow, 1, 0);
        t.RecordPacketMetrics("B", DateTime.UtcNow, DateTime.UtcNow, 2, 0);
        Assert.Single(t.GetRecentMetrics("A"));
        Assert.Single(t.GetRecentMetrics("u0"));
    }
}
