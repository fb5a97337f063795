// EvoLink API 的替身：OpenAI 风格的 /v1/chat/completions，需要 Bearer Key。
// 它不是模型，只按请求本身拼出回复：对方说了什么，以及系统提示里的实时状态那一行。
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FuGuiStubs;

public static class EvoLinkStub
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Length <= 7)
                return Results.Json(new { error = new { message = "missing api key" } }, statusCode: 401);
            var body = await JsonNode.ParseAsync(request.Body);
            var messages = body?["messages"]?.AsArray();
            if (messages is null || messages.Count == 0 || body?["model"] is null)
                return Results.Json(new { error = new { message = "model and messages are required" } }, statusCode: 400);
            var system = messages.FirstOrDefault(m => (string?)m?["role"] == "system")?["content"]?.GetValue<string>() ?? "";
            var last = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
            var thinkingDisabled = (string?)body?["thinking"]?["type"] == "disabled";
            var (reply, reasoning) = Reply(system, last, messages.Count - 1);
            var message = new JsonObject { ["role"] = "assistant", ["content"] = reply };
            if (!thinkingDisabled) message["reasoning_content"] = reasoning;
            return Results.Json(new JsonObject
            {
                ["id"] = "stub-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["model"] = (string?)body?["model"],
                ["choices"] = new JsonArray { new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" } },
            });
        });
    }

    /// <summary>按请求拼出的回复：复述对方的话，并带上系统提示里的实时状态。</summary>
    public static (string Reply, string Reasoning) Reply(string systemPrompt, string userText, int turnCount)
    {
        var state = systemPrompt.Split('\n').FirstOrDefault(l => l.StartsWith("当前实时状态：", StringComparison.Ordinal)) ?? "当前实时状态：未知。";
        var nickname = systemPrompt.Split('\n').FirstOrDefault(l => l.Contains("称呼", StringComparison.Ordinal));
        var reply = $"你说「{userText}」。{state}";
        if (nickname != null) reply += nickname;
        return (reply, $"共 {turnCount} 条对话，最后一条有 {userText.Length} 个字。");
    }
}
