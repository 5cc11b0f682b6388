/*
 * An enumeration feature read and written by entry name, exposing the current entry and every
 * entry keyed by its name.
 */
using System.Collections.Generic;
using VmbNET.Internal;

namespace VmbNET
{
    public interface IEnumFeature : IFeature
    {
        public string Value
        {
            get;
            set;
        }
        public IEnumEntry EnumEntry
        {
            get;
        }
        public IReadOnlyDictionary<string, IEnumEntry> EnumEntriesByName
        {
            get;
        }
    }
}
