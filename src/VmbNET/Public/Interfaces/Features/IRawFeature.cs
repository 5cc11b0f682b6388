/*
 * A feature that holds raw bytes as a list, together with its maximum byte size.
 */
using System.Collections.Generic;
using VmbNET.Internal;

namespace VmbNET
{
    public interface IRawFeature : IFeature
    {
        public List<byte> Value
        {
            get;
            set;
        }
        public uint MaximumSize
        {
            get;
        }
    }
}
