// 富贵云端（内测登录与云端聊天）的替身：只接受启动时给出的激活码，
// 每个会话的聊天记录、睡眠留言、作息、在线时长与称呼标记都只放在内存里。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FuGuiStubs;

public static class CloudStub
{
    private sealed class Session
    {
        public List<JsonObject> History { get; } = new();
        public List<string> SleepQueue { get; } = new();
        public Dictionary<string, int> PresenceSeconds { get; } = new();
        public long WakeAt { get; set; }
        public long SleepAt { get; set; }
        public string Nickname { get; set; } = "";
        public bool AskedNickname { get; set; }
    }

    public static void Map(WebApplication app, IEnumerable<string> activationCodes)
    {
        var codes = new HashSet<string>(activationCodes, StringComparer.OrdinalIgnoreCase);
        var sessions = new ConcurrentDictionary<string, Session>();

        app.MapPost("/api/pet/activate", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var code = ((string?)body?["code"])?.Trim() ?? "";
            if (string.IsNullOrEmpty((string?)body?["agreement"]))
                return Results.Json(new { error = "请先同意内测协议。" }, statusCode: 400);
            if (!codes.Contains(code))
                return Results.Json(new { error = "激活码无效，请检查后重试。" }, statusCode: 403);
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = new Session();
            return Results.Json(new { token, userNickname = "", askedNickname = false });
        });

        // 其余接口都要 Bearer 会话；不认识的会话答 401。
        void MapSession(string path, Func<Session, JsonNode?, object> handle) =>
            app.MapPost(path, async (HttpRequest request) =>
            {
                var auth = request.Headers.Authorization.ToString();
                var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : "";
                if (!sessions.TryGetValue(token, out var session))
                    return Results.Json(new { error = "会话已失效。" }, statusCode: 401);
                var body = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null;
                lock (session) return Results.Json(handle(session, body));
            });

        MapSession("/api/pet/chat", (s, body) =>
        {
            var text = ((string?)body?["message"])?.Trim() ?? "";
            if ((string?)body?["nickname"] is { Length: > 0 } nickname)
            {
                s.Nickname = nickname;
                s.AskedNickname = true;
            }
            var state = $"当前实时状态：{(string?)body?["liveActivity"] ?? "未知"}；当前时段：{(string?)body?["phaseLabel"] ?? "未知"}。";
            var prompt = s.Nickname.Length > 0 ? $"{state}\n对方希望你称呼他为「{s.Nickname}」。" : state;
            var (reply, reasoning) = EvoLinkStub.Reply(prompt, text, s.History.Count + 1);
            s.History.Add(new JsonObject { ["role"] = "user", ["content"] = text });
            s.History.Add(new JsonObject { ["role"] = "assistant", ["content"] = reply, ["reasoningContent"] = reasoning });
            return new { reply, reasoningContent = reasoning, userNickname = s.Nickname, askedNickname = s.AskedNickname };
        });

        MapSession("/api/pet/sleep", (s, body) =>
        {
            s.SleepQueue.Add(((string?)body?["message"])?.Trim() ?? "");
            s.WakeAt = (long?)body?["wakeAt"] ?? s.WakeAt;
            s.SleepAt = (long?)body?["sleepAt"] ?? s.SleepAt;
            return new { queued = s.SleepQueue.Count };
        });

        MapSession("/api/pet/history", (s, body) =>
        {
            if (body?["sleeping"]?.GetValue<bool>() != true) AnswerSleepQueue(s);
            return HistoryPayload(s);
        });

        MapSession("/api/pet/wake", (s, _) =>
        {
            AnswerSleepQueue(s);
            return HistoryPayload(s);
        });

        MapSession("/api/pet/history/clear", (s, _) =>
        {
            s.History.Clear();
            s.SleepQueue.Clear();
            return new { cleared = true };
        });

        MapSession("/api/pet/nickname-asked", (s, _) =>
        {
            s.AskedNickname = true;
            return new { askedNickname = true, userNickname = s.Nickname };
        });

        MapSession("/api/pet/presence", (s, body) =>
        {
            var day = (string?)body?["day"] ?? "";
            var seconds = (int?)body?["seconds"] ?? 0;
            s.PresenceSeconds[day] = Math.Max(seconds, s.PresenceSeconds.GetValueOrDefault(day));
            return new { day, seconds = s.PresenceSeconds[day] };
        });

        MapSession("/api/pet/schedule", (s, body) =>
        {
            s.WakeAt = (long?)body?["wakeAt"] ?? 0;
            s.SleepAt = (long?)body?["sleepAt"] ?? 0;
            return new { wakeAt = s.WakeAt, sleepAt = s.SleepAt };
        });
    }

    /// <summary>醒来后把睡着时收到的留言一并回复。</summary>
    private static void AnswerSleepQueue(Session s)
    {
        if (s.SleepQueue.Count == 0) return;
        var text = string.Join("\n", s.SleepQueue);
        var (reply, reasoning) = EvoLinkStub.Reply("当前实时状态：刚睡醒。", text, s.History.Count + s.SleepQueue.Count);
        foreach (var queued in s.SleepQueue) s.History.Add(new JsonObject { ["role"] = "user", ["content"] = queued });
        s.History.Add(new JsonObject { ["role"] = "assistant", ["content"] = reply, ["reasoningContent"] = reasoning });
        s.SleepQueue.Clear();
    }

    private static object HistoryPayload(Session s) => new
    {
        messages = s.History.Select(m => m.DeepClone())
            .Concat(s.SleepQueue.Select(q => (JsonNode)new JsonObject { ["role"] = "user", ["content"] = q, ["pending"] = true }))
            .ToArray(),
        hasPendingSleep = s.SleepQueue.Count > 0,
        userNickname = s.Nickname,
        askedNickname = s.AskedNickname,
    };
}
