/*
 * Decides whether the running app needs an update by comparing its version string with a
 * server-supplied manifest. Checks run in a fixed order: missing manifest, unparsable current
 * version, unparsable latest version, below the minimum supported version, then newer than
 * current. The first hit decides the result. Failures come back as an Error status with a
 * user-facing message instead of an exception.
 */
using System;

namespace TeamPing.Core.Updates
{
    public static class UpdateChecker
    {
        public static UpdateCheckResult Check(string currentVersion, UpdateManifest manifest)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateStatus.Error,
                    Message = "업데이트 정보를 확인하지 못했습니다."
                };
            }

            if (!TryParse(currentVersion, out var current))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateStatus.Error,
                    Message = "현재 앱 버전 형식이 올바르지 않습니다."
                };
            }

            if (!TryParse(manifest.Version, out var latest))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateStatus.Error,
                    Message = "서버 버전 형식이 올바르지 않습니다."
                };
            }

            // An empty or unparsable MinSupportedVersion skips this check rather than failing.
            // When it triggers, the update is mandatory whatever manifest.Mandatory says, and the
            // message names the latest version.
            if (TryParse(manifest.MinSupportedVersion, out var minSupported) && current < minSupported)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateStatus.MandatoryUpdate,
                    LatestVersion = manifest.Version,
                    DownloadUrl = manifest.DownloadUrl,
                    Sha256 = manifest.Sha256,
                    Message = "이 버전은 더 이상 지원되지 않습니다. " + manifest.Version + " 이상으로 업데이트해 주세요."
                };
            }

            // Uses System.Version ordering, where an unset component ranks below zero: current 1.2
            // against latest 1.2.0 counts as newer and offers an update.
            if (latest > current)
            {
                return new UpdateCheckResult
                {
                    Status = manifest.Mandatory ? UpdateStatus.MandatoryUpdate : UpdateStatus.UpdateAvailable,
                    LatestVersion = manifest.Version,
                    DownloadUrl = manifest.DownloadUrl,
                    Sha256 = manifest.Sha256,
                    Message = manifest.Mandatory
                        ? "새 필수 업데이트가 있습니다: " + manifest.Version
                        : "새 업데이트가 있습니다: " + manifest.Version
                };
            }

            // Reached when the latest version equals or is older than the current one; no download
            // URL or hash is passed on.
            return new UpdateCheckResult
            {
                Status = UpdateStatus.UpToDate,
                LatestVersion = manifest.Version,
                Message = "최신 버전을 사용 중입니다."
            };
        }

        private static bool TryParse(string v, out Version version)
        {
            version = new Version(0, 0);
            if (string.IsNullOrWhiteSpace(v)) return false;
            // Version.TryParse needs two to four numeric components, so a bare "2" or a
            // "v"-prefixed string fails; surrounding whitespace is trimmed first.
            return Version.TryParse(v.Trim(), out version);
        }
    }

    public sealed class UpdateManifest
    {
        public string Version { get; set; } = "1.0.0";
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public bool Mandatory { get; set; }
        public string MinSupportedVersion { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
    }

    public sealed class UpdateCheckResult
    {
        public UpdateStatus Status { get; init; }
        public string LatestVersion { get; init; } = string.Empty;
        public string DownloadUrl { get; init; } = string.Empty;
        public string Sha256 { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Derived from Status alone, so only the two update statuses signal an update and an Error
        /// never does.
        /// </summary>
        public bool ShouldUpdate => Status == UpdateStatus.UpdateAvailable || Status == UpdateStatus.MandatoryUpdate;
        public bool IsMandatory => Status == UpdateStatus.MandatoryUpdate;
    }
}
