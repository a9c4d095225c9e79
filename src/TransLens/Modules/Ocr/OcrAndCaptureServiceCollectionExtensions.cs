/*
 * Registers the capture module, the OCR module with its filters, and the env-check rows of OCR
 * and diagnostics. Each translation window resolves its own capture, OCR and filter instances, as
 * they keep per-window state. BasicOcrParam and LanguageOptions are bound with the other settings.
 */
using Microsoft.Extensions.DependencyInjection;
using TransLens.EnvCheck;
using TransLens.Modules.Capture;
using TransLens.Modules.EnvCheck;

namespace TransLens.Modules.Ocr;

internal static class OcrAndCaptureServiceCollectionExtensions
{
    /// <summary>Adds window capture, Tesseract OCR, the OCR filters and the OCR and diagnostics detectors.</summary>
    public static IServiceCollection AddOcrAndCapture(this IServiceCollection services)
    {
        services.AddTransient<ICaptureModule, WindowCaptureModule>();
        services.AddTransient<IOcrModule, TesseractOcrModule>();
        services.AddTransient<IFilterModule, OcrCommonFilter>();
        services.AddTransient<IFilterModule, OcrBufferFilter>();
        services.AddTransient<IEnvironmentDetector, OneOcrDetector>();
        services.AddTransient<IEnvironmentDetector, TesseractDetector>();
        services.AddTransient<IEnvironmentDetector, TesseractLanguageDetector>();
        services.AddTransient<IEnvironmentDetector, DiagnosticsDetector>();
        return services;
    }
}
