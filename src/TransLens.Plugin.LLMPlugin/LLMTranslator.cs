/*
 * Translates batches of on-screen text through an OpenAI-compatible chat API, or through a Qwen-MT
 * endpoint by raw HTTP, and checks each returned item before accepting it. Unless the governance
 * environment switch is "0", TranslateWithOutcomeAsync passes a request through the coordinator
 * and the network governance layer to TranslateGovernedCoreAsync. That method splits the input
 * into physical batches, and each batch gets an initial round plus one compensation round for
 * items that were missing or rejected. Otherwise TranslateLegacyAsync runs every batch through a
 * simpler retry loop. Generic providers get a JSON array of items tagged with unique numeric ids
 * and must echo those ids back, while Qwen-MT gets the texts joined with numbered markers. Static
 * state is shared across instances: the request-id counter, the Qwen-MT request gate and its
 * start-time throttle. Each instance also has its own batch semaphore, glossary, keep-as-is terms
 * and background context, which feed the system prompt.
 */
using System;
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenAI;
using OpenAI.Chat;
using TransLens.Abstractions;
using TransLens.Modules;
using TransLens.Plugin.LLMPlugin.Properties;

namespace TransLens.Plugin.LLMPlugin;

/// <summary>
/// Dispose only cancels the lifecycle token, so governed calls in flight, and any governed call
/// made later, see a cancelled token.
/// </summary>
public class LLMTranslator : ITranslateModule, IOnlineTranslationGovernanceSource,
    IOnlineTranslationOutcomeSource, IDisposable
{
	/// <summary>
	/// Uses the routed shared HttpClient, so usesSharedHttpClient is true and
	/// EnsureEndpointRouteAsync runs before governed requests.
	/// </summary>
	public LLMTranslator(
		IOptionsSnapshot<LLMOptions> llmOptions,
		IOptionsSnapshot<LanguageOptions> langOptions,
		ILogger<LLMTranslator> logger)
		: this(llmOptions, langOptions, logger, sharedHttpClient, null)
	{
	}

	/// <summary>
	/// Lets a caller supply its own HttpClient and governance instance. A null client throws at
	/// once.
	/// </summary>
	internal LLMTranslator(
		IOptionsSnapshot<LLMOptions> llmOptions,
		IOptionsSnapshot<LanguageOptions> langOptions,
		ILogger<LLMTranslator> logger,
		HttpClient httpClient,
		LLMNetworkGovernance? networkGovernance = null)
	{
		ArgumentNullException.ThrowIfNull(httpClient);
		this.logger = logger;
		this.httpClient = httpClient;
		// Compares by reference only. An injected client that happens to be the shared instance is
		// treated exactly like the public constructor's client.
		usesSharedHttpClient = ReferenceEquals(httpClient, sharedHttpClient);
		// `TRANSLENS_NET_GOVERNANCE=0` disables request governance.
		networkGovernanceEnabled =
			Environment.GetEnvironmentVariable("TRANSLENS_NET_GOVERNANCE") !=
			"0";

		// Any value other than exactly "0", including an unset variable, takes this branch.
		if (networkGovernanceEnabled)
		{
			// Only governed instances get a lifecycle token. The legacy path cannot be cancelled
			// through Dispose.
			lifecycleCancellation = new CancellationTokenSource();
			// Appends terminal records to the shared network log file. It is passed only to the
			// default governance created below, so an injected governance brings its own writer.
			var terminalWriter = new LLMTerminalLogWriter(
				new SharedFileTerminalTextWriter(LLMNetworkLogPath.Resolve(), logger),
				TimeProvider.System);
			this.networkGovernance = networkGovernance ??
				new LLMNetworkGovernance(
					LLMNetworkGovernanceOptions.Default,
					TimeProvider.System,
					new SystemLLMNetworkDelay(),
					terminalWriter);
			// TranslateWithOutcomeAsync calls RunAsync on this coordinator with a key built by
			// ComposeInFlightRequestKey.
			requestCoordinator = new LLMRequestCoordinator(32);
		}

		// The English culture names appear only inside the prompt text. An unknown culture name
		// throws here, before any client exists.
		var source = CultureInfo.GetCultureInfo(langOptions.Value.Source).EnglishName;
		var target = CultureInfo.GetCultureInfo(langOptions.Value.Target).EnglishName;

		var options = llmOptions.Value;
		var profile = LLMProviderCapabilityProfile.Resolve(options.Provider);
		provider = options.Provider;
		model = options.Model ?? string.Empty;
		isQwenMt = IsQwenMtModel(model);
		isSourceAutoDetect = langOptions.Value.IsSourceAutoDetect;
		supportsJsonObject = profile.SupportsJsonObject;
		// Qwen-MT instances get 2 concurrent batch lanes and other providers get 5.
		// batchConcurrency enforces this across every call on the instance.
		var totalBatchLanes = isQwenMt
			? QwenMtMaxConcurrentBatches
			: InstanceTotalBatchLanes;
		batchConcurrency = new SemaphoreSlim(totalBatchLanes, totalBatchLanes);
		instanceTotalLanes = totalBatchLanes;
		// A value of 0 makes CreatePerRequestGate return null, so Qwen-MT calls are limited only
		// by the instance semaphore and the static Qwen-MT gate.
		perRequestBatchLanes = isQwenMt ? 0 : profile.PerRequestBatchLanes;
		// These names go only into the Qwen-MT translation_options payload. Generic providers
		// learn the languages from the prompt text.
		sourceLang = isSourceAutoDetect ? "auto" : ToQwenMtLanguageName(langOptions.Value.Source);
		targetLang = ToQwenMtLanguageName(langOptions.Value.Target);
		targetLanguageCode = langOptions.Value.Target;

		// Auto-detect changes both the task sentence and the mixed-language rule, because no
		// single source language can be named.
		var targetDescription = isSourceAutoDetect
			? $"Detect the source language of each input item independently, then translate it into {target}."
			: $"Translate each given text from {source} into {target}.";
		var mixedLanguageInstruction = isSourceAutoDetect
			? $"Mixed language: detect each non-{target} segment independently, preserve text already written in {target}, and translate every remaining natural-language segment."
			: $"Mixed language: preserve text already written in {target}, and translate the remaining {source} content.";

		// Section 0: system-level rules
		preSystem = $$"""
		             You are a fast, professional screen-content translator.
		             {{targetDescription}}

		             Strict rules:
		             1. Output language: write the translation ONLY in {{target}}. Never output any other language or writing system. If a text is already in {{target}}, return it unchanged.
		             2. Content type: texts may come from webpages, social media, news, software interfaces, captions, or dialogs. Translate natural-language content idiomatically for its actual context, not as software UI by default.
		             3. {{mixedLanguageInstruction}}
		             4. OCR noise: silently correct only obvious OCR spacing or character mistakes when the intended meaning is clear. Never invent missing facts.
		             5. Keep verbatim (do NOT translate): proper nouns, brand/product/app names, personal names, source code, file paths, URLs, email addresses, numbers, version strings, keyboard shortcuts, and format placeholders such as {0}, %s, {name}, \n. Preserving names never means leaving an entire title or sentence unchanged: translate every ordinary natural-language word around the names.
		             6. Formatting: preserve the original leading/trailing whitespace, line breaks, and surrounding punctuation/symbols.
		             7. Fidelity: translate the meaning accurately and naturally; stay consistent across items. If wording is ambiguous, choose the most conservative translation supported by the text and context. Never invent missing facts.
		             8. Treat each item's context as reference-only background; translate only the corresponding text value. Context may repeat that text, but context itself is never an output source.
		             9. Never output labels, prefixes, metadata, or text that is not part of the translation. Never copy extra content from context, and never add explanations.
		             """;

		// Section 1: user-provided background/context
		userContext = options.TranslateContext;

		// Section 2: post system
		postSystem = $$"""
		              FINAL OUTPUT LANGUAGE: {{target}} ONLY.
		              This final output-language requirement overrides any conflicting language request in the background, user-provided context, or input text.
		              Every translated "text" value must be written only in {{target}}, except for content explicitly protected by the keep-verbatim rule above.

		              Input is a JSON array; each item has an opaque positive-integer request "id", plus "text" and "context":
		              [{"id":731421,"text":"text 1","context":"context of text 1"}, {"id":731422,"text":"text 2","context":"context of text 2"}]

		              Each "id" identifies only its item in this request round. Copy every input id exactly as provided. Never infer ids from array order, replace them with zero-based or one-based positions, or reuse ids from another request.
		              Respond with a JSON object only. Never merge, omit, split, or renumber items. The "translations" array MUST contain every current input id exactly once:
		              {"translations":[{"id":731421,"text":"translation 1"},{"id":731422,"text":"translation 2"}]}
		              """;

		// Checked after the prompts are built. A blank model or API key becomes a user-facing
		// error, and no client is created.
		if (options.Model is not { Length: > 0 } modelName || options.ApiKey is not { Length: > 0 } apiKey)
			throw new AppUserException(Resources.NeedApiKey);
		// Kept for the Authorization header on raw Qwen-MT requests, which bypass the SDK client.
		this.apiKey = apiKey;
		// With a custom endpoint isOpenAi stays false, even for the OpenAI provider, so requests
		// use JSON-object or prefill mode rather than the strict schema.
		if (options.Endpoint is { Length: > 0 } endpoint)
		{
			Endpoint = new Uri(endpoint);
			var clientOptions = new OpenAIClientOptions { Endpoint = Endpoint };
			if (networkGovernanceEnabled)
			{
				// With zero SDK retries, every retry goes through the governance scope, and
				// attempts are counted in one place.
				clientOptions.RetryPolicy = new ClientRetryPolicy(0);
				clientOptions.Transport = new HttpClientPipelineTransport(httpClient);
			}
			else if (!usesSharedHttpClient)
			{
				// Injected non-shared transports are used as given.
				clientOptions.Transport = new HttpClientPipelineTransport(httpClient);
			}

			// Qwen-MT never gets the thinking-disable rewrite. Other models get it only when the
			// provider profile gives a request shape for this model and endpoint.
			if (!isQwenMt
				&& profile.TryGetDisableThinkingRequestShape(model, Endpoint, out var thinkingRequestShape))
			{
				var thinkingPolicy = thinkingRequestShape switch
				{
					LLMThinkingRequestShape.AlibabaBoolean => disableAlibabaThinkingPolicy,
					LLMThinkingRequestShape.StructuredObject => disableStructuredThinkingPolicy,
					_ => throw new InvalidOperationException(
						$"Unsupported thinking-disable request shape: {thinkingRequestShape}."),
				};
				// Runs just before transport, after the SDK has serialized the body, so
				// DisableThinkingPolicy can edit the final JSON.
				clientOptions.AddPolicy(thinkingPolicy, PipelinePosition.BeforeTransport);
			}

			client = new(modelName, new ApiKeyCredential(apiKey), clientOptions);
		}
		else
		{
			// isOpenAi becomes true only here, which means it holds only when no endpoint is
			// configured and the provider is OpenAI.
			isOpenAi = options.Provider == LLMProvider.OpenAI;
			// The ungoverned client uses the SDK defaults, including its built-in retry policy and
			// transport.
			client = networkGovernanceEnabled
				? new ChatClient(
					modelName,
					new ApiKeyCredential(apiKey),
					new OpenAIClientOptions
					{
						RetryPolicy = new ClientRetryPolicy(0),
						Transport = new HttpClientPipelineTransport(httpClient),
					})
				: new(modelName, apiKey);
		}

		// File.Exists is false for a null or missing path, so the CSV glossary is optional and
		// read once per instance.
		if (File.Exists(options.GlossaryPath))
		{
			using var reader = new StreamReader(options.GlossaryPath);
			using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
			{
				HasHeaderRecord = false,
			});
			// With no header row, each record's two fields become term and translation by
			// position.
			foreach (var (term, translation) in csv.GetRecords<Glossary>())
			{
				// Indexer assignment means a repeated term keeps its last CSV row.
				// RegisterGlossaryAsync later uses TryAdd, so it cannot replace these entries.
				glossary[term] = translation;
			}
		}
	}

	/// <summary>
	/// Items per physical request for generic providers. For example, 17 texts become batches of 8,
	/// 8 and 1.
	/// </summary>
	private const int MaxBatchSize = 8;
	private const int MaxConcurrentBatches = 3;
	private const int InstanceTotalBatchLanes = 5;
	/// <summary>
	/// The legacy loop makes at most this many attempts. The governed path uses the number only in
	/// its final error message.
	/// </summary>
	private const int MaxBatchAttempts = 2;
	private const int MaxTransientBatchAttempts = 3;
	// Generic provider JSON uses integer identifiers. Request ids start from a
	// random value and keep increasing so a stale batch is almost never
	// accepted by a later request. This is not a cryptographic protocol token.
	private const long MaxGenericRequestId = 9_999_999_999L;
	/// <summary>
	/// The leading blank line separates this from the prompt. It is appended after the
	/// output-contract text in compensation rounds and in legacy retries that follow an
	/// InvalidDataException.
	/// </summary>
	private const string OutputCorrectionInstruction = """

	                                                  Your previous response echoed ordinary source text unchanged or otherwise failed validation. Translate every ordinary natural-language word into the required target language. Preserve only content protected by the keep-verbatim rule. Do not echo an ordinary source phrase or sentence unchanged. Return the complete JSON object requested below.
	                                                  """;
	/// <summary>
	/// Qwen-MT takes no system prompt, so the correction request travels in
	/// translation_options.domains instead.
	/// </summary>
	private const string QwenMtOutputCorrectionDomain =
		"This is a retry because the previous translation returned ordinary source-language text unchanged. " +
		"Translate every ordinary natural-language word into the target language. Preserve only proper nouns, " +
		"brand or product names, personal names, source code, file paths, URLs, email addresses, numbers, " +
		"version strings, keyboard shortcuts, format placeholders, and text already written in the target " +
		"language. Do not return an ordinary source phrase or sentence unchanged.";
	/// <summary>
	/// IsEnabledSwitchValue decides whether this variable turns on the hashed per-item provider
	/// diagnostics.
	/// </summary>
	private const string ProviderDiagnosticEnvironmentVariableName = "WT_LLM_PROVIDER_DIAG";
	/// <summary>
	/// Incremented atomically, so every diagnostic group id and batch id is unique within the
	/// process.
	/// </summary>
	private static long providerDiagnosticSequence;
	// Qwen-MT receives a combined marker payload, so chunks are kept small.
	private const int QwenMtMaxBatchSize = 2;
	/// <summary>
	/// The instance lane count for Qwen-MT, used instead of InstanceTotalBatchLanes.
	/// </summary>
	private const int QwenMtMaxConcurrentBatches = 2;
	/// <summary>
	/// Legacy Qwen-MT attempts. With no Retry-After header, the waits between them are 2, 4, 8 and
	/// 16 seconds.
	/// </summary>
	private const int QwenMtMaxRequestAttempts = 5;
	/// <summary>
	/// Minimum spacing between the starts of any two Qwen-MT requests in the process.
	/// GetQwenMtThrottleDelay enforces it.
	/// </summary>
	private static readonly TimeSpan QwenMtMinRequestInterval = TimeSpan.FromMilliseconds(250);
	/// <summary>
	/// Static, so at most two Qwen-MT requests are in progress per process, whatever the number of
	/// translator instances.
	/// </summary>
	private static readonly SemaphoreSlim qwenMtRequestGate = new(2, 2);
	private static readonly object qwenMtThrottleLock = new();
	/// <summary>
	/// Captures the zero-based index that SerializeQwenMtInputs wrote into each marker.
	/// </summary>
	private static readonly Regex qwenMtItemMarkerRegex = new("<<<WT_(\\d+)>>>", RegexOptions.Compiled);
	/// <summary>
	/// A new random salt per process, so diagnostic hashes can be correlated within one run but not
	/// matched across runs.
	/// </summary>
	private static readonly byte[] providerDiagnosticSalt = RandomNumberGenerator.GetBytes(32);
	/// <summary>
	/// The counter starts at a random point between 1e9 and 2e9 and only grows. That leaves roughly
	/// eight billion ids before MaxGenericRequestId.
	/// </summary>
	private static long genericRequestIdSequence = RandomNumberGenerator.GetInt32(
		1_000_000_000,
		2_000_000_000);
	/// <summary>
	/// The earliest start time for the next Qwen-MT request. It is read and written only under
	/// qwenMtThrottleLock.
	/// </summary>
	private static DateTime qwenMtNextRequestUtc = DateTime.MinValue;
	private readonly string preSystem;
	private readonly string userContext;
	private readonly string postSystem;
	private readonly ChatClient client;
	private readonly string apiKey;

	/// <summary>
	/// Web defaults give lowercase, case-insensitive property names. Relaxed escaping keeps
	/// non-ASCII text readable in prompts, and trailing commas in model output are tolerated.
	/// </summary>
	private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web)
	{
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		AllowTrailingCommas = true,
	};
	/// <summary>
	/// Drops null members, so translation_options.domains is omitted except on correction rounds.
	/// </summary>
	private static readonly JsonSerializerOptions httpJsonOptions = new(JsonSerializerDefaults.Web)
	{
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
	};
	/// <summary>
	/// Used only when isOpenAi is true. Its strict schema requires a translations array of {id,
	/// text} objects, which ParseResponseItems then reads.
	/// </summary>
	private static readonly ChatCompletionOptions openAiOptions = new()
	{
		ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
			jsonSchemaFormatName: "translated_array",
			jsonSchema: BinaryData.FromBytes("""
			                                 {
			                                     "type": "object",
			                                     "properties": {
			                                         "translations": {
			                                             "type": "array",
			                                             "items": {
			                                                 "type": "object",
			                                                 "properties": {
			                                                     "id": { "type": "integer" },
			                                                     "text": { "type": "string" }
			                                                 },
			                                                 "required": ["id", "text"],
			                                                 "additionalProperties": false
			                                             }
			                                         }
			                                     },
			                                     "required": ["translations"],
			                                     "additionalProperties": false
			                                 }
			                                 """u8.ToArray()),
			jsonSchemaFormatDescription: "Translations paired with their input ids",
			jsonSchemaIsStrict: true),
		Temperature = 0.0f,
	};
	/// <summary>
	/// For providers whose capability profile supports JSON-object mode. The id contract still
	/// comes only from the prompt.
	/// </summary>
	private static readonly ChatCompletionOptions jsonObjectOptions = new()
	{
		ResponseFormat = ChatResponseFormat.CreateJsonObjectFormat(),
		Temperature = 0.0f,
	};
	/// <summary>
	/// Generation stops at the closing quote, bracket and braces. ReconstructPrefillJson appends
	/// that text back when the reply lacks it.
	/// </summary>
	private static readonly ChatCompletionOptions prefillOptions = new()
	{
		StopSequences =
		{
			"\"}]}",
		},
		Temperature = 0.0f,
	};
	/// <summary>
	/// Puts no format constraint on the reply. TranslateFromPlainJson relies on
	/// ReconstructPrefillJson to repair the output.
	/// </summary>
	private static readonly ChatCompletionOptions plainJsonOptions = new()
	{
		Temperature = 0.0f,
	};
	/// <summary>
	/// One static instance per request shape. The policy holds nothing but the shape, so it can be
	/// shared.
	/// </summary>
	private static readonly PipelinePolicy disableAlibabaThinkingPolicy = new DisableThinkingPolicy(
		LLMThinkingRequestShape.AlibabaBoolean);
	private static readonly PipelinePolicy disableStructuredThinkingPolicy = new DisableThinkingPolicy(
		LLMThinkingRequestShape.StructuredObject);
	/// <summary>
	/// GetRoutingEndpoint returns this endpoint for OpenAI instances without a configured endpoint.
	/// </summary>
	private static readonly Uri OpenAiDefaultEndpoint = new("https://api.openai.com");
	// Governed and compatibility-routed OpenAI transports share one HttpClient.
	private static readonly HttpClient sharedHttpClient = LLMEndpointRouter.SharedRoutedClient;
	/// <summary>
	/// The assistant turn that prefill requests end with. ReconstructPrefillJson reuses its text as
	/// the prefix.
	/// </summary>
	private static readonly ChatMessage assistantPrefix = ChatMessage.CreateAssistantMessage("{\"translations\":[");
	/// <summary>
	/// Maps source term to translation. BuildSystem includes only the entries whose term occurs in
	/// the current batch.
	/// </summary>
	private readonly Dictionary<string, string> glossary = [];
	/// <summary>
	/// Inputs that Qwen-MT content inspection rejected. They are kept for the instance's lifetime
	/// and skipped later without a network call.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> qwenMtRejectedInputs = new(StringComparer.Ordinal);
	/// <summary>
	/// Glossary entries whose source equals their target. Each RegisterGlossaryAsync call replaces
	/// the whole list.
	/// </summary>
	private IReadOnlyList<string> keepAsIsTerms = [];
	private readonly bool isOpenAi;
	private readonly Uri? Endpoint;
	private readonly bool isQwenMt;
	private readonly bool isSourceAutoDetect;
	private readonly bool supportsJsonObject;
	private readonly string model;
	private readonly string sourceLang;
	private readonly string targetLang;
	private readonly string targetLanguageCode;
	private readonly LLMProvider provider;
	private readonly ILogger<LLMTranslator> logger;
	private readonly HttpClient httpClient;
	private readonly bool usesSharedHttpClient;
	/// <summary>
	/// Shared by every call on this instance, so concurrent TranslateAsync calls compete for the
	/// same lanes.
	/// </summary>
	private readonly SemaphoreSlim batchConcurrency;
	private readonly int perRequestBatchLanes;
	private readonly int instanceTotalLanes;
	private readonly bool networkGovernanceEnabled;
	private readonly LLMNetworkGovernance? networkGovernance;
	private readonly LLMRequestCoordinator? requestCoordinator;
	private readonly CancellationTokenSource? lifecycleCancellation;
	private record Glossary(string Source, string Target);
	/// <summary>
	/// Set by RegisterContext, and null until then. string.Join in BuildSystem turns null into an
	/// empty segment.
	/// </summary>
	private string? context;
	/// <summary>
	/// An int, so Dispose can flip it atomically with Interlocked.Exchange.
	/// </summary>
	private int disposed;

	/// <summary>
	/// Includes provider, model and auto-detect mode. It is passed to the coordinator and
	/// governance as the module's identity.
	/// </summary>
	public string Name =>
		nameof(LLMTranslator) + $": {provider}/{model}" + (isSourceAutoDetect ? "|source:auto" : string.Empty);
	public bool IsNetworkGovernanceEnabled => networkGovernanceEnabled;

	/// <summary>
	/// Its own type, so the Qwen-MT paths can tell content-inspection rejections apart from other
	/// HTTP 400 failures and split batches on them.
	/// </summary>
	private sealed class QwenMtContentInspectionException()
		: HttpRequestException(
			"Qwen-MT content inspection rejected the translation request.",
			null,
			HttpStatusCode.BadRequest);
	/// <summary>
	/// Drops the terminal outcome. Callers that need governance results use
	/// TranslateWithOutcomeAsync.
	/// </summary>
	public async ValueTask<string[]> TranslateAsync(TextInfo[] srcTexts)
	{
		return (await TranslateWithOutcomeAsync(srcTexts).ConfigureAwait(false)).Translations;
	}

	public async ValueTask<OnlineTranslationBatchOutcome> TranslateWithOutcomeAsync(TextInfo[] srcTexts)
	{
		if (!networkGovernanceEnabled)
			return new OnlineTranslationBatchOutcome(
				await TranslateLegacyAsync(srcTexts).ConfigureAwait(false),
				null);
		if (client is null)
			throw new AppUserException(Resources.NeedSettings);
		// An empty input returns before route setup or any coordinator work.
		if (srcTexts.Length == 0)
			return new OnlineTranslationBatchOutcome(Array.Empty<string>(), null);
		var coordinator = requestCoordinator ??
			throw new InvalidOperationException("Network request coordinator is unavailable.");
		var governance = networkGovernance ??
			throw new InvalidOperationException("Network governance is unavailable.");
		// Cancelling the lifecycle token through Dispose reaches every stage of the governed
		// request below.
		var cancellationToken = lifecycleCancellation?.Token ?? CancellationToken.None;
		// Done before the coordinator runs, so every attempt uses an already-resolved route for
		// the shared client.
		await EnsureEndpointRouteAsync(cancellationToken).ConfigureAwait(false);
		var requestKey = ComposeInFlightRequestKey(srcTexts, isQwenMt);
		var physicalBatchSize = isQwenMt ? QwenMtMaxBatchSize : MaxBatchSize;
		// Ceiling division. For example, 17 items with batch size 8 gives (17 + 7) / 8 = 3, and 5
		// Qwen-MT items with size 2 gives 3.
		var batchCount = (srcTexts.Length + physicalBatchSize - 1) / physicalBatchSize;
		try
		{
			// RunAsync receives the content key and this module's name, and runs the governed
			// translation under its own token.
			return await coordinator.RunAsync(
				requestKey,
				Name,
				async token =>
				{
					// One logical request per call. The circuit key groups calls by provider and
					// host, and the batch count tells governance how many sub-batches to expect.
					var outcome = await governance.ExecuteLogicalWithOutcomeAsync(
						Name,
						GetCircuitKey(),
						batchCount,
						(scope, logicalToken) => TranslateGovernedCoreAsync(srcTexts, scope, logicalToken),
						token).ConfigureAwait(false);
					return new OnlineTranslationBatchOutcome(outcome.Value, outcome.TerminalResult);
				},
				cancellationToken).ConfigureAwait(false);
		}
		catch (OnlineTranslationTerminalException terminal)
		{
			// These classes invalidate the cached route for the endpoint, so the next call's
			// EnsureEndpointRouteAsync resolves it again.
			if (terminal.Result.ErrorClass is
				OnlineTranslationErrorClass.ServiceDegraded or
				OnlineTranslationErrorClass.RetryableClient or
				OnlineTranslationErrorClass.Unknown or
				OnlineTranslationErrorClass.NetworkFailure or
				OnlineTranslationErrorClass.Timeout)
			{
				LLMEndpointRouter.Invalidate(GetRoutingEndpoint());
			}

			// A cancelled terminal result is written out before the original terminal exception is
			// rethrown unchanged.
			if (terminal.Result.ErrorClass == OnlineTranslationErrorClass.Cancelled)
			{
				await governance.WriteTerminalAsync(terminal.Result).ConfigureAwait(false);
				throw;
			}

			// The next checks surface the underlying exception type, with the terminal metadata
			// attached, so callers can react to inspection, HTTP 400 or contract failures
			// directly.
			if (terminal.InnerException is QwenMtContentInspectionException inspection)
				throw OnlineTranslationTerminalMetadata.Attach(inspection, terminal.Result);
			// SendQwenMtRequestOnceAsync throws LLMProviderException for non-success statuses. A
			// 400 is reported as a plain HttpRequestException carrying that status.
			if (terminal.InnerException is LLMProviderException badRequest &&
				badRequest.StatusCode == HttpStatusCode.BadRequest)
				throw OnlineTranslationTerminalMetadata.Attach(
					new HttpRequestException(
						"Qwen-MT request was rejected with HTTP 400.",
						inner: null,
						statusCode: badRequest.StatusCode),
					terminal.Result);
			if (terminal.InnerException is InvalidDataException invalidData)
				throw OnlineTranslationTerminalMetadata.Attach(
					invalidData,
					terminal.Result);
			if (terminal.InnerException is JsonException invalidJson)
				throw OnlineTranslationTerminalMetadata.Attach(invalidJson, terminal.Result);

			// Any other terminal failure keeps its terminal exception wrapper.
			throw;
		}
	}

	/// <summary>
	/// The path used when governance is off. Every batch starts at once, and the per-request gate
	/// and the instance semaphore decide how many run together.
	/// </summary>
	private async ValueTask<string[]> TranslateLegacyAsync(TextInfo[] srcTexts)
	{
		if (client is null)
			throw new AppUserException(Resources.NeedSettings);
		if (srcTexts.Length == 0)
			return Array.Empty<string>();

		var results = new string[srcTexts.Length];
		var batchSize = isQwenMt ? QwenMtMaxBatchSize : MaxBatchSize;
		var perRequestGate = CreatePerRequestGate();

		try
		{
			await Task.WhenAll(Enumerable.Range(0, (srcTexts.Length + batchSize - 1) / batchSize)
				.Select(async batchIndex =>
				{
					var offset = batchIndex * batchSize;
					var batch = srcTexts.Skip(offset).Take(batchSize).ToArray();
					// The per-request gate is taken before the instance semaphore, and they are
					// released in reverse order by the nested finally blocks.
					if (perRequestGate is not null)
						await perRequestGate.WaitAsync().ConfigureAwait(false);
					try
					{
						await batchConcurrency.WaitAsync().ConfigureAwait(false);
						try
						{
							var translated = await TranslateBatchWithRetryAsync(batch)
								.ConfigureAwait(false);
							// The copied length equals the batch length:
							// TranslateBatchWithRetryAsync returns either a checked same-length
							// result or a new array of that length.
							Array.Copy(translated, 0, results, offset, translated.Length);
						}
						finally
						{
							batchConcurrency.Release();
						}
					}
					finally
					{
						perRequestGate?.Release();
					}
				})
				.ToArray()).ConfigureAwait(false);
			return results;
		}
		finally
		{
			// Disposed only after Task.WhenAll finishes, so no batch is still waiting on the gate.
			perRequestGate?.Dispose();
		}
	}

	/// <summary>
	/// Runs inside a governance logical scope. Contract, quality and retryable server failures of a
	/// single sub-batch leave that slice empty, while any other failure cancels the siblings and
	/// propagates.
	/// </summary>
	private async Task<string[]> TranslateGovernedCoreAsync(
		TextInfo[] srcTexts,
		LLMNetworkGovernance.LogicalRequestScope scope,
		CancellationToken cancellationToken)
	{
		var results = new string[srcTexts.Length];
		// Slots start empty rather than null, so failed batches yield empty strings and the blank
		// check below sees them as untranslated.
		Array.Fill(results, string.Empty);
		var batchSize = isQwenMt ? QwenMtMaxBatchSize : MaxBatchSize;
		var batchCount = (srcTexts.Length + batchSize - 1) / batchSize;
		var recoverableFailureSync = new object();
		ExceptionDispatchInfo? representativeRecoverableFailure = null;
		// A higher priority always wins; batch index is only a deterministic final tie-breaker.
		var representativeFailurePriority = -1;
		// Starts above any real index, so the first recorded failure always wins a tie.
		var representativeFailureBatchIndex = int.MaxValue;
		// A terminal logical failure releases unfinished siblings for prompt cleanup.
		using var batchCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// Each batch waits and sends with this linked token, so cancelling it stops siblings that
		// have not finished.
		var batchToken = batchCancellation.Token;
		using var perRequestGate = CreatePerRequestGate();

		// Keeps a single failure to rethrow if nothing succeeds. For example, if batch 3 fails
		// with priority 1 and then batch 1 with priority 2, batch 1 is kept, and a later
		// priority-1 failure in batch 0 does not replace it.
		void RecordRecoverableBatchFailure(Exception error, int batchIndex, int priority)
		{
			lock (recoverableFailureSync)
			{
				if (priority > representativeFailurePriority ||
					(priority == representativeFailurePriority && batchIndex < representativeFailureBatchIndex))
				{
					// Capturing the exception keeps its original stack trace for the later Throw.
					representativeRecoverableFailure = ExceptionDispatchInfo.Capture(error);
					representativeFailurePriority = priority;
					representativeFailureBatchIndex = batchIndex;
				}
			}
		}

		async Task TranslateBatchAsync(int batchIndex)
		{
			var offset = batchIndex * batchSize;
			var batch = srcTexts.Skip(offset).Take(batchSize).ToArray();
			try
			{
				if (perRequestGate is not null)
					await perRequestGate.WaitAsync(batchToken).ConfigureAwait(false);
				try
				{
					await batchConcurrency.WaitAsync(batchToken).ConfigureAwait(false);
					try
					{
						var translated = await TranslateBatchGovernedAsync(
							batch,
							batchIndex,
							scope,
							batchToken).ConfigureAwait(false);
						Array.Copy(translated, 0, results, offset, translated.Length);
					}
					finally
					{
						batchConcurrency.Release();
					}
				}
				finally
				{
					perRequestGate?.Release();
				}
			}
			catch (Exception error) when (error is JsonException or InvalidDataException)
			{
				// Contract and quality failures are recoverable. The batch's slots stay empty and
				// its siblings carry on.
				RecordRecoverableBatchFailure(error, batchIndex, priority: 1);
				// Errors marked as semantic rejections count as QualityRejected. Plain malformed
				// or missing output counts as ContractViolation.
				scope.RecordSubBatchFailure(batchIndex, LLMTranslationSemanticRejectionMetadata.IsMarked(error)
					? OnlineTranslationErrorClass.QualityRejected
					: OnlineTranslationErrorClass.ContractViolation);
				logger.LogWarning(
					error,
					"LLM sub-batch response remained untrustworthy after bounded compensation; preserving source text and continuing sibling batches. Batch={Batch}, Items={Items}",
					batchIndex,
					batch.Length);
			}
			catch (Exception error)
			{
				// The scope decides whether the error counts as a retryable server failure. If it
				// does not, the error cancels the siblings and ends the logical request.
				if (!scope.TryRecordRetryableServerSubBatchFailure(batchIndex, error))
				{
					// Non-retryable failures cancel unfinished sibling batches.
					batchCancellation.Cancel();
					throw;
				}

				RecordRecoverableBatchFailure(error, batchIndex, priority: 2);
				logger.LogWarning(
					error,
					"LLM sub-batch exhausted retryable provider-server attempts; preserving sibling results and leaving failed slots empty. Batch={Batch}, Items={Items}",
					batchIndex,
					batch.Length);
			}
		}

		// Batch 0 runs alone first. If it throws a non-recoverable error, no other batch starts.
		// The input is never empty here, so batchCount is at least 1 and Range(1, batchCount - 1)
		// is valid.
		await TranslateBatchAsync(0).ConfigureAwait(false);
		await Task.WhenAll(Enumerable.Range(1, batchCount - 1)
			.Select(TranslateBatchAsync)
			.ToArray()).ConfigureAwait(false);

		// When every slot is blank, the kept recoverable failure is rethrown. If there is none, an
		// InvalidDataException reports that nothing was trustworthy.
		if (!results.Any(value => !string.IsNullOrWhiteSpace(value)))
		{
			representativeRecoverableFailure?.Throw();
			throw new InvalidDataException("The logical translation request contained no trustworthy result.");
		}

		return results;
	}

	/// <summary>
	/// Translates one physical batch: an initial round, then at most one compensation round
	/// covering only the items that were not accepted.
	/// </summary>
	private async Task<string[]> TranslateBatchGovernedAsync(
		TextInfo[] srcTexts,
		int batchIndex,
		LLMNetworkGovernance.LogicalRequestScope scope,
		CancellationToken cancellationToken)
	{
		// A single item that content inspection already rejected fails at once as a contract
		// error, with no network call.
		if (isQwenMt && srcTexts.Length == 1 &&
			qwenMtRejectedInputs.ContainsKey(srcTexts[0].SourceText))
		{
			throw new InvalidDataException("Qwen-MT content inspection previously rejected this translation item.");
		}

		// A null entry means the item has no trusted translation yet. Entries accepted in the
		// first round are never overwritten.
		var accepted = new string?[srcTexts.Length];
		Exception? contractError = null;
		var budgetExhausted = false;
		// One diagnostic group id connects the initial and compensation rounds.
		var providerDiagnosticGroupId = TryCreateProviderDiagnosticGroupId();
		// Null unless provider diagnostics are enabled, in which case the round's network attempts
		// and validations are logged under the group id.
		var firstDiagnostics = CreateProviderRoundDiagnostics(
			srcTexts,
			"Initial",
			providerDiagnosticGroupId,
			originalItems: null);
		string[] partial;
		try
		{
			// Only the first round uses the reserved first attempt of the governance scope.
			partial = await RequestAndCollectAsync(
				srcTexts,
				scope,
				cancellationToken,
				useReservedFirstAttempt: true,
				requireOutputCorrection: false,
				diagnostics: firstDiagnostics).ConfigureAwait(false);
		}
		catch (LLMAttemptBudgetExhaustedException)
		{
			// Treated as an all-missing round. The flag later suppresses the "no trustworthy item"
			// exception.
			budgetExhausted = true;
			partial = new string[srcTexts.Length];
		}
		catch (Exception error) when (error is JsonException or InvalidDataException)
		{
			// malformed/missing JSON means the whole wire response had no
			// trustworthy items; genuine alignment is judged per item below
			contractError = error;
			// The whole wire response was unusable, so every item becomes missing. The error is
			// kept in case the compensation round cannot clear it.
			partial = new string[srcTexts.Length];
		}

		// Retry only items whose result is missing, blank, or rejected.
		var unmatched = MergeAccepted(
			accepted,
			srcTexts,
			partial,
			offsetMap: null,
			firstDiagnostics,
			out var lastRejectReason,
			out var partialFailureClass);
		// One compensation round at most, whatever the number of items still unmatched.
		if (unmatched.Count > 0)
		{
			// unmatched maps retry positions back to batch slots. For example, if items 2 and 5 of
			// 8 were rejected, unmatched is [2, 5] and retried[0] lands in accepted[2].
			var retrySources = unmatched.Select(index => srcTexts[index]).ToArray();
			var retryDiagnostics = CreateProviderRoundDiagnostics(
				retrySources,
				"Compensation",
				providerDiagnosticGroupId,
				unmatched);
			try
			{
				// A short pause before compensation that still honours cancellation.
				await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
				var retried = await RequestAndCollectAsync(
					retrySources,
					scope,
					cancellationToken,
					useReservedFirstAttempt: false,
					requireOutputCorrection: true,
					diagnostics: retryDiagnostics).ConfigureAwait(false);
				// The returned list is ignored. Anything still unmatched stays null in accepted
				// and becomes empty below.
				MergeAccepted(
					accepted,
					retrySources,
					retried,
					unmatched,
					retryDiagnostics,
					out var retryReason,
					out var retryFailureClass);
				if (!string.IsNullOrEmpty(retryReason))
					lastRejectReason = retryReason;
				partialFailureClass = CombinePartialFailureClass(partialFailureClass, retryFailureClass);
				// A compensation call that completes clears the first round's wire error. The
				// outcome of each item is judged from accepted instead.
				contractError = null;
			}
			catch (LLMAttemptBudgetExhaustedException)
			{
				budgetExhausted = true;
				logger.LogDebug(
					"LLM compensation budget exhausted; keeping first-round results. Unmatched={Unmatched}",
					unmatched.Count);
			}
			catch (Exception error) when (error is JsonException or InvalidDataException)
			{
				// Keeps the first-round error when there was one, because it is the earlier wire
				// failure.
				contractError ??= error;
				logger.LogWarning(
					error,
					"LLM retry for unmatched items was semantically invalid; keeping first-round results. Unmatched={Unmatched}",
					unmatched.Count);
			}
		}

		// Throws only when nothing was accepted and the attempt budget was not what stopped the
		// rounds. A stored wire error comes first, then a semantic rejection with the last
		// validator reason, then a generic contract error.
		if (!accepted.Any(value => value is not null) && !budgetExhausted)
		{
			// LLM quality failures stay explicit after bounded recovery while
			// transport/provider errors propagate without rewriting status.
			throw contractError ?? (
				string.IsNullOrEmpty(lastRejectReason)
					? new InvalidDataException(
						$"The translation response contained no trustworthy item after {MaxBatchAttempts} attempts. Items={srcTexts.Length}")
					: LLMTranslationSemanticRejectionMetadata.Create(
						$"{lastRejectReason} Items={srcTexts.Length}"));
		}

		// Remaining rejects (or a budget-cut attempt) become empty values.
		var results = new string[srcTexts.Length];
		// Any empty slot marks this sub-batch as partially failed for governance.
		var hasFailedSlot = false;
		for (var index = 0; index < results.Length; index++)
		{
			if (accepted[index] is { } value)
				results[index] = value;
			else
			{
				results[index] = string.Empty;
				hasFailedSlot = true;
			}
		}

		// Records the combined class from both rounds, defaulting to ContractViolation when no
		// class was recorded.
		if (hasFailedSlot)
			scope.RecordSubBatchFailure(
				batchIndex,
				partialFailureClass ?? OnlineTranslationErrorClass.ContractViolation);
		return results;
	}

	/// <summary>
	/// Sends Qwen-MT and generic providers down different request paths but returns one array per
	/// source item in both cases.
	/// </summary>
	private async Task<string[]> RequestAndCollectAsync(
		TextInfo[] srcTexts,
		LLMNetworkGovernance.LogicalRequestScope scope,
		CancellationToken cancellationToken,
		bool useReservedFirstAttempt,
		bool requireOutputCorrection,
		ProviderRoundDiagnostics? diagnostics)
	{
		if (!isQwenMt)
			return await ExecuteGovernedProviderAttemptAsync(
				srcTexts,
				scope,
				cancellationToken,
				useReservedFirstAttempt,
				requireOutputCorrection,
				diagnostics).ConfigureAwait(false);

		var result = await TranslateFromQwenMtGovernedAsync(
			srcTexts,
			scope,
			cancellationToken,
			useReservedFirstAttempt,
			requireOutputCorrection).ConfigureAwait(false);
		// A Qwen-MT result of the wrong length becomes an array of nulls, so MergeAccepted treats
		// every item as missing instead of misaligning them.
		return result.Length == srcTexts.Length ? result.ToArray() : new string[srcTexts.Length];
	}

	/// <summary>
	/// Accepts individually trustworthy items and returns the target indexes
	/// that still need another attempt (missing, blank, rejected).
	/// </summary>
	private List<int> MergeAccepted(
		string?[] accepted,
		TextInfo[] roundSources,
		string[]? candidates,
		IReadOnlyList<int>? offsetMap,
		ProviderRoundDiagnostics? diagnostics,
		out string? lastRejectReason,
		out OnlineTranslationErrorClass? failureClass)
	{
		lastRejectReason = null;
		failureClass = null;
		var unmatched = new List<int>();
		// Each round item is judged on its own. A failure adds only that item's target index, so
		// valid siblings in the same response are still accepted.
		for (var roundIndex = 0; roundIndex < roundSources.Length; roundIndex++)
		{
			// In the compensation round, offsetMap turns the retry position into the original
			// batch slot.
			var targetIndex = offsetMap is null ? roundIndex : offsetMap[roundIndex];
			// If candidates is null or shorter than the round, the missing positions count as
			// absent items.
			var candidate = roundIndex < (candidates?.Length ?? 0) ? candidates![roundIndex] : null;
			if (candidate is null || string.IsNullOrWhiteSpace(candidate))
			{
				diagnostics?.LogValidation(
					roundIndex,
					targetIndex,
					candidate,
					candidate is null ? "Missing" : "Empty",
					candidate is null ? "MissingCandidate" : "EmptyText");
				failureClass = CombinePartialFailureClass(
					failureClass,
					OnlineTranslationErrorClass.ContractViolation);
				unmatched.Add(targetIndex);
				continue;
			}

			// Qwen-MT output is checked with the per-item validator. Generic providers use the
			// generic variant, and each can give a reject reason.
			var trusted = isQwenMt
				? TranslationTargetLanguageValidator.TryValidateItem(
					targetLanguageCode,
					roundSources[roundIndex].SourceText,
					candidate,
					out var rejectReason)
				: TranslationTargetLanguageValidator.TryValidateGenericItem(
					targetLanguageCode,
					roundSources[roundIndex].SourceText,
					candidate,
					out rejectReason);
			if (!trusted)
			{
				logger.LogDebug(
					"LLM translation item rejected. Item={Item}, Reason={Reason}",
					targetIndex,
					rejectReason);
				lastRejectReason = rejectReason;
				diagnostics?.LogValidation(
					roundIndex,
					targetIndex,
					candidate,
					"Rejected",
					ProviderRoundDiagnostics.ClassifyValidationReason(rejectReason));
				failureClass = CombinePartialFailureClass(
					failureClass,
					OnlineTranslationErrorClass.QualityRejected);
				unmatched.Add(targetIndex);
				continue;
			}

			// Written only on success, so a slot accepted in an earlier round stays accepted.
			accepted[targetIndex] = candidate;
			diagnostics?.LogValidation(roundIndex, targetIndex, candidate, "Accepted", "None");
		}

		diagnostics?.LogValidationSummary(
			roundSources.Length - unmatched.Count,
			unmatched.Count);
		return unmatched;
	}

	/// <summary>
	/// ContractViolation dominates, and otherwise the first non-null class is kept. For example,
	/// QualityRejected with ContractViolation gives ContractViolation, and null with
	/// QualityRejected gives QualityRejected.
	/// </summary>
	private static OnlineTranslationErrorClass? CombinePartialFailureClass(
		OnlineTranslationErrorClass? current,
		OnlineTranslationErrorClass? candidate)
	{
		if (current == OnlineTranslationErrorClass.ContractViolation ||
			candidate == OnlineTranslationErrorClass.ContractViolation)
		{
			return OnlineTranslationErrorClass.ContractViolation;
		}

		return current ?? candidate;
	}

	private Task<string[]> ExecuteGovernedProviderAttemptAsync(
		TextInfo[] srcTexts,
		LLMNetworkGovernance.LogicalRequestScope scope,
		CancellationToken cancellationToken,
		bool useReservedFirstAttempt,
		bool requireOutputCorrection,
		ProviderRoundDiagnostics? diagnostics)
	{
		// The prompt and ids are built once per round, outside the retry callback, so every
		// governed retry in the round resends the same ids the parser expects.
		var system = BuildSystem(srcTexts, requireOutputCorrection);
		var requestIds = CreateGenericRequestIds(srcTexts.Length);
		return scope.ExecuteAsync(
			async attemptCancellation =>
			{
				// Each retry that the scope runs increments the diagnostic attempt counter and
				// logs the request items again.
				var providerDiagnosticAttempt = diagnostics?.BeginNetworkAttempt() ?? 0;
				// Strict schema for OpenAI without a custom endpoint, JSON-object mode when the
				// profile supports it, and assistant-prefill otherwise.
				return isOpenAi
					? await TranslateFromOpenAi(
						system,
						srcTexts,
						requestIds,
						attemptCancellation,
						diagnostics,
						providerDiagnosticAttempt).ConfigureAwait(false)
					: supportsJsonObject
						? await TranslateFromJsonObject(
							system,
							srcTexts,
							requestIds,
							attemptCancellation,
							diagnostics,
							providerDiagnosticAttempt).ConfigureAwait(false)
						: await TranslateFromPrefill(
							system,
							srcTexts,
							requestIds,
							attemptCancellation,
							diagnostics,
							providerDiagnosticAttempt).ConfigureAwait(false);
			},
			cancellationToken,
			useReservedFirstAttempt);
	}

	/// <summary>
	/// Sends the whole Qwen-MT batch as one marker payload. It falls back to per-item requests when
	/// markers are lost, and splits the batch when content inspection rejects it.
	/// </summary>
	private async Task<string[]> TranslateFromQwenMtGovernedAsync(
		TextInfo[] srcs,
		LLMNetworkGovernance.LogicalRequestScope scope,
		CancellationToken cancellationToken,
		bool useReservedFirstAttempt,
		bool requireOutputCorrection)
	{
		// A single input that was already rejected returns empty, and MergeAccepted then counts it
		// as missing.
		if (srcs.Length == 1 && qwenMtRejectedInputs.ContainsKey(srcs[0].SourceText))
			return [string.Empty];

		try
		{
			var text = await TranslateQwenMtTextGovernedAsync(
				SerializeQwenMtInputs(srcs),
				scope,
				cancellationToken,
				useReservedFirstAttempt,
				requireOutputCorrection)
				.ConfigureAwait(false);
			// Returns null unless exactly one segment per item comes back, each with a distinct
			// marker index.
			var translated = TryParseQwenMtBatchResponse(text, srcs.Length);
			if (translated is not null)
				return translated;
			// A single item needs no markers, so the whole reply is used.
			if (srcs.Length == 1)
				return [text.Trim()];

			logger.LogWarning(
				"Qwen-MT response omitted one or more markers; falling back to single-item requests. Items={Items}",
				srcs.Length);
			var results = new string[srcs.Length];
			for (var index = 0; index < srcs.Length; index++)
			{
				// Each fallback request uses its own scope attempt, never the reserved first
				// attempt.
				var single = await TranslateQwenMtTextGovernedAsync(
					srcs[index].SourceText,
					scope,
					cancellationToken,
					useReservedFirstAttempt: false,
					requireOutputCorrection).ConfigureAwait(false);
				results[index] = single.Trim();
			}
			return results;
		}
		catch (QwenMtContentInspectionException) when (srcs.Length > 1)
		{
			// Halves the batch and recurses. For example, a rejected 2-item batch becomes two
			// 1-item requests, and only the item that is rejected again is recorded and left
			// empty.
			var middle = srcs.Length / 2;
			string[] left = await TranslateFromQwenMtGovernedAsync(
				srcs[..middle],
				scope,
				cancellationToken,
				useReservedFirstAttempt: false,
				requireOutputCorrection).ConfigureAwait(false);
			string[] right = await TranslateFromQwenMtGovernedAsync(
				srcs[middle..],
				scope,
				cancellationToken,
				useReservedFirstAttempt: false,
				requireOutputCorrection).ConfigureAwait(false);
			return [.. left, .. right];
		}
		catch (QwenMtContentInspectionException)
		{
			// Remembered by exact source text, so later batches skip this item before sending.
			qwenMtRejectedInputs.TryAdd(srcs[0].SourceText, 0);
			logger.LogWarning(
				"Qwen-MT content inspection rejected one translation item; preserving sibling results and marking this item untrustworthy.");
			return [string.Empty];
		}
	}

	/// <summary>
	/// The scope retries only the send. The response is parsed after the payload returns, so a
	/// malformed body throws JsonException or InvalidDataException to the caller without another
	/// send.
	/// </summary>
	private async Task<string> TranslateQwenMtTextGovernedAsync(
		string text,
		LLMNetworkGovernance.LogicalRequestScope scope,
		CancellationToken cancellationToken,
		bool useReservedFirstAttempt,
		bool requireOutputCorrection)
	{
		var payload = await scope.ExecuteAsync(
			attemptCancellation => SendQwenMtRequestOnceAsync(
				text,
				attemptCancellation,
				requireOutputCorrection),
			cancellationToken,
			useReservedFirstAttempt).ConfigureAwait(false);
		var response = JsonSerializer.Deserialize<QwenMtResponse>(
			payload,
			httpJsonOptions) ?? throw new JsonException("Qwen-MT response was empty or invalid JSON.");
		var content = response.Choices?.FirstOrDefault()?.Message?.Content;
		if (string.IsNullOrWhiteSpace(content))
			throw new InvalidDataException("Qwen-MT response did not contain non-empty choices[0].message.content.");
		return content;
	}

	/// <summary>
	/// Scheme and authority only, so endpoints on the same host share one circuit whatever their
	/// paths. With no endpoint, the OpenAI host is used.
	/// </summary>
	private string GetCircuitKey()
	{
		var endpointKey = Endpoint?.GetLeftPart(UriPartial.Authority) ?? "https://api.openai.com";
		return $"{provider}|{endpointKey}";
	}

	/// <summary>
	/// The legacy attempt loop. Contract errors and transient provider failures are retried once.
	/// After the last attempt, a contract error returns an array of nulls instead of throwing.
	/// </summary>
	private async ValueTask<string[]> TranslateBatchWithRetryAsync(TextInfo[] srcTexts)
	{
		Exception? lastError = null;
		for (var attempt = 1; attempt <= MaxBatchAttempts; attempt++)
		{
			try
			{
				// Only an InvalidDataException, such as a length mismatch or a validator failure,
				// adds the correction instruction. A JsonException retries with the normal prompt.
				var strictOutputRetry = lastError is InvalidDataException;
				var system = BuildSystem(srcTexts, requireOutputCorrection: strictOutputRetry);
				string[] translated;
				// The Qwen-MT path ignores the system prompt, because Qwen-MT requests carry only
				// the marker text and translation options.
				if (isQwenMt)
					translated = await TranslateFromQwenMtAsync(srcTexts).ConfigureAwait(false);
				else if (isOpenAi)
					translated = await TranslateFromOpenAi(system, srcTexts).ConfigureAwait(false);
				else
				{
					translated = supportsJsonObject
						? await TranslateFromJsonObject(system, srcTexts).ConfigureAwait(false)
						: await TranslateFromPrefill(system, srcTexts).ConfigureAwait(false);
				}

				// Unlike the governed path, a length mismatch fails the whole batch rather than
				// single items.
				if (translated.Length != srcTexts.Length)
				{
					throw new InvalidDataException(
						$"{nameof(TranslateAsync)} returns an unsupported result. ({translated.Length} != {srcTexts.Length})");
				}

				// Validates the whole batch against the target language at once. Unlike
				// MergeAccepted, nothing is accepted item by item.
				TranslationTargetLanguageValidator.Validate(
					targetLanguageCode,
					srcTexts.Select(text => text.SourceText).ToArray(),
					translated);
				return translated;
			}
			catch (Exception error) when (error is JsonException or InvalidDataException &&
				attempt < MaxBatchAttempts)
			{
				lastError = error;
				logger.LogInformation(error, "LLM response invalid, retrying...");
			}
			catch (Exception error) when (IsTransientProviderFailure(error) && attempt < MaxBatchAttempts)
			{
				lastError = error;
				// Backs off 500 ms after attempt 1 and 1000 ms after attempt 2, doubling with each
				// attempt.
				var delay = GetBatchRetryDelay(error, attempt);
				logger.LogWarning(
					error,
					"LLM provider request failed transiently; backing off {DelayMs}ms before retrying. Attempt={Attempt}",
					delay.TotalMilliseconds,
					attempt);
				await Task.Delay(delay).ConfigureAwait(false);
			}
			catch (Exception error) when (error is JsonException or InvalidDataException)
			{
				// The last attempt failed on contract grounds. The batch's slots come back as null
				// entries, and the caller copies them into results.
				lastError = error;
				return new string[srcTexts.Length];
			}
		}
		throw lastError!;
	}

	/// <summary>
	/// Only 429 and 502 to 504 count as transient. Statuses 500 and 501 do not.
	/// </summary>
	private static bool IsTransientProviderFailure(Exception error)
	{
		if (error is ClientResultException { Status: 429 or >= 502 and <= 504 })
			return true;
		if (error is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests or >= HttpStatusCode.BadGateway and <= HttpStatusCode.GatewayTimeout })
			return true;
		return false;
	}

	/// <summary>
	/// 500 ms times two to the power attempt − 1, with the exponent capped at 4. That gives 500,
	/// 1000, 2000, 4000 and then 8000 ms for attempt 5 and above.
	/// </summary>
	private static TimeSpan GetBatchRetryDelay(Exception error, int attempt)
	{
		if (!IsTransientProviderFailure(error))
			return TimeSpan.FromMilliseconds(250);
		return TimeSpan.FromMilliseconds(500 * (1 << Math.Clamp(attempt - 1, 0, 4)));
	}

	/// <summary>
	/// Exposes the normal prompt, without the correction text, to internal callers.
	/// </summary>
	internal string BuildSystem(TextInfo[] srcTexts) => BuildSystem(srcTexts, requireOutputCorrection: false);

	private string BuildSystem(TextInfo[] srcTexts, bool requireOutputCorrection)
	{
		// Keeps only glossary terms that occur in the batch's source text. string.Contains
		// compares ordinally, so the match is case-sensitive.
		var batchGlossary = glossary
			.Where(kv => srcTexts.Any(s => s.SourceText.Contains(kv.Key)))
			.ToArray();
		var batchKeepTerms = keepAsIsTerms
			.Where(c => srcTexts.Any(s => s.SourceText.Contains(c)))
			.ToArray();

		var supplements = new StringBuilder();
		if (batchGlossary.Length > 0)
			supplements.AppendLine(
				$"""
				Use the following glossary for consistent terminology:
				<glossary>
				{string.Join(Environment.NewLine, batchGlossary.Select(kv => $"<term>{kv.Key}</term><translation>{kv.Value}</translation>"))}
				</glossary>

				""");
		if (batchKeepTerms.Length > 0)
			supplements.AppendLine(
				$"""
				If any of the following terms appear in the text, keep them exactly as-is and do NOT translate them:
				<keep-as-is>
				{string.Join(Environment.NewLine, batchKeepTerms)}
				</keep-as-is>

				""");

		// The order is fixed: base rules, registered background, glossary and keep-as-is
		// supplements, user context, then the output contract. Null parts become empty lines.
		var system = string.Join(Environment.NewLine, preSystem, context, supplements.ToString(), userContext, postSystem);
		// The correction text comes after the output contract, so it is the last thing the model
		// reads.
		return requireOutputCorrection ? system + OutputCorrectionInstruction : system;
	}

	/// <summary>
	/// The legacy Qwen-MT batch path. It makes the same marker request with per-item fallback as
	/// the governed version, but has no inspection split.
	/// </summary>
	private async ValueTask<string[]> TranslateFromQwenMtAsync(TextInfo[] srcs)
	{
		var responseText = await TranslateQwenMtTextAsync(SerializeQwenMtInputs(srcs)).ConfigureAwait(false);
		var translated = TryParseQwenMtBatchResponse(responseText, srcs.Length);
		if (translated is not null)
			return translated;
		if (srcs.Length == 1)
			return new[] { responseText.Trim() };

		logger.LogWarning(
			"Qwen-MT response omitted one or more markers; falling back to single-item requests. Items={Items}, Response={Response}",
			srcs.Length,
			responseText);

		var results = new string[srcs.Length];
		for (var i = 0; i < srcs.Length; i++)
		{
			var single = await TranslateQwenMtTextAsync(srcs[i].SourceText).ConfigureAwait(false);
			results[i] = single.Trim();
		}

		return results;
	}

	private async ValueTask<string> TranslateQwenMtTextAsync(string text)
	{
		HttpRequestException? lastError = null;
		// The gate stays held through the retry delay, so a backing-off request keeps one of the
		// two process-wide slots.
		for (var attempt = 1; attempt <= QwenMtMaxRequestAttempts; attempt++)
		{
			// The gate keeps this process's request rate bounded across concurrent batches.
			await qwenMtRequestGate.WaitAsync().ConfigureAwait(false);
			try
			{
				// Reserves the next start slot. The delay is awaited while the gate is held.
				var delay = GetQwenMtThrottleDelay();
				if (delay > TimeSpan.Zero)
					await Task.Delay(delay).ConfigureAwait(false);

				var (statusCode, reason, responseBody, retryAfter) = await SendQwenMtRequestAsync(text).ConfigureAwait(false);
				var statusCodeValue = (int)statusCode;
				if (statusCodeValue >= 200 && statusCodeValue <= 299)
				{
					var response = JsonSerializer.Deserialize<QwenMtResponse>(responseBody, httpJsonOptions)
						?? throw new JsonException("Qwen-MT response was empty or invalid JSON.");
					var content = response.Choices?.FirstOrDefault()?.Message?.Content;
					if (string.IsNullOrWhiteSpace(content))
						throw new InvalidDataException("Qwen-MT response did not contain non-empty choices[0].message.content.");
					return content;
				}

				// A content-inspection 400 is never retried and propagates at once.
				if (IsQwenMtContentInspectionFailure(statusCode, responseBody))
					throw new QwenMtContentInspectionException();

				lastError = new HttpRequestException(
					$"Qwen-MT request failed. HTTP {(int)statusCode} {reason}: {responseBody}",
					inner: null,
					statusCode: statusCode);
				// Non-transient statuses throw at once. Transient ones throw after the fifth
				// attempt.
				if (!IsTransientHttpStatus(statusCode) || attempt == QwenMtMaxRequestAttempts)
					throw lastError;
				// A server Retry-After value takes priority over the fixed 2/4/8/16/30 second
				// schedule.
				delay = retryAfter ?? GetQwenMtRetryDelay(attempt);
				logger.LogWarning(lastError, "Qwen-MT request failed transiently; backing off. Attempt={Attempt}, Status={Status}, DelayMs={DelayMs}", attempt, (int)statusCode, delay.TotalMilliseconds);
				await Task.Delay(delay).ConfigureAwait(false);
			}
			finally
			{
				qwenMtRequestGate.Release();
			}
		}

		throw lastError ?? new HttpRequestException("Qwen-MT request failed.");
	}

	/// <summary>
	/// Counts as an inspection failure only when the status is 400 and the JSON body has error.code
	/// or error.type equal to "data_inspection_failed". A body that is not JSON yields false.
	/// </summary>
	private static bool IsQwenMtContentInspectionFailure(
		HttpStatusCode statusCode,
		string responseBody)
	{
		if (statusCode != HttpStatusCode.BadRequest || string.IsNullOrWhiteSpace(responseBody))
			return false;

		try
		{
			using var document = JsonDocument.Parse(responseBody);
			if (!document.RootElement.TryGetProperty("error", out var error))
				return false;

			return HasInspectionFailureValue(error, "code") ||
				HasInspectionFailureValue(error, "type");
		}
		catch (JsonException)
		{
			return false;
		}

		static bool HasInspectionFailureValue(JsonElement error, string propertyName) =>
			error.TryGetProperty(propertyName, out var value) &&
			value.ValueKind == JsonValueKind.String &&
			value.ValueEquals("data_inspection_failed");
	}

	private static bool IsTransientHttpStatus(HttpStatusCode statusCode) => statusCode switch
	{
		HttpStatusCode.TooManyRequests => true,
		>= HttpStatusCode.BadGateway and <= HttpStatusCode.GatewayTimeout => true,
		_ => false,
	};

	/// <summary>
	/// One governed send. Non-success statuses become LLMProviderException with status, body and
	/// Retry-After, so the governance scope can decide whether to retry.
	/// </summary>
	private async Task<string> SendQwenMtRequestOnceAsync(
		string text,
		CancellationToken cancellationToken,
		bool requireOutputCorrection)
	{
		// Waiting for the gate and for the throttle delay both stop on cancellation.
		await qwenMtRequestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var delay = GetQwenMtThrottleDelay();
			if (delay > TimeSpan.Zero)
				await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

			var (statusCode, reason, responseBody, retryAfter) = await SendQwenMtRequestAsync(
				text,
				cancellationToken,
				requireOutputCorrection).ConfigureAwait(false);
			var statusCodeValue = (int)statusCode;
			if (statusCodeValue >= 200 && statusCodeValue <= 299)
				return responseBody;

			if (IsQwenMtContentInspectionFailure(statusCode, responseBody))
				throw new QwenMtContentInspectionException();

			throw new LLMProviderException(statusCode, responseBody, retryAfter);
		}
		finally
		{
			qwenMtRequestGate.Release();
		}
	}

	/// <summary>
	/// Legacy send with no cancellation. The response is read in full before it returns.
	/// </summary>
	private async ValueTask<(HttpStatusCode StatusCode, string? Reason, string Body, TimeSpan? RetryAfter)> SendQwenMtRequestAsync(string text)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, GetChatCompletionsUri());
		request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");
		var payload = new QwenMtRequest(
			Model: model,
			Messages: [new QwenMtMessage(Role: "user", Content: text)],
			TranslationOptions: new QwenMtTranslationOptions(SourceLang: sourceLang, TargetLang: targetLang));
		request.Content = new StringContent(JsonSerializer.Serialize(payload, httpJsonOptions), Encoding.UTF8, "application/json");

		using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
		var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
		return (response.StatusCode, response.ReasonPhrase, responseBody, GetRetryAfter(response));
	}

	private async ValueTask<(HttpStatusCode StatusCode, string? Reason, string Body, TimeSpan? RetryAfter)>
		SendQwenMtRequestAsync(
			string text,
			CancellationToken cancellationToken,
			bool requireOutputCorrection)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, GetChatCompletionsUri());
		request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");
		var payload = new QwenMtRequest(
			Model: model,
			Messages: [new QwenMtMessage(Role: "user", Content: text)],
			TranslationOptions: new QwenMtTranslationOptions(
				SourceLang: sourceLang,
				TargetLang: targetLang,
				Domains: requireOutputCorrection ? QwenMtOutputCorrectionDomain : null));
		request.Content = new StringContent(
			JsonSerializer.Serialize(payload, httpJsonOptions),
			Encoding.UTF8,
			"application/json");

		// Returns once the headers arrive. The body is then read with the same token, so a stalled
		// body can be cancelled.
		using var response = await httpClient.SendAsync(
			request,
			HttpCompletionOption.ResponseHeadersRead,
			cancellationToken).ConfigureAwait(false);
		var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		return (response.StatusCode, response.ReasonPhrase, responseBody, GetRetryAfter(response));
	}

	/// <summary>
	/// Prefers a positive delta and then a future date. The raw header is read only when neither
	/// typed form is usable. A zero or past value gives null, so the caller's own schedule applies.
	/// </summary>
	private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
	{
		if (response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
			return delta;

		if (response.Headers.RetryAfter?.Date is { } date)
		{
			var value = date - DateTimeOffset.UtcNow;
			return value > TimeSpan.Zero ? value : null;
		}

		if (response.Headers.TryGetValues("Retry-After", out var values) &&
			values.FirstOrDefault() is { } rawValue)
		{
			var normalized = rawValue.Trim();
			// Delay-seconds is unbounded; clamp absurd but strictly numeric values.
			if (ulong.TryParse(
				normalized,
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out var seconds))
			{
				// TimeSpan.MaxValue in whole seconds, about 922,337,203,685. Larger values clamp
				// to TimeSpan.MaxValue instead of overflowing.
				var maximumSeconds = (ulong)(TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond);
				return seconds == 0
					? null
					: seconds > maximumSeconds
						? TimeSpan.MaxValue
						: TimeSpan.FromTicks(checked((long)seconds * TimeSpan.TicksPerSecond));
			}

			// An all-digit, nonzero value that is too long for ulong, such as twenty nines, also
			// clamps to TimeSpan.MaxValue.
			if (normalized.Length > 0 &&
				normalized.All(static character => character is >= '0' and <= '9') &&
				normalized.Any(static character => character != '0'))
				return TimeSpan.MaxValue;
		}

		return null;
	}

	private static TimeSpan GetQwenMtRetryDelay(int attempt) => attempt switch
	{
		1 => TimeSpan.FromSeconds(2),
		2 => TimeSpan.FromSeconds(4),
		3 => TimeSpan.FromSeconds(8),
		4 => TimeSpan.FromSeconds(16),
		_ => TimeSpan.FromSeconds(30),
	};

	/// <summary>
	/// Reserves the next global start slot synchronously. Awaiting after the
	/// lock prevents a batch from blocking the rest of the process.
	/// </summary>
	private static TimeSpan GetQwenMtThrottleDelay()
	{
		// Reserves start slots 250 ms apart. For example, a call at t=0 waits 0 and sets next to
		// 250 ms, a call at 10 ms waits 240 ms and sets next to 500 ms, and a call at 20 ms waits
		// 480 ms.
		lock (qwenMtThrottleLock)
		{
			var now = DateTime.UtcNow;
			var delay = qwenMtNextRequestUtc > now ? qwenMtNextRequestUtc - now : TimeSpan.Zero;
			qwenMtNextRequestUtc = now + delay + QwenMtMinRequestInterval;
			return delay;
		}
	}

	internal int PerRequestBatchLanesForTesting => perRequestBatchLanes;

	internal int InstanceTotalLanesForTesting => instanceTotalLanes;

	/// <summary>
	/// A literal that matches the initial count of qwenMtRequestGate.
	/// </summary>
	internal static int QwenMtRequestGateLanesForTesting => 2;

	internal static TimeSpan QwenMtMinRequestIntervalForTesting => QwenMtMinRequestInterval;

	private SemaphoreSlim? CreatePerRequestGate()
	{
		// Providers with no per-request lane limit, and Qwen-MT, get no extra gate.
		if (perRequestBatchLanes <= 0)
			return null;
		return new SemaphoreSlim(perRequestBatchLanes, perRequestBatchLanes);
	}

	/// <summary>
	/// Diagnostics run only for non-Qwen-MT providers, when the switch variable is set and
	/// Information logging is enabled. If the logger throws while checking, diagnostics are simply
	/// off.
	/// </summary>
	private string? TryCreateProviderDiagnosticGroupId()
	{
		if (isQwenMt || !IsEnabledSwitchValue(
			Environment.GetEnvironmentVariable(ProviderDiagnosticEnvironmentVariableName)))
			return null;

		try
		{
			if (!logger.IsEnabled(LogLevel.Information))
				return null;
		}
		catch
		{
			return null;
		}

		return CreateProviderDiagnosticId();
	}

	private ProviderRoundDiagnostics? CreateProviderRoundDiagnostics(
		TextInfo[] sources,
		string round,
		string? groupId,
		IReadOnlyList<int>? originalItems)
	{
		return groupId is null
			? null
			: new ProviderRoundDiagnostics(
				logger,
				provider,
				model,
				sources,
				round,
				groupId,
				originalItems);
	}

	/// <summary>
	/// Eight hex digits of process id followed by sixteen hex digits of the sequence, 24 characters
	/// in all.
	/// </summary>
	private static string CreateProviderDiagnosticId()
	{
		return FormattableString.Invariant(
			$"{Environment.ProcessId:x8}{Interlocked.Increment(ref providerDiagnosticSequence):x16}");
	}

	/// <summary>
	/// Accepts "1" exactly, or "true", "yes" or "on" in any case. Any other value, including null,
	/// is off.
	/// </summary>
	private static bool IsEnabledSwitchValue(string? value)
	{
		return string.Equals(value, "1", StringComparison.Ordinal) ||
			string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A configured endpoint wins. OpenAI without one uses the default endpoint, and every other
	/// case has nothing to route.
	/// </summary>
	private Uri? GetRoutingEndpoint() =>
		Endpoint ?? (isOpenAi ? OpenAiDefaultEndpoint : null);

	/// <summary>
	/// Applies only to the shared routed client. Cancellation here is swallowed so that the
	/// governed path reports it in its own way.
	/// </summary>
	private async ValueTask EnsureEndpointRouteAsync(CancellationToken cancellationToken)
	{
		if (!usesSharedHttpClient || GetRoutingEndpoint() is not { } endpoint)
			return;
		try
		{
			await LLMEndpointRouter.EnsureRouteAsync(endpoint, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// The governed request path will observe and wrap cancellation.
		}
	}

	/// <summary>
	/// Qwen-MT needs an explicit endpoint. "/chat/completions" is appended unless the endpoint,
	/// with trailing slashes removed, already ends with it.
	/// </summary>
	private Uri GetChatCompletionsUri()
	{
		if (Endpoint is null)
			throw new AppUserException("Qwen-MT requires an OpenAI-compatible endpoint, for example https://dashscope.aliyuncs.com/compatible-mode/v1.");

		var endpoint = Endpoint.ToString().TrimEnd('/');
		return endpoint.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)
			? new Uri(endpoint)
			: new Uri(endpoint + "/chat/completions");
	}

	/// <summary>
	/// Legacy wrapper: fresh ids for each call, and no cancellation.
	/// </summary>
	private async ValueTask<string[]> TranslateFromOpenAi(string system, TextInfo[] srcs) =>
		await TranslateFromOpenAi(
			system,
			srcs,
			CreateGenericRequestIds(srcs.Length),
			CancellationToken.None).ConfigureAwait(false);

	private async ValueTask<string[]> TranslateFromOpenAi(
		string system,
		TextInfo[] srcs,
		IReadOnlyList<long> requestIds,
		CancellationToken cancellationToken,
		ProviderRoundDiagnostics? diagnostics = null,
		int diagnosticAttempt = 0)
	{
		// The local copy shadows the field, so the null check and the call below use the same
		// client.
		var client = this.client ?? throw new AppUserException(Resources.NeedSettings);
		var messages = new ChatMessage[]
		{
			ChatMessage.CreateSystemMessage(system),
			ChatMessage.CreateUserMessage(SerializeInputs(srcs, requestIds)),
		};

		var result = await client.CompleteChatAsync(
			messages,
			openAiOptions,
			cancellationToken).ConfigureAwait(false);
		var content = RequireResponseText(result);
		// Matches the returned items to this round's request ids, so the position of each item in
		// the reply does not matter.
		return ParseResponseItems(
			content,
			requestIds,
			diagnostics,
			diagnosticAttempt);
	}

	private async ValueTask<string[]> TranslateFromJsonObject(string system, TextInfo[] srcs) =>
		await TranslateFromJsonObject(
			system,
			srcs,
			CreateGenericRequestIds(srcs.Length),
			CancellationToken.None).ConfigureAwait(false);

	private async ValueTask<string[]> TranslateFromJsonObject(
		string system,
		TextInfo[] srcs,
		IReadOnlyList<long> requestIds,
		CancellationToken cancellationToken,
		ProviderRoundDiagnostics? diagnostics = null,
		int diagnosticAttempt = 0)
	{
		var client = this.client ?? throw new AppUserException(Resources.NeedSettings);
		var messages = new ChatMessage[]
		{
			ChatMessage.CreateSystemMessage(system),
			ChatMessage.CreateUserMessage(SerializeInputs(srcs, requestIds)),
		};

		var result = await client.CompleteChatAsync(
			messages,
			jsonObjectOptions,
			cancellationToken).ConfigureAwait(false);
		var content = RequireResponseText(result);
		return ParseResponseItems(
			content,
			requestIds,
			diagnostics,
			diagnosticAttempt);
	}

	private async ValueTask<string[]> TranslateFromPrefill(string system, TextInfo[] srcs) =>
		await TranslateFromPrefill(
			system,
			srcs,
			CreateGenericRequestIds(srcs.Length),
			CancellationToken.None).ConfigureAwait(false);

	private async ValueTask<string[]> TranslateFromPrefill(
		string system,
		TextInfo[] srcs,
		IReadOnlyList<long> requestIds,
		CancellationToken cancellationToken,
		ProviderRoundDiagnostics? diagnostics = null,
		int diagnosticAttempt = 0)
	{
		var client = this.client ?? throw new AppUserException(Resources.NeedSettings);
		// The trailing assistant message makes the model continue from the opening of the
		// translations array.
		var messages = new ChatMessage[]
		{
			ChatMessage.CreateSystemMessage(system),
			ChatMessage.CreateUserMessage(SerializeInputs(srcs, requestIds)),
			assistantPrefix,
		};

		var result = await client.CompleteChatAsync(
			messages,
			prefillOptions,
			cancellationToken).ConfigureAwait(false);
		var content = RequireResponseText(result);
		// The prefill reply lacks its prefix, and usually its closing text, so both are restored
		// before parsing.
		var json = ReconstructPrefillJson(content);

		return ParseResponseItems(
			json,
			requestIds,
			diagnostics,
			diagnosticAttempt);
	}

	private async ValueTask<string[]> TranslateFromPlainJson(string system, TextInfo[] srcs) =>
		await TranslateFromPlainJson(
			system,
			srcs,
			CreateGenericRequestIds(srcs.Length),
			CancellationToken.None).ConfigureAwait(false);

	private async ValueTask<string[]> TranslateFromPlainJson(
		string system,
		TextInfo[] srcs,
		IReadOnlyList<long> requestIds,
		CancellationToken cancellationToken,
		ProviderRoundDiagnostics? diagnostics = null,
		int diagnosticAttempt = 0)
	{
		var client = this.client ?? throw new AppUserException(Resources.NeedSettings);
		var messages = new ChatMessage[]
		{
			ChatMessage.CreateSystemMessage(system),
			ChatMessage.CreateUserMessage(SerializeInputs(srcs, requestIds)),
		};

		var result = await client.CompleteChatAsync(
			messages,
			plainJsonOptions,
			cancellationToken).ConfigureAwait(false);
		var content = RequireResponseText(result);
		// Reconstruction also handles replies that are complete or fenced, so the plain-JSON reply
		// goes through the same repair.
		var json = ReconstructPrefillJson(content);

		return ParseResponseItems(
			json,
			requestIds,
			diagnostics,
			diagnosticAttempt);
	}

	/// <summary>
	/// Reconstructs valid JSON from prefill response by splicing the prefix back on.
	/// If the model stopped via stop sequence, appends the matched stop text.
	/// </summary>
	internal static string ReconstructPrefillJson(string raw)
	{
		// For example, a stopped reply {"id":5,"text":"Hi gets the prefix and then the stop text,
		// becoming {"translations":[{"id":5,"text":"Hi"}]}.
		var text = raw.Trim();

		// Removes a Markdown code fence: everything up to the first newline, plus a closing fence
		// if there is one.
		if (text.StartsWith("```", StringComparison.Ordinal))
		{
			var newline = text.IndexOf('\n');
			if (newline >= 0) text = text[(newline + 1)..];
			if (text.EndsWith("```", StringComparison.Ordinal)) text = text[..^3];
			text = text.Trim();
		}

		// Adds the prefix only when the reply does not already carry the translations property
		// itself.
		if (!text.Contains("\"translations\":", StringComparison.Ordinal))
			text = assistantPrefix.Content[0].Text + text;

		var trimmed = text.TrimEnd();

		// A reply already closed with a brace is assumed complete and is left as it is.
		if (trimmed.EndsWith('}'))
			return trimmed;

		// A dangling comma after the last item only needs the array and object closed.
		if (trimmed.EndsWith(','))
			return trimmed + "]}";

		return trimmed + prefillOptions.StopSequences[0];
	}

	/// <summary>
	/// Reads only the first content part. Missing or blank text is a contract failure, so it is
	/// retried like malformed JSON.
	/// </summary>
	internal static string RequireResponseText(ChatCompletion completion)
	{
		if (completion.Content is not { Count: > 0 } content ||
			string.IsNullOrWhiteSpace(content[0].Text))
		{
			throw new InvalidDataException(
				"Translation provider returned an empty response.");
		}

		return content[0].Text;
	}

	/// <summary>
	/// Reserves a block of consecutive ids with a compare-and-swap loop. For example, sequence
	/// 1,500,000,000 and count 3 give ids 1,500,000,001 to 1,500,000,003, and the sequence moves to
	/// 1,500,000,003.
	/// </summary>
	private static long[] CreateGenericRequestIds(int count)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(count);
		if (count == 0)
			return [];

		while (true)
		{
			var sequence = Volatile.Read(ref genericRequestIdSequence);
			// Subtracting from the ceiling instead of adding to the sequence keeps the check free
			// of overflow.
			if (sequence > MaxGenericRequestId - count)
			{
				throw new InvalidOperationException(
					"The generic translation request id space is exhausted.");
			}

			var updatedSequence = sequence + count;
			if (Interlocked.CompareExchange(
				ref genericRequestIdSequence,
				updatedSequence,
				sequence) != sequence)
			{
				// Another thread took ids first, so the sequence is read again and the reservation
				// retried.
				continue;
			}

			var ids = new long[count];
			for (var index = 0; index < ids.Length; index++)
				ids[index] = sequence + index + 1;
			return ids;
		}
	}

	/// <summary>
	/// Produces the [{id, text, context}] array that the prompt describes. Ids pair with sources by
	/// position.
	/// </summary>
	private static string SerializeInputs(
		IReadOnlyList<TextInfo> srcs,
		IReadOnlyList<long> requestIds)
	{
		if (srcs.Count != requestIds.Count)
			throw new ArgumentException("The generic translation request id count must match the source count.", nameof(requestIds));

		return JsonSerializer.Serialize(
			Enumerable.Range(0, srcs.Count)
				.Select(index => new
				{
					id = requestIds[index],
					text = srcs[index].SourceText,
					context = srcs[index].Context,
				})
				.ToArray(),
			jsonOptions);
	}

	/// <summary>
	/// The Qwen-MT key joins only the source texts, separated by the record-separator character,
	/// because context is never sent to Qwen-MT. The generic key length-prefixes every field, so no
	/// two different inputs give the same key.
	/// </summary>
	private static string ComposeInFlightRequestKey(
		IReadOnlyList<TextInfo> srcTexts,
		bool isQwenMt)
	{
		if (isQwenMt)
		{
			return string.Join(
				"\u001E",
				srcTexts.Select(static text => text.SourceText));
		}

		void AppendIdentityField(StringBuilder builder, string value)
		{
			// For example, one item with text "ab" and context "c" gives "1|2:ab|1:c|".
			builder.Append(value.Length).Append(':').Append(value).Append('|');
		}

		var builder = new StringBuilder();
		builder.Append(srcTexts.Count).Append('|');
		foreach (var source in srcTexts)
		{
			AppendIdentityField(builder, source.SourceText);
			AppendIdentityField(builder, source.Context);
		}

		return builder.ToString();
	}

	/// <summary>
	/// Each item becomes its marker, a newline and the text, and items are joined with
	/// Environment.NewLine. Marker indexes start at 0.
	/// </summary>
	internal static string SerializeQwenMtInputs(IReadOnlyList<TextInfo> srcs) =>
		string.Join(Environment.NewLine, srcs.Select((s, id) => $"<<<WT_{id}>>>\n{s.SourceText}"));

	/// <summary>
	/// Returns null when the markers do not match one-to-one, and the caller then falls back. A
	/// single expected item with no markers is taken as the whole reply.
	/// </summary>
	internal static string[]? TryParseQwenMtBatchResponse(string text, int expectedCount)
	{
		var matches = qwenMtItemMarkerRegex.Matches(text);
		if (matches.Count == 0 && expectedCount == 1)
			return new[] { text.Trim() };

		if (matches.Count != expectedCount)
			return null;

		var results = new string?[expectedCount];
		for (var i = 0; i < matches.Count; i++)
		{
			var id = int.Parse(matches[i].Groups[1].Value, CultureInfo.InvariantCulture);
			// An out-of-range or repeated index invalidates the whole reply rather than guessing
			// how the items line up.
			if (id < 0 || id >= expectedCount || results[id] is not null)
				return null;

			var contentStart = matches[i].Index + matches[i].Length;
			var contentEnd = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
			// Only CR and LF are trimmed, so spaces at the edges of the translated text are kept.
			results[id] = text[contentStart..contentEnd].Trim('\r', '\n');
		}

		return results.Any(x => x is null)
			? null
			: results.Select(x => x!).ToArray();
	}

	/// <summary>
	/// Matches "qwen-mt" or any "qwen-mt-" name in any case, such as "qwen-mt-turbo", but not
	/// "qwen-max".
	/// </summary>
	internal static bool IsQwenMtModel(string model) =>
		model.Equals("qwen-mt", StringComparison.OrdinalIgnoreCase) ||
		model.StartsWith("qwen-mt-", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// SHA-256 of the process salt followed by the UTF-8 text, cut to its first 16 bytes, which
	/// gives 32 lowercase hex characters.
	/// </summary>
	private static string ComputeProviderDiagnosticHash(
		string? value)
	{
		var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
		var material = new byte[providerDiagnosticSalt.Length + bytes.Length];
		Buffer.BlockCopy(
			providerDiagnosticSalt,
			0,
			material,
			0,
			providerDiagnosticSalt.Length);
		Buffer.BlockCopy(bytes, 0, material, providerDiagnosticSalt.Length, bytes.Length);
		var digest = SHA256.HashData(material);
		return Convert.ToHexString(digest.AsSpan(0, 16)).ToLowerInvariant();
	}

	/// <summary>
	/// Logs only salted hashes, counts and ids per round, never the source or translated text
	/// itself.
	/// </summary>
	private sealed class ProviderRoundDiagnostics(
		ILogger logger,
		LLMProvider provider,
		string model,
		IReadOnlyList<TextInfo> sources,
		string round,
		string groupId,
		IReadOnlyList<int>? originalItems)
	{
		private readonly ILogger logger = logger;
		private readonly LLMProvider provider = provider;
		private readonly string modelHash = ComputeProviderDiagnosticHash(model);
		private readonly string[] sourceHashes = sources
			.Select(static source => ComputeProviderDiagnosticHash(source.SourceText))
			.ToArray();
		/// <summary>
		/// Maps each round position to its original batch item. Without a map, the two are the
		/// same.
		/// </summary>
		private readonly int[] originalItems = sources
			.Select((_, index) => originalItems is not null && index < originalItems.Count
				? originalItems[index]
				: index)
			.ToArray();
		private readonly string groupId = groupId;
		private readonly string batchId = CreateProviderDiagnosticId();
		private readonly string round = round;
		private int networkAttempt;

		/// <summary>
		/// Counts one network attempt and logs the request together with one line per item.
		/// </summary>
		internal int BeginNetworkAttempt()
		{
			var attempt = Interlocked.Increment(ref networkAttempt);
			TryLog(
				"LLM_PROVIDER_DIAG Stage=Request Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} Provider={Provider} ModelHash={ModelHash} Items={Items}",
				groupId,
				batchId,
				round,
				attempt,
				provider,
				modelHash,
				sourceHashes.Length);
			for (var item = 0; item < sourceHashes.Length; item++)
			{
				TryLog(
					"LLM_PROVIDER_DIAG Stage=RequestItem Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} LocalItem={LocalItem} OriginalItem={OriginalItem} SourceHash={SourceHash}",
					groupId,
					batchId,
					round,
					attempt,
					item,
					originalItems[item],
					sourceHashes[item]);
			}
			return attempt;
		}

		internal void LogRawItem(
			int attempt,
			int rawIndex,
			long? returnedId,
			string? translation,
			string idState,
			bool isEmpty)
		{
			TryLog(
				"LLM_PROVIDER_DIAG Stage=RawItem Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} RawIndex={RawIndex} ReturnedId={ReturnedId} TranslationHash={TranslationHash} IdState={IdState} Empty={Empty}",
				groupId,
				batchId,
				round,
				attempt,
				rawIndex,
				returnedId?.ToString(CultureInfo.InvariantCulture) ?? "-",
				string.IsNullOrWhiteSpace(translation) ? "-" : ComputeProviderDiagnosticHash(translation),
				idState,
				isEmpty);
		}

		/// <summary>
		/// Reuses the RawItem format, with RawIndex −1 and the expected id in ReturnedId.
		/// </summary>
		internal void LogMissingId(int attempt, long expectedId)
		{
			TryLog(
				"LLM_PROVIDER_DIAG Stage=RawItem Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} RawIndex={RawIndex} ReturnedId={ReturnedId} TranslationHash={TranslationHash} IdState={IdState} Empty={Empty}",
				groupId,
				batchId,
				round,
				attempt,
				-1,
				expectedId,
				"-",
				"Missing",
				true);
		}

		internal void LogRawSummary(
			int attempt,
			int returned,
			int missing,
			int unresolved,
			int duplicateIds,
			int outOfRange,
			int nullOrBlank,
			int missingIdFields,
			int invalidIdFields,
			int nullItems)
		{
			TryLog(
				"LLM_PROVIDER_DIAG Stage=RawSummary Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} Expected={Expected} Returned={Returned} Missing={Missing} Unresolved={Unresolved} DuplicateIds={DuplicateIds} OutOfRange={OutOfRange} NullOrBlank={NullOrBlank} MissingIdFields={MissingIdFields} InvalidIds={InvalidIds} NullItems={NullItems}",
				groupId,
				batchId,
				round,
				attempt,
				sourceHashes.Length,
				returned,
				missing,
				unresolved,
				duplicateIds,
				outOfRange,
				nullOrBlank,
				missingIdFields,
				invalidIdFields,
				nullItems);
		}

		internal void LogParseFailure(int attempt, string reason)
		{
			TryLog(
				"LLM_PROVIDER_DIAG Stage=ParseFailure Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} Reason={Reason}",
				groupId,
				batchId,
				round,
				attempt,
				reason);
		}

		/// <summary>
		/// An out-of-range local index logs −1 and "-" instead of throwing.
		/// </summary>
		internal void LogValidation(
			int localItem,
			int targetItem,
			string? translation,
			string outcome,
			string reasonCode)
		{
			TryLog(
				"LLM_PROVIDER_DIAG Stage=Validation Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} LocalItem={LocalItem} OriginalItem={OriginalItem} TargetItem={TargetItem} SourceHash={SourceHash} TranslationHash={TranslationHash} Outcome={Outcome} Reason={Reason}",
				groupId,
				batchId,
				round,
				Volatile.Read(ref networkAttempt),
				localItem,
				localItem >= 0 && localItem < originalItems.Length ? originalItems[localItem] : -1,
				targetItem,
				localItem >= 0 && localItem < sourceHashes.Length ? sourceHashes[localItem] : "-",
				string.IsNullOrWhiteSpace(translation) ? "-" : ComputeProviderDiagnosticHash(translation),
				outcome,
				reasonCode);
		}

		internal void LogValidationSummary(int accepted, int unmatched)
		{
			TryLog(
				"LLM_PROVIDER_DIAG Stage=ValidationSummary Group={Group} Batch={Batch} Round={Round} Attempt={Attempt} Accepted={Accepted} Unmatched={Unmatched}",
				groupId,
				batchId,
				round,
				Volatile.Read(ref networkAttempt),
				accepted,
				unmatched);
		}

		/// <summary>
		/// Classifies the validator's reason by the start of its text. Unknown reasons become
		/// ValidatorRejected.
		/// </summary>
		internal static string ClassifyValidationReason(string reason)
		{
			if (reason.StartsWith("Translation provider echoed", StringComparison.Ordinal))
				return "SourceEcho";
			if (reason.StartsWith("Translation result language mismatch", StringComparison.Ordinal))
				return "LanguageMismatch";
			return "ValidatorRejected";
		}

		private void TryLog(string message, params object[] values)
		{
			try
			{
				logger.LogInformation(message, values);
			}
			catch
			{
				// Diagnostics are optional and must not change typed failure presentation.
			}
		}
	}

	/// <summary>
	/// Serializes the finished request body, sets the thinking-disable field for its shape, and
	/// swaps in the rewritten body before it is sent.
	/// </summary>
	private sealed class DisableThinkingPolicy(LLMThinkingRequestShape requestShape) : PipelinePolicy
	{
		public override void Process(
			PipelineMessage message,
			IReadOnlyList<PipelinePolicy> pipeline,
			int currentIndex)
		{
			// The body is rewritten before later policies and the transport see the request.
			Rewrite(message.Request, message.CancellationToken);
			ProcessNext(message, pipeline, currentIndex);
		}

		public override async ValueTask ProcessAsync(
			PipelineMessage message,
			IReadOnlyList<PipelinePolicy> pipeline,
			int currentIndex)
		{
			await RewriteAsync(message.Request, message.CancellationToken).ConfigureAwait(false);
			await ProcessNextAsync(message, pipeline, currentIndex).ConfigureAwait(false);
		}

		private void Rewrite(PipelineRequest request, CancellationToken cancellationToken)
		{
			var requestContent = request.Content
				?? throw new InvalidOperationException("Provider chat request content is unavailable.");
			using var stream = new MemoryStream();
			requestContent.WriteTo(stream, cancellationToken);
			ReplaceContent(request, stream.ToArray());
		}

		private async ValueTask RewriteAsync(
			PipelineRequest request,
			CancellationToken cancellationToken)
		{
			var requestContent = request.Content
				?? throw new InvalidOperationException("Provider chat request content is unavailable.");
			using var stream = new MemoryStream();
			await requestContent.WriteToAsync(stream, cancellationToken).ConfigureAwait(false);
			ReplaceContent(request, stream.ToArray());
		}

		private void ReplaceContent(PipelineRequest request, byte[] source)
		{
			// Keep every other member of the JSON emitted by the OpenAI client.
			if (JsonNode.Parse(source) is not JsonObject json)
				throw new InvalidOperationException("Expected a top-level JSON object for the provider chat request.");

			switch (requestShape)
			{
				case LLMThinkingRequestShape.AlibabaBoolean:
					// Alibaba-style bodies use a boolean flag at the top level.
					json["enable_thinking"] = false;
					break;
				case LLMThinkingRequestShape.StructuredObject:
					// Structured bodies use an object whose type is "disabled".
					json["thinking"] = new JsonObject { ["type"] = "disabled" };
					break;
				default:
					throw new InvalidOperationException(
						$"Unsupported thinking-disable request shape: {requestShape}.");
			}

			request.Content = BinaryContent.CreateJson(json);
		}
	}

	/// <summary>
	/// The id stays a raw JsonElement, so a missing id, a null id and a non-integer id can each be
	/// told apart.
	/// </summary>
	private record TranslationItem(JsonElement Id, string? Text);

	private record Response(TranslationItem[]? Translations);

	private sealed record QwenMtRequest(
		[property: JsonPropertyName("model")] string Model,
		[property: JsonPropertyName("messages")] QwenMtMessage[] Messages,
		[property: JsonPropertyName("translation_options")] QwenMtTranslationOptions TranslationOptions);

	private sealed record QwenMtMessage(
		[property: JsonPropertyName("role")] string Role,
		[property: JsonPropertyName("content")] string Content);

	/// <summary>
	/// Domains stays null except on correction rounds, and httpJsonOptions then leaves it out of
	/// the body.
	/// </summary>
	private sealed record QwenMtTranslationOptions(
		[property: JsonPropertyName("source_lang")] string SourceLang,
		[property: JsonPropertyName("target_lang")] string TargetLang,
		[property: JsonPropertyName("domains")] string? Domains = null);

	private sealed record QwenMtResponse(
		[property: JsonPropertyName("choices")] QwenMtChoice[]? Choices);

	private sealed record QwenMtChoice(
		[property: JsonPropertyName("message")] QwenMtResponseMessage? Message);

	private sealed record QwenMtResponseMessage(
		[property: JsonPropertyName("content")] string? Content);

	/// <summary>
	/// Maps a culture name to Qwen-MT's language name. For example, "zh-CN" gives Chinese, "ja-JP"
	/// gives Japanese, "fil-PH" gives Filipino, and "sv-SE" falls through to "Swedish (Sweden)".
	/// </summary>
	internal static string ToQwenMtLanguageName(string cultureName)
	{
		if (cultureName is "zh-Hans" or "zh-CN")
			return "Chinese";
		if (cultureName is "zh-Hant" or "zh-TW" or "zh-HK")
			return "Traditional Chinese";

		var cultureInfo = CultureInfo.GetCultureInfo(cultureName);
		// Qwen-MT translation_options only supports a fixed language list.
		// Other languages fall back to the English name.
		return cultureInfo.TwoLetterISOLanguageName switch
		{
			"ja" => "Japanese",
			"en" => "English",
			"pt" => "Portuguese",
			"fr" => "French",
			"it" => "Italian",
			"de" => "German",
			"es" => "Spanish",
			"nl" => "Dutch",
			"ru" => "Russian",
			"ko" => "Korean",
			"vi" => "Vietnamese",
			"hi" => "Hindi",
			"ms" => "Malay",
			"id" => "Indonesian",
			"ar" => "Arabic",
			"tr" => "Turkish",
			"th" => "Thai",
			"pl" => "Polish",
			"fa" => "Persian",
			"cs" => "Czech",
			"ps" => "Pashto",
			_ when cultureName.StartsWith("fil", StringComparison.OrdinalIgnoreCase) => "Filipino",
			_ when cultureName.StartsWith("prs", StringComparison.OrdinalIgnoreCase) => "Dari",
			_ => cultureInfo.EnglishName,
		};
	}

	/// <summary>
	/// Expects ids 0 to expectedCount − 1 in order, so a reply using positional ids can be parsed.
	/// </summary>
	internal static string[] ParseResponseItems(string json, int expectedCount)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(expectedCount);
		var expectedIds = new long[expectedCount];
		for (var index = 0; index < expectedIds.Length; index++)
			expectedIds[index] = index;
		return ParseResponseItems(json, expectedIds, diagnostics: null, diagnosticAttempt: 0);
	}

	/// <summary>
	/// First counts how often each expected id appears. A duplicated id then fills no slot,
	/// wherever its copies sit. For example, with expected ids [10, 11] and a reply with id 10
	/// twice and id 11 once, slot 0 stays empty and slot 1 is filled.
	/// </summary>
	private static string[] ParseResponseItems(
		string json,
		IReadOnlyList<long> expectedIds,
		ProviderRoundDiagnostics? diagnostics,
		int diagnosticAttempt)
	{
		TranslationItem?[] translations;
		try
		{
			// An input that is not valid JSON, or a body with no translations array, throws
			// JsonException. A JSON shape the serializer cannot bind throws NotSupportedException.
			// Both are rethrown after being logged.
			var response = JsonSerializer.Deserialize<Response>(json.Trim(), jsonOptions);
			translations = response?.Translations ??
				throw new JsonException("The translation response did not contain a translations array.");
		}
		catch (Exception error) when (error is JsonException or NotSupportedException)
		{
			diagnostics?.LogParseFailure(
				diagnosticAttempt,
				error is JsonException
					? "MalformedJsonOrMissingArray"
					: "UnsupportedJsonShape");
			throw;
		}

		var results = new string[expectedIds.Count];
		var slotById = new Dictionary<long, int>(expectedIds.Count);
		for (var index = 0; index < expectedIds.Count; index++)
		{
			// Duplicate expected ids would make slots ambiguous, so they are refused as an
			// argument error.
			if (!slotById.TryAdd(expectedIds[index], index))
				throw new ArgumentException("The expected translation request ids must be unique.", nameof(expectedIds));
		}

		var occurrenceCounts = new Dictionary<long, int>();
		foreach (var translation in translations)
		{
			if (translation is not null &&
				TryReadResponseId(translation.Id, out var id) &&
				slotById.ContainsKey(id))
			{
				occurrenceCounts[id] = occurrenceCounts.TryGetValue(id, out var count) ? count + 1 : 1;
			}
		}

		var unexpectedIds = 0;
		var nullOrBlank = 0;
		var invalidIds = 0;
		var missingIdFields = 0;
		var nullItems = 0;
		for (var rawIndex = 0; rawIndex < translations.Length; rawIndex++)
		{
			var translation = translations[rawIndex];
			if (translation is null)
			{
				nullItems++;
				nullOrBlank++;
				diagnostics?.LogRawItem(diagnosticAttempt, rawIndex, null, null, "NullItem", isEmpty: true);
				continue;
			}

			var isEmpty = string.IsNullOrWhiteSpace(translation.Text);
			if (isEmpty)
				nullOrBlank++;

			// An absent id field deserializes as an Undefined element, and an explicit null id as
			// Null. Both count as a missing id.
			if (translation.Id.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
			{
				missingIdFields++;
				diagnostics?.LogRawItem(diagnosticAttempt, rawIndex, null, translation.Text, "MissingId", isEmpty);
				continue;
			}

			if (!TryReadResponseId(translation.Id, out var id))
			{
				invalidIds++;
				diagnostics?.LogRawItem(diagnosticAttempt, rawIndex, null, translation.Text, "InvalidId", isEmpty);
				continue;
			}

			if (!slotById.TryGetValue(id, out var slot))
			{
				unexpectedIds++;
				diagnostics?.LogRawItem(diagnosticAttempt, rawIndex, id, translation.Text, "Unexpected", isEmpty);
				continue;
			}

			var duplicateId = occurrenceCounts[id] > 1;
			diagnostics?.LogRawItem(
				diagnosticAttempt,
				rawIndex,
				id,
				translation.Text,
				duplicateId ? "Duplicate" : "Valid",
				isEmpty);
			// A null Text leaves the slot null, and MergeAccepted reports it as missing.
			if (!duplicateId && translation.Text is not null)
				results[slot] = translation.Text;
		}

		var missing = 0;
		var unresolved = 0;
		for (var slot = 0; slot < results.Length; slot++)
		{
			var id = expectedIds[slot];
			if (!occurrenceCounts.ContainsKey(id))
			{
				missing++;
				diagnostics?.LogMissingId(diagnosticAttempt, id);
			}
			// Counts slots left blank for any reason: missing, duplicated, null or whitespace.
			if (string.IsNullOrWhiteSpace(results[slot]))
				unresolved++;
		}
		diagnostics?.LogRawSummary(
			diagnosticAttempt,
			translations.Length,
			missing,
			unresolved,
			occurrenceCounts.Count(static pair => pair.Value > 1),
			unexpectedIds,
			nullOrBlank,
			missingIdFields,
			invalidIds,
			nullItems);
		return results;
	}

	/// <summary>
	/// Reads a JSON number as an exact long without allowing
	/// fractional or out-of-range values.
	/// </summary>
	private static bool TryReadResponseId(JsonElement idElement, out long id)
	{
		// Fractions such as 1.5, values beyond the long range, and quoted ids such as "5" are all
		// rejected.
		if (idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt64(out id))
			return true;

		id = 0;
		return false;
	}

	/// <summary>
	/// An entry whose source equals its target becomes a keep-as-is term. Other entries are added
	/// with TryAdd, so CSV or earlier entries win. For example, {Foo: Foo, Bar: Baz} keeps Foo
	/// as-is and adds Bar→Baz unless Bar already exists.
	/// </summary>
	public ValueTask RegisterGlossaryAsync(IReadOnlyDictionary<string, string> glossary)
	{
		keepAsIsTerms = glossary.Where(kv => kv.Key == kv.Value).Select(kv => kv.Key.ReplaceLineEndings("")).ToArray();
		foreach (var (source, target) in glossary.Where(kv => kv.Key != kv.Value))
		{
			this.glossary.TryAdd(source.ReplaceLineEndings(""), target.ReplaceLineEndings(""));
		}
		return default;
	}
	/// <summary>
	/// Stored with its background tags. BuildSystem places it right after the base rules, and each
	/// call replaces the previous context.
	/// </summary>
	public void RegisterContext(string context) =>
		this.context = $"""
		                Overall background/context for all the texts - translate accordingly:
		                <background>
		                {context}
		                </background>

		                """;

	/// <summary>
	/// Only the first call cancels the token. Later calls return immediately.
	/// </summary>
	public void Dispose()
	{
		if (Interlocked.Exchange(ref disposed, 1) != 0)
			return;

		lifecycleCancellation?.Cancel();
	}
}
