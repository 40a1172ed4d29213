using Microsoft.UI.Xaml.Media;

namespace ValroRia.Desktop.ViewModels;

/// <summary>A role offered on the admin page: its server value, Russian title and badge colour.</summary>
public sealed record RoleOption(string Value, string Title, string Color)
{
    /// <summary>Makes a SolidColorBrush from "#RRGGBB".</summary>
    public static Brush CreateBrush(string color)
    {
        var rgb = Convert.ToUInt32(color.TrimStart('#'), 16);
        return new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    }
}

/// <summary>A moderation action offered on the admin page: its server value and Russian title.</summary>
public sealed record ModerationOption(string Value, string Title);
