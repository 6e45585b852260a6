/*
 * Treats two ArchiveData records as equal when their ToString texts match, hashing that same text
 * so equality and hash agree.
 */
using System.Collections.Generic;

namespace ZenleRa.Windows.Service.Model
{
    public class ArchiveDataComparer : IEqualityComparer<ArchiveData>
    {
        public bool Equals(ArchiveData x, ArchiveData y)
        {
            return x.ToString() == y.ToString();
        }

        public int GetHashCode(ArchiveData obj)
        {
            return obj.ToString().GetHashCode();
        }
    }
}
