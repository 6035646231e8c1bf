// Stand-in for Anthropic's Messages API (POST {ANTHROPIC_BASE_URL}/v1/messages), which
// AiProviderHelper, AIAdvisorService, AIPlannerService and the settings' key test call when the
// provider is Claude. Request: headers x-api-key and anthropic-version, {model, max_tokens, system?,
// messages[{role, content}]}; reply: {content[{type "text", text}]}, the text written by AiReplies
// from the system prompt and messages. A key not of Anthropic's form ("sk-ant-...") is refused with
// 401 and {error{message}}.
namespace FinanceApp.Stubs;

public static class AnthropicStub
{
    public static void MapAnthropic(this WebApplication app) => app.MapPost("/v1/messages", async (HttpRequest request) =>
    {
        if (!request.Headers["x-api-key"].ToString().StartsWith("sk-ant-"))
            return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } },
                statusCode: 401);

        var body = await System.Text.Json.Nodes.JsonNode.ParseAsync(request.Body);
        var messages = body?["messages"]?.AsArray() ?? [];
        var texts = messages.Select(m => m?["content"]?.GetValue<string>() ?? "").Prepend(body?["system"]?.GetValue<string>() ?? "");
        var question = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
        var (text, cut) = AiReplies.Limit(AiReplies.Answer(string.Join("\n", texts), question),
            body?["max_tokens"]?.GetValue<int>() ?? 0);

        return Results.Json(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N"),
            type = "message",
            role = "assistant",
            model = body?["model"]?.GetValue<string>(),
            content = new[] { new { type = "text", text } },
            stop_reason = cut ? "max_tokens" : "end_turn",
        });
    });
}
