using System.Collections.Generic;

namespace DFULibrary
{
    /// <summary>
    /// One sector of a memory map read from a DFU alternate setting's string descriptor.
    /// bSectorType holds the attribute bits of SectorAttrBitmasks.
    /// </summary>
    internal class MappingSector
    {
        public readonly string Name;
        public readonly byte bSectorType;
        public readonly uint dwStartAddress;
        public readonly uint dwSectorSize;
        public readonly uint dwSectorIndex;

        public MappingSector(string Name, byte SectorType, uint StartAddr, uint SectorSize, uint Index)
        {
            this.Name = Name;
            bSectorType = SectorType;
            dwStartAddress = StartAddr;
            dwSectorSize = SectorSize;
            dwSectorIndex = Index;
        }
    }

    internal class MappingSectorEqualityComparer : IEqualityComparer<MappingSector>
    {
        public bool Equals(MappingSector x, MappingSector y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null)
                return false;
            return x.Name == y.Name && x.bSectorType == y.bSectorType && x.dwStartAddress == y.dwStartAddress
                && x.dwSectorSize == y.dwSectorSize && x.dwSectorIndex == y.dwSectorIndex;
        }

        public int GetHashCode(MappingSector obj)
        {
            return obj.dwStartAddress.GetHashCode() ^ obj.dwSectorIndex.GetHashCode();
        }
    }
}
