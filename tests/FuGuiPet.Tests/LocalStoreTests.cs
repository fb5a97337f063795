/*
 * Checks that LocalStore keeps its data across new instances built over the same temporary config
 * folder, and which drag deltas make DragDirectionTracker report a direction.
 */
using System;
using System.IO;
using System.Text.Json;
using FuGuiPet.Models;
using FuGuiPet.Services;
using Xunit;

namespace FuGuiPet.Tests;

public class LocalStoreTests
{
    private static LocalStore NewStoreIn(string configHome)
    {
        // The variable is process-wide and is set before construction, so the store built here
        // resolves its folder under configHome.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        return new LocalStore();
    }

    /// <summary>
    /// The greeting is spliced into the JSON text unescaped, so it must not contain quotes or
    /// backslashes.
    /// </summary>
    private static JsonElement State(string greeting) =>
        JsonDocument.Parse($"{{\"schemaVersion\":1,\"dialogue\":{{\"greeting\":\"{greeting}\"}}}}").RootElement;

    private static string Greeting(JsonElement state) => state.GetProperty("dialogue").GetProperty("greeting").GetString()!;

    [Fact]
    public void BrokenCurrentCopyFallsBackToTheBackupThatThePageAccepts()
    {
        var home = Stubs.TempFolder();
        var store = NewStoreIn(home);
        store.Save(State("第一版"));
        store.Save(State("第二版"));
        // Candidates list the newest save first.
        Assert.Equal(new[] { "第二版", "第一版" }, store.Candidates.ConvertAll(Greeting));

        // With invalid JSON in the current file, the older backup is the only candidate left after
        // reopening.
        File.WriteAllText(Path.Combine(store.DirectoryPath, "pet-state.json"), "{坏掉的");
        var reopened = NewStoreIn(home);
        var candidates = reopened.Candidates;
        Assert.Equal("第一版", Greeting(Assert.Single(candidates)));
        // Accepting the backup makes it the first candidate that a fresh store sees.
        reopened.Accept(0);

        Assert.Equal("第一版", Greeting(NewStoreIn(home).Candidates[0]));
    }

    [Fact]
    public void WindowPrefsSurviveANewStore()
    {
        var home = Stubs.TempFolder();
        Assert.Null(NewStoreIn(home).LoadWindowPrefs().WindowPawX);
        NewStoreIn(home).SaveWindowPrefs(new WindowPrefs { WindowLeft = 10, WindowTop = 20, WindowPawX = 180 });

        var prefs = NewStoreIn(home).LoadWindowPrefs();
        Assert.Equal((10d, 20d, 180d), (prefs.WindowLeft, prefs.WindowTop, prefs.WindowPawX));
    }

    [Fact]
    public void SaveThatCannotWriteThrows()
    {
        var store = NewStoreIn(Stubs.TempFolder());
        // A directory sitting at the temporary file's path makes the write fail.
        Directory.CreateDirectory(Path.Combine(store.DirectoryPath, "pet-state.json.tmp"));
        Assert.ThrowsAny<Exception>(() => store.Save(State("写不进去")));
    }
}

public class DragDirectionTrackerTests
{
    [Fact]
    public void ReportsADirectionWhenItFirstShowsAndWhenItTurns()
    {
        var tracker = new DragDirectionTracker();
        Assert.Null(tracker.Update(1));
        Assert.Null(tracker.Update(-0.5));
        Assert.Equal("right", tracker.Update(3));
        Assert.Null(tracker.Update(10));
        // One opposite delta after a reported direction gives nothing; a second in a row reports
        // the turn.
        Assert.Null(tracker.Update(-2));
        Assert.Equal("left", tracker.Update(-2));
        Assert.Null(tracker.Update(-5));

        // After Reset, the first delta reports its direction at once.
        tracker.Reset();
        Assert.Equal("left", tracker.Update(-4));
    }
}
