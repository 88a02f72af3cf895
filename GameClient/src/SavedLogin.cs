using System;
using System.Globalization;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <description>
    /// What the login screen remembers between runs, and the two acts of goodwill attached: never throwing
    /// a ticket away, and not holding onto a session once the player has asked it to.
    /// </description>
    public static class SavedLogin
    {
        private const string NameKey = "glimgoria.accountName";
        private const string RememberNameKey = "glimgoria.login.rememberName";
        private const string StaySignedInKey = "glimgoria.login.staySignedIn";
        private const string TicketKey = "glimgoria.login.ticket";
        private const string TicketUserKey = "glimgoria.login.ticketUser";
        private const string TicketExpiryKey = "glimgoria.login.ticketExpiry";

        /// <summary>
        /// A ticket this close to its end is dropped rather than handed over. It would very likely still
        /// open, but on the far side of a clock that will not be honoured, and the cost of finding that out
        /// is looking signed out for a frame.
        /// </summary>
        private const long ExpiryMarginSeconds = 60;

        public static bool RemembersName
        {
            // Defaults to on when never set.
            get => PlayerPrefs.GetInt(RememberNameKey, 1) != 0;
            set
            {
                PlayerPrefs.SetInt(RememberNameKey, value ? 1 : 0);

                // Turning it off forgets what has been written, rather than leaving it behind to be put
                // in front of whoever opens the field next.
                if (!value) PlayerPrefs.DeleteKey(NameKey);
            }
        }

        /// <summary>
        /// Off by default. A shared machine and a public one should each be able to say no; turning it
        /// off drops any saved ticket.
        /// </summary>
        public static bool StaysSignedIn
        {
            get => PlayerPrefs.GetInt(StaySignedInKey, 0) != 0;
            set
            {
                PlayerPrefs.SetInt(StaySignedInKey, value ? 1 : 0);
                // ClearTicket saves, so turning this off writes the setting and the removal to
                // disk together.
                if (!value) ClearTicket();
            }
        }

        public static string Name => RemembersName ? PlayerPrefs.GetString(NameKey, string.Empty) : string.Empty;

        public static void SaveName(string name)
        {
            // Blank names are never stored, so one remembered name is not overwritten by an empty
            // field.
            if (!RemembersName || string.IsNullOrWhiteSpace(name)) return;
            PlayerPrefs.SetString(NameKey, name.Trim());
            PlayerPrefs.Save();
        }

        public static void SaveTicket(in AccountSession account, long expiresAtUnixSeconds)
        {
            // Saves nothing unless the player opted in and the session is authenticated.
            if (!StaysSignedIn || !account.IsAuthenticated) return;
            
            PlayerPrefs.SetString(TicketKey, account.Ticket);
            PlayerPrefs.SetString(TicketUserKey, account.Username);
            // Invariant culture so the number reads back identically under any locale.
            PlayerPrefs.SetString(TicketExpiryKey, expiresAtUnixSeconds.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.Save();
        }

        /// <description>
        /// Brings back a saved session, or clears it if its expiry is unreadable or too close.
        /// </description>
        public static bool TryLoadTicket(out AccountSession account)
        {
            account = default;
            if (!StaysSignedIn) return false;

            var ticket = PlayerPrefs.GetString(TicketKey, string.Empty);
            var username = PlayerPrefs.GetString(TicketUserKey, string.Empty);
            // A missing ticket or username is a plain miss and leaves the stored keys as they are.
            if (string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(username)) return false;

            var raw = PlayerPrefs.GetString(TicketExpiryKey, string.Empty);
            if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long expiresAt))
            {
                ClearTicket();
                return false;
            }

            // With a margin of 60, a ticket expiring at 1000 is dropped from a clock reading of
            // 940 onward.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ExpiryMarginSeconds >= expiresAt)
            {
                ClearTicket();
                return false;
            }

            account = new AccountSession(username, ticket);
            return true;
        }

        public static void ClearTicket()
        {
            PlayerPrefs.DeleteKey(TicketKey);
            PlayerPrefs.DeleteKey(TicketUserKey);
            PlayerPrefs.DeleteKey(TicketExpiryKey);
            PlayerPrefs.Save();
        }
    }
}
