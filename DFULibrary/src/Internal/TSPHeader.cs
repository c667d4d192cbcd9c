namespace DFULibrary.Internal
{
    /// <summary>
    /// The fields of a 144-byte TSP header that the checks and the version comparison read.
    /// </summary>
    internal class TSPHeader
    {
        public uint MagicWord;
        public uint PkgVer;
        public uint PkgType;
        public uint ProductID;
        public uint SwType;
        public string SwVer;
        public uint SwSize;
        public byte[] UserData;
    }

    /// <summary>
    /// One package of a container: where its header starts in the file, and the header.
    /// </summary>
    internal class TSPContents
    {
        public readonly int StartIdx;
        public readonly TSPHeader Header;

        public TSPContents(int StartIdx, TSPHeader Header)
        {
            this.StartIdx = StartIdx;
            this.Header = Header;
        }
    }
}
