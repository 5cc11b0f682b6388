/*
 * A string feature with a writable value and a maximum length.
 */
using VmbNET.Internal;

namespace VmbNET
{
    public interface IStringFeature : IFeature
    {
        public string Value
        {
            get;
            set;
        }
        public uint MaximumLength
        {
            get;
        }
    }
}
