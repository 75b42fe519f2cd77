using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// FEC (Forward Error Correction) Optimizer using XOR parity.
/// 
/// FEC scheme: for each pair of consecutive packets, compute XOR-based parity.
/// Parity payload = XOR(dataA, dataB) byte-by-byte over the overlapping length,
/// stored under sequenceIdB.
/// </summary>
public class FecOptimizer
{
    private readonly object _lock = new();
    private readonly Dictionary<ushort, byte[]> _packetBuffer = new();
    private readonly Dictionary<ushort, byte[]> _parityPackets = new();
    private readonly Dictionary<ushort, long> _packetAge = new();
    private readonly Dictionary<ushort, long> _parityAge = new();
    private bool _isActive;
    private const int MaxBufferSize = 100;
    private long _insertCounter;

    /// <summary>
    /// Encode parity packet from two consecutive data packets using XOR.
    /// Only XORs overlapping bytes (min length of A and B). If both packets are the same length, full parity.
    /// </summary>
    public byte[] EncodeParity(byte[] packetA, byte[] packetB, ushort sequenceIdA, ushort sequenceIdB)
    {
        if (packetA == null || packetB == null) throw new ArgumentNullException();

        // Parity covers only the shorter packet, so bytes past that length in the longer packet
        // cannot be rebuilt from it.
        var parityLength = Math.Min(packetA.Length, packetB.Length);
        var parity = new byte[parityLength];
        for (var i = 0; i < parityLength; i++)
        {
            parity[i] = (byte)(packetA[i] ^ packetB[i]);
        }

        lock (_lock)
        {
            // Both data packets and the parity are stored under their sequence ids, and a repeated
            // id overwrites the older entry and its age.
            _packetBuffer[sequenceIdA] = packetA;
            _packetAge[sequenceIdA] = _insertCounter++;
            _packetBuffer[sequenceIdB] = packetB;
            _packetAge[sequenceIdB] = _insertCounter++;
            _parityPackets[sequenceIdB] = parity;
            // Each insert takes a fresh counter value, so eviction order follows insertion order
            // and not sequence numbers, which wrap.
            _parityAge[sequenceIdB] = _insertCounter++;
            EvictOldest();
            _isActive = true;
        }

        return parity;
    }

    /// <summary>
    /// Decode / recover a lost packet using its parity.
    /// If we have packetB and parityPacket covering A+B, then lost A = XOR(B, parity).
    /// 
    /// Note: won't XOR appended bytes that are not overlapping (parity recovery).
    /// </summary>
    public byte[]? DecodeRecover(ushort lostSequenceId, byte[] receivedPacket, byte[] parityPacket)
    {
        if (receivedPacket == null || parityPacket == null) return null;

        // A recovered packet is only as long as the shorter of the two inputs, so a lost packet
        // longer than the parity comes back truncated.
        var recoveryLength = Math.Min(receivedPacket.Length, parityPacket.Length);
        var recovered = new byte[recoveryLength];
        for (var i = 0; i < recoveryLength; i++)
        {
            recovered[i] = (byte)(receivedPacket[i] ^ parityPacket[i]);
        }

        lock (_lock)
        {
            // The recovered bytes are cached like received data and count toward the 100-entry
            // limit.
            _packetBuffer[lostSequenceId] = recovered;
            _packetAge[lostSequenceId] = _insertCounter++;
            EvictOldest();
            _isActive = true;
        }

        return recovered;
    }

    private void EvictOldest()
    {
        // Data and parity are capped separately at MaxBufferSize; each pass sorts the age map,
        // which costs O(n log n) per evicted entry.
        while (_packetBuffer.Count > MaxBufferSize)
        {
            // The age maps must stay key-for-key in step with their buffers, or First() would pick
            // a key that is not buffered.
            var oldest = _packetAge.OrderBy(kvp => kvp.Value).First().Key;
            _packetBuffer.Remove(oldest);
            _packetAge.Remove(oldest);
        }
        while (_parityPackets.Count > MaxBufferSize)
        {
            var oldest = _parityAge.OrderBy(kvp => kvp.Value).First().Key;
            _parityPackets.Remove(oldest);
            _parityAge.Remove(oldest);
        }
    }

    /// <summary>
    /// Try to recover both A and B if we have exactly one of them plus parity.
    /// Returns (recoveredA, recoveredB) pair - only one will be non-null.
    /// </summary>
    public (byte[]? RecoveredA, byte[]? RecoveredB) RecoverPackets(
        byte[]? packetA, byte[]? packetB, 
        byte[]? parityPacket,
        ushort sequenceIdA, ushort sequenceIdB)
    {
        // When both packets or neither are present, nothing is recovered and (null, null) is
        // returned; only a single missing packet can be rebuilt.
        if (packetA != null && packetB != null) return (null, null); // Both received, no recovery needed
        if (parityPacket == null) return (null, null); // No parity, can't recover

        byte[]? recoveredA = null;
        byte[]? recoveredB = null;

        if (packetA == null && packetB != null)
        {
            recoveredA = DecodeRecover(sequenceIdA, packetB, parityPacket);
        }
        
        if (packetB == null && packetA != null)
        {
            recoveredB = DecodeRecover(sequenceIdB, packetA, parityPacket);
        }

        return (recoveredA, recoveredB);
    }

    /// <summary>
    /// Whether FEC optimization is currently active.
    /// </summary>
    public bool IsActive => _isActive;

    /// <summary>
    /// Reset all FEC state.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _packetBuffer.Clear();
            _parityPackets.Clear();
            _packetAge.Clear();
            _parityAge.Clear();
            _isActive = false;
        }
    }

    /// <summary>
    /// Get buffer status for debugging.
    /// </summary>
    public (int BufferedPackets, int ParityPackets) GetBufferStatus()
    {
        lock (_lock) { return (_packetBuffer.Count, _parityPackets.Count); }
    }
}
