/*
 * Maps role names to a Russian display name and a hex colour, matching names case-sensitively.
 */
namespace ValroRia.Core.Models;
public static class RoleCatalog
{
    private static readonly IReadOnlyDictionary<string, (string Russian, string Color)> Values = new Dictionary<string, (string, string)>(StringComparer.Ordinal) { ["Owner"] = ("Владелец", "#FF4B36"), ["Admin"] = ("Администратор", "#F97316"), ["Moderator"] = ("Модератор", "#EAB308"), ["Analyst"] = ("Аналитик", "#38BDF8"), ["Member"] = ("Участник", "#A78BFA"), ["Guest"] = ("Гость", "#94A3B8") };
    /// <summary>
    /// An unknown role, such as lowercase "owner", is returned unchanged.
    /// </summary>
    public static string RussianName(string role) => Values.TryGetValue(role, out var value) ? value.Russian : role;
    /// <summary>
    /// Unknown roles get the same gray as Guest.
    /// </summary>
    public static string Color(string role) => Values.TryGetValue(role, out var value) ? value.Color : "#94A3B8";
}
