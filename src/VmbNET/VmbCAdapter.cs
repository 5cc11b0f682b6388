using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace VmbNET
{
    /// <summary>
    /// VmbC API in NET and using VmbC compatible types
    /// </summary>
    internal class VmbCAdapter : IVmbCAdapter
    {
        /// <summary>
        /// Static, so every adapter constructed overwrites it. The static VersionQuery and
        /// FeatureInvalidationSession use whichever logger was assigned last.
        /// </summary>
        private static ILogger _logger;
        private readonly IModuleCacheProvider<ICamera> _cameraCacheProvider;
        private readonly IModuleCacheProvider<IInterface> _interfaceCacheProvider;
        private readonly IInterfaceByHandleProvider _interfaceByHandleProvider;
        /// <summary>
        /// Keyed by native transport layer handle. InterfaceList uses it to attach the owning
        /// transport layer and drops interfaces whose handle is missing.
        /// </summary>
        private readonly IReadOnlyDictionary<IntPtr, TransportLayer> _transportLayerCache;

        public VmbCAdapter(IModuleCacheProvider<ICamera> cameraCacheProvider,
            IModuleCacheProvider<IInterface> interfaceCacheProvider,
            IInterfaceByHandleProvider interfaceByHandleProvider,
            IReadOnlyDictionary<IntPtr, TransportLayer> transportLayerCache,
            ILogger logger)
        {
            this._cameraCacheProvider = cameraCacheProvider;
            this._interfaceCacheProvider = interfaceCacheProvider;
            this._interfaceByHandleProvider = interfaceByHandleProvider;
            this._transportLayerCache = transportLayerCache;
            _logger = logger;
        }

        #region Exception Parameters

        /// <summary>
        /// Dictionary containing exception parameters for VersionQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _versionQueryExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to get the VmbC version in an invalid context."},
                {VmbErrorCode.Other, "Attempted to get the VmbC version but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for Startup function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _startupExceptionParameters =
            new()
            {
                {VmbErrorCode.Already, "Attempted to start up VmbC although it is already started."},
                {VmbErrorCode.InvalidCall, "Attempted to start up VmbC in an invalid context."},
                {VmbErrorCode.Xml, "Attempted to start up VmbC but an XML could not be parsed."},
                {VmbErrorCode.TLNotFound, "Attempted to start up VmbC but a required transport layer could not be found."},
                {VmbErrorCode.NoTL, "Attempted to start up VmbC but no transport layers could not be found."},
                {VmbErrorCode.IO, "Attempted to start up VmbC but log file in settings could not be opened."},
                {VmbErrorCode.Other, "Attempted to start up VmbC but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for CameraList function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _cameraListExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to get the camera list in an invalid context."},
                {VmbErrorCode.ApiNotStarted, "Attempted to get the camera list but VmbC was not started."},
                {VmbErrorCode.TLNotFound, "Attempted to get the camera list but a required transport layer could not be found."},
                {VmbErrorCode.NoTL, "Attempted to get the camera list but no transport layers could not be found."},
                {VmbErrorCode.IO, "Attempted to get the camera list but log file in settings could not be opened."},
                {VmbErrorCode.Other, "Attempted to get the camera list but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for InterfaceList function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _interfaceListExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to get the interface list in an invalid context."},
                {VmbErrorCode.ApiNotStarted, "Attempted to get the interface list but VmbC was not started."},
                {VmbErrorCode.Other, "Attempted to get the interface list but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for TransportLayerList function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _transportLayerListExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to get the transport layer list in an invalid context."},
                {VmbErrorCode.ApiNotStarted, "Attempted to get the transport layer list but VmbC was not started."},
                {VmbErrorCode.InternalFault, "Internal fault while attempting to get the transport layer list."},
                {VmbErrorCode.NotImplemented, "Attempted to get the transport layer list but one of the transport layers does not provide the required information."},
                {VmbErrorCode.Other, "Attempted to get the transport layer list but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureInfoQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureInfoQueryExceptionParameters =
            new()
            {
                {VmbErrorCode.NotFound, "Attempted to get a feature that does not exist. Feature name: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to get a feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get a feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get a feature from a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get a feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureList function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureListExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get features but VmbC was not started."},
                {VmbErrorCode.InvalidAccess, "Attempting to get features is invalid with the current access mode."},
                {VmbErrorCode.BadHandle, "Attempted to get features from a module that cannot be accessed."},
                {VmbErrorCode.Other, "Attempted to get features but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureListSelected function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureListSelectedExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get selected features but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get selected features is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get selected features from a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get selected features but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureInvalidationRegister function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureInvalidationRegisterExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to register a callback for a changed event in an invalid context. Feature name: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to register a callback for a changed event but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to register a callback for a changed event but the event was not found. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to register a callback for a changed event but the event is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to register a callback for a changed event is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to register a callback for a changed event from a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to register a callback for a changed event but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureInvalidationUnregister function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureInvalidationUnregisterExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to unregister a callback for a changed event in an invalid context. Feature name: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to unregister a callback for a changed event but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to unregister a callback for a changed event but the event was not found. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to unregister a callback for a changed event but the event is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to unregister a callback for a changed event is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to unregister a callback for a changed event from a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to unregister a callback for a changed event but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureEnumGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureEnumGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get an enum feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to get an enum feature but the feature was not found. Feature name: {0}."},
                {VmbErrorCode.WrongType, "Attempted to get an enum feature but the feature is not an enum. Feature name: {0}."},
                {VmbErrorCode.NotAvailable, "Attempted to get an enum feature but the feature is not available. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to get an enum feature but the feature is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get an enum feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get an enum feature from a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get an enum feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureEnumSet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureEnumSetExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to set an enum feature in an invalid context. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to set an enum feature but VmbC was not started. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotFound, "Attempted to set an enum feature but the feature was not found. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.WrongType, "Attempted to set an enum feature but the feature is not an enum. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotAvailable, "Attempted to set an enum feature but the feature is not available. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotImplemented, "Attempted to set an enum feature but the feature is not implemented. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to set an enum feature is invalid with the current access mode. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidValue, "Attempted to set an enum feature but the value is not an enum entry or the entry is currently not available. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to set an enum feature of a module that cannot be accessed. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.Other, "Attempted to set an enum feature but received an error code. Feature name: {0}, feature value: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureEnumEntryGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureEnumEntryGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get an enum entry but VmbC was not started. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotFound, "Attempted to get an enum entry but the feature was not found. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.WrongType, "Attempted to get an enum entry but the feature is not an enum. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotImplemented, "Attempted to get an enum entry but the feature is not implemented. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidValue, "Attempted to get an enum entry but the value is not an enum entry or the entry is currently not available. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to get an enum entry of a module that cannot be accessed. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.BadParameter, "Attempted to get an enum entry but the value string was null. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.Other, "Attempted to get an enum entry but received an error code. Feature name: {0}, feature value: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureEnumIsAvailable function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureEnumIsAvailableExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the availability of an enum entry but VmbC was not started. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.NotFound, "Attempted to get the availability of an enum entry but the feature was not found. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.WrongType, "Attempted to get the availability of an enum entry but the feature is not an enum. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.NotImplemented, "Attempted to get the availability of an enum entry but the feature is not implemented. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.InvalidValue, "Attempted to get the availability of an enum entry but the value is not an enum entry. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the availability of an enum entry is invalid with the current access mode. Feature name: {0}, feature value: {1}."}, 
                    {VmbErrorCode.BadHandle, "Attempted to get the availability of an enum entry of a module that cannot be accessed. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.BadParameter, "Attempted to get the availability of an enum entry but the value string was null. Feature name: {0}, feature value: {1}."},
                    {VmbErrorCode.Other, "Attempted to get the availability of an enum entry but received an error code. Feature name: {0}, feature value: {1}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureEnumRangeQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureEnumRangeQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the enum entry names of an enum feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to get the availability of an enum entry but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the availability of an enum entry but the feature is not an enum. Feature name: {0}."},
                    {VmbErrorCode.NotImplemented, "Attempted to get the availability of an enum entry but the feature is not implemented. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the availability of an enum entry of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.BadParameter, "Attempted to get the availability of an enum entry but the value string was null. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the availability of an enum entry but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureStringGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureStringGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get a string feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to get a string feature but the feature was not found. Feature name: {0}."},
                {VmbErrorCode.WrongType, "Attempted to get a string feature but the feature is not a string. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to get a string feature but the feature is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get a string feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get a string feature of a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get a string feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureStringSet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureStringSetExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to set a string feature in an invalid context. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to set a string feature but VmbC was not started. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotFound, "Attempted to set a string feature but the feature was not found. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.WrongType, "Attempted to set a string feature but the feature is not a string. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotAvailable, "Attempted to set a string feature but the feature is not available. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotImplemented, "Attempted to set a string feature but the feature is not implemented. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to set a string feature is invalid with the current access mode. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidValue, "Attempted to set a string feature but the value string's length exceeds the maximum allowed length. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to set a string feature of a module that cannot be accessed. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.Other, "Attempted to set a string feature but received an error code. Feature name: {0}, feature value: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureStringMaxLengthQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureStringMaxLengthQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the maximum string length of a string feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the maximum string length of a string feature but the feature is not a string. Feature name: {0}."},
                    {VmbErrorCode.NotAvailable, "Attempted to get the maximum string length of a string feature but the feature is not available. Feature name: {0}."},
                    {VmbErrorCode.NotImplemented, "Attempted to get the maximum string length of a string feature but the feature is not implemented. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the maximum string length of a string feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the maximum string length of a string feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the maximum string length of a string feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureCommandRun function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureCommandRunExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to run a command feature in an invalid context. Feature name: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to run a command feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to run a command feature but the feature was not found. Feature name: {0}."},
                {VmbErrorCode.WrongType, "Attempted to run a command feature but the feature is not a command. Feature name: {0}."},
                {VmbErrorCode.NotAvailable, "Attempted to run a command feature but the feature is not available. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to run a command feature but the feature is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to run a command feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to run a command feature of a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to run a command feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureCommandIsDone function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureCommandIsDoneExceptionParameters =
                new()
                {
                    {VmbErrorCode.InvalidCall, "Attempted to check whether a command feature is done in an invalid context. Feature name: {0}."},
                    {VmbErrorCode.ApiNotStarted, "Attempted to check whether a command feature is done but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to check whether a command feature is done but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to check whether a command feature is done but the feature is not a command. Feature name: {0}."},
                    {VmbErrorCode.NotAvailable, "Attempted to check whether a command feature is done but the feature is not available. Feature name: {0}."},
                    {VmbErrorCode.NotImplemented, "Attempted to check whether a command feature is done but the feature is not implemented. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to check whether a command feature is done is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to check whether a command feature of a module is done that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to check whether a command feature is done but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureIntGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureIntGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get an integer feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to get an integer feature but the feature was not found. Feature name: {0}."},
                {VmbErrorCode.WrongType, "Attempted to get an integer feature but the feature is not an integer. Feature name: {0}."},
                {VmbErrorCode.NotAvailable, "Attempted to get an integer feature but the feature is not available. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to get an integer feature but the feature is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get an integer feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get an integer feature of a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get an integer feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureIntSet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureIntSetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to set an integer feature but VmbC was not started. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.InvalidCall, "Attempted to set an integer feature in an invalid context. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.NotFound, "Attempted to set an integer feature but the feature was not found. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.WrongType, "Attempted to set an integer feature but the feature is not an integer. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.NotAvailable, "Attempted to set an integer feature but the feature is not available. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.NotImplemented, "Attempted to set an integer feature but the feature is not implemented. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.InvalidAccess, "Attempting to set an integer feature is invalid with the current access mode. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.InvalidValue, "Attempted to set an integer feature to an invalid value. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.BadHandle, "Attempted to set an integer feature of a module that cannot be accessed. Feature name: {0}, feature value: {1}"},
                {VmbErrorCode.Other, "Attempted to set an integer feature but received an error code. Feature name: {0}, feature value: {1}"}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureIntRangeQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureIntRangeQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the minimum or maximum of an integer feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to get the minimum or maximum of an integer feature but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the minimum or maximum of an integer feature but the feature is not an integer. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the minimum or maximum of an integer feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the minimum or maximum of an integer feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the minimum or maximum of an integer feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureIntIncrementQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureIntIncrementQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the increment of an integer feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to get the increment of an integer feature but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the increment of an integer feature but the feature is not an integer. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the increment of an integer feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the increment of an integer feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the increment of an integer feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureIntValidValueSetQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureIntValidValueExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the valid values of an integer feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to get the valid values of an integer feature but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the valid values of an integer feature but the feature is not an integer. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the valid values of an integer feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the valid values of an integer feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the valid values of an integer feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureFloatGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureFloatGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get a float feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to get a float feature but the feature was not found. Feature name: {0}."},
                {VmbErrorCode.WrongType, "Attempted to get a float feature but the feature is not a float. Feature name: {0}."},
                {VmbErrorCode.NotAvailable, "Attempted to get a float feature but the feature is not available. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to get a float feature but the feature is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get a float feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get a float feature of a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get a float feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureFloatSet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureFloatSetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to set a float feature but VmbC was not started. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidCall, "Attempted to set a float feature in an invalid context. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotFound, "Attempted to set a float feature but the feature was not found. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.WrongType, "Attempted to set a float feature but the feature is not a float. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotAvailable, "Attempted to set a float feature but the feature is not available. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotImplemented, "Attempted to set a float feature but the feature is not implemented. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to set a float feature is invalid with the current access mode. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidValue, "Attempted to set a float feature to an invalid value. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to set a float feature of a module that cannot be accessed. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.Other, "Attempted to set a float feature but received an error code. Feature name: {0}, feature value: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureFloatRangeQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureFloatRangeQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the minimum or maximum of a float feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to get the minimum or maximum of a float feature but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the minimum or maximum of a float feature but the feature is not a float. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the minimum or maximum of a float feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the minimum or maximum of a float feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the minimum or maximum of a float feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureFloatIncrementQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureFloatIncrementQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the increment of a float feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to get the increment of a float feature but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the increment of a float feature but the feature is not a float. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the increment of a float feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the increment of a float feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the increment of a float feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureBoolGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureBoolGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get a bool feature but VmbC was not started. Feature name: {0}."},
                {VmbErrorCode.NotFound, "Attempted to get a bool feature but the feature was not found. Feature name: {0}."},
                {VmbErrorCode.WrongType, "Attempted to get a bool feature but the feature is not a bool. Feature name: {0}."},
                {VmbErrorCode.NotAvailable, "Attempted to get a bool feature but the feature is not available. Feature name: {0}."},
                {VmbErrorCode.NotImplemented, "Attempted to get a bool feature but the feature is not implemented. Feature name: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get a bool feature is invalid with the current access mode. Feature name: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to get a bool feature of a module that cannot be accessed. Feature name: {0}."},
                {VmbErrorCode.Other, "Attempted to get a bool feature but received an error code. Feature name: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureBoolSet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureBoolSetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to set a bool feature but VmbC was not started. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidCall, "Attempted to set a bool feature in an invalid context. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotFound, "Attempted to set a bool feature but the feature was not found. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.WrongType, "Attempted to set a bool feature but the feature is not a bool. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotAvailable, "Attempted to set a bool feature but the feature is not available. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.NotImplemented, "Attempted to set a bool feature but the feature is not implemented. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to set a bool feature is invalid with the current access mode. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.InvalidValue, "Attempted to set a bool feature to an invalid value. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to set a bool feature of a module that cannot be accessed. Feature name: {0}, feature value: {1}."},
                {VmbErrorCode.Other, "Attempted to set a bool feature but received an error code. Feature name: {0}, feature value: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureRawGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _featureRawGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get a raw feature but VmbC was not started. Feature name: {0}, maximum size: {1}."},
                {VmbErrorCode.NotFound, "Attempted to get a raw feature but the feature was not found. Feature name: {0}, maximum size: {1}."},
                {VmbErrorCode.WrongType, "Attempted to get a raw feature but the feature is not a raw feature. Feature name: {0}, maximum size: {1}."},
                {VmbErrorCode.NotImplemented, "Attempted to get a raw feature but the feature is not implemented. Feature name: {0}, maximum size: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to get a raw feature is invalid with the current access mode. Feature name: {0}, maximum size: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to get a raw feature of a module that cannot be accessed. Feature name: {0}, maximum size: {1}."},
                {VmbErrorCode.Other, "Attempted to get a raw feature but received an error code. Feature name: {0}, maximum size: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureRawSet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureRawSetExceptionParameters =
                new()
                {
                    {VmbErrorCode.InvalidCall, "Attempted to set a raw feature in an invalid context. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.ApiNotStarted, "Attempted to set a raw feature but VmbC was not started. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.NotFound, "Attempted to set a raw feature but the feature was not found. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.WrongType, "Attempted to set a raw feature but the feature is not a raw feature. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.NotAvailable, "Attempted to set a raw feature but the feature is not available. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.NotImplemented, "Attempted to set a raw feature but the feature is not implemented. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to set a raw feature is invalid with the current access mode. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.InvalidValue, "Attempted to set a raw feature but the value's length exceeds the maximum allowed length. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.BadHandle, "Attempted to set a raw feature of a module that cannot be accessed. Feature name: {0}, size: {1}."},
                    {VmbErrorCode.Other, "Attempted to set a raw feature but received an error code. Feature name: {0}, size: {1}."}
        };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureRawLengthQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureRawLengthQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to get the maximum byte count of a raw feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.WrongType, "Attempted to get the maximum byte count of a raw feature but the feature is not a raw feature. Feature name: {0}."},
                    {VmbErrorCode.NotAvailable, "Attempted to get the maximum byte count of a raw feature but the feature is not available. Feature name: {0}."},
                    {VmbErrorCode.NotImplemented, "Attempted to get the maximum byte count of a raw feature but the feature is not implemented. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to get the maximum byte count of a raw feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to get the maximum byte count of a raw feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to get the maximum byte count of a raw feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for FeatureAccessQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _featureAccessQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.ApiNotStarted, "Attempted to query the access of a feature but VmbC was not started. Feature name: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to query the access of a feature but the feature was not found. Feature name: {0}."},
                    {VmbErrorCode.InvalidAccess, "Attempting to query the access of a feature is invalid with the current access mode. Feature name: {0}."},
                    {VmbErrorCode.BadHandle, "Attempted to query the access of a feature of a module that cannot be accessed. Feature name: {0}."},
                    {VmbErrorCode.Other, "Attempted to query the access of a feature but received an error code. Feature name: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for CameraInfoQuery function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _cameraInfoQueryExceptionParameters =
                new()
                {
                    {VmbErrorCode.InvalidCall, "Attempted to query camera info in an invalid context. Camera ID: {0}."},
                    {VmbErrorCode.ApiNotStarted, "Attempted to query camera info but VmbC was not started. Camera ID: {0}."},
                    {VmbErrorCode.NotFound, "Attempted to query camera info but no camera with the given ID was found. Camera ID: {0}."},
                    {VmbErrorCode.Other, "Attempted to query camera info but received an error code. Camera ID: {0}."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for CameraInfoQueryByHandle function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string>
            _cameraInfoQueryByHandleExceptionParameters =
                new()
                {
                    {VmbErrorCode.InvalidCall, "Attempted to query camera info in an invalid context."},
                    {VmbErrorCode.ApiNotStarted, "Attempted to query camera info but VmbC was not started."},
                    {VmbErrorCode.BadHandle, "Attempted to query camera info of a camera that cannot be accessed."},
                    {VmbErrorCode.Other, "Attempted to query camera info but received an error code."}
                };
        /// <summary>
        /// Dictionary containing exception parameters for CameraOpen function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _cameraOpenExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to open a camera in an invalid context. Camera ID: {0}."},
                {VmbErrorCode.InUse, "Attempted to open an already open camera. Camera ID: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempted to open a known camera but this camera cannot be opened. Camera ID: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to open a camera but VmbC was not started. Camera ID: {0}."},
                {VmbErrorCode.NotFound, "Attempted to open a camera but no camera with the given ID was found. Camera ID: {0}."},
                {VmbErrorCode.Other, "Attempted to open a camera but received an error code. Camera ID: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for CameraClose function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _cameraCloseExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to close a camera in an invalid context."},
                {VmbErrorCode.InUse, "Attempted to close a camera while accessing chunk data"},
                {VmbErrorCode.ApiNotStarted, "Attempted to close a camera but VmbC was not started."},
                {VmbErrorCode.BadHandle, "Attempted to close a camera that cannot be found."},
                {VmbErrorCode.Other, "Attempted to close a camera but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for MemoryRead function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _memoryReadExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to read from camera memory while accessing chunk data. Address: {0}, byte count: {1}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to read from camera memory but VmbC was not started. Address: {0}, byte count: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to read from camera memory is invalid with the current access mode. Address: {0}, byte count: {1}." },
                {VmbErrorCode.BadHandle, "Attempted to read from memory of a camera that cannot be found. Address: {0}, byte count: {1}."},
                {VmbErrorCode.Other, "Attempted to read from camera memory but received an error code. Address: {0}, byte count: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for MemoryWrite function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _memoryWriteExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to write to camera memory while accessing chunk data. Address: {0}, byte count: {1}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to write to camera memory but VmbC was not started. Address: {0}, byte count: {1}."},
                {VmbErrorCode.BadHandle, "Attempted to write to memory of a camera that cannot be found. Address: {0}, byte count: {1}."},
                {VmbErrorCode.InvalidAccess, "Attempting to write to camera memory is invalid with the current access mode. Address: {0}, byte count: {1}." },
                {VmbErrorCode.Other, "Attempted to write to camera memory but received an error code. Address: {0}, byte count: {1}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for SettingsLoad function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _settingsLoadExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to load settings while accessing chunk data. XML file path: {0}."},
                {VmbErrorCode.BadParameter, "Attempted to load settings but the XML file path is invalid or the information controlling how to save is invalid. XML file path: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to load settings but VmbC was not started. XML file path: {0}."},
                {VmbErrorCode.NotFound, "Attempted to load settings but all the modules whose settings should be saved cannot be identified from this module. XML file path: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to load settings is invalid with the current access mode. XML file path: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to load settings of a module that cannot be accessed. XML file path: {0}."},
                {VmbErrorCode.IO, "Attempted to load settings but there was an issue with the file. XML file path: {0}."},
                {VmbErrorCode.Other, "Attempted to load settings but received an error code. XML file path: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for SettingsSave function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _settingsSaveExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to save settings while accessing chunk data. XML file path: {0}."},
                {VmbErrorCode.BadParameter, "Attempted to save settings but the XML file path is invalid or the information controlling how to save is invalid. XML file path: {0}."},
                {VmbErrorCode.ApiNotStarted, "Attempted to save settings but VmbC was not started. XML file path: {0}."},
                {VmbErrorCode.NotFound, "Attempted to save settings but all the modules whose settings should be saved cannot be identified from this module. XML file path: {0}."},
                {VmbErrorCode.InvalidAccess, "Attempting to save settings is invalid with the current access mode. XML file path: {0}."},
                {VmbErrorCode.BadHandle, "Attempted to save settings of a module that cannot be accessed. XML file path: {0}."},
                {VmbErrorCode.IO, "Attempted to save settings but there was an issue with the file. XML file path: {0}."},
                {VmbErrorCode.Other, "Attempted to save settings but received an error code. XML file path: {0}."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for PayloadSizeGet function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _payloadSizeGetExceptionParameters =
            new()
            {
                {VmbErrorCode.ApiNotStarted, "Attempted to get the payload size but VmbC was not started."},
                {VmbErrorCode.BadHandle, "Attempted to get the payload size of a module that cannot be accessed."},
                {VmbErrorCode.Other, "Attempted to get the payload size but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for FrameRevokeAll function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _frameRevokeAllExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to revoke a frame while accessing chunk data."},
                {VmbErrorCode.ApiNotStarted, "Attempted to revoke a frame but VmbC was not started."},
                {VmbErrorCode.BadHandle, "Attempted to revoke a frame of a module that cannot be accessed."},
                {VmbErrorCode.Busy, "Attempted to revoke a frame during acquisition, which the transport layer does not support."},
                {VmbErrorCode.Other, "Attempted to revoke a frame but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for CaptureQueueFlush function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _captureQueueFlushExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to flush the frame queue while accessing chunk data."},
                {VmbErrorCode.ApiNotStarted, "Attempted to flush the frame queue but VmbC was not started."},
                {VmbErrorCode.BadHandle, "Attempted to flush the frame queue of a module that cannot be accessed."},
                {VmbErrorCode.Other, "Attempted to flush the frame queue but received an error code."}
            };
        /// <summary>
        /// Dictionary containing exception parameters for CaptureStart function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _captureStartExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to start capturing while accessing chunk data."},
                {VmbErrorCode.InvalidAccess, "Attempting to start capturing is invalid with the current access mode."},
                {VmbErrorCode.InsufficientBufferCount, "Attempted to start capturing but the buffer count is insufficient (check StreamAnnounceBufferMinimum feature)."},
                {VmbErrorCode.ApiNotStarted, "Attempted to start capturing but VmbC was not started."},
                {VmbErrorCode.BadHandle, "Attempted to start capturing in a module that cannot be accessed."},
                {VmbErrorCode.Other, "Attempted to start capturing but received an error code."}
            };

        /// <summary>
        /// Dictionary containing exception parameters for CaptureEnd function
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _captureEndExceptionParameters =
            new()
            {
                {VmbErrorCode.InvalidCall, "Attempted to end capturing while accessing chunk data."},
                {VmbErrorCode.ApiNotStarted, "Attempted to end capturing but VmbC was not started."},
                {VmbErrorCode.BadHandle, "Attempted to end capturing in a module that cannot be accessed."},
                {VmbErrorCode.Other, "Attempted to end capturing but received an error code."}
            };
        #endregion

        /// <summary>
        /// Gets the version of the VmbC API as "major.minor.patch"
        /// </summary>
        public static string VersionQuery
        {
            get
            {
                // The struct is filled by VmbC. Its marshalled size is passed so the native side
                // can check the layout it writes.
                var vmbVersionInfo = new VmbCTypes.VersionInfo();

                ThrowExceptionOnFailure<SystemError>(
                    _versionQueryExceptionParameters, _logger)(
                    VmbC.VersionQuery(
                        ref vmbVersionInfo,
                        (uint)Marshal.SizeOf<VmbCTypes.VersionInfo>()));

                // The three numeric fields are joined with dots, with no padding.
                return vmbVersionInfo.major + "." + vmbVersionInfo.minor + "." + vmbVersionInfo.patch;
            }
        }

        /// <summary>
        /// Initializes the VmbC API
        /// </summary>
        /// <param name="configPaths">path configuration</param>
        /// <exception cref="VmbException{SystemError}">Thrown when there was an error while initializing the VmbC API</exception>
        public override void Startup(IEnumerable<string> configPaths)
        {
            // A null sequence passes null to VmbC. An empty sequence passes an empty string.
            // Otherwise entries are joined with semicolons, so {"a", "b"} becomes "a;b".
            string pathConfiguration = null;
            if (configPaths is not null)
            {
                pathConfiguration = string.Empty;
                string delimiter = ";";
                string initiallyEmptyDelimiter = string.Empty;
                configPaths.ToList().ForEach(configPath =>
                {
                    // The delimiter is empty for the first entry and ";" afterwards, so the result
                    // has no leading or trailing separator.
                    pathConfiguration += initiallyEmptyDelimiter + configPath;
                    initiallyEmptyDelimiter = delimiter;
                });
            }

            // Startup failures map to SystemError through the startup message table.
            ThrowExceptionOnFailure<SystemError>(
                    _startupExceptionParameters, _logger)(VmbC.Startup(pathConfiguration));
        }

        /// <summary>
        /// Shuts down the VmbC API
        /// </summary>
        public override void Shutdown()
        {
            // The result of Shutdown is not checked, so it never throws from an error code here.
            VmbC.Shutdown();
        }
        
        /// <summary>
        /// Lists all cameras currently visible to VmbC
        /// </summary>
        /// <returns>Enumerable of <see cref="Camera"/> representing all visible cameras</returns>
        /// <exception cref="VmbException{SystemError}">Thrown when there was an error while getting the camera list</exception>
        public override IEnumerable<Camera> CameraList()
        {
            // The mapper is built once and reused for both calls of the count-then-fill pattern.
            Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnCameraListFailure =
                ThrowExceptionOnFailure<SystemError>(
                    _cameraListExceptionParameters, _logger);
            uint numFound = 0;

            // First call: a null buffer with capacity 0 only reports how many cameras exist.
            ThrowExceptionOnCameraListFailure(
                VmbC.CamerasList(
                    null,
                    0,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.CameraInfo>()));

            VmbCTypes.CameraInfo[] cameraInfos = new VmbCTypes.CameraInfo[numFound];
            
            // With no cameras the second call is skipped and treated as success. Otherwise
            // numFound is passed as the capacity and gets updated by VmbC.
            ThrowExceptionOnCameraListFailure((cameraInfos.Length == 0)
                ? VmbErrorCode.Success
                : VmbC.CamerasList(
                    cameraInfos,
                    numFound,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.CameraInfo>()));

            List<Camera> cameraList = new List<Camera>();
            // A camera whose interface handle is not known to the provider is skipped through the
            // VmbNETException catch. Any other exception stops the listing.
            cameraInfos.ToList().ForEach(cameraInfo =>
            {
                try
                {
                    IInterface iface =
                        this._interfaceByHandleProvider.GetInterface(cameraInfo.interfaceHandle);

                    cameraList.Add(
                        this.CreateCamera(cameraInfo, iface));
                }
                catch (VmbNETException)
                {
                    // Ignore not listed interfaces; they also cannot report the camera
                }
            });

            // Built eagerly, so the returned list does not change later.
            return cameraList;
        }

        /// <summary>
        /// Lists all interfaces that are known by VmbC and have an associated transport layer that was successfully loaded
        /// </summary>
        /// <returns>Enumerable of all <see cref="Interface"/>s</returns>
        /// <exception cref="VmbException{SystemError}">Thrown when there was an error while getting the interface list</exception>
        public override IEnumerable<Interface> InterfaceList()
        {
            Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnInterfaceListFailure =
                ThrowExceptionOnFailure<SystemError>(
                    _interfaceListExceptionParameters, _logger);
            // Same count-then-fill pattern as CameraList.
            uint numFound = 0;

            ThrowExceptionOnInterfaceListFailure(
                VmbC.InterfacesList(
                    null,
                    0,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.InterfaceInfo>()));

            VmbCTypes.InterfaceInfo[] interfaceInfos = new VmbCTypes.InterfaceInfo[numFound];
            
            // With no interfaces the fill call is skipped.
            ThrowExceptionOnInterfaceListFailure((interfaceInfos.Length == 0)
                ? VmbErrorCode.Success
                : VmbC.InterfacesList(
                    interfaceInfos,
                    numFound,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.InterfaceInfo>()));

            // Deferred. Each enumeration looks up the transport layer cache again and creates new
            // Interface objects, so callers that rely on identity should materialise the result
            // once.
            return interfaceInfos.Select(interfaceInfo =>
                {
                    bool hasTransportLayer = this._transportLayerCache.TryGetValue(
                        interfaceInfo.transportLayerHandle,
                        out TransportLayer transportLayer);

                    return new
                    {
                        hasTransportLayer,
                        interfaceInfo,
                        transportLayer
                    };
                })
                .Where(t => t.hasTransportLayer)
                .Select(t => new Interface(this, this._cameraCacheProvider, _logger)
                {
                    Id = GetAnsiString(t.interfaceInfo.id),
                    Name = GetAnsiString(t.interfaceInfo.name),
                    TransportLayer = t.transportLayer,
                    Type = t.interfaceInfo.type,
                    Handle = t.interfaceInfo.handle,
                });
        }

        /// <summary>
        /// Lists all transport layers that are known by VmbC
        /// </summary>
        /// <returns>Enumerable of <see cref="TransportLayer"/> representing all known transport layers</returns>
        /// <exception cref="VmbException{SystemError}">Thrown when there was an error while getting the transport layer list</exception>
        public override IEnumerable<TransportLayer> TransportLayerList()
        {
            Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnTransportLayerListFailure =
                ThrowExceptionOnFailure<SystemError>(
                    _transportLayerListExceptionParameters, _logger);
            // Same count-then-fill pattern as CameraList.
            uint numFound = 0;

            ThrowExceptionOnTransportLayerListFailure(
                VmbC.TransportLayersList(
                    null,
                    0,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.TransportLayerInfo>()));

            VmbCTypes.TransportLayerInfo[] transportLayerInfos = new VmbCTypes.TransportLayerInfo[numFound];
            
            // With no transport layers the fill call is skipped.
            ThrowExceptionOnTransportLayerListFailure((transportLayerInfos.Length == 0)
                ? VmbErrorCode.Success
                : VmbC.TransportLayersList(
                    transportLayerInfos,
                    numFound,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.TransportLayerInfo>()));

            // Deferred like InterfaceList. Each enumeration creates new TransportLayer instances,
            // so reference comparisons only hold within one materialised result.
            return transportLayerInfos.Select(transportLayerInfo =>
                new TransportLayer(this, _cameraCacheProvider, _interfaceCacheProvider, _logger)
                {
                    Id = GetAnsiString(transportLayerInfo.id),
                    Name = GetAnsiString(transportLayerInfo.name),
                    ModelName = GetAnsiString(transportLayerInfo.modelName),
                    Vendor = GetAnsiString(transportLayerInfo.vendor),
                    Version = GetAnsiString(transportLayerInfo.version),
                    Path = GetAnsiString(transportLayerInfo.path),
                    Type = transportLayerInfo.type,
                    Handle = transportLayerInfo.handle
                });
        }

        /// <summary>
        /// Gets feature information of a feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>The <see cref="DynamicFeature"/> of the requested feature</returns>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while getting the feature info</exception>
        public override DynamicFeature FeatureInfoQuery(IntPtr handle, string name)
        {
            var vmbFeatureInfo = new VmbCTypes.FeatureInfo();

            // The feature name fills the {0} placeholder in the chosen message.
            ThrowExceptionOnFailure<FeatureError>(_featureInfoQueryExceptionParameters,
                _logger, name)(
                    VmbC.FeatureInfoQuery(
                        handle,
                        name,
                        ref vmbFeatureInfo,
                        (uint)Marshal.SizeOf<VmbCTypes.FeatureInfo>()));

            // Only the name is read now. The remaining metadata is applied when the dynamic
            // feature first initialises.
            return CreateDynamicFeature(handle, vmbFeatureInfo);
        }

        /// <summary>
        /// Gets all feature information within a module
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <returns>list of <see cref="DynamicFeature"/> representing the features</returns>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while getting the feature list</exception>
        public override IReadOnlyList<DynamicFeature> FeatureList(IntPtr handle)
        {
            // No name is bound because the FeatureList templates have no placeholder.
            Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnFeatureListFailure =
                ThrowExceptionOnFailure<FeatureError>(
                    _featureListExceptionParameters, _logger);
            uint numFound = 0;

            // First call with a null buffer reports the feature count.
            ThrowExceptionOnFeatureListFailure(
                VmbC.FeatureList(
                    handle,
                    null,
                    0,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.FeatureInfo>()));

            VmbCTypes.FeatureInfo[] featureInfos = new VmbCTypes.FeatureInfo[numFound];

            // With no features the fill call is skipped and an empty list is returned.
            ThrowExceptionOnFeatureListFailure((featureInfos.Length == 0)
                ? VmbErrorCode.Success
                : VmbC.FeatureList(
                    handle,
                    featureInfos,
                    numFound,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.FeatureInfo>()));

            // Materialised with ToList so the projection does not run again on every enumeration.
            return featureInfos
                .Select(featureInfo => this.CreateDynamicFeature(handle, featureInfo))
                .ToList();
        }

        /// <summary>
        /// Gets all features selected by another specific feature
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature that selects other features</param>
        /// <returns>list of <see cref="DynamicFeature"/> representing the selected features</returns>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while getting the selected feature list</exception>
        public override IReadOnlyList<DynamicFeature> FeatureListSelected(IntPtr handle, string name)
        {
            // The selecting feature's name fills {0} in the message templates.
            Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnSelectedFeatureListFailure =
                ThrowExceptionOnFailure<FeatureError>(
                    _featureListSelectedExceptionParameters, _logger, name);
            uint numFound = 0;
            
            ThrowExceptionOnSelectedFeatureListFailure(
                VmbC.FeatureListSelected(
                    handle,
                    name,
                    null,
                    0,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.FeatureInfo>()));

            VmbCTypes.FeatureInfo[] featureInfos = new VmbCTypes.FeatureInfo[numFound];

            // Same count-then-fill pattern. An empty selection returns an empty list.
            ThrowExceptionOnSelectedFeatureListFailure((featureInfos.Length == 0)
                ? VmbErrorCode.Success
                : VmbC.FeatureListSelected(
                    handle,
                    name,
                    featureInfos,
                    numFound,
                    ref numFound,
                    (uint)Marshal.SizeOf<VmbCTypes.FeatureInfo>()));

            return featureInfos
                .Select(featureInfo => this.CreateDynamicFeature(handle, featureInfo))
                .ToList();
        }
        
        /// <summary>
        /// Creates a <see cref="IVmbCAdapter.IFeatureInvalidationSession"/> to register an invalidation callback for in order to be notified if invalidation event occurs
        /// </summary>
        /// <param name="handle">handle to feature's module</param>
        /// <param name="featureName">name of the feature to register the callback for</param>
        /// <param name="invalidationCallback">callback to be called if invalidation event occurs</param>
        /// <returns><see cref="IVmbCAdapter.IFeatureInvalidationSession"/> containing all information needed for unregistering the callback</returns>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while registering the callback</exception>
        public override IVmbCAdapter.IFeatureInvalidationSession
            CreateFeatureInvalidationSession<TSourceError>(
                IntPtr handle, string featureName, Action invalidationCallback) 
            => new FeatureInvalidationSession<TSourceError>(
                    handle, featureName, invalidationCallback);

        /// <summary>
        /// Gets the value of an enum feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>Enum entry as a string</returns>
        public override string FeatureEnumGet(IntPtr handle, string name)
        {
            // Starts at zero. If VmbC leaves it unset, GetAnsiString returns null.
            var enumValue = IntPtr.Zero;

            ThrowExceptionOnFailure<FeatureError>(
            _featureEnumGetExceptionParameters, _logger, name)(
            VmbC.FeatureEnumGet(
                    handle, 
                    name,
                    ref enumValue));

            // The text is copied out of VmbC-owned memory. Nothing is freed here.
            return GetAnsiString(enumValue);
        }

        /// <summary>
        /// Sets the value of an enum feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="value">value of feature</param>
        public override void FeatureEnumSet(IntPtr handle, string name, string value)
        {
            // Name and value fill {0} and {1}, so an InvalidValue error reports the rejected
            // entry.
            ThrowExceptionOnFailure<FeatureError>(
                _featureEnumSetExceptionParameters, 
                _logger, 
                name, value)(
                    VmbC.FeatureEnumSet(
                        handle, 
                        name, 
                        value));
        }

        /// <summary>
        /// Gets information about an enum entry of VmbC
        /// </summary>
        /// <param name="handle">handle to the current module</param>
        /// <param name="name">Name of the enum feature</param>
        /// <param name="value">Value of the enum entry</param>
        /// <returns>Information about the enum entry as an <see cref="IEnumEntry"/></returns>
        public override IEnumEntry FeatureEnumEntryGet(IntPtr handle, string name, string value)
        {
            var vmbFeatureEnumEntry = new VmbCTypes.FeatureEnumEntry();

            // Name and entry value fill both placeholders of the message.
            VmbCAdapter.ThrowExceptionOnFailure<FeatureError>(
                _featureEnumEntryGetExceptionParameters, _logger, name, value)(
                    VmbC.FeatureEnumEntryGet(
                    handle,
                    name,
                    value,
                    ref vmbFeatureEnumEntry,
                    (uint)Marshal.SizeOf<VmbCTypes.FeatureEnumEntry>()));

            // The module handle and feature name are stored on the entry so it can make its own
            // later calls.
            return CreateEnumEntry(vmbFeatureEnumEntry, handle, name);
        }

        /// <summary>
        /// Gets the availability of an enum entry of an enum feature
        /// </summary>
        /// <param name="handle">handle to the current module</param>
        /// <param name="name">Name of the enum feature</param>
        /// <param name="value">Value of the enum entry</param>
        /// <returns>Availability of enum entry</returns>
        public override bool FeatureEnumIsAvailable(IntPtr handle, string name, string value)
        {
            // Stays false unless VmbC writes a result. A failure throws before it is returned.
            bool isAvailable = false;

            ThrowExceptionOnFailure<FeatureError>(_featureEnumIsAvailableExceptionParameters, 
                _logger, name, value)(VmbC.FeatureEnumIsAvailable(
                    handle, 
                    name,
                    value,
                    ref isAvailable));

            return isAvailable;
        }

        /// <summary>
        /// Gets the enum entry names of an enum feature
        /// </summary>
        /// <param name="handle">handle to the current module</param>
        /// <param name="name">Name of the enum feature</param>
        /// <returns>Enum entry names</returns>
        public override IReadOnlyList<string> FeatureEnumRangeQuery(IntPtr handle, string name)
        {
            // One mapper serves both range calls, with the feature name bound.
            var ThrowErrorExceptionOnFailure = ThrowExceptionOnFailure<FeatureError>(
                _featureEnumRangeQueryExceptionParameters, _logger, name);

            uint numFound = 0;

            // numFound starts at 0 and doubles as the capacity, so the first call only reports how
            // many entries exist.
            ThrowErrorExceptionOnFailure(
                VmbC.FeatureEnumRangeQuery(
                handle, 
                name,
                null,
                numFound,
                ref numFound));

            // Holds native string pointers, one per entry. They are converted to managed strings
            // below.
            IntPtr[] enumValues = new IntPtr[numFound];

            // With no entries the fill call is skipped and an empty list is returned.
            if (enumValues.Length != 0)
            {
                ThrowErrorExceptionOnFailure(
                VmbC.FeatureEnumRangeQuery(
                    handle,
                    name,
                    enumValues,
                    numFound,
                    ref numFound));
            }

            // A zero pointer in the array becomes a null entry in the list.
            return enumValues.Select(GetAnsiString).ToList();
        }

        /// <summary>
        /// Gets the value of a string feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>value of feature</returns>
        public override string FeatureStringGet(IntPtr handle, string name)
        {
            // The mapper is reused for the size query and the read.
            var throwOnError = ThrowExceptionOnFailure<FeatureError>(
                _featureStringGetExceptionParameters, _logger, name);
            uint size = 0;

            // The first call passes no buffer and a size of 0, and gets back the required size.
            throwOnError(
                VmbC.FeatureStringGet(
                    handle,
                    name,
                    IntPtr.Zero,
                    size,
                    ref size));

            var featureStringValueBuffPtr = IntPtr.Zero;

            try
            {
                // The allocation is twice the reported size.
                featureStringValueBuffPtr = Marshal.AllocHGlobal(2 * (int)size);

                throwOnError(
                    VmbC.FeatureStringGet(
                        handle,
                        name,
                        featureStringValueBuffPtr,
                        size,
                        ref size));

                // The text is copied into a managed string before the finally block releases the
                // buffer.
                return GetAnsiString(featureStringValueBuffPtr);
            }
            finally
            {
                // Runs even when the read throws. FreeHGlobal does nothing for IntPtr.Zero, so a
                // failed allocation is handled too.
                Marshal.FreeHGlobal(featureStringValueBuffPtr);
            }
        }

        /// <summary>
        /// Sets the value of a string feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="value">value of the feature</param>
        public override void FeatureStringSet(IntPtr handle, string name, string value)
        {
            // The value is included in the message so a too-long string shows up in the exception
            // text.
            ThrowExceptionOnFailure<FeatureError>(
                _featureStringSetExceptionParameters, 
                _logger, 
                name, value)(
                    VmbC.FeatureStringSet(
                    handle, 
                    name, 
                    value));
        }

        /// <summary>
        /// Gets the maximum string length of a string feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>maximum length of the feature</returns>
        public override uint FeatureStringMaxLengthQuery(IntPtr handle, string name)
        {
            // Returned only after VmbC reports success.
            uint maxLength = 0;

            ThrowExceptionOnFailure<FeatureError>(_featureStringMaxLengthQueryExceptionParameters, 
                _logger, name)(VmbC.FeatureStringMaxLengthQuery(
                    handle, 
                    name, 
                    ref maxLength));

            return maxLength;
        }

        /// <summary>
        /// Runs a command feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while running the command</exception>
        public override void FeatureCommandRun(IntPtr handle, string name)
        {
            // The name fills {0}. Only the error code is checked, not whether the command has
            // finished.
            ThrowExceptionOnFailure<FeatureError>(
                _featureCommandRunExceptionParameters, 
                _logger, 
                name)(
                    VmbC.FeatureCommandRun(
                    handle, 
                    name));
        }

        /// <summary>
        /// Determines whether a feature command is done
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>command state</returns>
        public override bool FeatureCommandIsDone(IntPtr handle, string name)
        {
            // Poll this to learn whether a command started by FeatureCommandRun has completed.
            bool isDone = false;

            ThrowExceptionOnFailure<FeatureError>(_featureCommandIsDoneExceptionParameters, 
                _logger, name)(VmbC.FeatureCommandIsDone(
                    handle, 
                    name, 
                    ref isDone));

            return isDone;
        }

        /// <summary>
        /// Gets the value of an integer feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>value of feature</returns>
        public override long FeatureIntGet(IntPtr handle, string name)
        {
            // A failure throws before the default 0 could be returned.
            long value = 0;

            ThrowExceptionOnFailure<FeatureError>(_featureIntGetExceptionParameters, _logger, name)(
                VmbC.FeatureIntGet(handle, name, ref value));

            return value;
        }

        /// <summary>
        /// Sets the value of an integer feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="value">value of the feature</param>
        public override void FeatureIntSet(IntPtr handle, string name, long value)
        {
            // Name and value fill the two placeholders, so an InvalidValue error shows the
            // rejected number.
            ThrowExceptionOnFailure<FeatureError>(_featureIntSetExceptionParameters, 
                _logger, name,value)(VmbC.FeatureIntSet(
                    handle,
                    name,
                    value));
        }

        /// <summary>
        /// Gets the minimum or maximum of an integer feature by a feature range query type of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>Requested minimum or maximum value of feature</returns>
        public override unsafe long FeatureIntRangeQuery(IntPtr handle, string name, IVmbCAdapter.FeatureRangeQueryType featureRangeQueryType)
        {
            // The mapper is shared by both branches. The feature name is bound for the messages.
            var ThrowExceptionOnError = ThrowExceptionOnFailure<FeatureError>(
                _featureIntRangeQueryExceptionParameters, _logger, name);

            // A local does not move in memory, so its address can be passed without a fixed block.
            // VmbC writes only through the non-null pointer.
            var returnValue = new long();

            // Only the requested bound is fetched. The other pointer is null. A query type that
            // matches neither case returns 0 without calling VmbC.
            switch (featureRangeQueryType)
            {
                case IVmbCAdapter.FeatureRangeQueryType.Minimum:
                    ThrowExceptionOnError(
                        VmbC.FeatureIntRangeQuery(
                            handle,
                            name,
                            &returnValue,
                            null));
                    break;
                case IVmbCAdapter.FeatureRangeQueryType.Maximum:
                    ThrowExceptionOnError(
                        VmbC.FeatureIntRangeQuery(
                            handle,
                            name,
                            null,
                            &returnValue));
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Gets the increment of an integer feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>increment of feature</returns>
        public override long FeatureIntIncrementQuery(IntPtr handle, string name)
        {
            long value = 0;

            ThrowExceptionOnFailure<FeatureError>(
                _featureIntIncrementQueryExceptionParameters, _logger, name)(
                    VmbC.FeatureIntIncrementQuery(
                        handle, 
                        name, 
                        ref value));

            return value;
        }

        /// <summary>
        /// Gets the valid values of an integer feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="hasValidValues">determines whether the feature has valid values</param>
        /// <returns>valid values of feature</returns>
        public override IReadOnlyList<long> FeatureIntValidValueSetQuery(IntPtr handle, string name, out bool hasValidValues)
        {
            // ValidValueSetNotPresent is excluded, so it comes back as a return value instead of
            // an exception and the branch below can test for it.
            var throwOnError = ThrowExceptionOnFailure<FeatureError>(
                _featureIntValidValueExceptionParameters, new[] { VmbErrorCode.ValidValueSetNotPresent }, _logger, name);

            uint bufferSize = 0;

            // The first call passes no array and a capacity of 0, and learns how many valid values
            // exist.
            if (throwOnError(
                VmbC.FeatureIntValidValueSetQuery(
                    handle, 
                    name,
                    null,
                    bufferSize, 
                    ref bufferSize)) == VmbErrorCode.ValidValueSetNotPresent)
            {
                // No set present gives null with hasValidValues false.
                hasValidValues = false;
                return null;
            }

            hasValidValues = true;

            // A set that exists but is empty gives an empty array with hasValidValues true. The
            // second call is skipped in that case.
            var values = new long[bufferSize];

            if (values.Length != 0)
            {
                throwOnError(
                    VmbC.FeatureIntValidValueSetQuery(
                        handle,
                        name,
                        values, 
                        bufferSize, 
                        ref bufferSize));
            }

            return values;
        }

        /// <summary>
        /// Gets the value of a float feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>value of feature</returns>
        public override double FeatureFloatGet(IntPtr handle, string name)
        {
            double value = 0;

            ThrowExceptionOnFailure<FeatureError>(
            _featureFloatGetExceptionParameters, _logger, name)(
            VmbC.FeatureFloatGet(
                    handle, 
                    name,
                    ref value));

            return value;
        }

        /// <summary>
        /// Sets a float feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="value">value of the feature</param>
        public override void FeatureFloatSet(IntPtr handle, string name, double value)
        {
            ThrowExceptionOnFailure<FeatureError>(_featureFloatSetExceptionParameters, 
                _logger, name, value)(VmbC.FeatureFloatSet(
                    handle,
                    name,
                    value));
        }

        /// <summary>
        /// Gets the minimum or maximum of a float feature via a feature range query type of VmbC
        /// </summary>
        /// <param name="handle">Handle to the current module</param>
        /// <param name="name">Name of the feature</param>
        /// <returns>Requested minimum or maximum value of the feature</returns>
        public override unsafe double FeatureFloatRangeQuery(
            IntPtr handle, string name, IVmbCAdapter.FeatureRangeQueryType featureRangeQueryType)
        {
            // Same single-bound pattern as FeatureIntRangeQuery. An unmatched query type returns
            // 0.
            var ThrowExceptionOnError = ThrowExceptionOnFailure<FeatureError>(
                _featureFloatRangeQueryExceptionParameters, _logger, name);

            var returnValue = new double();

            switch (featureRangeQueryType)
            {
                case IVmbCAdapter.FeatureRangeQueryType.Minimum:
                    ThrowExceptionOnError(
                        VmbC.FeatureFloatRangeQuery(handle, name, &returnValue, null));
                    break;
                case IVmbCAdapter.FeatureRangeQueryType.Maximum:
                    ThrowExceptionOnError(
                        VmbC.FeatureFloatRangeQuery(handle, name, null, &returnValue));
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Gets the increment of a float feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="hasIncrement">determines whether the feature has an increment</param>
        /// <returns>increment of feature</returns>
        public override double FeatureFloatIncrementQuery(IntPtr handle, string name, out bool hasIncrement)
        {
            // An out parameter must be assigned before it can be passed by ref. VmbC then
            // overwrites it.
            hasIncrement = false;
            var value = 0d;

            ThrowExceptionOnFailure<FeatureError>(
            _featureFloatIncrementQueryExceptionParameters, _logger, name)(
            VmbC.FeatureFloatIncrementQuery(
                    handle, 
                    name,
                    ref hasIncrement,
                    ref value));

            // If hasIncrement comes back false, the returned value is just whatever VmbC left in
            // it.
            return value;
        }

        /// <summary>
        /// Gets the value of a bool feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>value of feature</returns>
        public override bool FeatureBoolGet(IntPtr handle, string name)
        {
            // A failure throws before the default false is returned.
            bool value = false;

            ThrowExceptionOnFailure<FeatureError>(
            _featureBoolGetExceptionParameters, _logger, name)(
            VmbC.FeatureBoolGet(
                    handle, 
                    name,
                    ref value));

            return value;
        }

        /// <summary>
        /// Sets the value of a bool feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="value">value of the feature</param>
        public override void FeatureBoolSet(IntPtr handle, string name, bool value)
        {
            // The bool value fills {1} in the message.
            ThrowExceptionOnFailure<FeatureError>(
            _featureBoolSetExceptionParameters, _logger, name, value)(
            VmbC.FeatureBoolSet(
                    handle, 
                    name,
                    value));
        }

        /// <summary>
        /// Reads the value of a raw feature of VmbC into a buffer at most a maximum size
        /// to store the length of the read bytes
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="maximumSize">maximum amount of bytes to read</param>
        /// <returns>A list containing the feature raw values in bytes</returns>
        public override List<byte> FeatureRawGet(IntPtr handle, string name, uint maximumSize)
        {
            // filledLength is set by VmbC to the number of bytes actually written.
            var filledLength = new uint();
            // The buffer is sized to the caller's maximum. A maximum of 0 yields an empty list.
            var buffer = new byte[maximumSize];

            ThrowExceptionOnFailure<FeatureError>(
            _featureRawGetExceptionParameters, _logger, name, maximumSize)(
            VmbC.FeatureRawGet(
                    handle, 
                    name,
                    buffer,
                    maximumSize, 
                    ref filledLength));

            // Only the bytes VmbC reported as filled are returned. If it fills 3 of 16, the list
            // has 3 entries.
            return buffer.Take((int)filledLength).ToList();
        }

        /// <summary>
        /// Writes the contents of buffer to a raw feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="values">values to write into raw feature</param>
        public override void FeatureRawSet(IntPtr handle, string name, IList<byte> values)
        {
            // The list is copied into an array for the native call. Its count fills the size
            // placeholder.
            ThrowExceptionOnFailure<FeatureError>(
            _featureRawSetExceptionParameters, _logger, name, values.Count)(
            VmbC.FeatureRawSet(
                    handle, 
                    name,
                    values.ToArray(), 
                    (uint)values.Count));
        }

        /// <summary>
        /// Gets the maximum number (bytes) of a raw feature of VmbC
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <returns>maximum length of feature</returns>
        public override uint FeatureRawLengthQuery(IntPtr handle, string name)
        {
            // Returned only after VmbC reports success.
            var length = 0u;

            ThrowExceptionOnFailure<FeatureError>(_featureRawLengthQueryExceptionParameters, 
                _logger, name)(VmbC.FeatureRawLengthQuery(
                    handle, 
                    name,
                    ref length));

            return length;
        }

        /// <summary> 
        /// Gets the access right (R/W) of a feature of VmbC 
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="name">name of the feature</param>
        /// <param name="featureAccessQueryType">determines what access to query</param>
        /// <returns>Queried bool from feature access</returns>
        public override unsafe bool FeatureAccessQuery(IntPtr handle,
            string name, IVmbCAdapter.FeatureAccessQueryType featureAccessQueryType)
        {
            // Same single-pointer pattern as the range queries. An unmatched query type returns
            // false without calling VmbC.
            var ThrowExceptionOnError = ThrowExceptionOnFailure<FeatureError>(
                _featureAccessQueryExceptionParameters, _logger, name);
            var returnValue = new bool();

            switch (featureAccessQueryType)
            {
                case IVmbCAdapter.FeatureAccessQueryType.IsReadable:
                    ThrowExceptionOnError(
                        VmbC.FeatureAccessQuery(
                            handle,
                            name,
                            &returnValue,
                            null));
                    break;
                case IVmbCAdapter.FeatureAccessQueryType.IsWriteable:
                    ThrowExceptionOnError(
                        VmbC.FeatureAccessQuery(
                            handle,
                            name,
                            null,
                            &returnValue));
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Queries camera information from a camera id
        /// </summary>
        /// <param name="id">id of the camera</param>
        /// <returns>Queried <see cref="Camera"/></returns>
        /// <exception cref="VmbException{CameraError}">Thrown when there was an error while querying the camera info</exception>
        public override Camera CameraInfoQuery(string id)
        {            
            // The camera id fills {0}, so a NotFound error names the missing id.
            var vmbCameraInfo = new VmbCTypes.CameraInfo();
            
            ThrowExceptionOnFailure<CameraError>(
                _cameraInfoQueryExceptionParameters, _logger, id)(
                    VmbC.CameraInfoQuery(
                        id,
                        ref vmbCameraInfo, 
                        (uint)Marshal.SizeOf<VmbCTypes.CameraInfo>()));

            // Stays null when the interface is unknown, and the camera is then created without
            // one.
            IInterface iface = null;
            try
            {
                iface = this._interfaceByHandleProvider
                    .GetInterface(vmbCameraInfo.interfaceHandle);
            }
            catch (VmbNETException)
            {
                // Ignore not listed interfaces; they also cannot report the camera
            }

            return this.CreateCamera(vmbCameraInfo, iface);
        }

        /// <summary>
        /// Queries camera information from an open camera
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <param name="camera">The <see cref="Camera"/> object to populate values</param>
        /// <returns>Queried <see cref="OpenCamera"/></returns>
        /// <exception cref="VmbException{CameraError}">Thrown when there was an error while querying the camera info</exception>
        public override OpenCamera CameraInfoQueryByHandle(IntPtr handle, Camera camera)
        {
            var vmbCameraInfo = new VmbCTypes.CameraInfo();
            
            // No argument is bound because these templates have no placeholder.
            ThrowExceptionOnFailure<CameraError>(
                _cameraInfoQueryByHandleExceptionParameters, _logger)(
                    VmbC.CameraInfoQueryByHandle(
                        handle,
                        ref vmbCameraInfo,
                        (uint)Marshal.SizeOf<VmbCTypes.CameraInfo>()));

            // A null result here makes CreateOpenCamera fall back to the camera's existing
            // interface.
            IInterface iface = null;
            try
            {
                iface = this._interfaceByHandleProvider
                    .GetInterface(vmbCameraInfo.interfaceHandle);
            }
            catch (VmbNETException)
            {
                // Ignore not listed interfaces; they also cannot report the camera
            }

            // The passed-in Camera is updated in place, and the OpenCamera wraps that same
            // instance.
            return this.CreateOpenCamera(handle, camera, vmbCameraInfo, iface);
        }


        /// <summary>
        /// Opens a camera to enable access one or more streams exposed by it
        /// </summary>
        /// <param name="id">id of the camera</param>
        /// <param name="accessMode">access mode to open the camera with</param>
        /// <returns>handle of the camera</returns>
        /// <exception cref="VmbException{CameraError}">Thrown when there was an error while opening the camera</exception>
        public override IntPtr CameraOpen(string id, ICameraInfo.AccessModeValue accessMode)
        {
            // Returned only on success. A failure throws before the zero default could leak out.
            IntPtr handle = IntPtr.Zero;
            
            ThrowExceptionOnFailure<CameraError>(
                _cameraOpenExceptionParameters, _logger, id)(
                    VmbC.CameraOpen(id, accessMode, ref handle));

            return handle;
        }

        /// <summary>
        /// Closes the camera
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <exception cref="VmbException{CameraError}">Thrown when there was an error while closing the camera</exception>
        public override void CameraClose(IntPtr handle)
        {
            // No argument is bound because these templates have no placeholder.
            ThrowExceptionOnFailure<CameraError>(
                _cameraCloseExceptionParameters, _logger)(
                    VmbC.CameraClose(handle));
        }

        /// <summary>
        /// Reads a byte range from the memory of a camera
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <param name="address">address of memory to read from</param>
        /// <param name="byteCount">number of bytes to read</param>
        /// <returns>read bytes from memory</returns>
        public override List<byte> MemoryRead(IntPtr handle, ulong address, uint byteCount)
        {
            // The buffer is sized to the requested count. Only the completed part is returned.
            var buffer = new byte[byteCount];
            uint sizeComplete = 0;

            // The address is formatted as hexadecimal in messages, so 4096 appears as 1000.
            ThrowExceptionOnFailure<CameraError>(
                _memoryReadExceptionParameters, _logger, address.ToString("X"), byteCount)(
                    VmbC.MemoryRead(
                        handle,
                        address,
                        byteCount,
                        buffer,
                        ref sizeComplete));

            // The result is trimmed to sizeComplete, which can be shorter than byteCount.
            return buffer.Take((int)sizeComplete).ToList();
        }

        /// <summary>
        /// Writes a byte range of a camera's memory
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <param name="address">address of memory to write to</param>
        /// <param name="bytes">bytes to write to memory</param>
        /// <returns>written bytes</returns>
        public override uint MemoryWrite(IntPtr handle, ulong address, IReadOnlyList<byte> bytes)
        {
            uint sizeComplete = 0;

            // MoreData is passed through instead of thrown, so a partial write returns its byte
            // count. Callers must compare it with bytes.Count.
            ThrowExceptionOnFailure<CameraError>(
                    _memoryWriteExceptionParameters,
                    new[] { VmbErrorCode.MoreData },
                    _logger,
                    address.ToString("X"), bytes.Count)(
                        VmbC.MemoryWrite(
                            handle,
                            address,
                            (uint)bytes.Count,
                            bytes.ToArray(),
                            ref sizeComplete));

            return sizeComplete;
        }

        /// <summary>
        /// Loads camera settings from a file
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <param name="xmlFilePath">path and filename of the XML file</param>
        /// <param name="featurePersistSettings"><see cref="FeaturePersistSettings"/> specifying the parameters for controlling the load process</param>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while loading settings</exception>
        public override unsafe void SettingsLoad(IntPtr handle, string xmlFilePath,
            FeaturePersistSettings featurePersistSettings)
        {
            // The managed settings are copied into the native struct. Its address is taken from a
            // local, so it is valid only for the duration of the call.
            var structPersistSettings = new VmbCTypes.FeaturePersistSettings()
            {
                loggingLevel = featurePersistSettings.LogLevel,
                maxIterations = featurePersistSettings.MaximumIterations,
                modulePersistFlags = featurePersistSettings.Modules,
                persistType = featurePersistSettings.Type
            };

            // The struct's size is passed so VmbC can check the layout.
            ThrowExceptionOnFailure<FeatureError>(
                _settingsLoadExceptionParameters, _logger, xmlFilePath)(
                VmbC.SettingsLoad(
                    handle,
                    xmlFilePath,
                    (IntPtr)(&structPersistSettings),
                    (uint)Marshal.SizeOf<VmbCTypes.FeaturePersistSettings>()));
        }

        /// <summary>
        /// Saves camera settings to a file
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <param name="xmlFilePath">path and filename of the XML file</param>
        /// <param name="featurePersistSettings"><see cref="FeaturePersistSettings"/> specifying the parameters for controlling the save process.</param>
        /// <exception cref="VmbException{FeatureError}">Thrown when there was an error while saving settings</exception>
        public override unsafe void SettingsSave(IntPtr handle, string xmlFilePath,
            FeaturePersistSettings featurePersistSettings)
        {
            // Same struct copy as SettingsLoad, and again valid only during the call.
            var structPersistSettings = new VmbCTypes.FeaturePersistSettings()
            {
                loggingLevel = featurePersistSettings.LogLevel,
                maxIterations = featurePersistSettings.MaximumIterations,
                modulePersistFlags = featurePersistSettings.Modules,
                persistType = featurePersistSettings.Type
            };

            ThrowExceptionOnFailure<FeatureError>(
                _settingsSaveExceptionParameters, _logger, xmlFilePath)(
                VmbC.SettingsSave(
                    handle,
                    xmlFilePath,
                    (IntPtr)(&structPersistSettings),
                    (uint)Marshal.SizeOf<VmbCTypes.FeaturePersistSettings>()));
        }
        
        /// <summary>
        /// Opens a data stream exposed by a GeniCam camera
        /// </summary>
        /// <param name="handle">handle of the stream</param>
        /// <param name="openCamera">camera the stream belongs to</param>
        /// <returns>The opened <see cref="Stream"/></returns>
        public override Stream StreamOpen(IntPtr handle, OpenCamera openCamera)
        {
            // No native call is made here. The Stream only wraps the given handle.
            return this.CreateOpenStream(handle, openCamera);
        }

        /// <summary>
        /// Gets the number of bytes necessary to hold the image data for the given image stream
        /// </summary>
        /// <param name="streamHandle">handle of the stream</param>
        /// <returns>number of bytes required for holding image data</returns>
        public override uint PayloadSizeGet(IntPtr streamHandle)
        {
            // Failures are reported as FrameError.
            uint payloadSize = 0;

            ThrowExceptionOnFailure<FrameError>(
                _payloadSizeGetExceptionParameters, _logger)(
                    VmbC.PayloadSizeGet(
                        streamHandle,
                        ref payloadSize));

            return payloadSize;
        }

        /// <summary>
        /// Revokes all frames defined for capturing on the frame queue
        /// </summary>
        /// <param name="streamHandle">handle of the stream</param>
        public override void FrameRevokeAll(IntPtr streamHandle)
        {
            // Revokes every frame on the stream at once. Busy is raised when acquisition is still
            // running on a transport layer that does not allow this.
            ThrowExceptionOnFailure<FrameError>(
                _frameRevokeAllExceptionParameters, _logger)(
                    VmbC.FrameRevokeAll(streamHandle));
        }

        /// <summary>
        /// Flushes the capture queue of the current stream (all frames will be returned to the user).
        /// </summary>
        /// <param name="streamHandle">handle of the stream</param>
        public override void CaptureQueueFlush(IntPtr streamHandle)
        {
            ThrowExceptionOnFailure<FrameError>(
                _captureQueueFlushExceptionParameters, _logger)(
                    VmbC.CaptureQueueFlush(streamHandle));
        }

        /// <summary>
        /// Starts the video capture engine of the host system.
        /// Start/Stop acquisition on camera has to be handled by the user. 
        /// </summary>
        /// <param name="streamHandle">handle of the stream</param>
        /// <exception cref="VmbException{FrameError}">Thrown when there was an error starting the capture engine</exception>
        public override void CaptureStart(IntPtr streamHandle)
        {
            // Only the host capture engine is started. Starting acquisition on the camera is left
            // to the user.
            ThrowExceptionOnFailure<FrameError>(
                _captureStartExceptionParameters, _logger)(
                    VmbC.CaptureStart(streamHandle));
        }

        /// <summary>
        /// Stops the video capture engine of the host system.
        /// GeniCam: AcquisitionStop needs to be called beforehand.
        /// </summary>
        /// <param name="streamHandle">handle of the stream</param>
        /// <exception cref="VmbException{FrameError}">Thrown when there was an error stopping the capture engine</exception>
        public override void CaptureEnd(IntPtr streamHandle)
        {
            // Failures are reported as FrameError.
            ThrowExceptionOnFailure<FrameError>(
                _captureEndExceptionParameters, _logger)(
                    VmbC.CaptureEnd(streamHandle));
        }
        
        /// <summary>
        /// Convenience overload with no excluded codes, so every code except Success throws.
        /// </summary>
        private static Func<VmbErrorCode, VmbErrorCode> 
            ThrowExceptionOnFailure<TSourceError>(
                Dictionary<VmbErrorCode, string> exceptionParameters,
                ILogger logger,
                params object[] args) where TSourceError : struct=>
            ThrowExceptionOnFailure<TSourceError>(
                exceptionParameters, Array.Empty<VmbErrorCode>(),
                logger, args);

        /// <summary>
        /// Returns a closure: the message table and format arguments are bound now, and the error
        /// code is supplied later. Success and any excluded code are returned as they are so
        /// callers can branch on them.
        /// </summary>
        private static Func<VmbErrorCode, VmbErrorCode>
            ThrowExceptionOnFailure<TSourceError>(
                Dictionary<VmbErrorCode, string> exceptionParameters,
                VmbErrorCode[] excludedErrorCodes,
                ILogger logger,
                params object[] args) where TSourceError : struct =>
            (error) =>
            {
                if (error == VmbErrorCode.Success ||
                    excludedErrorCodes.Contains(error))
                {
                    return error;
                }

                // A template needs as many arguments as its highest placeholder. With too few,
                // string.Format throws FormatException instead of the intended exception.
                if (exceptionParameters.TryGetValue(error, out string message))
                {
                    // A dedicated timeout exception is thrown only when the table has an entry for
                    // Timeout.
                    if (error == VmbErrorCode.Timeout)
                    {
                        throw new VmbTimeoutException(logger, string.Format(message, args), error);
                    }
                    else
                    {
                        throw new VmbException<TSourceError>(logger, string.Format(message, args), error);
                    }
                }
                else if(exceptionParameters.TryGetValue(VmbErrorCode.Other, out string generalMessage))
                {
                    throw new VmbException<TSourceError>(logger, string.Format(generalMessage, args), error);
                }
                else
                {
                    // Reached only for tables without an Other entry.
                    throw new VmbNETException(logger,
                        $"Failure in VmbNET caused by VmbC error: {error}");
                }
            };
        
        #region Object Creators

        /// <summary>
        /// Creates a <see cref="Camera"/> from given camera info and interface
        /// </summary>
        /// <param name="vmbCameraInfo">CameraInfo with camera data</param>
        /// <param name="iface"><see cref="Interface"/> the camera can be reached on</param>
        /// <returns>The <see cref="Camera"/> object</returns>
        private Camera CreateCamera(VmbCTypes.CameraInfo vmbCameraInfo, IInterface iface)
        {
            // The camera carries this adapter and its logger, so its later queries go through the
            // same error mapping.
            return new Camera(this, _logger)
            {
                Id = GetAnsiString(vmbCameraInfo.id),
                IdExtended = GetAnsiString(vmbCameraInfo.idExtended),
                Name = GetAnsiString(vmbCameraInfo.name),
                ModelName = GetAnsiString(vmbCameraInfo.modelName),
                Serial = GetAnsiString(vmbCameraInfo.serial),
                AccessModes = Enum.GetValues(typeof(ICameraInfo.AccessModeValue))
                    .OfType<ICameraInfo.AccessModeValue>()
                    .Where(accessMode =>
                        (vmbCameraInfo.permittedAccess & accessMode) != 0)
                    .ToList(),
                Interface = iface,
            };
        }

        /// <summary>
        /// Creates an <see cref="OpenCamera"/> from given camera info, handle and interface
        /// </summary>
        /// <param name="handle">handle of the camera</param>
        /// <param name="camera">The bare <see cref="Camera"/> object to populate values</param>
        /// <param name="vmbCameraInfo">CameraInfo with camera data</param>
        /// <param name="iface"><see cref="Interface"/> the camera can be reached on</param>
        /// <returns>The created <see cref="OpenCamera"/></returns>
        private OpenCamera CreateOpenCamera(IntPtr handle, Camera camera, 
            VmbCTypes.CameraInfo vmbCameraInfo, IInterface iface)
        {
            // The existing camera is updated in place so existing references see fresh data. When
            // the interface lookup failed, its previous interface is kept.
            camera.UpdateFrom(
                this.CreateCamera(vmbCameraInfo, iface ?? camera.Interface));

            // streamHandles points to a native array of pointers. With 8-byte pointers, index 2 is
            // read at offset 16.
            int hardwarePointerSize = Marshal.SizeOf<IntPtr>();
            List<IntPtr> streamHandles = new List<IntPtr>();
            for (int index = 0; index < vmbCameraInfo.streamCount; index++)
            {
                streamHandles.Add(
                    Marshal.PtrToStructure<IntPtr>(vmbCameraInfo.streamHandles + index * hardwarePointerSize));
            }

            return new OpenCamera(camera, this, streamHandles, _logger)
            {
                Handle = handle,
                LocalDevice = new LocalDevice(this, _logger)
                {
                    Handle = vmbCameraInfo.localDeviceHandle
                }
            };
        }

        /// <summary>
        /// Creates a <see cref="DynamicFeature"/> from given feature info
        /// </summary>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="vmbFeatureInfo">FeatureInfo with feature data</param>
        /// <returns>The created <see cref="DynamicFeature"/></returns>
        private DynamicFeature CreateDynamicFeature(IntPtr handle,
            VmbCTypes.FeatureInfo vmbFeatureInfo)
        {
            // The name is read eagerly so DynamicFeature.Name works without running the
            // initializer. Everything else is read only when the initializer runs.
            var name = GetAnsiString(vmbFeatureInfo.name);
            var dynamicFeatureInitializer = new Func<ReflectedObject>(() =>
            {
                var reflectedFeature = new ReflectedFeature(
                    vmbFeatureInfo.featureDataType, this, _logger);
                reflectedFeature.SetProperty(nameof(IFeature.Name), name, typeof(String));
                reflectedFeature.SetProperty(nameof(IFeature.DisplayName), GetAnsiString(vmbFeatureInfo.displayName), typeof(String));
                reflectedFeature.SetProperty(nameof(IFeature.Tooltip), GetAnsiString(vmbFeatureInfo.tooltip), typeof(String));
                reflectedFeature.SetProperty(nameof(IFeature.Description), GetAnsiString(vmbFeatureInfo.description), typeof(String));
                reflectedFeature.SetProperty(nameof(IFeature.Category), GetAnsiString(vmbFeatureInfo.category), typeof(String));
                reflectedFeature.SetProperty(nameof(IFeature.SfncNamespace), GetAnsiString(vmbFeatureInfo.sfncNamespace), typeof(String));
                reflectedFeature.SetProperty(nameof(IFeature.Type), vmbFeatureInfo.featureDataType, typeof(IFeature.TypeValue));
                reflectedFeature.SetProperty(nameof(IFeature.AccessFlags), vmbFeatureInfo.featureFlags, typeof(IFeature.AccessValues));
                reflectedFeature.SetProperty(nameof(IFeature.Visibility), vmbFeatureInfo.visibility, typeof(IFeature.VisibilityValue));
                reflectedFeature.SetProperty(nameof(IFeature.IsStreamable), vmbFeatureInfo.isStreamable, typeof(bool));
                reflectedFeature.SetProperty(nameof(IFeature.PollingTime), vmbFeatureInfo.pollingTime, typeof(uint));
                // Set by string because Handle is not a member of IFeature.
                reflectedFeature.SetProperty("Handle", handle, typeof(IntPtr));
                // Unit and Representation are set only for Int and Float features.
                if (vmbFeatureInfo.featureDataType is IFeature.TypeValue.Int or IFeature.TypeValue.Float)
                {
                    reflectedFeature.SetProperty(nameof(IIntFeature.Unit), GetAnsiString(vmbFeatureInfo.unit), typeof(String));
                    reflectedFeature.SetProperty(nameof(IIntFeature.Representation), GetAnsiString(vmbFeatureInfo.representation), typeof(String));
                }
                return reflectedFeature;
            });

            return new DynamicFeature(dynamicFeatureInitializer, _logger)
            {
                Name = name,
            };
        }

        /// <summary>
        /// Creates an enum entry from given info
        /// </summary>
        /// <param name="vmbFeatureEnumEntry">FeatureEnumEntry with feature data</param>
        /// <param name="handle">handle of module, as returned by <see cref="CameraOpen(string, ICameraInfo.AccessModeValue)"/> or <see cref="Interface.Open"/></param>
        /// <param name="featureName">name of the feature</param>
        /// <returns>The created <see cref="EnumEntry"/></returns>
        private EnumEntry CreateEnumEntry(
            VmbCTypes.FeatureEnumEntry vmbFeatureEnumEntry,
            IntPtr handle,
            string featureName)
        {
            // The handle and feature name are passed so the entry can query its own availability
            // later.
            return new EnumEntry(this, handle, featureName, _logger)
            {
                Name = GetAnsiString(vmbFeatureEnumEntry.name),
                DisplayName = GetAnsiString(vmbFeatureEnumEntry.displayName),
                Tooltip = GetAnsiString(vmbFeatureEnumEntry.tooltip),
                Description = GetAnsiString(vmbFeatureEnumEntry.description),
                SfncNamespace = GetAnsiString(vmbFeatureEnumEntry.sfncNamespace),
                Visibility = vmbFeatureEnumEntry.visibility,
                IntValue = vmbFeatureEnumEntry.intValue
            };
        }

        /// <summary>
        /// Creates a <see cref="Stream"/> from given stream handle and <see cref="OpenCamera"/>
        /// </summary>
        /// <param name="handle">handle of the stream</param>
        /// <param name="openCamera">camera the stream belongs to</param>
        /// <returns>The created <see cref="Stream"/></returns>
        private Stream CreateOpenStream(IntPtr handle, OpenCamera openCamera)
        {
            // Handle is set through the initializer after construction, so the Stream constructor
            // cannot see it.
            return new Stream(this, openCamera, _logger) 
            {
                Handle = handle,
            };
        }
        #endregion

        #region To-API-Layer

        /// <summary>
        /// Forwards the caller's adapter, not necessarily this instance, to each handler.
        /// </summary>
        public override IFrameHandler CreateFrameHandler(
            IVmbCAdapter vmbCAdapter, IOpenCamera openCamera, Stream stream,
            IntPtr buffer, uint bufferSize, bool reuseFrameData, ILogger logger) =>
            new FrameHandler(
                vmbCAdapter, openCamera, stream,
                buffer, bufferSize, reuseFrameData, logger);

        /// <summary>
        /// Converts an ANSI string pointer into a string
        /// </summary>
        /// <param name="value">String pointer to convert</param>
        /// <returns>C# string</returns>
        internal static string GetAnsiString(IntPtr value)
        {
            // A zero pointer yields null, not an empty string. Callers storing these values must
            // allow null.
            if (value == IntPtr.Zero)
            {
                return null;
            }

            return Marshal.PtrToStringAnsi(value);
        }
        #endregion

        /// <summary>
        /// Registers the invalidation callback when constructed and unregisters it on Dispose. It
        /// uses the adapter's static logger.
        /// </summary>
        internal class FeatureInvalidationSession<TSourceError> : 
            IVmbCAdapter.IFeatureInvalidationSession, IDisposable where TSourceError : struct
        {
            private readonly IntPtr _handle;
            private readonly string _featureName;
            private readonly Action _featureChangedCallback;
            /// <summary>
            /// The delegate is kept in a field and held by a GCHandle. Native code keeps only the
            /// function pointer, and if the delegate were collected that pointer would call into
            /// nothing.
            /// </summary>
            private readonly VmbCTypes.VmbInvalidationCallback _invalidationCallbackDelegate;
            private GCHandle _invalidationCallbackHandle;

            public FeatureInvalidationSession(IntPtr handle, string featureName, Action featureChangedCallback)
            {
                _handle = handle;
                _featureName = featureName;
                _featureChangedCallback = featureChangedCallback;

                _invalidationCallbackDelegate = InvalidationCallback;
                // A normal handle, not a pinned one, which is enough to keep the delegate from
                // being collected.
                _invalidationCallbackHandle = GCHandle.Alloc(_invalidationCallbackDelegate);

                try
                {
                    // IntPtr.Zero is passed as the user context, and the callback ignores its
                    // context anyway.
                    ThrowExceptionOnFailure<TSourceError>(
                        _featureInvalidationRegisterExceptionParameters, _logger, _featureName)(
                            VmbC.FeatureInvalidationRegister(
                                _handle,
                                _featureName,
                                Marshal.GetFunctionPointerForDelegate(_invalidationCallbackDelegate),
                                IntPtr.Zero));
                }
                catch
                {
                    // Registration failed, so nothing native refers to the delegate and the handle
                    // can be released before rethrowing.
                    _invalidationCallbackHandle.Free();
                    throw;
                }
            }

            /// <summary>
            /// All native arguments are ignored. The caller's action takes no parameters.
            /// </summary>
            private void InvalidationCallback(IntPtr handle, IntPtr name, IntPtr context) => 
                _featureChangedCallback();

            public void Dispose()
            {
                try
                {
                    // The same delegate instance yields the same function pointer that was
                    // registered, which unregistering needs in order to match.
                    ThrowExceptionOnFailure<TSourceError>(
                        _featureInvalidationUnregisterExceptionParameters, _logger, _featureName)(
                            VmbC.FeatureInvalidationUnregister(
                                _handle,
                                _featureName,
                                Marshal.GetFunctionPointerForDelegate(_invalidationCallbackDelegate)));
                }
                finally
                {
                    // Released even if unregistering throws, so the handle is not leaked.
                    _invalidationCallbackHandle.Free();
                }
            }
        }
    }
}
