/*
 * Builds a launch argument holding the current Unix time in seconds and a lowercase-hex HMAC-SHA1
 * of that time, keyed with Secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace LostWithin.Launcher;

public static class LaunchToken
{
    private const string Secret = "LAUNCH_TOKEN_SECRET_PLACEHOLDER";

    public static string CommandLineArgument()
    {
        string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        string signature = Convert.ToHexStringLower(
            HMACSHA1.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes("LWLAUNCH|" + timestamp)));
        // Result looks like -LWLaunch=<seconds>.<40 hex characters>.
        return "-LWLaunch=" + timestamp + "." + signature;
    }
}
