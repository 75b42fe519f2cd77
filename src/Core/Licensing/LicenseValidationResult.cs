/*
 * Carries the outcome of LicenseService.Validate. Failures have no License attached, so Edition
 * reads Free for them.
 */
namespace TeamPing.Core.Licensing;

/// <summary>
/// Lisans doğrulama sonucu.
/// </summary>
public sealed class LicenseValidationResult
{
    public bool IsValid { get; init; }
    public string Reason { get; init; } = string.Empty;
    public License? License { get; init; }

    public LicenseEdition Edition => License?.Edition ?? LicenseEdition.Free;

    public static LicenseValidationResult Invalid(string reason) =>
        new() { IsValid = false, Reason = reason };

    public static LicenseValidationResult Valid(License license) =>
        new() { IsValid = true, Reason = "Lisans geçerli.", License = license };
}
