/*
 * Decides whether channels are allowed from a session file and a token file in the data folder.
 * The session must have an email, be marked valid and carry a parsable end time, the token file
 * must be non-empty, and the current time must be no later than GraceDays after the end. File
 * reading only gathers values for Allows, which holds the rule and can be called with explicit
 * inputs.
 */
using System;
using System.Globalization;
using System.IO;

namespace NorviZo.Core
{
    public static class SiteGate
    {
        public const int GraceDays = 7;

        public static bool AllowsChannels()
        {
            return AllowsChannels(DateTime.UtcNow);
        }

        public static bool AllowsChannels(DateTime utcNow)
        {
            var email = "";
            var valid = false;
            DateTime? authEndUtc = null;
            try
            {
                var sessionPath = Path.Combine(AppPaths.DataDirectory, "site.session");
                if (File.Exists(sessionPath))
                {
                    // Lines are key=value; lines without '=' or starting with it are skipped, and
                    // a repeated key keeps its last value.
                    foreach (var line in File.ReadAllLines(sessionPath))
                    {
                        var eq = line.IndexOf('=');
                        if (eq <= 0)
                            continue;
                        var key = line.Substring(0, eq);
                        var value = line.Substring(eq + 1);
                        if (key == "email")
                            email = value;
                        else if (key == "valid")
                            valid = value == "true";
                        else if (key == "end")
                        {
                            DateTime end;
                            // An unparsable end leaves authEndUtc null, which denies access.
                            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind, out end))
                                authEndUtc = end.ToUniversalTime();
                        }
                    }
                }
            }
            catch (IOException)
            {
            }

            var tokenPath = Path.Combine(AppPaths.DataDirectory, "site.token");
            var loggedIn = !string.IsNullOrEmpty(email) && File.Exists(tokenPath);
            try
            {
                // An empty token file counts as logged out.
                if (loggedIn && new FileInfo(tokenPath).Length == 0)
                    loggedIn = false;
            }
            catch (IOException)
            {
                loggedIn = false;
            }
            return Allows(loggedIn, valid, authEndUtc, utcNow);
        }

        public static bool Allows(bool loggedIn, bool valid, DateTime? authEndUtc, DateTime utcNow)
        {
            if (!loggedIn || !valid || !authEndUtc.HasValue)
                return false;
            // Example: an end at midnight on day D allows access until midnight on day D+7, that
            // instant included.
            return utcNow <= authEndUtc.Value.AddDays(GraceDays);
        }
    }
}
