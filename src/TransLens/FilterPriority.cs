/*
 * Holds fixed ordering values for filters, some derived from others: SceneTranslationQualityFilter
 * is -110 - 20 = -130, and FixedSourceLanguageFilter is 0 + 1 + 1 = 2.
 */
namespace TransLens;

public static class FilterPriority
{
    public static double OcrCommonFilter => -110d;
    public static double OcrBufferFilter => -100d;
    public static double ProperNounFilter => 0d;
    public static double SameLanguageFilter => ProperNounFilter + 1;
    public static double FixedSourceLanguageFilter => SameLanguageFilter + 1;
    public static double SceneTranslationQualityFilter => OcrCommonFilter - 20;
}
