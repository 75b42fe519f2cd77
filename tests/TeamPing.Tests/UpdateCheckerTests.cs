/*
 * Checks how UpdateChecker compares the running version with a manifest and reports an available,
 * mandatory, up-to-date or error status.
 */
using TeamPing.Core.Updates;

namespace TeamPing.Tests;

public class UpdateCheckerTests
{
    [Fact]
    public void Check_FindsAvailableUpdate()
    {
        // 1.10.0 counts as newer than 1.2.0, so version components compare as numbers, not as
        // text.
        var r = UpdateChecker.Check("1.2.0", new UpdateManifest { Version = "1.10.0", DownloadUrl = "u", Sha256 = "h" });
        Assert.Equal(UpdateStatus.UpdateAvailable, r.Status);
        Assert.Equal(("1.10.0", "u", "h"), (r.LatestVersion, r.DownloadUrl, r.Sha256));
        Assert.True(r.ShouldUpdate);
        Assert.False(r.IsMandatory);
    }

    [Fact]
    public void Check_UpToDateAndMandatory()
    {
        Assert.Equal(UpdateStatus.UpToDate, UpdateChecker.Check("2.0.0", new UpdateManifest { Version = "1.9.9" }).Status);
        Assert.Equal(UpdateStatus.MandatoryUpdate,
            UpdateChecker.Check("1.0.0", new UpdateManifest { Version = "1.1.0", Mandatory = true }).Status);
        // Falling below MinSupportedVersion makes the update mandatory even when Version matches.
        // An unparseable minimum is ignored.
        var belowMinimum = UpdateChecker.Check("1.0.0", new UpdateManifest { Version = "1.0.0", MinSupportedVersion = "1.0.1" });
        Assert.True(belowMinimum.IsMandatory);
        Assert.Equal(UpdateStatus.UpToDate,
            UpdateChecker.Check("1.0.0", new UpdateManifest { Version = "1.0.0", MinSupportedVersion = "x" }).Status);
    }

    [Fact]
    public void Check_ReportsErrors()
    {
        // A null manifest, a one-part app version and a pre-release server version each produce
        // their own message.
        Assert.Equal("업데이트 정보를 확인하지 못했습니다.", UpdateChecker.Check("1.0", null!).Message);
        Assert.Equal("현재 앱 버전 형식이 올바르지 않습니다.", UpdateChecker.Check("2", new UpdateManifest()).Message);
        var bad = UpdateChecker.Check("1.0", new UpdateManifest { Version = "1.0.0-beta" });
        Assert.Equal((UpdateStatus.Error, "서버 버전 형식이 올바르지 않습니다."), (bad.Status, bad.Message));
    }
}
