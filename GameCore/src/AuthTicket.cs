using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GameCore
{
    /// <summary>
    /// A username the account server vouches for, signed so a player cannot hand
    /// the server one of their own writing by typing it.
    /// </summary>
    /// <remarks>
    /// Payload is <c>username|expiry</c> — expiry in Unix seconds — and the
    /// signature is HMAC-SHA256 over exactly those bytes, keyed by a secret
    /// shared by the account server and the game server.
    /// Expiry is signed rather than stored beside it: a ticket carries its own
    /// bound without the server keeping a table.
    /// </remarks>
    public static class AuthTicket
    {
        /// <summary>How long a ticket is good for if nothing says otherwise.</summary>
        public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(12);

        // A wire prefix, so a payload shape that ever changes reads as "not a
        // v1 ticket" rather than as a failed signature.
        private const string Version = "v1";

        /// <summary>
        /// A signed ticket for <paramref name="username"/>, good until
        /// <paramref name="lifetime"/> after <paramref name="now"/>.
        /// </summary>
        /// <remarks>
        /// Clock and lifetime are parameters so they can be set under test.
        /// </remarks>
        public static string Issue(string secret, string username, DateTimeOffset now, TimeSpan lifetime)
        {
            // An empty secret would key the HMAC with no bytes, so issuing is refused outright.
            if (string.IsNullOrEmpty(secret))
            {
                throw new ArgumentException("Secret is required.", nameof(secret));
            }
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("Username is required.", nameof(username));
            }

            // The separator rule, owned by the issuer, so a username can never
            // be read back split in two.
            if (username.IndexOf('|') >= 0)
            {
                throw new ArgumentException("Username may not contain '|'.", nameof(username));
            }

            // Expiry is whole Unix seconds, invariant culture, so the payload reads the same on
            // any machine's locale.
            var payload = username + "|" + (now + lifetime).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var payloadBytes = Encoding.UTF8.GetBytes(payload);
            var signature = Sign(secret, payloadBytes);

            // Three dot-separated parts; base64url has no '.', so the split in TryValidate is
            // unambiguous.
            return Version + "." + ToBase64Url(payloadBytes) + "." + ToBase64Url(signature);
        }

        /// <summary>
        /// <see cref="Issue(string,string,DateTimeOffset,TimeSpan)"/> with the
        /// machine clock and <see cref="DefaultLifetime"/>.
        /// </summary>
        public static string Issue(string secret, string username)
            => Issue(secret, username, DateTimeOffset.UtcNow, DefaultLifetime);

        /// <summary>
        /// Whether the ticket is genuine and unexpired, and who it is for.
        /// </summary>
        /// <remarks>
        /// Every failure — wrong secret, edited payload, malformed base64,
        /// expired, empty username — returns false, so a ticket cannot be used
        /// as an oracle for which step it failed.
        /// </remarks>
        public static bool TryValidate(string secret, string ticket, DateTimeOffset now, out string username)
        {
            username = null;

            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(ticket))
            {
                return false;
            }

            var parts = ticket.Split('.');
            // Checking the version first stops a ticket in any other format before any decoding.
            if (parts.Length != 3 || parts[0] != Version)
            {
                return false;
            }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                payloadBytes = FromBase64Url(parts[1]);
                signature = FromBase64Url(parts[2]);
            }
            catch (FormatException)
            {
                return false;
            }

            // Before reading the payload: a signature is checked over the bytes
            // as they came off the wire, so nothing parses what is unproven.
            var expected = Sign(secret, payloadBytes);
            // The signature must match before the payload is parsed or trusted.
            if (!FixedTimeEquals(expected, signature))
            {
                return false;
            }

            var payload = Encoding.UTF8.GetString(payloadBytes).Split('|');
            // Exactly one '|' is required; more or fewer parts are rejected.
            if (payload.Length != 2 || !long.TryParse(payload[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var expiry))
            {
                return false;
            }

            // Expired at the instant it is reached.
            if (now.ToUnixTimeSeconds() >= expiry)
            {
                return false;
            }

            // A signed but blank username still fails.
            if (string.IsNullOrWhiteSpace(payload[0]))
            {
                return false;
            }

            username = payload[0];
            return true;
        }

        public static bool TryValidate(string secret, string ticket, out string username)
            => TryValidate(secret, ticket, DateTimeOffset.UtcNow, out username);

        private static byte[] Sign(string secret, byte[] payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return hmac.ComputeHash(payload);
            }
        }

        /// <summary>
        /// A timing channel would let the length of a matching prefix of the
        /// signature be read off the response time.
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // Only the lengths are compared early; the lengths are not secret, since the HMAC
            // output is always 32 bytes.
            if (a.Length != b.Length)
            {
                return false;
            }

            var difference = 0;
            for (var i = 0; i < a.Length; i++)
            {
                // Bytes are OR-ed together without an early exit, so every byte is compared
                // whatever happens.
                difference |= a[i] ^ b[i];
            }
            return difference == 0;
        }

        private static string ToBase64Url(byte[] value)
            => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string value)
        {
            var base64 = value.Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four; a remainder of one can never come from
            // valid base64.
            switch (base64.Length % 4)
            {
                case 1: throw new FormatException("Not valid base64url.");
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            // Other malformed input also throws FormatException, which the caller turns into
            // false.
            return Convert.FromBase64String(base64);
        }
    }
}
