using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FuGuiPet.Services;
using Xunit;

namespace FuGuiPet.Tests;

public class EvoLinkChatClientTests
{
    private static readonly List<Dictionary<string, string>> NoHistory = new();

    private static EvoLinkChatClient LocalClient(string folder, bool thinkingDisabled = false)
    {
        var client = new EvoLinkChatClient(folder);
        client.SaveConfig(JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            apiKey = "sk-test",
            baseUrl = Stubs.BaseUrl,
            model = EvoLinkChatConfig.DefaultModel,
            thinkingDisabled,
            systemPrompt = "",
        })).RootElement);
        return client;
    }

    private static async Task<EvoLinkChatClient> ActivatedClient(string folder)
    {
        var client = new EvoLinkChatClient(folder);
        _ = Stubs.BaseUrl;
        var result = await client.ActivateCloudAccountAsync(Stubs.ActivationCode);
        Assert.True(result["ok"] is true, result.GetValueOrDefault("error") as string);
        return client;
    }

    private static List<string> Contents(object? messages) =>
        ((JsonElement)messages!).EnumerateArray().Select(m => m.GetProperty("content").GetString()!).ToList();

    [Fact]
    public async Task LocalChatRepliesFromItsInputAndKeepsHistoryForANewClient()
    {
        var folder = Stubs.TempFolder();
        using (var client = LocalClient(folder))
        {
            var named = await client.SendChatAsync(NoHistory, "小明", "坐着发呆", "白天", awaitingNickname: true);
            Assert.True(named["ok"] is true, named.GetValueOrDefault("error") as string);
            Assert.Contains("「小明」", (string)named["reply"]!);
            Assert.Equal("小明", client.LoadUserProfile().Nickname);

            var history = new List<Dictionary<string, string>>
            {
                new() { ["role"] = "user", ["content"] = "小明" },
                new() { ["role"] = "assistant", ["content"] = (string)named["reply"]!, ["reasoningContent"] = "想法" },
            };
            var reply = await client.SendChatAsync(history, "你在干嘛", "趴着晒太阳", "午后", awaitingNickname: false);
            Assert.Contains("你在干嘛", (string)reply["reply"]!);
            Assert.Contains("趴着晒太阳", (string)reply["reply"]!);
            Assert.NotNull(reply["reasoningContent"]);
        }

        using var reopened = new EvoLinkChatClient(folder);
        var messages = reopened.PrepareLocalOpenChatHistory(isSleeping: false);
        Assert.Equal(new[] { "user", "assistant", "user", "assistant" }, messages.Select(m => m["role"]));
        Assert.Equal("你在干嘛", messages[2]["content"]);
        Assert.Equal(true, reopened.StatusDictionary()["hasKey"]);
    }

    [Fact]
    public async Task ThinkingDisabledAsksForNoReasoning()
    {
        using var client = LocalClient(Stubs.TempFolder(), thinkingDisabled: true);
        var reply = await client.SendChatAsync(NoHistory, "在吗", null, null, false);
        Assert.True(reply["ok"] is true);
        Assert.Null(reply["reasoningContent"]);
    }

    [Fact]
    public async Task ActivationThenCloudChatAndHistorySync()
    {
        var folder = Stubs.TempFolder();
        using (var client = await ActivatedClient(folder))
        {
            Assert.True(client.HasCloudSession());
            var reply = await client.SendChatAsync(NoHistory, "云端你好", "伸懒腰", "早上", false);
            Assert.True(reply["ok"] is true, reply.GetValueOrDefault("error") as string);
            Assert.Contains("云端你好", (string)reply["reply"]!);
            Assert.Contains("伸懒腰", (string)reply["reply"]!);
        }

        using var reopened = new EvoLinkChatClient(folder);
        Assert.True(reopened.HasCloudSession());
        var history = await reopened.SyncCloudHistoryAsync(isSleeping: false);
        Assert.Equal("云端你好", Contents(history["messages"])[0]);
        Assert.Equal(false, history["hasPendingSleep"]);
    }

    [Fact]
    public async Task LocalSleepMessageIsAnsweredByTheFlushAfterWaking()
    {
        using var client = LocalClient(Stubs.TempFolder());
        var asleep = await client.SendSleepMessageAsync("晚安富贵", 1_700_000_000_000, 1_699_970_000_000);
        Assert.True(asleep["ok"] is true);
        Assert.Contains("睡着", (string)asleep["reply"]!);
        Assert.Equal("晚安富贵", client.PrepareLocalOpenChatHistory(isSleeping: true).Last()["content"]);
        Assert.Empty(client.PrepareLocalOpenChatHistory(isSleeping: false));

        Assert.True(await client.FlushLocalSleepQueueAsync("刚睡醒", "早上"));
        var messages = client.PrepareLocalOpenChatHistory(isSleeping: false);
        Assert.Equal("晚安富贵", messages[0]["content"]);
        Assert.Contains("晚安富贵", messages[1]["content"]);
        Assert.False(await client.FlushLocalSleepQueueAsync("刚睡醒", "早上"));
    }

    [Fact]
    public async Task CloudSleepMessageIsKeptUntilTheCloudWakes()
    {
        using var client = await ActivatedClient(Stubs.TempFolder());
        Assert.True((await client.SendSleepMessageAsync("睡了吗", 1_700_000_000_000, 1_699_970_000_000))["ok"] is true);
        var sleeping = await client.SyncCloudHistoryAsync(isSleeping: true);
        Assert.Equal(true, sleeping["hasPendingSleep"]);

        var woke = await client.TriggerCloudWakeAndSyncAsync();
        Assert.Equal(false, woke["hasPendingSleep"]);
        var contents = Contents(woke["messages"]);
        Assert.Equal("睡了吗", contents[0]);
        Assert.Contains("睡了吗", contents[1]);
    }

    [Fact]
    public async Task EmptyTextIsRefusedWithoutACall()
    {
        using var client = new EvoLinkChatClient(Stubs.TempFolder());
        Assert.Equal(false, (await client.SendChatAsync(NoHistory, "  ", null, null, false))["ok"]);
        Assert.Equal(false, (await client.ActivateCloudAccountAsync(""))["ok"]);
        Assert.Equal(false, (await client.SendChatAsync(NoHistory, "没有 Key", null, null, false))["ok"]);
    }

    [Fact]
    public void SaveConfigRefusesAModelOutsideTheListAndKeepsTheOldSettings()
    {
        var folder = Stubs.TempFolder();
        using var client = LocalClient(folder);
        var payload = JsonDocument.Parse($"{{\"baseUrl\":\"{Stubs.BaseUrl}\",\"model\":\"gpt-unknown\"}}").RootElement;
        Assert.Throws<InvalidOperationException>(() => client.SaveConfig(payload));
        var badUrl = JsonDocument.Parse($"{{\"baseUrl\":\"ftp://x\",\"model\":\"{EvoLinkChatConfig.DefaultModel}\"}}").RootElement;
        Assert.Throws<InvalidOperationException>(() => client.SaveConfig(badUrl));
        Assert.Equal(EvoLinkChatConfig.DefaultModel, new EvoLinkChatClient(folder).StatusDictionary()["model"]);
    }

    [Fact]
    public void LegacyDefaultPromptLoadsAsTheCurrentDefault()
    {
        var folder = Stubs.TempFolder();
        File.WriteAllText(Path.Combine(folder, "chat-config.json"),
            JsonSerializer.Serialize(new EvoLinkChatConfig { SystemPrompt = EvoLinkChatConfig.LegacyDefaultSystemPromptV2 }));
        using var client = new EvoLinkChatClient(folder);
        Assert.Equal(EvoLinkChatConfig.DefaultSystemPrompt, client.StatusDictionary()["systemPrompt"]);
    }

    [Fact]
    public async Task WrongActivationCodeLeavesNoSession()
    {
        using var client = new EvoLinkChatClient(Stubs.TempFolder());
        _ = Stubs.BaseUrl;
        var result = await client.ActivateCloudAccountAsync("NOT-A-CODE");
        Assert.Equal(false, result["ok"]);
        Assert.False(string.IsNullOrEmpty(result["error"] as string));
        Assert.False(client.HasCloudSession());
    }

    [Fact]
    public async Task RevokedSessionAnswersSessionInvalidAndIsDropped()
    {
        var folder = Stubs.TempFolder();
        using (await ActivatedClient(folder)) { }
        File.WriteAllText(Path.Combine(folder, "cloud-session.json"), "{\"token\":\"revoked\"}");

        using var client = new EvoLinkChatClient(folder);
        var result = await client.SendChatAsync(NoHistory, "还在吗", null, null, false);
        Assert.Equal("session_invalid", result["code"]);
        Assert.False(client.HasCloudSession());
        Assert.False(new EvoLinkChatClient(folder).HasCloudSession());
    }
}
