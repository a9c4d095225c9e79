/*
 * Captures the target window with Windows.Graphics.Capture on a Direct3D 11 device made through
 * Win32 and COM interop. Each start begins a CaptureSourceSessionGate session, whose lease every
 * frame carries in its CapturedEventArgs. The frame pool's queue is drained to its newest frame
 * (LatestFrameDrain), and frames reach the Captured handlers through one dispatch worker
 * (LatestFrameDispatchCoordinator), which disposes each frame once its handlers are done; a frame
 * whose worker cannot start is discarded. Handlers use a frame under the session gate, so ending a
 * session waits for them before the device and pool are disposed. A window
 * that is hidden or minimized is not captured at once: StartCapture raises DeferredStartRequested
 * with a generation, and TryStartDeferredCapture starts it later only while that generation is
 * current. A closed capture item or a failing frame pool raises RecoveryRequested.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace TransLens.Modules.Capture;

internal sealed class WindowCaptureModule(ILogger<WindowCaptureModule> logger) : ICaptureModule, IDisposable
{
    private const int FrameBufferCount = 2;
    private readonly ILogger<WindowCaptureModule> log = logger;
    private readonly object sync = new();
    private readonly CaptureSourceSessionGate gate = new();
    private CaptureSession? session;
    private DeferredCaptureStartRequest? deferred;
    private long generation;

    /// <inheritdoc/>
    public event AsyncEventHandler<CapturedEventArgs>? Captured;

    /// <inheritdoc/>
    public event EventHandler? RecoveryRequested;

    /// <inheritdoc/>
    public event EventHandler<DeferredCaptureStartRequestedEventArgs>? DeferredStartRequested;

    /// <inheritdoc/>
    public void StartCapture(nint targetWindow)
    {
        long requested;
        lock (sync)
        {
            StopLocked();
            if (IsVisible(targetWindow))
            {
                session = new CaptureSession(this, targetWindow);
                return;
            }
            deferred = new DeferredCaptureStartRequest(generation);
            requested = generation;
        }
        DeferredStartRequested?.Invoke(this, new DeferredCaptureStartRequestedEventArgs(requested));
    }

    /// <inheritdoc/>
    public bool TryStartDeferredCapture(nint targetWindow, long generation)
    {
        lock (sync)
        {
            if (deferred?.Generation != generation || !IsVisible(targetWindow))
                return false;
            deferred = null;
            session = new CaptureSession(this, targetWindow);
            return true;
        }
    }

    /// <inheritdoc/>
    public void StopCapture()
    {
        lock (sync)
            StopLocked();
    }

    /// <inheritdoc/>
    public void Dispose() => StopCapture();

    /// <summary>Ends the current session or deferred request; every older generation is stale.</summary>
    private void StopLocked()
    {
        generation++;
        deferred = null;
        session?.Dispose();
        session = null;
    }

    /// <summary>Asks for a new session when <paramref name="lost"/> is still the current one.</summary>
    private void OnLost(CaptureSession lost, Exception? error)
    {
        lock (sync)
        {
            if (!ReferenceEquals(session, lost))
                return;
        }
        log.LogWarning(error, "窗口捕获已中断，请求恢复捕获。");
        RecoveryRequested?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsVisible(nint window) => IsWindow(window) && IsWindowVisible(window) && !IsIconic(window);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    /// <summary>One capture of one window: device, item, frame pool and session.</summary>
    private sealed class CaptureSession : IDisposable
    {
        private readonly WindowCaptureModule owner;
        private readonly CaptureSourceSessionLease lease;
        private readonly LatestFrameDispatchCoordinator<Direct3D11CaptureFrame> frames = new();
        private readonly IDirect3DDevice device;
        private readonly GraphicsCaptureItem item;
        private readonly Direct3D11CaptureFramePool pool;
        private readonly GraphicsCaptureSession capture;
        private SizeInt32 size;

        public CaptureSession(WindowCaptureModule owner, nint window)
        {
            this.owner = owner;
            lease = owner.gate.Begin();
            device = Direct3D.CreateDevice();
            item = Direct3D.CreateItem(window);
            size = item.Size;
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, FrameBufferCount, size);
            capture = pool.CreateCaptureSession(item);
            capture.IsCursorCaptureEnabled = false;
            item.Closed += OnItemClosed;
            pool.FrameArrived += OnFrameArrived;
            capture.StartCapture();
        }

        private void OnItemClosed(GraphicsCaptureItem sender, object args) => owner.OnLost(this, null);

        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
        {
            Direct3D11CaptureFrame? frame;
            try
            {
                frame = LatestFrameDrain.TakeLatest(sender.TryGetNextFrame, FrameBufferCount);
                if (frame is null)
                    return;
                if (frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height)
                {
                    size = frame.ContentSize;
                    sender.Recreate(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, FrameBufferCount, size);
                }
            }
            catch (Exception ex)
            {
                owner.OnLost(this, ex);
                return;
            }

            if (!frames.TrySubmit(frame, out var startWorker, out var replaced))
            {
                frame.Dispose();
                return;
            }
            replaced?.Dispose();
            if (!startWorker)
                return;
            try
            {
                _ = Task.Run(DispatchAsync);
            }
            catch (Exception ex)
            {
                frames.DiscardPending(frame)?.Dispose();
                owner.OnLost(this, ex);
            }
        }

        private async Task DispatchAsync()
        {
            while (frames.TryTake(out var frame))
            {
                using (frame)
                {
                    try
                    {
                        if (owner.Captured is { } captured)
                            await captured.InvokeAsync(owner, new CapturedEventArgs(frame!, owner.gate, lease)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        owner.log.LogWarning(ex, "处理捕获帧失败。");
                    }
                }
            }
        }

        public void Dispose()
        {
            // Ending the lease first waits for any frame work running under it: handlers use the frame
            // through CapturedEventArgs.TryUseCurrentSource, under the gate's lock.
            owner.gate.End(lease);
            item.Closed -= OnItemClosed;
            pool.FrameArrived -= OnFrameArrived;
            frames.Close()?.Dispose();
            capture.Dispose();
            pool.Dispose();
            device.Dispose();
        }
    }

    /// <summary>The Direct3D 11 device and the capture item of a window handle, made through interop.</summary>
    private static class Direct3D
    {
        private const int HardwareDriver = 1;
        private const uint BgraSupport = 0x20;
        private const uint SdkVersion = 7;
        private static readonly Guid DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
        private static readonly Guid GraphicsCaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        public static IDirect3DDevice CreateDevice()
        {
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, HardwareDriver, 0, BgraSupport, 0, 0, SdkVersion, out var d3d, out _, out var context));
            try
            {
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3d, in DxgiDevice, out var dxgi));
                try
                {
                    Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var inspectable));
                    try
                    {
                        return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                    }
                    finally
                    {
                        Marshal.Release(inspectable);
                    }
                }
                finally
                {
                    Marshal.Release(dxgi);
                }
            }
            finally
            {
                Marshal.Release(context);
                Marshal.Release(d3d);
            }
        }

        public static GraphicsCaptureItem CreateItem(nint window)
        {
            var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
            var pointer = interop.CreateForWindow(window, in GraphicsCaptureItemId);
            try
            {
                return GraphicsCaptureItem.FromAbi(pointer);
            }
            finally
            {
                Marshal.Release(pointer);
            }
        }

        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
            uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint immediateContext);

        [DllImport("d3d11.dll")]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            nint CreateForWindow(nint window, in Guid iid);

            nint CreateForMonitor(nint monitor, in Guid iid);
        }
    }
}
