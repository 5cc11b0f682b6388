/*
 * Checks the system object's lifetime and what it lists. Startup is reference counted, so repeated
 * calls return one shared instance until the last Dispose, while Shutdown ends every start at
 * once. The static Logger and ConfigurationPaths properties are set before startup and reset in
 * finally blocks, so no other test sees them. Further tests walk transport layers, interfaces and
 * cameras, follow list-changed events that StubCable triggers, and check that opened cameras are
 * shared and limited by their access modes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VmbNET.Tests;

public class SystemTests
{
    [Fact]
    public void StartupIsCountedUntilTheLastDispose()
    {
        var first = IVmbSystem.Startup();
        var second = IVmbSystem.Startup();
        // A second Startup while the first is live returns the same instance.
        Assert.Same(first, second);

        second.Dispose();
        // After one of two Disposes, the system still works and lists three cameras.
        Assert.Equal(3, first.GetCameras().Count);
        first.Dispose();

        using var restarted = IVmbSystem.Startup();
        // A Startup after the last Dispose creates a new instance.
        Assert.NotSame(first, restarted);
    }

    [Fact]
    public void ShutdownEndsAllStartsAtOnce()
    {
        var system = IVmbSystem.Startup();
        IVmbSystem.Startup();
        // One Shutdown ends both starts, so the later Dispose has no live instance to release, and
        // the next Startup is new.
        system.Shutdown();
        system.Dispose();

        using var restarted = IVmbSystem.Startup();
        Assert.NotSame(system, restarted);
        Assert.Equal(2, restarted.GetTransportLayers().Count);
    }

    [Fact]
    public void VmbCVersionIsMajorMinorPatch()
    {
        Assert.Matches(@"^\d+\.\d+\.\d+$", IVmbSystem.VmbCVersion);
    }

    [Fact]
    public void LoggerReceivesTheLibrarysMessages()
    {
        var logger = new ListLogger();
        // Logger is static, so it is reset in finally to keep later tests from logging into this
        // list.
        IVmbSystem.Logger = logger;
        try
        {
            using (var system = IVmbSystem.Startup())
            {
                Assert.ThrowsAny<VmbNETException>(() => system.GetCameraByID("NoSuchCamera"));
            }
            // Messages are checked after the system is disposed. The list gets both the startup
            // message and the failed lookup that names NoSuchCamera.
            Assert.Contains(logger.Messages, message => message.StartsWith("Started up VmbC"));
            Assert.Contains(logger.Messages, message => message.Contains("NoSuchCamera"));
        }
        finally
        {
            IVmbSystem.Logger = null;
        }
    }

    [Fact]
    public void ConfigurationPathsAreHandedToVmbC()
    {
        try
        {
            // A folder that does not exist makes Startup throw.
            IVmbSystem.ConfigurationPaths = new[] { Path.Combine(AppContext.BaseDirectory, "NoSuchFolder") };
            Assert.ThrowsAny<VmbNETException>(() => IVmbSystem.Startup());

            // Two paths still find the same two transport layers.
            IVmbSystem.ConfigurationPaths = new[] { AppContext.BaseDirectory, Path.GetTempPath() };
            using var system = IVmbSystem.Startup();
            Assert.Equal(2, system.GetTransportLayers().Count);
        }
        finally
        {
            IVmbSystem.ConfigurationPaths = null;
        }
    }

    [Fact]
    public void TransportLayersListTheirInterfacesAndCameras()
    {
        using var system = IVmbSystem.Startup();

        var transportLayers = system.GetTransportLayers();
        Assert.Equal(new[] { "StubGigETL", "StubUSBTL" }, transportLayers.Select(tl => tl.Id).OrderBy(id => id));

        var gigE = system.GetTransportLayerByID("StubGigETL");
        Assert.Equal("Stub GigE Transport Layer", gigE.Name);
        Assert.Equal("StubGigE", gigE.ModelName);
        Assert.Equal("VmbNET stand-in", gigE.Vendor);
        Assert.Equal("1.0.0", gigE.Version);
        Assert.EndsWith("StubGigETL.cti", gigE.Path);
        Assert.Equal(TransportLayerType.GEV, gigE.Type);
        // Assert.Single also checks that the GigE layer has exactly one interface.
        Assert.Equal("StubGigEInterface0", Assert.Single(gigE.GetInterfaces()).Id);
        Assert.Equal(new[] { "DEV_COLOR_2", "DEV_MONO_1" }, gigE.GetCameras().Select(camera => camera.Id).OrderBy(id => id));

        var usb = system.GetTransportLayerByID("StubUSBTL");
        Assert.Equal(TransportLayerType.U3V, usb.Type);
        Assert.Equal("DEV_MONO_3", Assert.Single(usb.GetCameras()).Id);

        Assert.ThrowsAny<VmbNETException>(() => system.GetTransportLayerByID("NoSuchTL"));
    }

    [Fact]
    public void InterfacesKnowTheirTransportLayerAndCameras()
    {
        using var system = IVmbSystem.Startup();

        Assert.Equal(2, system.GetInterfaces().Count);
        var iface = system.GetInterfaceByID("StubUSBInterface0");
        Assert.Equal("Stub USB Interface 0", iface.Name);
        Assert.Equal(TransportLayerType.U3V, iface.Type);
        // Lookups return cached objects, so the interface's TransportLayer is the same object as
        // the one found by ID.
        Assert.Same(system.GetTransportLayerByID("StubUSBTL"), iface.TransportLayer);
        Assert.Equal("DEV_MONO_3", Assert.Single(iface.GetCameras()).Id);
        Assert.Equal(2, system.GetInterfaceByID("StubGigEInterface0").GetCameras().Count);

        Assert.ThrowsAny<VmbNETException>(() => system.GetInterfaceByID("NoSuchInterface"));
    }

    [Fact]
    public void CamerasAreFoundByIdAndExtendedId()
    {
        using var system = IVmbSystem.Startup();

        var cameras = system.GetCameras();
        Assert.Equal(new[] { "DEV_COLOR_2", "DEV_MONO_1", "DEV_MONO_3" }, cameras.Select(camera => camera.Id).OrderBy(id => id));

        var camera = system.GetCameraByID("DEV_MONO_1");
        // The extended ID joins the transport layer, interface and camera IDs with "::".
        // GetCameraByID accepts it and returns the same cached object.
        Assert.Equal("StubGigETL::StubGigEInterface0::DEV_MONO_1", camera.IdExtended);
        Assert.Equal("Stub Mono Camera", camera.Name);
        Assert.Equal("StubMono640", camera.ModelName);
        Assert.Equal("MONO0001", camera.Serial);
        Assert.Equal(new[] { ICameraInfo.AccessModeValue.Full, ICameraInfo.AccessModeValue.Read, ICameraInfo.AccessModeValue.Exclusive }, camera.AccessModes);
        Assert.Same(system.GetInterfaceByID("StubGigEInterface0"), camera.Interface);
        Assert.Same(system.GetTransportLayerByID("StubGigETL"), camera.TransportLayer);
        Assert.Same(camera, system.GetCameraByID(camera.IdExtended));

        // DEV_MONO_3 offers only Read access, which CamerasOpenOnlyWithAPermittedAccessMode relies
        // on.
        Assert.Equal(new[] { ICameraInfo.AccessModeValue.Read }, system.GetCameraByID("DEV_MONO_3").AccessModes);
        Assert.ThrowsAny<VmbNETException>(() => system.GetCameraByID("NoSuchCamera"));
    }

    [Fact]
    public void ListChangedEventsReportUnpluggedAndRepluggedCamerasAndInterfaces()
    {
        using var system = IVmbSystem.Startup();
        var camera = system.GetCameraByID("DEV_COLOR_2");
        var iface = system.GetInterfaceByID("StubUSBInterface0");
        var cameraReports = new List<CameraListEventArgs>();
        var interfaceReports = new List<InterfaceListEventArgs>();
        EventHandler<CameraListEventArgs> cameraHandler = (_, args) => cameraReports.Add(args);
        EventHandler<InterfaceListEventArgs> interfaceHandler = (_, args) => interfaceReports.Add(args);

        // StubCable.SetPlugged changes whether the camera and the USB interface are present. Each
        // change raises one event on each list.
        void Replug(bool plugged)
        {
            StubCable.SetPlugged("DEV_COLOR_2", plugged);
            StubCable.SetPlugged("StubUSBInterface0", plugged);
        }

        system.CameraListChanged += cameraHandler;
        system.InterfaceListChanged += interfaceHandler;
        Replug(false);
        Assert.Single(system.GetInterfaces());
        Assert.DoesNotContain(system.GetCameras(), cached => cached.Id == "DEV_COLOR_2");
        Replug(true);
        // The Missing report carries the object that was cached before. The Detected report
        // carries a new object, which then becomes the cached one.
        Assert.Collection(cameraReports,
            missing => { Assert.Equal(ListChangedEventType.Missing, missing.EventType); Assert.Same(camera, missing.Camera); },
            detected => { Assert.Equal(ListChangedEventType.Detected, detected.EventType); Assert.Equal("DEV_COLOR_2", detected.Camera.Id); });
        Assert.Collection(interfaceReports,
            missing => { Assert.Equal(ListChangedEventType.Missing, missing.EventType); Assert.Same(iface, missing.Interface); },
            detected => Assert.Equal(ListChangedEventType.Detected, detected.EventType));
        Assert.Equal(3, system.GetCameras().Count);
        Assert.Same(cameraReports[1].Camera, system.GetCameraByID("DEV_COLOR_2"));

        // Unplugging with no handlers adds nothing. Handlers that are added again and then cleared
        // by RemoveAll also add nothing, so both lists still hold two reports.
        system.CameraListChanged -= cameraHandler;
        system.InterfaceListChanged -= interfaceHandler;
        Replug(false);
        system.CameraListChanged += cameraHandler;
        system.InterfaceListChanged += interfaceHandler;
        system.RemoveAllCameraListEventHandlers();
        system.RemoveAllInterfaceListEventHandlers();
        Replug(true);
        Assert.Equal((2, 2), (cameraReports.Count, interfaceReports.Count));
    }

    [Fact]
    public void OpenedCamerasAreSharedUntilTheLastDispose()
    {
        using var system = IVmbSystem.Startup();
        var camera = system.GetCameraByID("DEV_MONO_1");

        var first = camera.Open();
        var second = system.OpenCameraByID("DEV_MONO_1");
        // Open on the camera info and OpenCameraByID return the same opened camera.
        Assert.Same(first, second);

        // Disposing one of the two leaves the camera open for the other, so Width can still be
        // read.
        second.Dispose();
        Assert.Equal(640L, (long)first.Features.Width);
        first.Dispose();

        var reopened = camera.Open();
        Assert.NotSame(first, reopened);
        // Close ends the open at once. The following Open creates a new session, and disposing the
        // closed camera afterwards must not close that session.
        reopened.Close();
        using var again = camera.Open();
        reopened.Dispose();
        Assert.Equal(640L, (long)again.Features.Width);
    }

    [Fact]
    public void CamerasOpenOnlyWithAPermittedAccessMode()
    {
        using var system = IVmbSystem.Startup();
        var camera = system.GetCameraByID("DEV_MONO_3");

        // Open with no mode is refused, because this camera allows only Read.
        Assert.ThrowsAny<VmbNETException>(() => camera.Open());
        using var readOnly = camera.Open(ICameraInfo.AccessModeValue.Read);
        Assert.Equal(320L, (long)readOnly.Features.Width);
        // In Read mode, feature writes and acquisition are refused.
        Assert.ThrowsAny<VmbNETException>(() => readOnly.Features.Width = 160);
        Assert.ThrowsAny<VmbNETException>(() => readOnly.StartFrameAcquisition());
        // No capture is left prepared: a new one with fewer buffers than the stream's minimum is refused
        Assert.ThrowsAny<VmbNETException>(() => readOnly.PrepareCapture(ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame, 1));
    }
}
