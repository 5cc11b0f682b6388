/*
 * Exercises camera features through both the dynamic Features object and the typed IFeature
 * interfaces. Assignments and casts on cam.Features read and write values, and casts to
 * IIntFeature, IFloatFeature, IEnumFeature and the other typed interfaces expose ranges, units,
 * enum entries and metadata. Other tests cover Changed events, running commands, saving and
 * loading settings for each module, raw memory access, and the errors expected when a value breaks
 * a feature's rules. Every test opens its own camera inside its own system startup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace VmbNET.Tests;

public class FeatureTests
{
    [Fact]
    public void DynamicFeaturesReadAndWriteValues()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        cam.Features.Width = 320;
        // Implicit conversion of the dynamic feature to long reads its current value.
        long width = cam.Features.Width;
        Assert.Equal(320L, width);
        Assert.Equal(320L, (long)cam.Features.Width.Value);
        // Bitwise operators work directly on the dynamic Value. 320 is 0x140, so 0x140 & 0xF0 =
        // 0x40 = 64, and 320 | 1 = 321.
        Assert.Equal((320L & 0xF0, 320L | 1), ((long)(cam.Features.Width.Value & 0xF0), (long)(cam.Features.Width.Value | 1)));
        Assert.Equal(320L, (long)cam.Features["Width"]);
        cam.Features.ExposureTime = 20000.0;
        Assert.Equal(20000.0, (double)cam.Features.ExposureTime);
        cam.Features.PixelFormat = "Mono16";
        Assert.Equal("Mono16", (string)cam.Features.PixelFormat);
        // PayloadSize depends on the other settings: 320 width * 480 height * 2 bytes for Mono16 =
        // 307200.
        Assert.Equal(320L * 480 * 2, (long)cam.Features.PayloadSize);
        cam.Features.DeviceUserID = "bench";
        Assert.Equal("bench", (string)cam.Features.DeviceUserID);
        string? noUserId = null;
        // Comparing the dynamic value with a null string must yield a plain false for == and true
        // for != rather than throwing.
        Assert.Equal((false, true), ((bool)(cam.Features.DeviceUserID.Value == noUserId), (bool)(cam.Features.DeviceUserID.Value != noUserId)));
        cam.Features.ReverseX = true;
        Assert.True((bool)cam.Features.ReverseX);
        cam.Features.LUTValueAll = new List<byte> { 1, 2, 3 };
        // Only the first three bytes are compared, because the value read back is not checked to
        // be only as long as the list written.
        Assert.Equal(new byte[] { 1, 2, 3 }, ((List<byte>)cam.Features.LUTValueAll).Take(3));

        cam.Features.AcquisitionMode = "SingleFrame";
        // A command feature is run by calling it like a method, and its IsDone then reports
        // completion.
        cam.Features.AcquisitionStart();
        Assert.True((bool)cam.Features.AcquisitionStart.IsDone);

        // Non-generic enumeration yields elements that are cast through dynamic to IFeature to
        // read their names.
        var names = ((IEnumerable)cam.Features).Cast<object>().Select(feature => ((IFeature)(dynamic)feature).Name).ToList();
        Assert.Equal((int)cam.Features.Count, names.Count);
        Assert.Contains("Width", names);
        Assert.Contains("LUTValueAll", names);
    }

    [Fact]
    public void EveryModuleHasFeatures()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_COLOR_2");

        Assert.Equal(1L, (long)cam.Stream.Features.StreamBufferAlignment);
        Assert.Equal(2L, (long)cam.OpenStream(1).Features.StreamAnnounceBufferMinimum);
        cam.LocalDevice.Features.LocalBufferCount = 16;
        Assert.Equal(16L, (long)cam.LocalDevice.Features.LocalBufferCount);
        Assert.Equal("StubUSBTL", (string)system.GetTransportLayerByID("StubUSBTL").Features.TLID);
        var iface = system.GetInterfaceByID("StubGigEInterface0");
        iface.Features.InterfacePollingInterval = 1000;
        Assert.Equal(1000L, (long)iface.Features.InterfacePollingInterval);
    }

    [Fact]
    public void TypedFeaturesGiveTheirRanges()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        var width = (IIntFeature)cam.Features.Width;
        // Width starts at a minimum of 8 and a maximum of 640 in steps of 8.
        Assert.Equal((8L, 640L, 8L), (width.Minimum, width.Maximum, width.Increment));
        Assert.Equal(("px", "Linear"), (width.Unit, width.Representation));
        Assert.False(width.HasValidValues);
        cam.Features.Width = 320;
        cam.Features.OffsetX = 64;
        // The maximum width shrinks by the X offset: 640 - 64 = 576.
        Assert.Equal(576L, width.Maximum);

        var binning = (IIntFeature)cam.Features.BinningHorizontal;
        // Binning lists discrete valid values instead of relying only on an increment.
        Assert.True(binning.HasValidValues);
        Assert.Equal(new[] { 1L, 2L, 4L }, binning.ValidValues);

        var exposure = (IFloatFeature)cam.Features.ExposureTime;
        Assert.Equal((10.0, 1000000.0), (exposure.Minimum, exposure.Maximum));
        Assert.True(exposure.HasIncrement);
        Assert.Equal(10.0, exposure.Increment);
        Assert.Equal(("us", "Logarithmic"), (exposure.Unit, exposure.Representation));
        // Some float features have no increment: Gain reports HasIncrement as false, while
        // ExposureTime has one of 10.
        Assert.False(((IFloatFeature)cam.Features.Gain).HasIncrement);
        Assert.Equal("dB", ((IFloatFeature)cam.Features.Gain).Unit);

        Assert.Equal(16u, ((IStringFeature)cam.Features.DeviceUserID).MaximumLength);
        Assert.Equal(64u, ((IRawFeature)cam.Features.LUTValueAll).MaximumSize);
    }

    [Fact]
    public void EnumFeaturesListTheirEntries()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        var pixelFormat = (IEnumFeature)cam.Features.PixelFormat;
        Assert.Equal("Mono8", pixelFormat.Value);
        Assert.Equal((long)IFrame.PixelFormatValue.Mono8, pixelFormat.EnumEntry.IntValue);
        var entries = pixelFormat.EnumEntriesByName;
        // Entry names are sorted because dictionary order is not defined. Mono12 is listed but not
        // available.
        Assert.Equal(new[] { "Mono12", "Mono16", "Mono8" }, entries.Keys.OrderBy(name => name));
        Assert.Equal((long)IFrame.PixelFormatValue.Mono16, entries["Mono16"].IntValue);
        Assert.True(entries["Mono16"].IsAvailable);
        Assert.False(entries["Mono12"].IsAvailable);
        pixelFormat.Value = "Mono16";
        // Setting the enum value by name also moves EnumEntry to the matching entry.
        Assert.Equal("Mono16", pixelFormat.EnumEntry.Name);
    }

    [Fact]
    public void FeaturesCarryTheirDescription()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        var width = (IFeature)cam.Features.Width;
        Assert.Equal("Width", width.Name);
        Assert.Equal(IFeature.TypeValue.Int, width.Type);
        Assert.False(string.IsNullOrEmpty(width.DisplayName));
        Assert.False(string.IsNullOrEmpty(width.Tooltip));
        Assert.False(string.IsNullOrEmpty(width.Description));
        Assert.Equal("/ImageFormatControl", width.Category);
        Assert.Equal(IFeature.VisibilityValue.Beginner, width.Visibility);
        // Only the Read and Write bits are masked out, so any other access flags that Width may
        // carry do not affect the check.
        Assert.Equal(IFeature.AccessValues.Read | IFeature.AccessValues.Write, width.AccessFlags & (IFeature.AccessValues.Read | IFeature.AccessValues.Write));
        Assert.True(width.IsReadable() && width.IsWriteable());
        // The dynamic feature object answers IsWriteable as well.
        Assert.True((bool)cam.Features.Width.IsWriteable());

        var payloadSize = (IFeature)cam.Features.PayloadSize;
        Assert.True(payloadSize.IsReadable());
        Assert.False(payloadSize.IsWriteable());

        // SelectedFeatures is a dynamic container of the features that TriggerSelector selects.
        // Writing through it changes the same feature that cam.Features exposes.
        dynamic selected = ((IFeature)cam.Features.TriggerSelector).SelectedFeatures!;
        Assert.Equal(2, (int)selected.Count);
        selected.TriggerMode = "On";
        Assert.Equal("On", (string)cam.Features.TriggerMode);
    }

    [Fact]
    public async Task CommandsRunAndReportWhenDone()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");
        cam.Features.AcquisitionMode = "SingleFrame";

        var start = (ICommandFeature)cam.Features.AcquisitionStart;
        // Run is awaited with a timeout, and IsDone must be true afterwards.
        await start.Run(TimeSpan.FromSeconds(5));
        Assert.True(start.IsDone);
    }

    [Fact]
    public void ChangedEventsReportTheFeatureAndItsDependents()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");
        var changed = new List<string>();
        // The typed handler records only the name. The dynamic handler also converts args.Feature
        // to long to record its current value.
        EventHandler<FeatureChangedEventArgs> typedHandler = (_, args) => changed.Add(((IFeature)args.Feature).Name);
        EventHandler<FeatureChangedEventArgs> dynamicHandler = (_, args) => changed.Add($"{(string)args.Feature.Name} {(long)args.Feature}");

        var width = (IFeature)cam.Features.Width;
        width.Changed += typedHandler;
        cam.Features.PayloadSize.Changed += dynamicHandler;
        cam.Features.Width = 320;
        // Descending order fixes the comparison order without depending on which event fires
        // first. PayloadSize is 320 * 480 * 1 byte for Mono8 = 153600.
        Assert.Equal(new[] { "Width", "PayloadSize 153600" }, changed.OrderByDescending(name => name));

        width.Changed -= typedHandler;
        cam.Features.PayloadSize.Changed -= dynamicHandler;
        cam.Features.PayloadSize.Changed += dynamicHandler;
        ((IFeature)cam.Features.PayloadSize).RemoveAllChangedEventHandlers();
        cam.Features.Width = 160;
        // Still two entries: neither handler fires for the 160 write.
        Assert.Equal(2, changed.Count);

        cam.Close();
        // After the camera is closed, both adding and removing handlers must throw rather than
        // being ignored.
        Assert.ThrowsAny<VmbNETException>(() => width.Changed += typedHandler);
        Assert.ThrowsAny<VmbNETException>(() => width.Changed -= typedHandler);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBack()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");
        // A unique temporary file is used so runs do not share settings, and the finally block
        // deletes it.
        var path = Path.Combine(Path.GetTempPath(), $"vmbnet-{Guid.NewGuid()}.xml");
        try
        {
            cam.Features.Width = 320;
            cam.Features.PixelFormat = "Mono16";
            cam.Features.LUTValueAll = new List<byte> { 9 };
            cam.SaveSettings(path);
            cam.Features.Width = 640;
            cam.Features.PixelFormat = "Mono8";
            cam.Features.LUTValueAll = new List<byte> { 7 };
            cam.LoadSettings(path);
            Assert.Equal(320L, (long)cam.Features.Width);
            Assert.Equal("Mono16", (string)cam.Features.PixelFormat);
            // LUTValueAll keeps 7 rather than the saved 9, because a save and load with default
            // settings does not restore this feature.
            Assert.Equal(7, ((List<byte>)cam.Features.LUTValueAll)[0]);

            // With PersistTypeValue.All, the LUT value of 7 is saved and then restored over the
            // later 5.
            cam.SaveSettings(path, new FeaturePersistSettings { Type = FeaturePersistSettings.PersistTypeValue.All });
            cam.Features.LUTValueAll = new List<byte> { 5 };
            cam.LoadSettings(path, new FeaturePersistSettings { Type = FeaturePersistSettings.PersistTypeValue.All });
            Assert.Equal(7, ((List<byte>)cam.Features.LUTValueAll)[0]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void CameraSettingsTakeInTheModulesThatTheyName()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");
        var path = Path.Combine(Path.GetTempPath(), $"vmbnet-{Guid.NewGuid()}.xml");
        var settings = new FeaturePersistSettings { Modules = FeaturePersistSettings.ModulesValues.Streams | FeaturePersistSettings.ModulesValues.LocalDevice };
        try
        {
            cam.Stream.Features.StreamBufferHandlingMode = "NewestOnly";
            cam.LocalDevice.Features.LocalBufferCount = 4;
            cam.SaveSettings(path, settings);
            cam.Stream.Features.StreamBufferHandlingMode = "OldestFirst";
            cam.LocalDevice.Features.LocalBufferCount = 32;
            // Loading with Modules None restores nothing, so the changed values 32 and OldestFirst
            // stay.
            cam.LoadSettings(path, new FeaturePersistSettings { Modules = FeaturePersistSettings.ModulesValues.None });
            Assert.Equal(("OldestFirst", 32L), ((string)cam.Stream.Features.StreamBufferHandlingMode, (long)cam.LocalDevice.Features.LocalBufferCount));
            // Loading with the Streams and LocalDevice flags restores both modules' saved values.
            cam.LoadSettings(path, settings);
            Assert.Equal(("NewestOnly", 4L), ((string)cam.Stream.Features.StreamBufferHandlingMode, (long)cam.LocalDevice.Features.LocalBufferCount));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void OtherModulesSaveAndLoadTheirSettings()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");
        var path = Path.Combine(Path.GetTempPath(), $"vmbnet-{Guid.NewGuid()}.xml");
        // Each entry names a module, one of its features, the value to save and the value to
        // overwrite it with before loading.
        var modules = new (IPersistableFeatureContainer Module, string Feature, object Saved, object Changed)[]
        {
            (cam.Stream, "StreamBufferHandlingMode", "NewestOnly", "OldestFirst"),
            (cam.LocalDevice, "LocalBufferCount", 4L, 32L),
            (system.GetTransportLayerByID("StubGigETL"), "TLDiscoveryTimeout", 250L, 2000L),
            (system.GetInterfaceByID("StubGigEInterface0"), "InterfacePollingInterval", 100L, 900L),
        };
        try
        {
            foreach (var (module, feature, saved, changed) in modules)
            {
                // Casting to dynamic lets one assignment store both strings and longs.
                module.Features[feature].Value = (dynamic)saved;
                module.SaveSettings(path);
                module.Features[feature].Value = (dynamic)changed;
                module.LoadSettings(path);
                // The feature is read back as a string or a long to match the type of the saved
                // value, so that Assert.Equal compares boxed values of the same type.
                Assert.Equal(saved, saved is string ? (string)module.Features[feature] : (object)(long)module.Features[feature]);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MemoryWrittenIsReadBack()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        // WriteMemory returns the number of bytes written, here 4.
        Assert.Equal(4u, cam.WriteMemory(0x100, new byte[] { 1, 2, 3, 4 }));
        // Reading 6 bytes from 0xFF covers one byte before the write at 0x100 and one after it,
        // both expected to be 0.
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0 }, cam.ReadMemory(0xFF, 6));
        Assert.ThrowsAny<VmbNETException>(() => cam.ReadMemory(0x1000, 4));
    }

    [Fact]
    public void InvalidFeatureUseThrows()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        Assert.ThrowsAny<VmbNETException>(() => (long)cam.Features.NoSuchFeature);
        Assert.ThrowsAny<VmbNETException>(() => (IFeature)cam.Features.NoSuchFeature);
        Assert.ThrowsAny<VmbNETException>(() => cam.Features.NoSuchFeature = 1);
        // 321 is not a multiple of the increment 8, so the write is refused.
        Assert.ThrowsAny<VmbNETException>(() => cam.Features.Width = 321);
        // 15.0 is not on the increment of 10.
        Assert.ThrowsAny<VmbNETException>(() => cam.Features.ExposureTime = 15.0);
        Assert.ThrowsAny<VmbNETException>(() => cam.Features.PixelFormat = "NoSuchFormat");
        // 17 characters is one more than the maximum length of 16.
        Assert.ThrowsAny<VmbNETException>(() => cam.Features.DeviceUserID = new string('x', 17));
        Assert.ThrowsAny<VmbNETException>(() => cam.Features.Width = "wide");
        // Width has no valid-value list, so asking for one throws instead of returning empty.
        Assert.ThrowsAny<VmbNETException>(() => ((IIntFeature)cam.Features.Width).ValidValues);
        // Width is still the 640 it had when the camera opened, so none of the failed writes above
        // changed it.
        Assert.Equal(640L, (long)cam.Features.Width);
    }
}
