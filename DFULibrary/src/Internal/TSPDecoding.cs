/*
 * Reads and checks firmware package files that begin with a fixed 144-byte header.
 * ExtractTSPHeaderFromFileData copies the leading bytes into the packed raw struct and lifts
 * selected fields into a TSPHeader. The two Step1 checks test those fields for either a container
 * or a normal software package. Step2 hashes the file with MD5 and compares the digest with the
 * PkgSig bytes stored in the header; it reads the raw bytes directly, so it does not depend on
 * extraction having run.
 */
namespace DFULibrary.Internal;

using System;
using System.Runtime.InteropServices;

internal class TSPDecoding
{
    public const uint CORRECT_MAGICWORD = 0x1605EC71;
    public const int TSP_OFFSET_MAGICWORD = 0;
    public const int TSP_OFFSET_PKGVER = 4;
    public const int TSP_OFFSET_PKGTYPE = 8;
    public const int TSP_OFFSET_PRODUCTID = 16;
    public const int TSP_OFFSET_PRODUCTVER = 20;
    public const int TSP_OFFSET_DEVICEID = 24;
    public const int TSP_OFFSET_SWTYPE = 28;
    public const int TSP_OFFSET_SWVER = 32;
    public const int TSP_OFFSET_SWSIZE = 64;
    public const int TSP_OFFSET_ENCMETHOD = 68;
    public const int TSP_OFFSET_TARGETADDR = 72;
    public const int TSP_OFFSET_HEADERADDR = 76;
    public const int TSP_OFFSET_SWOFFSET = 80;
    public const int TSP_OFFSET_USERDATA = 96;
    public const int TSP_OFFSET_SWSIG = 112;
    public const int TSP_OFFSET_PKGSIG = 128;
    public const int SIZE_OF_TSP_MAGICWORD = 4;
    public const int SIZE_OF_TSP_PKGVER = 4;
    public const int SIZE_OF_TSP_PKGTYPE = 4;
    public const int SIZE_OF_TSP_PRODUCTID = 4;
    public const int SIZE_OF_TSP_PRODUCTVER = 4;
    public const int SIZE_OF_TSP_DEVICEID = 4;
    public const int SIZE_OF_TSP_SWTYPE = 4;
    public const int SIZE_OF_TSP_SWVER = 20;
    public const int SIZE_OF_TSP_SWSIZE = 4;
    public const int SIZE_OF_TSP_ENCMETHOD = 4;
    public const int SIZE_OF_TSP_TARGETADDR = 4;
    public const int SIZE_OF_TSP_HEADERADDR = 4;
    public const int SIZE_OF_TSP_SWOFFSET = 4;
    public const int SIZE_OF_TSP_USERDATA = 16;
    public const int SIZE_OF_TSP_SWSIG = 16;
    public const int SIZE_OF_TSP_PKGSIG = 16;
    /// <summary>
    /// The unnamed 4, 12 and 12 are the reserved gaps, included so the sum matches the offsets
    /// above. The total is 144, which equals TSP_OFFSET_PKGSIG + SIZE_OF_TSP_PKGSIG, so file
    /// contents after the header start at byte 144.
    /// </summary>
    public const int SIZE_OF_TSP_HEADER = (
        SIZE_OF_TSP_MAGICWORD + 
        SIZE_OF_TSP_PKGVER +
        SIZE_OF_TSP_PKGTYPE + 
        4 + /// 必须保留为0（映像签名中定义的公钥句柄索引，给签名者使用）
        SIZE_OF_TSP_PRODUCTID + 
        SIZE_OF_TSP_PRODUCTVER +
        SIZE_OF_TSP_DEVICEID + 
        SIZE_OF_TSP_SWTYPE +
        SIZE_OF_TSP_SWVER + 
        12 +/// 对齐(留待以后使用)
        SIZE_OF_TSP_SWSIZE +
        SIZE_OF_TSP_ENCMETHOD + 
        SIZE_OF_TSP_TARGETADDR +
        SIZE_OF_TSP_HEADERADDR + 
        SIZE_OF_TSP_SWOFFSET +
        12 +/// 对齐(留待以后使用)
        SIZE_OF_TSP_USERDATA + 
        SIZE_OF_TSP_SWSIG +
        SIZE_OF_TSP_PKGSIG
        );
    /// <summary>
    /// Field order and sizes must stay in step with the TSP_OFFSET constants and
    /// SIZE_OF_TSP_HEADER, since StructFromBytes copies Marshal.SizeOf bytes of this struct
    /// straight from the file. The fixed buffers are why the struct needs unsafe.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] ///结构体按照1个字节对齐
    public struct TSPHeaderRaw_ods
    {
        public uint dwMagicWord;
        public uint dwPkgVer;
        public uint dwPkgType;
        public unsafe fixed byte __Reserved1[4];          ///必须保留为0（映像签名中定义的公钥句柄索引，给签名者使用）
        public uint dwProductID;
        public uint dwProductVer;
        public uint dwDeviceID;
        public uint dwSwType;
        public unsafe fixed byte abySwVer[20];            ///软件版本
        public unsafe fixed byte __Reserved2[12];         ///对齐(以后使用)
        public uint dwSwSize;
        public uint dwEncMethod;
        public uint dwTargetAddr;
        public uint dwHeaderAddr;
        public uint dwSwOffset;
        public unsafe fixed byte __Reserved3[12];         ///对齐(以后使用)
        public unsafe fixed byte abyUserData[16];
        public unsafe fixed byte abySwSig[16];
        public unsafe fixed byte abyPkgSig[16];
    }
    /// <summary>
    /// Copies the struct's marshaled size from abyBuff at nOffset into a temporary unmanaged block,
    /// rebuilds the struct from it, then frees the block. nOffset plus that size must lie within
    /// abyBuff, or Marshal.Copy throws.
    /// </summary>
    private static void StructFromBytes<T>(ref T pstruct, byte[] abyBuff,int nOffset)
    {
        int nSize = Marshal.SizeOf(pstruct);
        IntPtr pBuff = Marshal.AllocHGlobal(nSize);
        Marshal.Copy(abyBuff, nOffset, pBuff, nSize);
        pstruct = (T)Marshal.PtrToStructure(pBuff, pstruct.GetType());
        Marshal.FreeHGlobal(pBuff);
    }
    /// SwVer is the text of abySwVer up to its first NUL.
    public static unsafe bool ExtractTSPHeaderFromFileData(byte[] FileData, out TSPHeader Header)
    {
        Header = null;
        // Too-short input returns false with Header left null instead of reading past the array.
        if (FileData.Length < SIZE_OF_TSP_HEADER)
            return false;
        TSPHeaderRaw_ods raw = new TSPHeaderRaw_ods();
        StructFromBytes(ref raw, FileData, 0);
        int swVerLength = 0;
        // The version field is NUL-padded text. Counting stops at the first zero byte or at 20, so
        // a version that fills all 20 bytes has no terminator and is still bounded.
        while (swVerLength < SIZE_OF_TSP_SWVER && raw.abySwVer[swVerLength] != 0)
            swVerLength++;
        byte[] userData = new byte[SIZE_OF_TSP_USERDATA];
        Marshal.Copy((IntPtr)raw.abyUserData, userData, 0, SIZE_OF_TSP_USERDATA);
        // Only these fields are carried over; ProductVer, DeviceID, EncMethod, the addresses,
        // SwOffset and the signatures stay in the raw struct.
        Header = new TSPHeader
        {
            MagicWord = raw.dwMagicWord,
            PkgVer = raw.dwPkgVer,
            PkgType = raw.dwPkgType,
            ProductID = raw.dwProductID,
            SwType = raw.dwSwType,
            SwVer = System.Text.Encoding.UTF8.GetString(raw.abySwVer, swVerLength),
            SwSize = raw.dwSwSize,
            UserData = userData
        };
        return true;
    }
    /// <summary>
    /// All four fields must match for a container package; SwType is not examined here.
    /// </summary>
    public static bool VerifyTSPValidity_Step1ContainerType(ref TSPHeader Header)
    {
        if ((Header.MagicWord == CORRECT_MAGICWORD) &&       /// 魔术字：应为0x1605EC71
            (Header.PkgVer == (1 << 12)) &&                  /// 包格式版本：应为0x1000
            (Header.PkgType == 0xC0) &&                      /// 固件包类别：应为0xC0（表示数据映射文件）
            (Header.ProductID == 0x1001002))                 /// 产品ID：应为0x01001002
        {
            return true;
        }
        return false;
    }
    public static bool VerifyTSPValidity_Step1NormalType(TSPHeader Header)
    {
        if ((Header.MagicWord == CORRECT_MAGICWORD) &&       /// 魔术字：应为0x1605EC71
            (Header.PkgVer == (1 << 12)) &&                  /// 包格式版本：应为0x1000
            (Header.PkgType == 0x10))                        /// 固件包类别：应为0x10（表示软件包）
        {
            // Only after the magic word, format version and package type pass is SwType required
            // to be one of these five values, and then ProductID is checked last.
            if ((Header.SwType==0x0)||
                (Header.SwType==0x10)||
                (Header.SwType==0x11)||
                (Header.SwType==0xC0)||
                (Header.SwType==0xF0))                      /// 软件类型：应为0x10(App代码),0x0(应用代码),0x11(Boot代码),0xC0(映像文件)或0xF0
            {
                if(Header.ProductID == 0x1001002)           /// 产品ID：应为0x01001002
                {
                    return true;
                }
            }
        }
        return false;
    }
    public static bool VerifyTSPValidity_Step2(ref byte[] FileData, in uint MD5BlockSize)
    {
        int ProcessedSize;
        int UnprocessedSize;
        MD5.MD5.Context MD5Context;
        MD5.MD5.MD5_Init(out MD5Context);
        // Hashes bytes 0 to 127, everything before PkgSig, then feeds the 16-byte SwSig field at
        // offset 112 again. PkgSig itself is never hashed, since it holds the expected digest.
        MD5.MD5.MD5_Update(ref MD5Context, in FileData, (uint)TSP_OFFSET_MAGICWORD, (uint)TSP_OFFSET_PKGSIG);
        MD5.MD5.MD5_Update(ref MD5Context, in FileData, (uint)TSP_OFFSET_SWSIG, (uint)SIZE_OF_TSP_SWSIG);
        ProcessedSize = SIZE_OF_TSP_HEADER;
        UnprocessedSize = 0;

        // The body after the header is hashed in chunks whose length is Util.MIN of MD5BlockSize
        // and the bytes still remaining. For example, with 1144 bytes and a block size of 512,
        // ProcessedSize goes 144, 656, 1144 via chunks of 512 and 488.
        while (ProcessedSize < (FileData.Length))
        {
            UnprocessedSize = Util.MIN((int)MD5BlockSize, (FileData.Length) - ProcessedSize);
            MD5.MD5.MD5_Update(ref MD5Context, in FileData, (uint)ProcessedSize, (uint)UnprocessedSize);
            ProcessedSize = ProcessedSize + UnprocessedSize;
        }
        MD5.MD5.MD5_Final(out var TSPfilemd5value, ref MD5Context);
        
        // The 16-byte digest must equal bytes 128 to 143 exactly; the first mismatch returns
        // false.
        for (int i = 0; i < 16; i++)
        {
            if (TSPfilemd5value.digest[i] != FileData[TSP_OFFSET_PKGSIG + i])
            {
                return false;
            }
        }
        return true;
    }
}
