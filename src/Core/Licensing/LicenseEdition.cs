using System.Security.Cryptography;
using System.Text.Json;

namespace TeamPing.Core.Licensing;

/// <summary>
/// ライセンスのエディション。
/// </summary>
public enum LicenseEdition { Free, Pro, Team }
