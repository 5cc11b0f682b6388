using System;

namespace VmbNET;

internal abstract partial class IVmbCAdapter
{
    /// <summary>
    /// Marks exceptions of feature functions.
    /// </summary>
    public struct FeatureError { }

    /// <summary>
    /// Marks exceptions of system functions.
    /// </summary>
    public struct SystemError { }

    /// <summary>
    /// Marks exceptions of camera functions.
    /// </summary>
    public struct CameraError { }

    /// <summary>
    /// Marks exceptions of frame and capture functions.
    /// </summary>
    public struct FrameError { }

    /// <summary>
    /// Marks exceptions of image transform functions.
    /// </summary>
    public struct TransformError { }

    /// <summary>
    /// A registered invalidation callback of a feature; disposing it unregisters the callback.
    /// </summary>
    public interface IFeatureInvalidationSession : IDisposable { }
}
