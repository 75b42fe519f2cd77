using System;
using System.Security.Cryptography;
using System.Text;

namespace TeamPing.Models
{
    /// <summary>
    /// This machine's seat at a venue.
    /// </summary>
    public static class VenueSeat
    {
        /// <summary>
        /// Seat key of this machine: a hash of the machine name, so it stays the same across runs.
        /// </summary>
        public static string LocalSeatKey { get; } =
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Execution mode names sent in venue registration.
    /// </summary>
    public static class ExecutionModes
    {
        /// <summary>Mode not yet known.</summary>
        public const string Unknown = "unknown";
    }
}
