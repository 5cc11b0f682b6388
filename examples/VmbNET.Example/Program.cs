// A short tour of VmbNET: list the camera system, set features, acquire, convert, stream.
using VmbNET;

// Both `using var` declarations are disposed at the end of the program in reverse order, so the
// camera is closed before the system is disposed.
using var system = IVmbSystem.Startup();
Console.WriteLine($"VmbC {IVmbSystem.VmbCVersion}, VmbImageTransform {IFrameConverter.VmbImageTransformVersion}");
foreach (var transportLayer in system.GetTransportLayers())
    Console.WriteLine($"Transport layer {transportLayer.Id}: {transportLayer.Name} ({transportLayer.Type})");
foreach (var iface in system.GetInterfaces())
    Console.WriteLine($"Interface {iface.Id}: {iface.Name} on {iface.TransportLayer.Id}");
foreach (var cameraInfo in system.GetCameras())
    Console.WriteLine($"Camera {cameraInfo.Id}: {cameraInfo.Name}, model {cameraInfo.ModelName}, serial {cameraInfo.Serial}, on {cameraInfo.Interface.Id}");

// Indexing the first camera throws when no camera was found.
using var camera = system.GetCameras()[0].Open();
Console.WriteLine($"Opened {camera.Id}: Width {(long)camera.Features.Width}, PixelFormat {(string)camera.Features.PixelFormat}, ExposureTime {(double)camera.Features.ExposureTime} us");
camera.Features.Width = 320;
camera.Features.PixelFormat = "Mono8";
camera.Features.ExposureTime = 5000.0;
Console.WriteLine($"Set Width {(long)camera.Features.Width}, PixelFormat {(string)camera.Features.PixelFormat}, ExposureTime {(double)camera.Features.ExposureTime} us");

using (var frame = camera.AcquireSingleImage(TimeSpan.FromSeconds(2)))
{
    var pixels = new byte[4];
    // ImageData is unmanaged memory, so Marshal.Copy reads from it; with Mono8 these four bytes
    // are four pixels.
    System.Runtime.InteropServices.Marshal.Copy(frame.ImageData, pixels, 0, pixels.Length);
    Console.WriteLine($"Frame {frame.Id}: {frame.Width}x{frame.Height} {frame.PixelFormat}, first pixels {string.Join(" ", pixels)}");

    using var converter = IFrameConverter.Create(IFrame.PixelFormatValue.RGB8, 1);
    var rgb = converter.Convert(frame);
    // Three bytes make one RGB8 pixel; pixels[3] keeps its Mono8 value.
    System.Runtime.InteropServices.Marshal.Copy(rgb.ImageData, pixels, 0, 3);
    Console.WriteLine($"Converted to {rgb.PixelFormat}: first pixel RGB {pixels[0]} {pixels[1]} {pixels[2]}");
}

int received = 0;
camera.FrameReceived += (_, args) =>
{
    // Interlocked keeps the count exact if the handler runs on a thread other than the one that
    // reads it below.
    Interlocked.Increment(ref received);
    // Disposing hands the frame back; per FrameHandler, that requeues it or frees its copy.
    args.Frame.Dispose();
};
// Frames arrive only while the returned object is undisposed, here about half a second.
using (camera.StartFrameAcquisition())
{
    Thread.Sleep(500);
}
Console.WriteLine($"Continuous acquisition: {received} frames in 0.5 s");
