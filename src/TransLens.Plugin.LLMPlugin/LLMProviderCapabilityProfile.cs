/*
 * What each provider's chat-completions service supports: the json_object reply format, how many
 * sub-batches of one request may run at once, and how its hybrid-thinking models are told not to
 * think (a field only the provider's own service understands, so it is sent to that service alone).
 */
namespace TransLens.Plugin.LLMPlugin;

internal sealed record LLMProviderCapabilityProfile(
    bool SupportsJsonObject,
    int PerRequestBatchLanes,
    LLMThinkingRequestShape? ThinkingShape = null,
    string? ServiceHost = null,
    string[]? ThinkingModelPrefixes = null)
{
    private const int DefaultPerRequestBatchLanes = 3;

    /// <summary>The profile of a provider; custom and third-party services get the plainest one (prefill replies).</summary>
    public static LLMProviderCapabilityProfile Resolve(LLMProvider provider) => provider switch
    {
        LLMProvider.Custom or LLMProvider.ThirdParty => new(false, DefaultPerRequestBatchLanes),
        LLMProvider.AlibabaBailian => new(true, DefaultPerRequestBatchLanes, LLMThinkingRequestShape.AlibabaBoolean,
            "aliyuncs.com", ["qwen3", "qwen-plus", "qwen-flash", "qwen-turbo"]),
        LLMProvider.Zhipu => new(true, DefaultPerRequestBatchLanes, LLMThinkingRequestShape.StructuredObject,
            "bigmodel.cn", ["glm-4.5", "glm-4.6"]),
        LLMProvider.Doubao => new(true, DefaultPerRequestBatchLanes, LLMThinkingRequestShape.StructuredObject,
            "volces.com", ["doubao-seed"]),
        _ => new(true, DefaultPerRequestBatchLanes),
    };

    /// <summary>True when requests for this model at this endpoint must turn thinking off, and in which shape.</summary>
    public bool TryGetDisableThinkingRequestShape(string model, Uri endpoint, out LLMThinkingRequestShape shape)
    {
        shape = ThinkingShape.GetValueOrDefault();
        return ThinkingShape is not null &&
            (endpoint.Host.Equals(ServiceHost, StringComparison.OrdinalIgnoreCase) ||
             endpoint.Host.EndsWith("." + ServiceHost, StringComparison.OrdinalIgnoreCase)) &&
            ThinkingModelPrefixes!.Any(prefix => model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
