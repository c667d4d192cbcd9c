using System;
using System.IO;
using System.Linq;
using System.Text;

// Builds TSP containers in the format TSPDecoding checks: 144-byte headers, and package
// signatures over bytes 0..127, then 112..127 again, then everything after the header.
internal static class Tsp
{
    private static byte[] Header(uint pkgType, uint swType, string version, int swSize, byte userData0 = 0)
    {
        byte[] header = new byte[144];
        using (BinaryWriter writer = new BinaryWriter(new MemoryStream(header)))
        {
            writer.Write(0x1605EC71u);
            writer.Write(0x1000u);
            writer.Write(pkgType);
            writer.Write(0u);
            writer.Write(0x01001002u);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write(swType);
            writer.Write(Encoding.ASCII.GetBytes(version));
            writer.Seek(64, SeekOrigin.Begin);
            writer.Write((uint)swSize);
        }
        header[96] = userData0;
        return header;
    }

    private static byte[] Sign(byte[] data)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            byte[] signed = (byte[])data.Clone();
            byte[] digest = md5.ComputeHash(data.Take(128).Concat(data.Skip(112).Take(16)).Concat(data.Skip(144)).ToArray());
            Array.Copy(digest, 0, signed, 128, 16);
            return signed;
        }
    }

    /// <summary>
    /// One software package; declaredExtra makes its header claim more bytes than it holds.
    /// </summary>
    public static byte[] Package(string version, int payloadSize, int declaredExtra = 0)
    {
        byte[] payload = Enumerable.Range(0, payloadSize).Select(i => (byte)(i * 7 + payloadSize)).ToArray();
        return Sign(Header(0x10, 0x10, version, payloadSize + declaredExtra).Concat(payload).ToArray());
    }

    public static byte[] Container(string version, params byte[][] packages)
    {
        byte[] body = packages.SelectMany(p => p).ToArray();
        return Sign(Header(0xC0, 0xC0, version, body.Length).Concat(body).ToArray());
    }

    /// <summary>
    /// The container's 144-byte top header as the updater leaves it on the device.
    /// </summary>
    public static byte[] DeviceHeader(string version, byte userData0 = 0)
    {
        return Header(0xC0, 0xC0, version, 0, userData0);
    }
}
