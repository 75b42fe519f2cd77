/*
 * Holds the license fields that LicenseService serializes to JSON and signs. Validate ignores the
 * machine check when MachineId is null or empty, so such a license runs on any machine.
 */
using System;
using System.Collections.Generic;

namespace TeamPing.Core.Licensing;

/// <summary>
/// İmzalanan lisans içeriği.
/// </summary>
public sealed class License
{
    public string LicenseId { get; set; } = string.Empty;
    public string IssuedTo { get; set; } = string.Empty;
    public LicenseEdition Edition { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public List<string> Features { get; set; } = new();
    /// <summary>
    /// When set, Validate compares it case-insensitively with the caller's machine id.
    /// </summary>
    public string? MachineId { get; set; }
}
