/*
 * Holds display and quality settings stored as JSON in a per-user folder. Load falls back to
 * defaults on any read or parse error. Both Load and Save pass Quality through
 * NativeQualityProfile.Normalize. Builds with an install version use a versioned folder and
 * different resolution and acceleration defaults.
 */
using System.Text.Json;

namespace CloudDesktop.Client;

public sealed class Preferences
{
    public string ConnectionPath { get; set; } = "热点直连";
    public bool FullScreen { get; set; } = true;
    public string Resolution { get; set; } = Program.InstallVersion is null ? "跟随窗口" : "1920×1080";
    public string Quality { get; set; } = "速度优先";
    public string DisplayMode { get; set; } = "适应窗口";
    public string ScrollMode { get; set; } = "自动滚动";
    public string Theme { get; set; } = "黑暗";
    public bool ClientService { get; set; } = true;
    public bool HardwareAcceleration { get; set; } = Program.InstallVersion is null;
    public int CustomQuality { get; set; } = 1;
    public bool Reconnect { get; set; } = true;
    /// <summary>
    /// Kept out of the file. Maps quality to a maximum size, and the custom level is clamped to
    /// 0..3, so 5 gives 2560×1440 and -1 gives 1280×720. Unknown names get 1600×900.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal System.Drawing.Size AutomaticLimit => Quality switch {
        "速度优先"=>new(1280,720),"画质优先"=>new(1920,1080),
        "自定义"=>(System.Math.Clamp(CustomQuality,0,3)) switch {
            0=>new(1280,720),1=>new(1600,900),2=>new(1920,1080),_=>new(2560,1440)},_=>new(1600,900)};
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.InstallVersion is null ? "FreeNavigation" : Path.Combine("CloudDesktop", Program.InstallVersion));

    public static Preferences Load()
    {
        try
        {
            // A file containing JSON null also yields defaults.
            var loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Path.Combine(Folder, "preferences.json"))) ?? new Preferences();
            loaded.Quality = NativeQualityProfile.Normalize(loaded.Quality);
            return loaded;
        }
        catch { return new Preferences(); }
    }

    public void Save()
    {
        Quality = NativeQualityProfile.Normalize(Quality);
        Directory.CreateDirectory(Folder);
        // Writing to a unique temp file and then moving it over the target replaces the file in
        // one step. The finally deletes the temp file if the move never happened.
        string temp = Path.Combine(Folder, Guid.NewGuid() + ".tmp");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(this)); File.Move(temp, Path.Combine(Folder, "preferences.json"), true); }
        finally { File.Delete(temp); }
    }
}
