namespace GameCore;

/// <summary>
/// What a new account must be, checked before the form is sent. The username becomes the
/// character's name in the world, so it is held to the name rules there
/// (<see cref="PlayerText"/>) and to the ticket's (<see cref="AuthTicket"/>: no '|').
/// </summary>
public static class AccountRules
{
    private const int MinPasswordLength = 8;

    /// <summary>
    /// Whether the three fields make an account; when not, <paramref name="rule"/> is the first
    /// rule broken, said to the player.
    /// </summary>
    public static bool TryValidateRegistration(string username, string email, string password, out string rule)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            rule = "Choose a username.";
        }
        else if (username.Length > PlayerText.MaxNameLength)
        {
            rule = $"A username is at most {PlayerText.MaxNameLength} characters.";
        }
        else if (username.IndexOf('|') >= 0 || PlayerText.SanitizeName(username) != username)
        {
            rule = "A username cannot hold '|', control characters or runs of spaces.";
        }
        else if (!LooksLikeEmail(email))
        {
            rule = "Enter an email address.";
        }
        else if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
        {
            rule = $"A password is at least {MinPasswordLength} characters.";
        }
        else
        {
            rule = null;
            return true;
        }

        return false;
    }

    /// <summary>One '@' with something before it, and a dot inside what follows.</summary>
    private static bool LooksLikeEmail(string email)
    {
        if (string.IsNullOrEmpty(email)) return false;
        int at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || email.IndexOf(' ') >= 0) return false;
        int dot = email.LastIndexOf('.');
        return dot > at + 1 && dot < email.Length - 1;
    }
}
