/*
 * A feature whose value is a bool that can be read and written.
 */
using VmbNET.Internal;

namespace VmbNET
{
    public interface IBoolFeature : IFeature
    {
        public bool Value
        {
            get;
            set;
        }
    }
}
