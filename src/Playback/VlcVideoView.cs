/*
 * Provides a SwapChainPanel with a Direct3D 11 swap chain that LibVLC can render into. Once the
 * panel is loaded and larger than 2 by 2, EnsureSwapChain creates a device and a flip-model swap
 * chain sized in physical pixels. It binds the swap chain to the panel through its native
 * interface and publishes the context and swap chain pointers as option strings. Size and
 * composition-scale changes attach the new pixel size to the swap chain as private data and
 * counter-scale it with a matrix transform. Unloading releases every D3D object and clears the
 * options, and a later load or resize rebuilds them unless the view has been disposed.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using WinRT.Interop;
using Device = SharpDX.Direct3D11.Device;
using Device1 = SharpDX.DXGI.Device1;
using Device3 = SharpDX.DXGI.Device3;

// Native D3D11 video surface for LibVLC.
namespace GalriTo.Playback;

public sealed class VlcVideoView : SwapChainPanel, IDisposable
{
    private Device? _device;
    private DeviceContext? _context;
    private Device3? _device3;
    private SwapChain1? _swapChain;
    private SwapChain2? _swapChain2;
    /// <summary>
    /// Non-null only while a swap chain exists; SwapChainOptions throws otherwise.
    /// </summary>
    private string[]? _options;
    private bool _loaded;
    private bool _disposed;

    public event Action? Ready;
    public event Action<string>? Failed;

    /// <summary>
    /// True only when a swap chain has been built and the panel is still larger than 2 pixels in
    /// each direction.
    /// </summary>
    public bool IsReady => _loaded && _options is not null && ActualWidth > 2 && ActualHeight > 2;

    public string[] SwapChainOptions =>
        _options ?? throw new InvalidOperationException("سطح العرض غير جاهز.");

    public VlcVideoView()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Loaded += OnLoaded;
        Unloaded += (_, _) => DestroySwapChain();
        SizeChanged += OnSizeChanged;
        CompositionScaleChanged += (_, _) =>
        {
            if (_loaded) UpdateScale();
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try { EnsureSwapChain(); }
        catch (Exception ex) { CrashLog.Write("VlcVideoView Loaded failed", ex); }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            // Before a swap chain exists, a resize is another chance to create it, because
            // EnsureSwapChain skips panels smaller than 2 pixels at load time.
            if (_loaded) UpdateSize();
            else EnsureSwapChain();
        }
        catch (Exception ex) { CrashLog.Write("VlcVideoView SizeChanged failed", ex); }
    }

    /// <summary>
    /// Keys under which UpdateSize attaches the swap chain's pixel width and height as private
    /// data.
    /// </summary>
    private static readonly Guid SwapChainWidth = Guid.Parse("f1b59347-1643-411a-ad6b-c780177a06b6");
    private static readonly Guid SwapChainHeight = Guid.Parse("6ea976a0-9d60-4bb7-a5a9-7dd1187fc9bd");

    private void EnsureSwapChain()
    {
        // Builds at most once per load. A panel that is still too small defers creation to a later
        // SizeChanged.
        if (_disposed || _loaded) return;
        if (ActualWidth < 2 || ActualHeight < 2) return;

        DeviceCreationFlags flags =
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport;

        Factory2? factory = null;
        Device1? device = null;
        try
        {
            // Hardware adapters first; WARP only as the last resort.
            try { factory = new Factory2(false); }
            catch (SharpDXException) { factory = new Factory2(false); }
            TryCreateDevice(factory, flags);
            // Devices are tried in order: any adapter with video support, then any adapter without
            // it, then the WARP software rasterizer with BGRA support only.
            if (_device is null) TryCreateDevice(factory, flags & ~DeviceCreationFlags.VideoSupport);
            if (_device is null)
            {
                try { _device = new Device(DriverType.Warp, DeviceCreationFlags.BgraSupport); }
                catch (SharpDXException) { }
            }
            if (_device is null)
                throw new InvalidOperationException("تعذّر إنشاء جهاز Direct3D11 لعرض الفيديو.");

            device = _device.QueryInterface<Device1>();
            var description = new SwapChainDescription1
            {
                Width = Math.Max(1, (int)(ActualWidth * CompositionScaleX)),
                Height = Math.Max(1, (int)(ActualHeight * CompositionScaleY)),
                Format = Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new SampleDescription(1, 0),
                Usage = Usage.RenderTargetOutput,
                BufferCount = 2,
                SwapEffect = SwapEffect.FlipSequential,
                Flags = SwapChainFlags.None,
                AlphaMode = AlphaMode.Unspecified
            };

            _swapChain = new SwapChain1(factory, _device, ref description);
            // Limits the queue to one frame so presented video lags as little as possible.
            device.MaximumFrameLatency = 1;
            // Hands the swap chain to the XAML panel through its native COM interface, so its
            // frames are composed into the visual tree.
            using (var nativeObject = ComObject.As<WinUiSwapChainPanelNative>(this))
                nativeObject.SwapChain = _swapChain;

            _device3 = device.QueryInterface<Device3>();
            _swapChain2 = _swapChain.QueryInterface<SwapChain2>();
            _context = _device.ImmediateContext;

            UpdateScale();
            UpdateSize();
            // The native pointers, printed in hex, form the options that VlcPlaybackService.Attach
            // passes to LibVLC. They are valid only until DestroySwapChain runs.
            _options = new[]
            {
                $"--winrt-d3dcontext=0x{_context.NativePointer:x}",
                $"--winrt-swapchain=0x{_swapChain.NativePointer:x}"
            };
            _loaded = true;
            CrashLog.Write(
                $"VlcVideoView swapchain {description.Width}x{description.Height} scale={CompositionScaleX:0.##}",
                null);
            // Ready fires only after _loaded and _options are set, so handlers can read
            // SwapChainOptions and IsReady.
            Ready?.Invoke();
        }
        catch (Exception ex)
        {
            // Releases any partial resources first, then logs, raises Failed with the exception
            // message or a fallback text, and rethrows. OnLoaded and OnSizeChanged catch the
            // rethrown exception.
            DestroySwapChain();
            CrashLog.Write("VlcVideoView swapchain create failed", ex);
            Failed?.Invoke(string.IsNullOrWhiteSpace(ex.Message) ? "تعذّر إنشاء سطح عرض الفيديو." : ex.Message);
            throw;
        }
        finally
        {
            // The DXGI device and factory are needed only during creation and are released here
            // whether creation succeeds or fails.
            device?.Dispose();
            factory?.Dispose();
        }
    }

    /// <summary>
    /// Walks the adapters in enumeration order and keeps the first that yields a device. If none
    /// works, _device stays null for the caller's next fallback.
    /// </summary>
    private void TryCreateDevice(Factory2 factory, DeviceCreationFlags flags)
    {
        for (int i = 0; i < factory.GetAdapterCount(); i++)
        {
            Adapter? adapter = null;
            try
            {
                adapter = factory.GetAdapter(i);
                _device = new Device(adapter, flags);
                break;
            }
            catch (SharpDXException)
            {
                _device?.Dispose();
                _device = null;
            }
            finally { adapter?.Dispose(); }
        }
    }

    private void UpdateSize()
    {
        if (_swapChain is null || _swapChain.IsDisposed) return;
        IntPtr widthPtr = IntPtr.Zero, heightPtr = IntPtr.Zero;
        try
        {
            // Each dimension is written to unmanaged memory as a 4-byte int and handed to the swap
            // chain under its key. Both buffers are freed in every case.
            widthPtr = Marshal.AllocHGlobal(sizeof(int));
            heightPtr = Marshal.AllocHGlobal(sizeof(int));
            Marshal.WriteInt32(widthPtr, Math.Max(1, (int)(ActualWidth * CompositionScaleX)));
            Marshal.WriteInt32(heightPtr, Math.Max(1, (int)(ActualHeight * CompositionScaleY)));
            _swapChain.SetPrivateData(SwapChainWidth, sizeof(int), widthPtr);
            _swapChain.SetPrivateData(SwapChainHeight, sizeof(int), heightPtr);
        }
        finally
        {
            if (widthPtr != IntPtr.Zero) Marshal.FreeHGlobal(widthPtr);
            if (heightPtr != IntPtr.Zero) Marshal.FreeHGlobal(heightPtr);
        }
    }

    private void UpdateScale()
    {
        if (_swapChain2 is null) return;
        // A non-positive scale counts as 1. The transform is the inverse of the composition scale
        // (1.5 gives about 0.667), so a buffer sized in physical pixels appears at the panel's
        // logical size.
        float scaleX = CompositionScaleX <= 0 ? 1 : CompositionScaleX;
        float scaleY = CompositionScaleY <= 0 ? 1 : CompositionScaleY;
        _swapChain2.MatrixTransform = new RawMatrix3x2 { M11 = 1f / scaleX, M22 = 1f / scaleY };
    }

    /// <summary>
    /// Releases the objects in reverse order of creation and nulls each one, so repeated calls do
    /// nothing more. A failure to detach the swap chain from the panel is ignored.
    /// </summary>
    private void DestroySwapChain()
    {
        _loaded = false;
        _options = null;
        try
        {
            _swapChain2?.Dispose();
            _swapChain2 = null;
            _device3?.Dispose();
            _device3 = null;
            try
            {
                using var nativeObject = ComObject.As<WinUiSwapChainPanelNative>(this);
                nativeObject.SwapChain = null;
            }
            catch { }
            _swapChain?.Dispose();
            _swapChain = null;
            _context?.Dispose();
            _context = null;
            _device?.Dispose();
            _device = null;
        }
        catch (Exception ex) { CrashLog.Write("VlcVideoView DestroySwapChain failed", ex); }
    }

    /// <summary>
    /// After Dispose, EnsureSwapChain refuses to rebuild, so a later Loaded or SizeChanged leaves
    /// the view without a surface.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DestroySwapChain();
    }
}

/// <summary>
/// Managed wrapper for the panel's native interface. ComObject.As uses it to set or clear the
/// panel's swap chain.
/// </summary>
[Guid("63aad0b8-7c24-40ff-85a8-640d944cc325")]
internal sealed class WinUiSwapChainPanelNative : ISwapChainPanelNative
{
    public WinUiSwapChainPanelNative(IntPtr nativePtr) : base(nativePtr) { }
}
