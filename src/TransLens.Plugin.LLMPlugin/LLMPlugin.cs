/*
 * Declares the plugin's choices for AI vendor, correction mode, connection route and
 * thinking-option request shape, plus an abstraction for a cancellable delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TransLens.ComponentModel;
using TransLens.Plugin.LLMPlugin.Properties;

namespace TransLens.Plugin.LLMPlugin
{
    /// <summary>
    /// Each member's display text comes from the named resource string; members are numbered from
    /// zero in order, so inserting one shifts the values after it.
    /// </summary>
    public enum LLMProvider
    {
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_Custom))]
        Custom,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_DeepSeek))]
        DeepSeek,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_AlibabaBailian))]
        AlibabaBailian,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_Zhipu))]
        Zhipu,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_Moonshot))]
        Moonshot,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_Doubao))]
        Doubao,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_OpenAI))]
        OpenAI,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_Gemini))]
        Gemini,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_Grok))]
        Grok,
        [LocalizedDescription(typeof(Resources), nameof(Resources.LLMProvider_ThirdParty))]
        ThirdParty
    }

    /// <summary>
    /// None is the zero value, so an unset field reads as no correction.
    /// </summary>
    public enum CorrectMode
    {
        [LocalizedDescription(typeof(Resources), nameof(Resources.CorrectMode_None))]
        None,
        [LocalizedDescription(typeof(Resources), nameof(Resources.CorrectMode_Text))]
        Text,
        [LocalizedDescription(typeof(Resources), nameof(Resources.CorrectMode_Image))]
        Image
    }

    /// <summary>
    /// Abstracts a cancellable wait, so callers depend on this interface rather than on a fixed
    /// timer.
    /// </summary>
    internal interface ILLMNetworkDelay
    {
        Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    }

    internal enum LLMEndpointRoute
    {
        /// <summary>
        /// Zero value, so a default route reads as Unknown until it is set.
        /// </summary>
        Unknown,
        Direct,
        SystemProxy
    }

    internal enum LLMThinkingRequestShape
    {
        AlibabaBoolean,
        StructuredObject
    }
}
