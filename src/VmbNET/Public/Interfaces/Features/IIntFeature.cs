/*
 * An integer feature with a writable long value, a minimum, maximum and increment, an optional
 * list of valid values flagged by HasValidValues, and representation and unit strings.
 */
using System.Collections.Generic;
using VmbNET.Internal;

namespace VmbNET
{
    public interface IIntFeature : IFeature
    {
        public long Value
        {
            get;
            set;
        }
        public long Maximum
        {
            get;
        }
        public long Minimum
        {
            get;
        }
        public long Increment
        {
            get;
        }
        public bool HasValidValues
        {
            get;
        }
        public IReadOnlyList<long> ValidValues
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
