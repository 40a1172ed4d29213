using System.Net.Mail;

namespace ValroRia.Core.Validation;

/// <summary>Client-side checks run before any account request; each throws ArgumentException.</summary>
public static class AccountValidation
{
    public static void ValidateUserName(string userName)
    {
        if (userName is not { Length: >= 3 and <= 32 } || !userName.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.'))
            throw new ArgumentException("Имя пользователя: от 3 до 32 символов, только буквы, цифры, '_', '-' и '.'.");
    }

    public static void ValidateEmail(string email)
    {
        // The parsed address must equal the input, so display names and surrounding text are refused.
        if (email is not { Length: > 0 and <= 254 } || !MailAddress.TryCreate(email, out var address) || address.Address != email)
            throw new ArgumentException("Введите корректный email.");
    }

    public static void ValidateNewPassword(string password)
    {
        if (password is not { Length: >= 8 and <= 256 })
            throw new ArgumentException("Пароль должен содержать от 8 до 256 символов.");
    }
}
