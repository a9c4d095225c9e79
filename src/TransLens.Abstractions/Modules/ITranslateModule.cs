using System.Collections.Generic;


namespace TransLens.Modules;

public interface ITranslateModule
{
    /// <summary>
    /// 翻译文本异步接口。
    /// </summary>
    ValueTask<string[]> TranslateAsync(TextInfo[] srcTexts);

    /// <summary>
    /// 模块名称，默认为类型名。
    /// </summary>
    string Name => GetType().Name;

    /// <summary>
    /// 向翻译引擎注册上下文词汇表。
    /// </summary>
    /// <param name="glossary">非流水线数据依赖型上下文注入（如长上下文术语库对齐），允许空实现。原文本对。</param>
    ValueTask RegisterGlossaryAsync(IReadOnlyDictionary<string, string> glossary) => default;

    /// <summary>
    /// 向翻译引擎注册上下文。
    /// </summary>
    void RegisterContext(string context) { }
}
