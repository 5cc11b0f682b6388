/*
 * A float feature with a writable value, a minimum and maximum, an increment whose presence
 * HasIncrement reports, and representation and unit strings.
 */
using VmbNET.Internal;

namespace VmbNET
{
    public interface IFloatFeature : IFeature
    {
        public double Value
        {
            get;
            set;
        }
        public double Maximum
        {
            get;
        }
        public double Minimum
        {
            get;
        }
        public bool HasIncrement
        {
            get;
        }
        public double Increment
        {
            get;
        }
        public string Representation
        {
            get;
        }
        public string Unit
        {
            get;
        }
    }
}
