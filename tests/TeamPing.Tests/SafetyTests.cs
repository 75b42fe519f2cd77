/*
 * Drives SafetyRollbackMonitor through UpdateStats, whose first, second and third values trip
 * SendHoldTimeExceeded, PacketLossExceeded and EffectiveDelayIncrease respectively. It then checks
 * how SynchronizationSafetyManager reacts: it empties the delay buffer, leaves WiFi mode and later
 * recovers.
 */
using TeamPing.Core.Networking;
using TeamPing.Core.Synchronization;
using static TeamPing.Core.Networking.SafetyRollbackMonitor;

namespace TeamPing.Tests;

public class SafetyTests
{
    private static List<RollbackReason> Watch(SafetyRollbackMonitor monitor)
    {
        var reasons = new List<RollbackReason>();
        monitor.RollbackRequired += (_, e) => reasons.Add(e.Reason);
        return reasons;
    }

    [Fact]
    public void Monitor_SendHoldRequiresRollback()
    {
        using var monitor = new SafetyRollbackMonitor();
        var reasons = Watch(monitor);
        monitor.SetBaseline(20);
        // A send hold of 40, loss of 3 and a delay 30 above the baseline of 20 all sit at the
        // limit and pass, while a hold of 41 trips.
        monitor.UpdateStats(40, 3, 50);
        Assert.False(monitor.ShouldRollback);
        monitor.UpdateStats(41, 0, 20);
        Assert.True(monitor.ShouldRollback);
        Assert.Equal(new[] { RollbackReason.SendHoldTimeExceeded }, reasons);
    }

    [Fact]
    public void Monitor_RaisesOnceUntilPassingSampleOrReset()
    {
        using var monitor = new SafetyRollbackMonitor();
        var reasons = Watch(monitor);
        // Loss of 3.1 raises once, and the hold of 50 during the active rollback raises nothing
        // more. A passing sample clears the state, so loss of 4 raises again, and Reset clears it
        // as well.
        monitor.UpdateStats(0, 3.1, 0);
        monitor.UpdateStats(50, 0, 0);
        Assert.Single(reasons);
        monitor.UpdateStats(0, 0, 0);
        Assert.False(monitor.ShouldRollback);
        monitor.UpdateStats(0, 4, 0);
        monitor.Reset();
        Assert.False(monitor.ShouldRollback);
        monitor.UpdateStats(50, 0, 0);
        Assert.Equal(new[] { RollbackReason.PacketLossExceeded, RollbackReason.PacketLossExceeded, RollbackReason.SendHoldTimeExceeded }, reasons);
    }

    [Fact]
    public void Monitor_DelayRiseMustBeHeldHalfASecond()
    {
        using var monitor = new SafetyRollbackMonitor();
        var reasons = Watch(monitor);
        monitor.SetBaseline(50);
        // 81 is 31 above the baseline of 50 and must persist past half a second. 80 is not above
        // the limit and restarts the timing, so only the sample after the second sleep raises.
        monitor.UpdateStats(0, 0, 81);
        Assert.False(monitor.ShouldRollback);
        Thread.Sleep(600);
        monitor.UpdateStats(0, 0, 80);
        monitor.UpdateStats(0, 0, 81);
        Assert.Empty(reasons);
        Thread.Sleep(600);
        monitor.UpdateStats(0, 0, 81);
        Assert.Equal(new[] { RollbackReason.EffectiveDelayIncrease }, reasons);
    }

    [Fact]
    public void Monitor_SampleWithRisingDelayDoesNotClearRollback()
    {
        using var monitor = new SafetyRollbackMonitor();
        monitor.SetBaseline(0);
        monitor.UpdateStats(50, 0, 0);
        Assert.True(monitor.ShouldRollback);
        // A sample whose delay rises above the baseline does not count as passing, so the rollback
        // stays.
        monitor.UpdateStats(0, 0, 100);
        Assert.True(monitor.ShouldRollback);
    }

    [Fact]
    public void Manager_RollbackDisablesBufferAndWiFiMode()
    {
        using var monitor = new SafetyRollbackMonitor();
        // The long flush interval keeps the buffered packet in place for the whole test.
        using var buffer = new DelayBuffer(flushIntervalMs: 60000);
        using var smoother = new UdpJitterSmoother();
        using var wifi = new WiFiCorrectionOptimizer(smoother);
        using var manager = new SynchronizationSafetyManager(monitor, buffer, wifi);
        var triggered = new List<RollbackReason>();
        manager.RollbackTriggered += (reason, _) => triggered.Add(reason);
        wifi.EnableWiFiMode();
        buffer.BufferPacket("a", new byte[] { 1 }, DateTime.UtcNow);

        // Before StartMonitoring the manager ignores the monitor, and Reset clears the monitor
        // before monitoring starts.
        monitor.UpdateStats(50, 0, 0);
        Assert.Empty(triggered);
        Assert.Equal(1, buffer.BufferedPacketCount);
        monitor.Reset();

        manager.StartMonitoring();
        monitor.UpdateStats(50, 0, 0);
        Assert.Equal(new[] { RollbackReason.SendHoldTimeExceeded }, triggered);
        Assert.Equal(0, buffer.BufferedPacketCount);
        Assert.False(wifi.IsWiFiMode);
        Assert.True(manager.IsRollbackActive);
        // A passing sample ends the monitor's rollback but leaves the delay buffer disabled.
        monitor.UpdateStats(0, 0, 0);
        Assert.False(manager.IsDelayBufferEnabled);
    }

    [Fact]
    public async Task Manager_RecoversAfterWait()
    {
        using var monitor = new SafetyRollbackMonitor();
        using var buffer = new DelayBuffer();
        using var manager = new SynchronizationSafetyManager(monitor, buffer);
        var recovered = new TaskCompletionSource();
        manager.RecoveryAttempted += () => recovered.TrySetResult();
        manager.StartMonitoring();
        monitor.UpdateStats(50, 0, 0);
        monitor.UpdateStats(0, 0, 0);
        // Recovery comes on its own after a wait, and the test allows up to 30 seconds for it.
        await recovered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(manager.IsDelayBufferEnabled);
    }
}
