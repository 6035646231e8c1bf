// Stand-in for the OpenAI chat-completions API (POST {OPENAI_BASE_URL}/chat/completions), which
// AiProviderHelper, AIAdvisorService, AIPlannerService and the settings' key test call when the
// provider is "openai". Request: Authorization "Bearer <key>", {model, max_tokens, messages[{role,
// content}]}; reply: {choices[{message{role, content}}]}, the content written by AiReplies from the
// messages. A key not of OpenAI's form ("sk-...") is refused with 401 and {error{message}}.
namespace FinanceApp.Stubs;

public static class OpenAiStub
{
    public static void MapOpenAi(this WebApplication app) => app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
    {
        var auth = request.Headers.Authorization.ToString();
        var key = auth.StartsWith("Bearer ") ? auth["Bearer ".Length..].Trim() : "";
        if (!key.StartsWith("sk-"))
            return Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } },
                statusCode: 401);

        var body = await System.Text.Json.Nodes.JsonNode.ParseAsync(request.Body);
        var messages = body?["messages"]?.AsArray() ?? [];
        var texts = messages.Select(m => m?["content"]?.GetValue<string>() ?? "").ToList();
        var question = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
        var (text, cut) = AiReplies.Limit(AiReplies.Answer(string.Join("\n", texts), question),
            body?["max_tokens"]?.GetValue<int>() ?? 0);

        return Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            model = body?["model"]?.GetValue<string>(),
            choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = cut ? "length" : "stop" } },
        });
    });
}
