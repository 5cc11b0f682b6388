using Microsoft.Extensions.Logging;

namespace VmbNET
{

    /// <summary>
    /// Nothing is cached. Value and MaximumLength query VmbC on every access, so they reflect the
    /// module's state at call time.
    /// </summary>
    internal class StringFeature : Feature, IStringFeature
    {
        public StringFeature(IVmbCAdapter vmbCAdapter, ILogger logger) : base(vmbCAdapter, logger) { }

        /// <summary>
        /// Gets or sets the string value of the feature.
        /// </summary>
        public string Value
        {
            get
            {
                return _vmbCAdapter.FeatureStringGet(Handle, Name);
            }
            set
            {
                _vmbCAdapter.FeatureStringSet(Handle, Name, value);
            }
        }

        /// <summary>
        /// Gets the maximum length of the underlying string representation.
        /// </summary>
        public uint MaximumLength => _vmbCAdapter.FeatureStringMaxLengthQuery(Handle, Name);
    }
}
