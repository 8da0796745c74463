using System.Reflection;
using System.Text.Json;
using IxdeVio;
using UnityEngine;
using Zenrarex.Launcher;

namespace Launcher.Tests;

public class LauncherScreenTests
{
    [Fact]
    public void UnsupportedSystemShowsTheNotice()
    {
        // The tests run on Linux, which the launcher does not support.
        typeof(LauncherApplication).GetMethod("Boot", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        StandInPlayer.RunFrame();
        Assert.Contains("Betriebssystem nicht unterstützt", StandInPlayer.ScreenTexts);
        Assert.Contains("Dieser Launcher ist für Windows und macOS vorgesehen.", StandInPlayer.ScreenTexts);
        Assert.Contains("Nicht unterstützt  ·  Launcher 1.1.6", StandInPlayer.ScreenTexts);
    }

    [Theory]
    [InlineData("PVP4EVER launcher", "PVP4EVER Launcher")]
    [InlineData("Zenrarex", "PVP4EVER")]
    public void DisplayNameFollowsTheProductName(string product, string shown)
    {
        Application.productName = product;
        Assert.Equal(shown, RuntimeProductName.DisplayName);
    }

    static string Notes(string version = "2.0.0", string title = "Neue Arena", string date = "14.12.2026", params string[] changes) =>
        JsonSerializer.Serialize(new { version, contentId = "notes-1", title, date, changes = changes.Length == 0 ? new[] { "Mehr Karten" } : changes });

    [Fact]
    public void PatchNotesAreRead()
    {
        LauncherApplication.PatchNotesDocument notes = LauncherApplication.ParsePatchNotes(Notes(changes: new[] { "Mehr Karten", "<b>fett</b>" }), "2.0.0");
        Assert.Equal(("2.0.0", "notes-1", "Neue Arena", "14.12.2026"), (notes.version, notes.contentId, notes.title, notes.date));
        Assert.Equal(new[] { "Mehr Karten", "<b>fett</b>" }, notes.changes);
    }

    public static TheoryData<string, string> RefusedNotes => new()
    {
        { "", null },
        { Notes() + new string(' ', 64 * 1024), null },
        { "{\"version\": ", null },
        { Notes(version: "../2.0.0"), null },
        { Notes(version: ".2.0.0"), null },
        { Notes(version: "2..0"), null },
        { Notes(version: new string('2', 65)), null },
        { Notes(version: "2.0.0"), "2.0.1" },
        { Notes(title: " "), null },
        { Notes(title: new string('T', 161)), null },
        { Notes(date: ""), null },
        { Notes(date: new string('1', 41)), null },
        { Notes(changes: Enumerable.Repeat("Änderung", 41).ToArray()), null },
        { Notes(changes: new[] { "Mehr Karten", " " }), null },
        { Notes(changes: new string('x', 2001)), null },
        { "{\"version\":\"2.0.0\",\"title\":\"Neue Arena\",\"date\":\"14.12.2026\"}", null },
    };

    [Theory]
    [MemberData(nameof(RefusedNotes))]
    public void PatchNotesRulesRefuse(string json, string expectedVersion)
    {
        Assert.Throws<ArgumentException>(() => LauncherApplication.ParsePatchNotes(json, expectedVersion));
    }

    [Fact]
    public void FailureDetailsAreOneLineWithoutTheHomeFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var failure = new IOException("Zugriff verweigert:\n" + Path.Combine(home, "Spiele", "x.zip") + "\r\n  bitte erneut versuchen");
        Assert.Equal("Zugriff verweigert: " + Path.Combine("~", "Spiele", "x.zip") + " bitte erneut versuchen", LauncherDiagnostics.SafeMessage(failure));
        Assert.StartsWith("IOException: Zugriff verweigert: ~", LauncherDiagnostics.Safe(failure));
    }
}
