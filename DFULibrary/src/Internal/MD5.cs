using System.Security.Cryptography;

namespace DFULibrary.Internal.MD5
{
    /// <summary>
    /// Init / Update / Final over the framework's MD5, in the form TSPDecoding calls.
    /// </summary>
    internal static class MD5
    {
        public struct Context
        {
            public HashAlgorithm Hash;
        }

        public struct Result
        {
            public byte[] digest;
        }

        public static void MD5_Init(out Context context)
        {
            context.Hash = System.Security.Cryptography.MD5.Create();
        }

        public static void MD5_Update(ref Context context, in byte[] data, uint offset, uint length)
        {
            context.Hash.TransformBlock(data, (int)offset, (int)length, null, 0);
        }

        public static void MD5_Final(out Result result, ref Context context)
        {
            context.Hash.TransformFinalBlock(new byte[0], 0, 0);
            result.digest = context.Hash.Hash;
            context.Hash.Dispose();
        }
    }
}
