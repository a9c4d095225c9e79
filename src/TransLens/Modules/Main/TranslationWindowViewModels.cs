/*
 * The translation windows' view models: CaptureMainViewModel (the window shows the captured image
 * with the texts) and OverlayMainViewModel (the texts are drawn over the target). Both run one
 * TranslationPipeline on the target that IProcessInfoStore holds. They adapt the capture module's
 * Direct3D frames to BGRA pixels, the OCR, filter context and colour module to the frame's
 * SoftwareBitmap, the online-translation message to ShowMessageAsync, and unexpected errors to the
 * error report dialog with the last frame saved as a PNG beside the logs; every dialog opens on the
 * window's UI thread. A frame is copied only while its capture session is current, under the
 * session gate. They restart capture on RecoveryRequested within a limit of attempts (past it
 * the window is asked to close with a CloseMessage), start
 * a deferred capture once the target can be captured, and check the licence before translating.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransLens.Licensing;
using TransLens.Modules.Capture;
using TransLens.Modules.Reflow;
using TransLens.Modules.Translate;
using TransLens.Stores;
using Windows.Graphics.Imaging;
using WpfImaging = System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace TransLens.Modules.Main;

/// <summary>The translation window that shows the captured target with its translation.</summary>
public sealed class CaptureMainViewModel(IPresentationService? presentationService, IOptionsSnapshot<TargetSettings>? targetSettings, IOptionsSnapshot<CommonSettings>? commonSettings, IOptionsSnapshot<CustomTranslationParam>? customTranslationParam, IProcessInfoStore? processInfoStore, ICaptureModule? captureModule, IOcrModule? ocrModule, ITranslateModule? translateModule, ICacheModule? cacheModule, IColorModule? colorModule, IEnumerable<IFilterModule>? filterModules, ILogger<CaptureMainViewModel>? logger)
    : TranslationWindowViewModel(presentationService, targetSettings, commonSettings, customTranslationParam, processInfoStore, captureModule, ocrModule, translateModule, cacheModule, colorModule, filterModules, logger);

/// <summary>The translation window that lays the translation over the target.</summary>
public sealed class OverlayMainViewModel(IPresentationService? presentationService, IOptionsSnapshot<TargetSettings>? targetSettings, IOptionsSnapshot<CommonSettings>? commonSettings, IOptionsSnapshot<CustomTranslationParam>? customTranslationParam, IProcessInfoStore? processInfoStore, ICaptureModule? captureModule, IOcrModule? ocrModule, ITranslateModule? translateModule, ICacheModule? cacheModule, IColorModule? colorModule, IEnumerable<IFilterModule>? filterModules, ILogger<OverlayMainViewModel>? logger)
    : TranslationWindowViewModel(presentationService, targetSettings, commonSettings, customTranslationParam, processInfoStore, captureModule, ocrModule, translateModule, cacheModule, colorModule, filterModules, logger);

/// <summary>One translation window on one target: capture in, display texts out.</summary>
public abstract partial class TranslationWindowViewModel : ObservableObject, IDisposable
{
    private const int MaxRecoveryAttempts = 3;
    private const int RecoveryWindowMilliseconds = 60_000;
    private const int DeferredStartRetryMilliseconds = 500;

    private readonly IPresentationService presentation;
    private readonly ICaptureModule capture;
    private readonly ILogger logger;
    private readonly ProcessInfo? targetWindow;
    private readonly TranslationPipeline pipeline;
    private readonly CaptureRecoveryRequestCoordinator recovery = new();
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;
    private int recoveryCount;
    private long recoveryWindowStart;
    private SoftwareBitmap? lastBitmap;
    private Func<IReadOnlyList<TextRect>, IReadOnlyList<TextRect>> shownTexts = texts => texts;

    /// <summary>All arguments come from the service provider and may be null when a registration is missing.</summary>
    private protected TranslationWindowViewModel(IPresentationService? presentationService, IOptionsSnapshot<TargetSettings>? targetSettings, IOptionsSnapshot<CommonSettings>? commonSettings, IOptionsSnapshot<CustomTranslationParam>? customTranslationParam, IProcessInfoStore? processInfoStore, ICaptureModule? captureModule, IOcrModule? ocrModule, ITranslateModule? translateModule, ICacheModule? cacheModule, IColorModule? colorModule, IEnumerable<IFilterModule>? filterModules, ILogger? logger)
    {
        presentation = presentationService ?? throw new ArgumentNullException(nameof(presentationService));
        capture = captureModule ?? throw new ArgumentNullException(nameof(captureModule));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        targetWindow = processInfoStore?.Current;
        var target = targetSettings?.Value ?? new TargetSettings();
        var host = new FrameHost(this, ocrModule ?? throw new ArgumentNullException(nameof(ocrModule)), colorModule ?? throw new ArgumentNullException(nameof(colorModule)));
        pipeline = new TranslationPipeline(target, customTranslationParam?.Value ?? new CustomTranslationParam(), commonSettings?.Value.ModelStorageRoot,
            translateModule ?? throw new ArgumentNullException(nameof(translateModule)), cacheModule ?? throw new ArgumentNullException(nameof(cacheModule)),
            filterModules ?? [], () => new WpfReflowTextMeasurer("Microsoft YaHei UI", System.Windows.FontWeights.Normal, target.Language.Target),
            host, CheckLicense, this.logger, TargetName);
        pipeline.DisplayChanged += (_, _) => Post(() =>
        {
            Texts = shownTexts(pipeline.DisplayTexts);
            Notice = pipeline.Notice;
        });
        pipeline.Stopped += (_, _) => capture.StopCapture();
        capture.Captured += OnCapturedAsync;
        capture.RecoveryRequested += OnRecoveryRequested;
        capture.DeferredStartRequested += OnDeferredStartRequested;
        StartCapture();
    }

    /// <summary>The texts to draw, in captured-image pixels.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<TextRect> Texts { get; set; } = [];

    /// <summary>A non-modal notice about online translation, or null.</summary>
    [ObservableProperty]
    public partial string? Notice { get; set; }

    /// <summary>The latest captured frame, which the capture window shows under the texts.</summary>
    internal PipelineFrame? Frame
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>The target's name (its process), as the settings name it.</summary>
    public string TargetName => targetWindow?.Name ?? string.Empty;

    /// <summary>The target window's handle, which the overlay follows.</summary>
    internal nint TargetHandle => targetWindow?.Hwnd ?? 0;

    /// <summary>The target window's process.</summary>
    internal uint TargetProcessId => (uint)(targetWindow?.ProcessId ?? 0);

    /// <summary>Draws only the display texts <paramref name="filter"/> keeps, now and on every later display (the overlay hides those under the pointer or a popup).</summary>
    internal void ShowTexts(Func<IReadOnlyList<TextRect>, IReadOnlyList<TextRect>> filter)
    {
        shownTexts = filter;
        var shown = filter(pipeline.DisplayTexts);
        if (!shown.SequenceEqual(Texts))
            Texts = shown;
    }

    /// <summary>Opens the settings of this target.</summary>
    [RelayCommand]
    private Task OpenSettingsAsync() => presentation.OpenAllSettingsDialogAsync(TargetName, true);

    /// <inheritdoc/>
    public void Dispose()
    {
        capture.Captured -= OnCapturedAsync;
        capture.RecoveryRequested -= OnRecoveryRequested;
        capture.DeferredStartRequested -= OnDeferredStartRequested;
        recovery.Close();
        capture.StopCapture();
        pipeline.Dispose();
        pipeline.RequestCleanup(() => Interlocked.Exchange(ref lastBitmap, null)?.Dispose());
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The licence's runtime check before a translation: only a valid licence translates, and a
    /// tripped guard stops the work once its fuse has blown.
    /// </summary>
    internal static TranslationLicenseVerdict CheckLicense()
    {
        var now = Environment.TickCount64;
        var verdict = LicenseService.Instance.RuntimeCheck(DateTimeOffset.UtcNow, now, Random.Shared.Next(30_000, 180_000));
        return LicenseService.Instance.Guard.IsBlown(now) ? TranslationLicenseVerdict.Stopped
            : verdict == CapabilityVerdict.Ok ? TranslationLicenseVerdict.Allowed
            : TranslationLicenseVerdict.Denied;
    }

    private void StartCapture()
    {
        if (targetWindow is null)
            return;
        pipeline.Start();
        capture.StartCapture(targetWindow.Hwnd);
    }

    private async Task OnCapturedAsync(object? sender, CapturedEventArgs e)
    {
        // The copy runs under the session gate, so ending the capture waits for it before the device goes.
        SoftwareBitmap? bitmap = null;
        if (!e.TryUseCurrentSource(() => (bitmap = SoftwareBitmap.CreateCopyFromSurfaceAsync(e.Frame.Surface, BitmapAlphaMode.Premultiplied)
                .AsTask().GetAwaiter().GetResult()) is not null))
            return;
        if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8)
        {
            var converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            bitmap.Dispose();
            bitmap = converted;
        }
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        if (Interlocked.Exchange(ref lastBitmap, bitmap) is { } previous)
            pipeline.RequestCleanup(previous.Dispose);
        var frame = new PipelineFrame(pixels, bitmap.PixelWidth, bitmap.PixelHeight, bitmap.PixelWidth * 4, bitmap);
        Post(() => Frame = frame);
        await pipeline.SubmitAsync(frame);
    }

    private void OnRecoveryRequested(object? sender, EventArgs e)
    {
        if (pipeline.Session.TryObserve(out var observation) && recovery.TrySubmit(observation!, out var startWorker) && startWorker)
            _ = Task.Run(RecoverAsync);
    }

    /// <summary>One worker: restarts capture while the attempts stay within the limit, else stops.</summary>
    private async Task RecoverAsync()
    {
        do
        {
            if (!recovery.TryTake(out var request))
                break;
            try
            {
                if (!pipeline.Session.IsCurrent(request!))
                    continue;
                var (action, count, windowStart) = CaptureRecoveryPolicy.Decide(recoveryCount, recoveryWindowStart, Environment.TickCount64, MaxRecoveryAttempts, RecoveryWindowMilliseconds);
                (recoveryCount, recoveryWindowStart) = (count, windowStart);
                if (action == CaptureRecoveryAction.Recover)
                {
                    Post(() =>
                    {
                        capture.StopCapture();
                        StartCapture();
                    });
                }
                else
                {
                    capture.StopCapture();
                    pipeline.Stop();
                    await OnUiAsync(() => presentation.ShowMessageAsync(new MessageContext("捕获已停止", "目标窗口多次无法捕获，已停止翻译。请确认窗口仍然打开后重新开始。")));
                    WeakReferenceMessenger.Default.Send(new CloseMessage(this));
                }
            }
            catch (Exception error)
            {
                logger.LogWarning(error, "恢复捕获失败");
            }
        }
        while (recovery.CompleteAttempt());
    }

    /// <summary>A hidden or minimised target: tries the deferred start until it starts or a newer start replaced it.</summary>
    private async void OnDeferredStartRequested(object? sender, DeferredCaptureStartRequestedEventArgs e)
    {
        try
        {
            if (targetWindow is null || !pipeline.Session.TryObserve(out var started))
                return;
            while (pipeline.Session.IsCurrent(started!) && !capture.TryStartDeferredCapture(targetWindow.Hwnd, e.Generation))
                await Task.Delay(DeferredStartRetryMilliseconds);
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "延迟开始捕获失败");
        }
    }

    private void Post(Action action)
    {
        if (ui is null)
            action();
        else
            ui.Post(_ => action(), null);
    }

    /// <summary>Runs <paramref name="show"/> on the window's UI thread, where dialogs can be made, and returns its result.</summary>
    private Task<T> OnUiAsync<T>(Func<Task<T>> show)
    {
        if (ui is null || SynchronizationContext.Current == ui)
            return show();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.Post(async _ =>
        {
            try { done.SetResult(await show()); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        return done.Task;
    }

    /// <summary>Saves the last captured frame as a PNG beside the logs; empty when there is none or it cannot be saved.</summary>
    private string SaveLastFrame()
    {
        if (Frame is not { } frame)
            return string.Empty;
        try
        {
            Directory.CreateDirectory(PathUtility.DiagnosticsDir);
            var path = Path.Combine(PathUtility.DiagnosticsDir, $"error-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            var encoder = new WpfImaging.PngBitmapEncoder();
            encoder.Frames.Add(WpfImaging.BitmapFrame.Create(WpfImaging.BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, frame.Pixels, frame.Stride)));
            using var file = File.Create(path);
            encoder.Save(file);
            return path;
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "保存错误截图失败");
            return string.Empty;
        }
    }

    /// <summary>Adapts the WinRT OCR, filter context and colour module to the pipeline's frames.</summary>
    private sealed class FrameHost(TranslationWindowViewModel owner, IOcrModule ocr, IColorModule color) : ITranslationPipelineHost
    {
        public string OcrName => ocr.Name;

        public bool HasLayoutProvider => ocr is IOcrLayoutProvider;

        public async ValueTask<OcrRecognitionBatch> RecognizeAsync(PipelineFrame frame)
        {
            var bitmap = Bitmap(frame);
            try
            {
                return ocr is IOcrLayoutProvider layout
                    ? await layout.RecognizeBatchAsync(bitmap)
                    : new OcrRecognitionBatch((await ocr.RecognizeAsync(bitmap)).Select(t => new OcrRecognitionItem(t, null)));
            }
            finally
            {
                if (frame.Source is null)
                    bitmap.Dispose();
            }
        }

        public FilterContext CreateFilterContext(PipelineFrame frame) =>
            new() { SoftwareBitmap = (SoftwareBitmap)frame.Source!, ImageSize = new System.Drawing.Size(frame.Width, frame.Height) };

        public ValueTask<IEnumerable<TextRect>> ConvertColorAsync(PipelineFrame frame, IEnumerable<TextRect> texts) =>
            color.ConvertColorAsync((SoftwareBitmap)frame.Source!, texts);

        public async Task<PipelineAlertChoice> ShowAlertAsync(string title, string message, string? primary, string? secondary, string? close) =>
            await owner.OnUiAsync(() => owner.presentation.ShowMessageAsync(new MessageContext(title, message)
            {
                PrimaryButtonText = primary,
                SecondaryButtonText = secondary,
                CloseButtonText = close,
            })) switch
            {
                MessageBoxResult.Primary => PipelineAlertChoice.Retry,
                MessageBoxResult.Secondary => PipelineAlertChoice.OpenSettings,
                _ => PipelineAlertChoice.None,
            };

        public Task OpenSettingsAsync() => owner.OnUiAsync(async () => { await owner.OpenSettingsAsync(); return true; });

        public Task ReportErrorAsync(Exception error) =>
            owner.OnUiAsync(() => owner.presentation.OpenErrorReportDialogAsync(error.Message, error, owner.TargetName, owner.SaveLastFrame()));

        /// <summary>The frame's own bitmap, or one made from the pixels of a crop.</summary>
        private static SoftwareBitmap Bitmap(PipelineFrame frame) =>
            frame.Source as SoftwareBitmap
            ?? SoftwareBitmap.CreateCopyFromBuffer(frame.Pixels.AsBuffer(), BitmapPixelFormat.Bgra8, frame.Width, frame.Height, BitmapAlphaMode.Premultiplied);
    }
}
