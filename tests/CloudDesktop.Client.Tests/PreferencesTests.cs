/*
 * Tests how Preferences loads and saves preferences.json in Preferences.Folder, and how a quality
 * name and custom level map to AutomaticLimit and to NativeQualityProfile.Resolve. Each test
 * begins from an empty folder, and the Workspace collection keeps these tests from running
 * alongside others that touch preferences.
 */
using System.Text.Json;

namespace CloudDesktop.Client.Tests;

[Collection(Workspace.Name)]
public class PreferencesTests
{
    static string SavedFile => Path.Combine(Preferences.Folder, "preferences.json");

    /// <summary>
    /// xunit builds a new instance for each Fact, so every test starts with the saved folder
    /// deleted.
    /// </summary>
    public PreferencesTests() => UiThread.ResetPreferences();

    [Fact]
    public void LoadFallsBackToDefaultsAndNormalisesQuality()
    {
        // Comparing the serialized JSON makes every serialized property of the loaded value match
        // a fresh instance when no file exists.
        Assert.Equal(JsonSerializer.Serialize(new Preferences()), JsonSerializer.Serialize(Preferences.Load()));
        Directory.CreateDirectory(Preferences.Folder);
        // Truncated JSON, a JSON null and an array each make Load fall back to the default theme
        // 黑暗.
        foreach (string broken in new[] { "{\"Theme\":", "null", "[]" })
        {
            File.WriteAllText(SavedFile, broken);
            Assert.Equal("黑暗", Preferences.Load().Theme);
        }
        // 超清 is not a known quality, so Load turns it into 速度优先 while keeping CustomQuality as 2.
        File.WriteAllText(SavedFile, """{"Theme":"明亮","Quality":"超清","CustomQuality":2}""");
        var loaded = Preferences.Load();
        Assert.Equal(("明亮", "速度优先", 2), (loaded.Theme, loaded.Quality, loaded.CustomQuality));
    }

    [Fact]
    public void SaveNormalisesQualityAndReplacesTheFileWithoutLeavingTemporaries()
    {
        new Preferences { Theme = "明亮" }.Save();
        var preferences = new Preferences { Quality = "超清", ConnectionPath = "直连" };
        preferences.Save();
        // Save normalises the instance it was called on, not only the written copy.
        Assert.Equal("速度优先", preferences.Quality);
        var saved = Preferences.Load();
        // Theme is back to 黑暗, so the second save replaced the whole file and kept nothing from
        // the first.
        Assert.Equal(("黑暗", "速度优先", "直连"), (saved.Theme, saved.Quality, saved.ConnectionPath));
        Assert.DoesNotContain("AutomaticLimit", File.ReadAllText(SavedFile));
        // A save that cannot replace the file fails with a file error and cleans up after itself.
        File.Delete(SavedFile);
        // A directory at the file's path makes the replace step fail.
        Directory.CreateDirectory(SavedFile);
        Assert.True(Record.Exception(preferences.Save) is IOException or UnauthorizedAccessException);
        // Only that directory remains, so the failed save deleted its temporary file.
        Assert.Equal(new[] { SavedFile }, Directory.GetFileSystemEntries(Preferences.Folder));
    }

    [Fact]
    public void AutomaticLimitFollowsTheQualityAndClampsTheCustomLevel()
    {
        // Unknown 未知 gives 1600x900 rather than the 速度优先 size, and custom levels clamp: -1 gives
        // the lowest size and 5 the highest.
        foreach (var (quality, custom, width, height) in new[]
        {
            ("速度优先", 3, 1280, 720), ("画质优先", 0, 1920, 1080), ("未知", 3, 1600, 900),
            ("自定义", -1, 1280, 720), ("自定义", 1, 1600, 900), ("自定义", 2, 1920, 1080), ("自定义", 5, 2560, 1440),
        })
            Assert.Equal(new Size(width, height), new Preferences { Quality = quality, CustomQuality = custom }.AutomaticLimit);
    }

    [Fact]
    public void QualityProfileNormalisesUnknownNamesAndResolvesEachLevel()
    {
        Assert.Equal("速度优先", NativeQualityProfile.Normalize(null));
        Assert.Equal("速度优先", NativeQualityProfile.Normalize("Ultra"));
        Assert.Equal("自定义", NativeQualityProfile.Normalize("自定义"));
        // Ultra resolves like 速度优先, custom -4 clamps to the lowest triple and 9 to the same triple
        // as 画质优先.
        foreach (var (quality, custom, expected) in new[]
        {
            ("速度优先", 3, (16, 0x0F, 2)), ("Ultra", 3, (16, 0x0F, 2)), ("画质优先", 0, (32, 0x180, 6)),
            ("自定义", -4, (16, 0x0F, 2)), ("自定义", 1, (24, 0x07, 4)), ("自定义", 2, (32, 0x81, 5)), ("自定义", 9, (32, 0x180, 6)),
        })
            Assert.Equal(expected, NativeQualityProfile.Resolve(new Preferences { Quality = quality, CustomQuality = custom }));
    }
}
