/*
 * Names the connection quality choices and turns the stored choice into the remote desktop
 * control's colour depth, performance flags and network type. The levels follow the same order as
 * Preferences.AutomaticLimit: 速度优先 is the lightest level, 画质优先 the richest, and 自定义
 * picks one of four levels from CustomQuality.
 */
namespace CloudDesktop.Client;

/// <summary>Quality names offered to the user and the RDP settings behind each one.</summary>
static class NativeQualityProfile
{
    /// <summary>The choices in display order. The first one is the default.</summary>
    internal static readonly string[] Labels = ["速度优先", "画质优先", "自定义"];

    /// <summary>
    /// The four levels from lightest to richest. Performance flags: 0x01 no wallpaper, 0x02 no
    /// full-window drag, 0x04 no menu animations, 0x08 no themes, 0x80 font smoothing, 0x100
    /// desktop composition. Network types: 2 low-speed broadband, 4 high-speed broadband, 5 WAN,
    /// 6 LAN.
    /// </summary>
    private static readonly (int ColorDepth, int PerformanceFlags, int NetworkType)[] Levels =
        [(16, 0x0F, 2), (24, 0x07, 4), (32, 0x81, 5), (32, 0x180, 6)];

    /// <summary>The stored value itself when it is a known choice, otherwise 速度优先.</summary>
    internal static string Normalize(string? value) => value is not null && Labels.Contains(value) ? value : Labels[0];

    /// <summary>The choice shown as selected for a stored value.</summary>
    internal static string Label(string? value) => Normalize(value);

    /// <summary>
    /// 速度优先 gives the lightest level and 画质优先 the richest. 自定义 uses CustomQuality
    /// clamped to 0..3, the same clamp as Preferences.AutomaticLimit.
    /// </summary>
    internal static (int ColorDepth, int PerformanceFlags, int NetworkType) Resolve(Preferences preferences) =>
        Normalize(preferences.Quality) switch
        {
            "画质优先" => Levels[3],
            "自定义" => Levels[Math.Clamp(preferences.CustomQuality, 0, 3)],
            _ => Levels[0]
        };
}
