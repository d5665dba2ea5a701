using System.Text.RegularExpressions;

namespace MirageSteamService;

internal static class SteamAccountFlow
{
    // Redacts each Steam access or refresh token, a JWT.
    public static string Sanitize(string message) =>
        Regex.Replace(message, @"eyJ[\w-]*\.[\w-]*\.[\w-]*", "[redacted]");
}
