/*
 * Holds the settings for a plugin that calls OpenAI-compatible chat services: a provider choice, a
 * model, API key and endpoint per provider or per named third-party profile, and options for
 * correction and translation. Model, ApiKey and Endpoint are not serialized themselves; they read
 * and write the LLMProfile stored in Profiles under ProfileKey. When a profile leaves a field
 * blank, they fall back to provider presets. Changing Provider or ThirdPartyProfile re-raises
 * change notifications for these derived properties and refreshes the commands.
 * LLMProfileConverter persists profiles and passes ApiKey through KeyProtector, which uses
 * per-user DPAPI. A connection test sends one message through the shared routed client, and on
 * success it records the model in that profile's recent-models list.
 */
using System;
using System.ClientModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using OpenAI;
using OpenAI.Chat;
using PropertyTools.DataAnnotations;
using TransLens.ComponentModel;

namespace TransLens.Plugin.LLMPlugin
{
	/// <summary>
	/// Implements INotifyPropertyChanged by hand because Model, ApiKey and Endpoint have no backing
	/// fields of their own; each setter raises a notification only when the stored profile value
	/// actually changes.
	/// </summary>
	public class LLMOptions : IPluginParam, INotifyPropertyChanged
	{
		// Provider presets; a profile's own model and endpoint take precedence.
		private const string DeepSeekEndpoint = "https://api.deepseek.com";
		private const string AlibabaBailianEndpoint = "https://dashscope.aliyuncs.com/compatible-mode/v1";
		private const string ZhipuEndpoint = "https://open.bigmodel.cn/api/paas/v4";
		private const string MoonshotEndpoint = "https://api.moonshot.cn/v1";
		private const string GeminiEndpoint = "https://generativelanguage.googleapis.com/v1beta/openai/";
		private const string GrokEndpoint = "https://api.x.ai/v1";
		private const string DoubaoEndpoint = "https://ark.cn-beijing.volces.com/api/v3";
		private const string LegacyDeepSeekModel = "deepseek-chat";
		private const string DeepSeekModel = "deepseek-v4-flash";
		private const string AlibabaBailianModel = "qwen-plus";
		private const string ZhipuModel = "glm-4.5-air";
		private const string MoonshotModel = "moonshot-v1-8k";
		private const string GeminiModel = "gemini-2.0-flash";
		private const string GrokModel = "grok-3";
		private const string OpenAIModel = "gpt-4o-mini";

