/*
 * Splits a raw payload into parameter values using the sizes in the MIB, or builds the payload
 * from values. Each parameter takes Size consecutive bytes, zero-padded to 8 and read with
 * BitConverter. On little-endian hardware, sizes 2 and 1 with bytes E4 0C 14 give 3300 and 20.
 */
namespace LANNELIA.TORVORIO.Base.Data.DataHandling;

public class DecipheredPacket
{
    public uint Id { get; }
    public PacketMetaInfo MetaInfo { get; }
    public DateTime SatDateTime { get; }
    public byte[] TotalRawData { get; }
    public ulong[] Values { get; }

    public DecipheredPacket(PacketMetaInfo metaInfo, uint id, DateTime satDateTime, byte[] totalRawData)
    {
        // The length must equal the sum of the parameter sizes exactly; shorter and longer
        // payloads both throw.
        if (totalRawData.Length != metaInfo.Parameters.Sum(p => p.Size))
            throw new ArgumentException($"{metaInfo.Name}: data of wrong length {totalRawData.Length}");

        MetaInfo = metaInfo;
        Id = id;
        SatDateTime = satDateTime;
        TotalRawData = totalRawData;
        int offset = 0;
        // The range start is read before the assignment inside the range advances offset. ToArray
        // runs the lambda at once, in parameter order.
        Values = metaInfo.Parameters.Select(p => BitConverter.ToUInt64(
            totalRawData[offset..(offset += p.Size)].Concat(new byte[8 - p.Size]).ToArray())).ToArray();
    }

    /// <summary>
    /// Builds the packet from values by encoding them first, so the length check in the other
    /// constructor always passes.
    /// </summary>
    public DecipheredPacket(PacketMetaInfo metaInfo, uint id, DateTime satDateTime, ulong[] values)
        : this(metaInfo, id, satDateTime, Encode(metaInfo, values))
    {
    }

    private static byte[] Encode(PacketMetaInfo metaInfo, ulong[] values)
    {
        if (values.Length != metaInfo.Parameters.Count)
            throw new ArgumentException($"{metaInfo.Name}: wrong count {values.Length}");

        var raw = new List<byte>();
        for (int i = 0; i < values.Length; i++)
        {
            int size = metaInfo.Parameters[i].Size;
            // Example: size 1 and value 256 gives 256 >> 8 = 1, so it throws. Size 8 skips the
            // check because a ulong shift by 64 is masked to a shift by 0.
            if (size < 8 && values[i] >> (8 * size) != 0)
                throw new ArgumentException($"{metaInfo.Name}: {values[i]} does not fit in {size} bytes");
            // Keeps the first size bytes of BitConverter's output, which are the low-order bytes
            // on little-endian hardware.
            raw.AddRange(BitConverter.GetBytes(values[i]).Take(size));
        }
        return raw.ToArray();
    }
}
