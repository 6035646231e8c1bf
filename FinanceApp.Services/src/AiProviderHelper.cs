/*
 * Routes AI requests to either Claude or OpenAI: it resolves the selected provider and its API
 * key, builds the provider-specific HTTP request, and extracts the reply text from the
 * provider-specific response JSON. Settings come from accessors injected through Configure, or
 * from a settings.json file under the user's application-data folder when those accessors are
 * absent; API keys from environment variables take precedence over both. IsOpenAi is re-evaluated
 * on every use, so BuildRequest and ParseResponse agree only while the provider setting stays
 * unchanged.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FinanceApp.Services;

/// <summary>
/// Centralises API routing so every AI service can support both Claude and OpenAI.
/// </summary>
public static class AiProviderHelper
{
    /// <summary>
    /// OPENAI_BASE_URL can replace the base URL; the chat-completions path is appended in every
    /// case.
    /// </summary>
    public static string OpenAiUrl => (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1") + "/chat/completions";
    public const string OpenAiModel = "gpt-4o";

    /// <summary>
    /// ANTHROPIC_BASE_URL overrides the base the same way, with the messages path appended.
    /// </summary>
    public static string AnthropicUrl => (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") ?? "https://api.anthropic.com") + "/v1/messages";
    public const string ClaudeModel     = "claude-sonnet-4-5";
    public const string ClaudeHaiku     = "claude-haiku-4-5";

    // App-injected accessors
    private static Func<string?>? _providerAccessor;
    private static Func<string?>? _claudeKeyAccessor;
    private static Func<string?>? _openAiKeyAccessor;

    /// <summary>
    /// Installs the app's settings readers; until this is called, every lookup falls back to the
    /// settings file.
    /// </summary>
    public static void Configure(Func<string?> provider, Func<string?> claudeKey, Func<string?> openAiKey)
    {
        _providerAccessor  = provider;
        _claudeKeyAccessor = claudeKey;
        _openAiKeyAccessor = openAiKey;
    }

    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Vaultly", "settings.json");

    /// <summary>
    /// Returns a lowercase provider name and defaults to claude when the accessor gives null or
    /// empty text; IsOpenAi treats any value other than openai as Claude.
    /// </summary>
    public static string GetProvider()
    {
        if (_providerAccessor != null)
        {
            var v = _providerAccessor()?.ToLowerInvariant();
            return string.IsNullOrEmpty(v) ? "claude" : v;
        }
        return ReadProviderFromDisk();
    }

    public static string GetApiKey()
    {
        return GetProvider() == "openai" ? GetOpenAiKey() : GetClaudeKey();
    }

    /// <summary>
    /// Resolution order is the ANTHROPIC_API_KEY environment variable, then the injected accessor,
    /// then the ClaudeApiKey entry in the settings file; the result is trimmed and may be empty.
    /// </summary>
    public static string GetClaudeKey()
    {
        var key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (!string.IsNullOrEmpty(key)) return key.Trim();
        if (_claudeKeyAccessor != null) return (_claudeKeyAccessor() ?? string.Empty).Trim();
        return ReadKeyFromDiskUnsafe("ClaudeApiKey").Trim();
    }

    /// <summary>
    /// Follows the same order as GetClaudeKey, using OPENAI_API_KEY and the AIApiKey settings
    /// entry.
    /// </summary>
    public static string GetOpenAiKey()
    {
        var key = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        if (!string.IsNullOrEmpty(key)) return key.Trim();
        if (_openAiKeyAccessor != null) return (_openAiKeyAccessor() ?? string.Empty).Trim();
        return ReadKeyFromDiskUnsafe("AIApiKey").Trim();
    }

    /// <summary>
    /// A missing file, invalid JSON or a null AiProvider all yield claude, because the empty catch
    /// swallows read and parse errors.
    /// </summary>
    private static string ReadProviderFromDisk()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return "claude";
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            if (doc.RootElement.TryGetProperty("AiProvider", out var el))
                return el.GetString()?.ToLowerInvariant() ?? "claude";
        }
        catch { }
        return "claude";
    }

    /// <summary>
    /// Returns an empty string when the file or the property is missing; a non-string property
    /// value throws inside the try and also yields empty.
    /// </summary>
    private static string ReadKeyFromDiskUnsafe(string propertyName)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return string.Empty;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            if (doc.RootElement.TryGetProperty(propertyName, out var el))
                return el.GetString() ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    public static bool IsOpenAi => GetProvider() == "openai";
    public static bool IsClaude => !IsOpenAi;

    /// <summary>
    /// On a missing key the request is null and the error text is set, so callers must check the
    /// error before using the request. OpenAI receives the system prompt as a system-role message,
    /// while Claude receives it as a top-level system field.
    /// </summary>
    public static (HttpRequestMessage request, string error) BuildRequest(string systemPrompt, string userPrompt, int maxTokens = 1024)
    {
        var key = GetApiKey();
        if (string.IsNullOrEmpty(key))
        {
            var p = IsOpenAi ? "OpenAI" : "Claude (Anthropic)";
            return (null!, $"No {p} API key configured. Add your key in Settings → API Keys.");
        }

        if (IsOpenAi)
        {
            var payload = JsonSerializer.Serialize(new
            {
                model    = OpenAiModel,
                max_tokens = maxTokens,
                messages   = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user",   content = userPrompt   }
                }
            });
            var req = new HttpRequestMessage(HttpMethod.Post, OpenAiUrl)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            req.Headers.Add("Authorization", $"Bearer {key}");
            return (req, string.Empty);
        }
        else
        {
            var payload = JsonSerializer.Serialize(new
            {
                model      = ClaudeModel,
                max_tokens = maxTokens,
                system     = systemPrompt,
                messages   = new[] { new { role = "user", content = userPrompt } }
            });
            var req = new HttpRequestMessage(HttpMethod.Post, AnthropicUrl)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            req.Headers.Add("x-api-key", key);
            req.Headers.Add("anthropic-version", "2023-06-01");
            return (req, string.Empty);
        }
    }

    /// <summary>
    /// Uses the current provider to pick the reply path: the content of OpenAI's first choice
    /// message, or the text of Claude's first content block. A missing property or an empty array
    /// throws.
    /// </summary>
    public static string ParseResponse(string rawJson)
    {
        using var doc = JsonDocument.Parse(rawJson);
        if (IsOpenAi)
        {
            return doc.RootElement
                      .GetProperty("choices")[0]
                      .GetProperty("message")
                      .GetProperty("content")
                      .GetString() ?? string.Empty;
        }
        return doc.RootElement
                  .GetProperty("content")[0]
                  .GetProperty("text")
                  .GetString() ?? string.Empty;
    }
}