		/// <summary>
		/// Separates named third-party profile keys from provider-name keys in Profiles; a profile
		/// named Work is stored under ThirdParty#Work, while the unnamed third-party profile uses
		/// the plain provider name.
		/// </summary>
		private const string ThirdPartyProfilePrefix = "ThirdParty#";
		/// <summary>
		/// Cap on each profile's recent-models list; NormalizeRecentModels and
		/// RememberSuccessfulModel both trim to this many entries.
		/// </summary>
		internal const int MaxRecentModels = 5;
		/// <summary>
		/// Longest raw response body, after line breaks are flattened, that a failed test shows;
		/// longer bodies are cut and end with an ellipsis.
		/// </summary>
		private const int MaxServiceErrorDetailLength = 500;
		/// <summary>
		/// Finds the first JSON "message" property with a string value and captures its
		/// still-escaped contents; the \\. alternative consumes escaped quotes so they do not end
		/// the capture early.
		/// </summary>
		private static readonly Regex serviceErrorMessageRegex = new(
			"\"message\"\\s*:\\s*\"(?<message>(?:\\\\.|[^\"])*)\"",
			RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// Routing target used when Endpoint is blank, which happens for providers without a preset
		/// and no profile override.
		/// </summary>
		private static readonly Uri OpenAiDefaultEndpoint = new("https://api.openai.com");

		private LLMProvider provider;
		private readonly AsyncRelayCommand testConnectionCommand;
		private readonly RelayCommand addThirdPartyProfileCommand;
		private readonly RelayCommand deleteThirdPartyProfileCommand;

		/// <summary>
		/// Keys compare case-insensitively, so profile names that differ only in case share one
		/// entry; the Profiles setter re-applies this comparer whatever dictionary is assigned.
		/// </summary>
		private Dictionary<string, LLMProfile> profiles = new(StringComparer.OrdinalIgnoreCase);

		static LLMOptions()
		{
			// Runs SettingsKeyMigrator once per process, before the first instance is created or
			// any static member is touched.
			SettingsKeyMigrator.MigrateIfNeeded();
		}

		public LLMOptions()
		{
			// Each command's can-execute predicate reads current state, so every setter that
			// affects it calls NotifyCanExecuteChanged; the test needs both an API key and a
			// model.
			testConnectionCommand = new AsyncRelayCommand(() => TestConnectionAsync().AsTask(), CanTestConnection);
			addThirdPartyProfileCommand = new RelayCommand(AddThirdPartyProfile, () => IsThirdParty);
			// Deletion is allowed only for a named third-party profile; the unnamed default
			// profile cannot be removed.
			deleteThirdPartyProfileCommand = new RelayCommand(DeleteThirdPartyProfile, () => IsThirdParty && thirdPartyProfile.Length > 0);
		}

		[SelectorStyle(SelectorStyle.ComboBox)]
		public CorrectMode CorrectMode { get; set; }

		public bool WaitCorrect { get; set; }

		[SelectorStyle(SelectorStyle.ComboBox)]
		public LLMProvider Provider
		{
			get => provider;
			set
			{
				// Skipping equal values avoids re-raising the whole notification cascade when a
				// binding writes the current provider back.
				if (provider == value) return;
				provider = value;
				OnPropertyChanged();
				// Model/Endpoint getters resolve against the new provider's profile.
				OnPropertyChanged(nameof(RecentModels));
				OnPropertyChanged(nameof(Model));
				OnPropertyChanged(nameof(ApiKey));
				OnPropertyChanged(nameof(Endpoint));
				OnPropertyChanged(nameof(IsThirdParty));
				testConnectionCommand.NotifyCanExecuteChanged();
				addThirdPartyProfileCommand.NotifyCanExecuteChanged();
				deleteThirdPartyProfileCommand.NotifyCanExecuteChanged();
			}
		}

		[JsonIgnore]
		[Browsable(false)]
		public bool IsThirdParty => provider == LLMProvider.ThirdParty;

		// Selection state, persisted. Navigation goes through the profiles.
		// Each ThirdParty profile holds an independent model, API key, endpoint.
		private string thirdPartyProfile = string.Empty;
		[Browsable(false)]
		public string ThirdPartyProfile
		{
			get => thirdPartyProfile;
			set => SetThirdPartyProfile(value);
		}

		private void SetThirdPartyProfile(string value)
		{
			// Trims whitespace and strips colons, so ' a:b ' becomes 'ab'; null becomes the empty
			// default name.
			string sanitized = (value ?? string.Empty).Trim().Replace(":", string.Empty);

			if (thirdPartyProfile == sanitized) return;
			// Captured before the name changes, because ProfileKey would already point at the new
			// profile afterwards; only named third-party profiles are eligible for cleanup.
			string? previousProfileKey = provider == LLMProvider.ThirdParty && thirdPartyProfile.Length > 0
				? ThirdPartyProfilePrefix + thirdPartyProfile
				: null;
			thirdPartyProfile = sanitized;
			// The default profile is implicit; discarding one that was never
			// configured keeps untouched profiles out of the store.
			if (previousProfileKey != null && profiles.TryGetValue(previousProfileKey, out LLMProfile? leftBehind)
				&& string.IsNullOrWhiteSpace(leftBehind.Model)
				&& string.IsNullOrWhiteSpace(leftBehind.ApiKey)
				&& string.IsNullOrWhiteSpace(leftBehind.Endpoint)
				&& leftBehind.RecentModels is not { Length: > 0 })
			{
				// A null or empty RecentModels also counts as unconfigured, so an entry created by
				// GetOrCreateProfile and never filled in disappears here.
				profiles.Remove(previousProfileKey);
			}
			OnPropertyChanged(nameof(ThirdPartyProfile));
			// Model/Endpoint/RecentModels resolve against the new profile
			OnPropertyChanged(nameof(ThirdPartyProfileName));
			OnPropertyChanged(nameof(ThirdPartyProfileNames));
			OnPropertyChanged(nameof(RecentModels));
			OnPropertyChanged(nameof(Model));
			OnPropertyChanged(nameof(ApiKey));
			OnPropertyChanged(nameof(Endpoint));
			testConnectionCommand.NotifyCanExecuteChanged();
			deleteThirdPartyProfileCommand.NotifyCanExecuteChanged();
		}

		// The default profile is the empty-name one and is shown under this
		// label; the stored name remains empty so the default stays implicit.
		private static string DefaultProfileLabel => L("ThirdPartyProfile_Default");

		// View binding for the selection: the default profile is shown and
		// accepted under its label.
		[JsonIgnore]
		[Browsable(false)]
		public string ThirdPartyProfileName
		{
			// The empty internal name maps to the localized default label, so the view never sees
			// an empty string.
			get => thirdPartyProfile.Length > 0 ? thirdPartyProfile : DefaultProfileLabel;
			// The label comparison is trimmed and case-insensitive, so entering the label, in any
			// casing, selects the default instead of creating a profile with that name.
			set => SetThirdPartyProfile(string.Equals(value?.Trim(), DefaultProfileLabel, StringComparison.OrdinalIgnoreCase)
				? string.Empty
				: value);
		}

		// Every profile the view may select: the default first, then the
		// named profiles without their key prefix, ordered case-insensitively.
		[JsonIgnore]
		[Browsable(false)]
		public IReadOnlyList<string> ThirdPartyProfileNames
			=> [DefaultProfileLabel, .. profiles.Keys
				.Where(k => k.StartsWith(ThirdPartyProfilePrefix, StringComparison.OrdinalIgnoreCase))
				.Select(k => k.Substring(ThirdPartyProfilePrefix.Length))
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];

		[JsonIgnore]
		[Browsable(false)]
		public ICommand AddThirdPartyProfileCommand => addThirdPartyProfileCommand;

		[JsonIgnore]
		[Browsable(false)]
		public ICommand DeleteThirdPartyProfileCommand => deleteThirdPartyProfileCommand;

		private void AddThirdPartyProfile()
		{
			// Starts from the localized base name and appends 2, 3, … until the key is unused;
			// with the base name and base2 taken, the result is base3.
			string baseName = L("ThirdPartyProfile_NewName");
			string name = baseName;
			int suffix = 2;
			while (profiles.ContainsKey(ThirdPartyProfilePrefix + name))
			{
				name = baseName + suffix.ToString();
				suffix++;
			}
			// The name is selected first so that GetOrCreateProfile, which defaults to ProfileKey,
			// creates the entry under the new name and raises ThirdPartyProfileNames.
			SetThirdPartyProfile(name);
			GetOrCreateProfile();
		}

		private void DeleteThirdPartyProfile()
		{
			// The entry is removed before switching to the default, so the cleanup in
			// SetThirdPartyProfile finds nothing left to discard.
			profiles.Remove(ThirdPartyProfilePrefix + thirdPartyProfile);
			SetThirdPartyProfile(string.Empty);
			OnPropertyChanged(nameof(ThirdPartyProfileNames));
		}

		// Recent models of the current profile.
		[JsonIgnore]
		[Browsable(false)]
		public IReadOnlyList<string> RecentModels => NormalizeRecentModels(GetProfile()?.RecentModels);

		/// <summary>
		/// Trims entries, drops null, empty and case-insensitive duplicates (keeping the first
		/// spelling), and caps the list at MaxRecentModels; [' a ', 'A', '', 'b'] yields ['a',
		/// 'b']. Null or empty input gives an empty array.
		/// </summary>
		private static string[] NormalizeRecentModels(string[]? source)
		{
			if (source is not { Length: > 0 })
				return [];

			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var recentModels = new List<string>(Math.Min(source.Length, MaxRecentModels));
			foreach (string candidate in source)
			{
				string? model = candidate?.Trim();
				if (string.IsNullOrEmpty(model) || !seen.Add(model)) continue;
				recentModels.Add(model);
				if (recentModels.Count >= MaxRecentModels) break;
			}

			return [.. recentModels];
		}

		/// <summary>
		/// Moves the model to the front of the given profile's list and creates the profile if
		/// needed; the key is passed in because the test captures it before awaiting, and the
		/// selection may change meanwhile.
		/// </summary>
		internal void RememberSuccessfulModel(string? model, string profileKey)
		{
			var normalizedModel = model?.Trim();
			if (string.IsNullOrEmpty(normalizedModel)) return;

			LLMProfile profile = GetOrCreateProfile(profileKey);
			string[] existing = NormalizeRecentModels(profile.RecentModels);
			// Existing ['b', 'a', 'c'] with model 'A' gives ['A', 'b', 'c']; the new spelling
			// replaces the old one.
			List<string> reordered = [normalizedModel, .. existing.Where(candidate =>
				!string.Equals(candidate, normalizedModel, StringComparison.OrdinalIgnoreCase))];
			// Only the prepended model can push the count past the cap, because existing is
			// already capped at MaxRecentModels.
			List<string> recentModels = reordered.Count > MaxRecentModels
				? reordered.GetRange(0, MaxRecentModels)
				: reordered;

			// The ordinal comparison treats a casing change alone as a change and stores it;
			// identical lists skip the notification.
			if (existing.SequenceEqual(recentModels, StringComparer.Ordinal)) return;

			profile.RecentModels = [.. recentModels];
			OnPropertyChanged(nameof(RecentModels));
		}

		[Browsable(false)]
		public Dictionary<string, LLMProfile> Profiles
		{
			get => profiles;
			set
			{
				// Copies the entries into a new case-insensitive dictionary, and a null assignment
				// yields an empty store; the profile objects are shared with the assigned
				// dictionary, and migration changes them in place.
				profiles = new Dictionary<string, LLMProfile>(value ?? [], StringComparer.OrdinalIgnoreCase);
				// Runs on every assignment; a second pass changes nothing, because no legacy model
				// name is left.
				MigrateLegacyDeepSeekProfile();
			}
		}

		private void MigrateLegacyDeepSeekProfile()
		{
			// Only the profile keyed by the provider that the legacy model name belongs to is
			// migrated.
			if (!profiles.TryGetValue(nameof(LLMProvider.DeepSeek), out var profile)) return;

			// A stored legacy model name, compared trimmed and case-insensitively, is replaced by
			// the current preset; any other custom model is kept.
			if (string.Equals(profile.Model?.Trim(), LegacyDeepSeekModel, StringComparison.OrdinalIgnoreCase))
				profile.Model = DeepSeekModel;

			if (profile.RecentModels is { Length: > 0 } recentModels)
			{
				// Legacy entries are removed rather than renamed, so the list may shrink; null
				// entries pass this filter and are dropped later by NormalizeRecentModels.
				profile.RecentModels = recentModels
					.Where(model => !string.Equals(model?.Trim(), LegacyDeepSeekModel, StringComparison.OrdinalIgnoreCase))
					.ToArray();
			}
		}

		// Unsaved properties: refreshed through OnPropertyChanged, skipped by the JSON round-trip.

		/// <summary>Name of the model to use; empty means the provider preset.</summary>
		[JsonIgnore]
		[AutoUpdateText]
		public string Model
		{
			// A blank profile model falls back to the provider preset, which is null for providers
			// without one, so the getter can return null despite its type.
			get => GetProfile()?.Model is { } model && !string.IsNullOrWhiteSpace(model) ? model : PresetModel(provider);
			set
			{
				// The recent-models list clears its selection when a provider or profile switch
				// replaces its items and writes null back; that picks no model, so the profile keeps its own.
				if (value is null) return;
				// Creating the profile on first write means that typing into the field adds a
				// stored entry for the current key.
				LLMProfile profile = GetOrCreateProfile();
				// The comparison is against the raw stored value, so writing back the preset shown
				// by the getter still stores it explicitly in the profile.
				if (profile.Model != value)
				{
					profile.Model = value;
					OnPropertyChanged();
					testConnectionCommand.NotifyCanExecuteChanged();
				}
			}
		}

		[JsonIgnore]
		[AutoUpdateText]
		[DataType(DataType.Password)]
		public string ApiKey
		{
			// Returns plain stored values unchanged and decrypts protected ones; it yields null
			// when there is no profile or decryption fails.
			get => KeyProtector.Unprotect(GetProfile()?.ApiKey).Plain;
			set
			{
				LLMProfile profile = GetOrCreateProfile();
				// The profile holds whatever form was loaded or typed; the converter protects it
				// again on every write, so the plain key lives only in memory.
				if (profile.ApiKey != value)
				{
					profile.ApiKey = value;
					OnPropertyChanged();
					testConnectionCommand.NotifyCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// Overrides the provider's built-in OpenAI-compatible endpoint.
		/// Empty means the provider preset.
		/// </summary>
		[JsonIgnore]
		[LocalizedDescription(typeof(Properties.Resources), nameof(Properties.Resources.Endpoint_Desc))]
		[AutoUpdateText]
		public string Endpoint
		{
			// Same fallback rule as Model; for OpenAI and ThirdParty there is no preset, so the
			// value is null unless the profile sets one.
			get => GetProfile()?.Endpoint is { } endpoint && !string.IsNullOrWhiteSpace(endpoint) ? endpoint : PresetEndpoint(provider);
			set
			{
				LLMProfile profile = GetOrCreateProfile();
				// No can-execute refresh is needed here, because CanTestConnection does not read
				// the endpoint.
				if (profile.Endpoint != value)
				{
					profile.Endpoint = value;
					OnPropertyChanged();
				}
			}
		}

		[Height(120)]
		[DataType(DataType.MultilineText)]
		public string CorrectSample { get; set; }

		[Height(120)]
		[DataType(DataType.MultilineText)]
		public string TranslateContext { get; set; }

		[FileExtensions(Extensions = ".csv")]
		[InputFilePath(".csv", "CSV (.csv)|*.csv")]
		public string GlossaryPath { get; set; }

		/// <summary>
		/// Looks up a string for the current UI culture and returns the key itself when no resource
		/// exists, so a missing entry shows up as text instead of null.
		/// </summary>
		private static string L(string key)
			=> Properties.Resources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? key;

		private string testConnectionResult = string.Empty;
		[Display(Order = 100)]
		[ReadOnly(true)]
		[JsonIgnore]
		public string TestConnectionResult
		{
			get => testConnectionResult;
			private set => SetField(ref testConnectionResult, value);
		}

		[Display(Order = 101)]
		[JsonIgnore]
		public ICommand TestConnectionCommand => testConnectionCommand;

		/// <summary>
		/// Reads ApiKey through decryption, so a key that fails to decrypt comes back null and
		/// disables the test.
		/// </summary>
		private bool CanTestConnection() => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(Model);

		/// <summary>
		/// Bounds only the chat completion call; route resolution before it runs with
		/// CancellationToken.None.
		/// </summary>
		private static TimeSpan TestConnectionTimeout { get; } = TimeSpan.FromSeconds(20);

		/// <summary>
		/// Separates an error returned by the service from a failure that never got one: a positive
		/// status or a raw response means the route itself worked.
		/// </summary>
		internal static bool HasServiceResponse(ClientResultException error)
		{
			try
			{
				return error.Status > 0 || error.GetRawResponse() is not null;
			}
			catch (InvalidOperationException)
			{
				// A synthetic/test result may not have a materialized raw response.
				return false;
			}
		}

		/// <summary>
		/// Walks the InnerException chain, so a wrapped transport failure still counts; a
		/// TaskCanceledException nested inside another exception returns true.
		/// </summary>
		internal static bool IsTransportFailure(Exception error)
		{
			for (Exception? current = error; current is not null; current = current.InnerException)
			{
				if (current is HttpRequestException or
					SocketException or
					IOException or
					TaskCanceledException or
					OperationCanceledException)
				{
					return true;
				}
			}

			return false;
		}

		// Discard the cached route for the endpoint when a failure happened
		// before any service response, so the next attempt resolves it anew.
		private void InvalidateEndpointRoute()
		{
			try
			{
				// Uses the same blank-to-default rule as TestConnectionAsync, so the invalidated
				// entry matches the one EnsureRouteAsync resolved.
				LLMEndpointRouter.Invalidate(string.IsNullOrWhiteSpace(Endpoint)
					? OpenAiDefaultEndpoint
					: new Uri(Endpoint));
			}
			catch (UriFormatException)
			{
				// Mid-typing endpoint value -- nothing cached to invalidate.
			}
		}

		// The configuration check runs on the same routed connection the
		// translation requests use.
		async ValueTask TestConnectionAsync()
		{
			// Shows the in-progress text first; every path below overwrites it, because all
			// exceptions are caught.
			TestConnectionResult = L(nameof(Properties.Resources.TestConnection_Testing));
			try
			{
				// These values are captured before the first await, so the request and the
				// recent-models update stay tied to the profile that started the test even if the
				// user switches away meanwhile.
				var model = Model;
				var apiKey = ApiKey;
				var profileKey = ProfileKey;

				// Connection verification uses the same custom base the translation
				// path uses.
				var routingEndpoint = string.IsNullOrWhiteSpace(Endpoint)
					? OpenAiDefaultEndpoint
					: new Uri(Endpoint);
				// ConfigureAwait(true) resumes on the captured context, so the result text and
				// recent-models updates that follow raise their notifications there.
				await LLMEndpointRouter.EnsureRouteAsync(routingEndpoint, CancellationToken.None).ConfigureAwait(true);
				var clientOptions = new OpenAIClientOptions
				{
					// No transparent retry: a dead network path should fail the test
					// promptly instead of after several stalled attempts.
					RetryPolicy = new System.ClientModel.Primitives.ClientRetryPolicy(0),
					// All providers share one routed HttpClient.
					Transport = new System.ClientModel.Primitives.HttpClientPipelineTransport(LLMEndpointRouter.SharedRoutedClient),
				};
				// A blank endpoint leaves the client option unset, so the client keeps the library
				// default.
				if (!string.IsNullOrWhiteSpace(Endpoint))
				{
					clientOptions.Endpoint = routingEndpoint;
				}
				// A new client is built for each test; only the transport's HttpClient is shared
				// with other requests.
				var client = new ChatClient(model, new System.ClientModel.ApiKeyCredential(apiKey), clientOptions);
				using var timeout = new CancellationTokenSource(TestConnectionTimeout);
				// Any reply counts as success, and its content is discarded.
				_ = await client.CompleteChatAsync([ChatMessage.CreateUserMessage("ping")], cancellationToken: timeout.Token);
				// Reached only after a completed call, so only models that answered enter the
				// recent list.
				RememberSuccessfulModel(model, profileKey);
				TestConnectionResult = string.Format(L(nameof(Properties.Resources.TestConnection_Success)), model);
			}
			catch (ClientResultException ex)
			{
				// Service-side errors such as a 401 keep the route; only failures without any
				// response reset it.
				if (!HasServiceResponse(ex))
				{
					InvalidateEndpointRoute();
				}

				TestConnectionResult = string.Format(L(nameof(Properties.Resources.TestConnection_Failed)), BuildClientResultErrorMessage(ex));
			}
			catch (Exception ex)
			{
				// This includes cancellation by the test timeout, so a stalled test also drops the
				// cached route.
				if (IsTransportFailure(ex))
				{
					InvalidateEndpointRoute();
				}

				TestConnectionResult = string.Format(L(nameof(Properties.Resources.TestConnection_Failed)), ex.Message);
			}
		}

		/// <summary>
		/// Builds 'HTTP status reason: detail', where detail is the JSON message if one is found
		/// and otherwise the flattened body; status 401 with {"error":{"message":"bad key"}} gives
		/// 'HTTP 401 Unauthorized: bad key'. If reading the response throws, ex.Message is
		/// returned.
		/// </summary>
		internal static string BuildClientResultErrorMessage(ClientResultException ex)
		{
			try
			{
				var response = ex.GetRawResponse();
				if (response is null)
				{
					return ex.Message;
				}

				// Trim removes the trailing space left when ReasonPhrase is empty.
				var header = response.Status > 0
					? $"HTTP {response.Status} {response.ReasonPhrase}".Trim()
					: ex.Message;
				var body = response.Content?.ToString();
				var serviceMessage = ExtractServiceErrorMessage(body) ?? CompactServiceErrorBody(body);

				return string.IsNullOrWhiteSpace(serviceMessage)
					? header
					: $"{header}: {serviceMessage}";
			}
			catch
			{
				return ex.Message;
			}
		}

		internal static string? ExtractServiceErrorMessage(string? responseBody)
		{
			if (string.IsNullOrWhiteSpace(responseBody))
			{
				return null;
			}

			var match = serviceErrorMessageRegex.Match(responseBody);
			if (!match.Success)
			{
				return null;
			}

			var escapedJsonString = "\"" + match.Groups["message"].Value + "\"";
			try
			{
				return JsonSerializer.Deserialize<string>(escapedJsonString);
			}
			catch
			{
				return match.Groups["message"].Value;
			}
		}

		private static string? CompactServiceErrorBody(string? responseBody)
		{
			if (string.IsNullOrWhiteSpace(responseBody))
			{
				return null;
			}

			// Line breaks become spaces so the detail stays on one line; a 600-character body
			// becomes its first 500 characters plus '...'.
			var compact = responseBody.Replace("\r", " ", StringComparison.Ordinal)
				.Replace("\n", " ", StringComparison.Ordinal)
				.Trim();
			if (compact.Length <= MaxServiceErrorDetailLength)
			{
				return compact;
			}

			return compact[..MaxServiceErrorDetailLength] + "...";
		}

		/// <summary>
		/// Yields the provider name, or ThirdParty# plus the name for a named third-party profile,
		/// while the unnamed third-party profile is keyed 'ThirdParty'. A stored name survives
		/// provider changes but is used only while ThirdParty is selected.
		/// </summary>
		string ProfileKey => provider == LLMProvider.ThirdParty && thirdPartyProfile.Length > 0
			? ThirdPartyProfilePrefix + thirdPartyProfile
			: provider.ToString();

		/// <summary>
		/// Read-only lookup; the getters use it, so reading never adds profiles to the store.
		/// </summary>
		LLMProfile? GetProfile() => profiles.TryGetValue(ProfileKey, out var profile) ? profile : null;

		/// <summary>
		/// Setters call this to get a writable profile; it creates and registers an empty one under
		/// the key, and a new named third-party profile also refreshes the selectable names.
		/// </summary>
		LLMProfile GetOrCreateProfile(string? key = null)
		{
			key ??= ProfileKey;
			if (!profiles.TryGetValue(key, out var profile))
			{
				profile = new LLMProfile();
				profiles[key] = profile;
				if (key.StartsWith(ThirdPartyProfilePrefix, StringComparison.OrdinalIgnoreCase))
					OnPropertyChanged(nameof(ThirdPartyProfileNames));
			}
			return profile;
		}

		/// <summary>
		/// Null for providers without a preset, including ThirdParty; Model then has no fallback,
		/// and the test command stays disabled until a model is set.
		/// </summary>
		private static string? PresetModel(LLMProvider provider) => provider switch
		{
			LLMProvider.DeepSeek => DeepSeekModel,
			LLMProvider.AlibabaBailian => AlibabaBailianModel,
			LLMProvider.Zhipu => ZhipuModel,
			LLMProvider.Moonshot => MoonshotModel,
			LLMProvider.Gemini => GeminiModel,
			LLMProvider.Grok => GrokModel,
			LLMProvider.OpenAI => OpenAIModel,
			_ => null
		};

		private static string? PresetEndpoint(LLMProvider provider) => provider switch
		{
			LLMProvider.DeepSeek => DeepSeekEndpoint,
			LLMProvider.AlibabaBailian => AlibabaBailianEndpoint,
			LLMProvider.Zhipu => ZhipuEndpoint,
			LLMProvider.Moonshot => MoonshotEndpoint,
			LLMProvider.Gemini => GeminiEndpoint,
			LLMProvider.Grok => GrokEndpoint,
			LLMProvider.Doubao => DoubaoEndpoint,
			_ => null
		};

		public event PropertyChangedEventHandler? PropertyChanged;
		void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		/// <summary>
		/// Assigns and notifies only when the default equality comparer sees a difference, and
		/// returns whether the value changed.
		/// </summary>
		bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return false;
			}
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}

	/// <summary>
	/// Persisted through LLMProfileConverter, which protects ApiKey on write and leaves the other
	/// fields as they are.
	/// </summary>
	[JsonConverter(typeof(LLMProfileConverter))]
	public class LLMProfile
	{
		public string? Model { get; set; }
		public string? ApiKey { get; set; }
		public string? Endpoint { get; set; }
		/// <summary>
		/// Most recent first; it may hold whitespace or duplicate entries as read, so callers
		/// normalize it through NormalizeRecentModels.
		/// </summary>
		public string[]? RecentModels { get; set; }
	}

	/// <summary>
	/// Stores ApiKey protected at rest: DPAPI CurrentUser with a versioned
	/// entropy label, and migrates the older fixed-entropy format forward on
	/// the next save. The entropy is app-specific, not secret --
	/// CurrentUser keeps the protection at user-profile strength.
	/// </summary>
	internal static class KeyProtector
	{
		/// <summary>
		/// Marks a stored value as protected; any value without it is treated as a plain key.
		/// </summary>
		const string Prefix = "dpapi:";
		static readonly byte[] legacyEntropyPlaceholder = [0x00];
		/// <summary>
		/// Current entropy; values that decrypt under neither this nor the legacy entropy read back
		/// as null.
		/// </summary>
		static readonly byte[] entropyNew = System.Text.Encoding.UTF8.GetBytes("TransLens.LLM.ApiKey");
		static readonly byte[] entropyOld = Deobfuscate(legacyEntropyPlaceholder);

		// XOR de-obfuscation of the OLD entropy constant only (casual
		// string-scan reduction; it was never a secret).
		const byte ObfKey = 0x5A;
		/// <summary>
		/// XORs each byte with ObfKey into a new array and leaves the input unchanged.
		/// </summary>
		static byte[] Deobfuscate(byte[] x)
		{
			var o = new byte[x.Length];
			for (int i = 0; i < x.Length; i++) o[i] = (byte)(x[i] ^ ObfKey);
			return o;
		}

		/// <summary>
		/// Null or empty input is returned unchanged; plain input such as 'abc' becomes 'dpapi:'
		/// plus base64 ciphertext, and if encryption fails the plain value is returned and stored
		/// as is.
		/// </summary>
		public static string? Protect(string? value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			// Already-protected input is re-wrapped under the current entropy
			// only if it is an old format.
			if (value.StartsWith(Prefix, StringComparison.Ordinal))
			{
				var (plain, needsMigration) = Unprotect(value);
				// Protected values that cannot be read, such as ones protected under another
				// Windows user or with damaged base64, are kept verbatim rather than lost.
				if (plain is null) return value;
				// Current-format values are returned unchanged rather than re-encrypted, so saving
				// twice writes the same text.
				return needsMigration ? (Encrypt(plain, entropyNew) ?? value) : value;
			}
			return Encrypt(value, entropyNew) ?? value;
		}

		/// <summary>
		/// Returns the plain key and whether decryption needed the legacy
		/// entropy (so the next save should re-wrap under the new one).
		/// </summary>
		public static (string? Plain, bool NeedsMigration) Unprotect(string? stored)
		{
			if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal))
				return (stored, false); // legacy plain value
			var cipher = TryFromBase64(stored[Prefix.Length..]);
			// Bad base64 after the prefix yields a null key, which CanTestConnection treats as
			// missing.
			if (cipher is null) return (null, false);
			var plain = Decrypt(cipher, entropyNew);
			if (plain is not null) return (plain, false);
			// Tried only after the current entropy fails; success flags the value so Protect
			// re-wraps it on the next save.
			var legacy = Decrypt(cipher, entropyOld);
			return legacy is not null ? (legacy, true) : (null, false);
		}

		/// <summary>
		/// Any failure returns null, which Protect treats as a reason to keep its input.
		/// </summary>
		static string? Encrypt(string plain, byte[] entropy)
		{
			try
			{
				var c = System.Security.Cryptography.ProtectedData.Protect(
					System.Text.Encoding.UTF8.GetBytes(plain), entropy,
					System.Security.Cryptography.DataProtectionScope.CurrentUser);
				return Prefix + System.Convert.ToBase64String(c);
			}
			catch { return null; }
		}

		/// <summary>
		/// Any failure, including a wrong entropy, returns null so Unprotect can try the next
		/// entropy.
		/// </summary>
		static string? Decrypt(byte[] cipher, byte[] entropy)
		{
			try
			{
				var p = System.Security.Cryptography.ProtectedData.Unprotect(
					cipher, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
				return System.Text.Encoding.UTF8.GetString(p);
			}
			catch { return null; }
		}

		static byte[]? TryFromBase64(string s)
		{
			try { return Convert.FromBase64String(s); }
			catch { return null; }
		}
	}

	internal sealed class LLMProfileConverter : JsonConverter<LLMProfile>
	{
		/// <summary>
		/// Property names match in any case because they are lowercased; unknown properties are
		/// skipped with their values, and a token that is not an object yields an empty profile.
		/// </summary>
		public override LLMProfile Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var profile = new LLMProfile();
			if (reader.TokenType != JsonTokenType.StartObject) return profile;
			while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
			{
				if (reader.TokenType != JsonTokenType.PropertyName)
				{
					continue;
				}

				var name = reader.GetString();
				// Moves from the property name to its value, which each case reads or skips so the
				// loop resumes at the next property.
				reader.Read();
				switch (name?.ToLowerInvariant())
				{
					case "model":
						// Non-string values such as numbers or objects are skipped and read as
						// null.
						profile.Model = ReadStringOrNull(ref reader);
						break;
					case "apikey":
						profile.ApiKey = ReadStringOrNull(ref reader);
						break;
					case "endpoint":
						profile.Endpoint = ReadStringOrNull(ref reader);
						break;
					case "recentmodels":
						profile.RecentModels = ReadStringArray(ref reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}

			return profile;
		}

		public override void Write(Utf8JsonWriter writer, LLMProfile value, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			WriteStringOrNull(writer, nameof(LLMProfile.Model), value.Model);
			// Protect runs on every write, so keys typed in as plain text and legacy-format keys
			// are both stored in the current protected form.
			WriteStringOrNull(writer, nameof(LLMProfile.ApiKey), KeyProtector.Protect(value.ApiKey));
			WriteStringOrNull(writer, nameof(LLMProfile.Endpoint), value.Endpoint);
			// A null or empty list is omitted entirely, and Read then leaves RecentModels null.
			if (value.RecentModels is { Length: > 0 } recentModels)
			{
				writer.WriteStartArray(nameof(LLMProfile.RecentModels));
				foreach (var model in recentModels) writer.WriteStringValue(model);
				writer.WriteEndArray();
			}
			writer.WriteEndObject();
		}

		private static string? ReadStringOrNull(ref Utf8JsonReader reader) => reader.TokenType switch
		{
			JsonTokenType.String => reader.GetString(),
			JsonTokenType.Null => null,
			_ => SkipAndReturnNull(ref reader)
		};

		private static string? SkipAndReturnNull(ref Utf8JsonReader reader)
		{
			reader.Skip();
			return null;
		}

		/// <summary>
		/// Collects only non-empty string items, skips nested objects and arrays, ignores other
		/// scalars, and turns an empty result into null; ["a", "", 3, ["b"]] reads as ["a"].
		/// </summary>
		private static string[]? ReadStringArray(ref Utf8JsonReader reader)
		{
			if (reader.TokenType != JsonTokenType.StartArray)
			{
				reader.Skip();
				return null;
			}

			var values = new List<string>();
			while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
			{
				if (reader.TokenType == JsonTokenType.String && reader.GetString() is { Length: > 0 } value)
					values.Add(value);
				else if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
					reader.Skip();
			}

			return values.Count > 0 ? values.ToArray() : null;
		}

		private static void WriteStringOrNull(Utf8JsonWriter writer, string name, string? value)
		{
			// Null is written as an explicit JSON null, so Model, ApiKey and Endpoint always
			// appear in the output.
			if (value is null)
				writer.WriteNull(name);
			else
				writer.WriteString(name, value);
		}
	}
}
