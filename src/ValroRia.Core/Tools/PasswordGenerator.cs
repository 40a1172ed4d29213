/*
 * Produces a batch of random passwords from the character classes the options switch on, using the
 * cryptographic random generator for every pick and for the shuffle. Generate first validates
 * length and count. It then builds one alphabet per chosen class, optionally without look-alike
 * characters, and fills each password from their union. Finally it overwrites the first positions
 * with one pick from each class and shuffles.
 */
using System.Security.Cryptography;

namespace ValroRia.Core.Tools;

public sealed record PasswordOptions(int Length, int Count, bool Upper, bool Lower, bool Digits, bool Symbols, bool ExcludeAmbiguous);

public static class PasswordGenerator
{
    private const string Ambiguous = "Il1O0o|";

    /// <summary>
    /// Every password holds at least one character of each chosen class; the rest are drawn from
    /// all of them, and the positions are shuffled so the guaranteed characters are not first.
    /// </summary>
    public static IReadOnlyList<string> Generate(PasswordOptions options)
    {
        if (options.Length is < 8 or > 256) throw new ArgumentException("Длина пароля должна быть от 8 до 256 символов.");
        if (options.Count is < 1 or > 100) throw new ArgumentException("Количество паролей должно быть от 1 до 100.");
        // With ExcludeAmbiguous no class becomes empty (24 upper, 24 lower, 8 digits, the symbols
        // minus '|'), so the GetInt32 bound below is always positive.
        string[] classes = [.. new[] {
                (options.Upper, "ABCDEFGHIJKLMNOPQRSTUVWXYZ"), (options.Lower, "abcdefghijklmnopqrstuvwxyz"),
                (options.Digits, "0123456789"), (options.Symbols, "!@#$%^&*()-_=+[]{};:,.?/|~") }
            .Where(set => set.Item1)
            .Select(set => options.ExcludeAmbiguous ? string.Concat(set.Item2.Where(c => !Ambiguous.Contains(c))) : set.Item2)];
        if (classes.Length == 0) throw new ArgumentException("Выберите хотя бы один набор символов.");
        var all = string.Concat(classes);
        var passwords = new string[options.Count];
        for (var i = 0; i < passwords.Length; i++)
        {
            var characters = RandomNumberGenerator.GetItems<char>(all, options.Length);
            // Length is at least 8 and there are at most four classes, so slots 0 to 3 always
            // exist. With Upper and Digits, slot 0 gets a letter and slot 1 a digit before the
            // shuffle moves them.
            for (var j = 0; j < classes.Length; j++) characters[j] = classes[j][RandomNumberGenerator.GetInt32(classes[j].Length)];
            RandomNumberGenerator.Shuffle(characters.AsSpan());
            passwords[i] = new string(characters);
        }
        return passwords;
    }
}
