/*
 * Parses chat drafts. TryParse recognises the /invite, /leave and /gear verbs, ignoring case, and
 * returns the rest of the text trimmed. StripChannel and TryStripWhisper/TryStripReply peel off a
 * leading channel or whisper word. TrySplitWhisper finds where a possibly multi-word player name
 * ends and the message begins.
 */
using System;
namespace GameCore;
public static class ChatCommands
{
	public const string Invite = "/invite";
	public const string Leave = "/leave";
	public const string Gear = "/gear";
	public const string PartyChannel = "/p";
	public const string Whisper = "/w";
	public const string Reply = "/r";
	public static bool TryParse(string draft, out ChatCommandKind kind, out string argument)
	{
		kind = ChatCommandKind.None;
		argument = string.Empty;
		if (string.IsNullOrEmpty(draft))
		{
			return false;
		}
		string trimmed = draft.Trim();
		if (trimmed.Length == 0 || trimmed[0] != '/')
		{
			return false;
		}
		int space = trimmed.IndexOf(' ');
		// For "/invite  Red Fox ": trimming gives "/invite  Red Fox", the verb is "/invite" and
		// the rest is "Red Fox".
		string verb = ((space < 0) ? trimmed : trimmed.Substring(0, space));
		string rest = ((space < 0) ? string.Empty : trimmed.Substring(space + 1).Trim());
		if (string.Equals(verb, "/invite", StringComparison.OrdinalIgnoreCase))
		{
			kind = ChatCommandKind.Invite;
			argument = rest;
			return true;
		}
		if (string.Equals(verb, "/leave", StringComparison.OrdinalIgnoreCase))
		{
			kind = ChatCommandKind.Leave;
			argument = rest;
			return true;
		}
		if (string.Equals(verb, "/gear", StringComparison.OrdinalIgnoreCase))
		{
			kind = ChatCommandKind.Gear;
			argument = rest;
			return true;
		}
		return false;
	}
	public static string StripChannel(string draft, out ChatChannel channel)
	{
		// A space is required after /p, so a bare "/p" or "/party" stays on World. The returned
		// text is not trimmed, so "/p  hi" gives " hi".
		if (!string.IsNullOrEmpty(draft) && draft.StartsWith("/p ", StringComparison.OrdinalIgnoreCase))
		{
			channel = ChatChannel.Party;
			return draft.Substring("/p".Length + 1);
		}
		channel = ChatChannel.World;
		return draft;
	}
	public static bool TryStripWhisper(string draft, out string rest)
	{
		return TryStripWord(draft, "/w", out rest);
	}
	public static bool TryStripReply(string draft, out string text)
	{
		return TryStripWord(draft, "/r", out text);
	}
	private static bool TryStripWord(string draft, string word, out string rest)
	{
		rest = string.Empty;
		if (string.IsNullOrEmpty(draft))
		{
			return false;
		}
		// A bare word such as "/w" succeeds with empty rest, while "/wx" fails the check below.
		if (string.Equals(draft.TrimEnd(), word, StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		if (!draft.StartsWith(word + " ", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		rest = draft.Substring(word.Length + 1).Trim();
		return true;
	}
	public static bool TrySplitWhisper(string rest, Func<string, bool> isName, out string name, out string text)
	{
		name = string.Empty;
		text = string.Empty;
		if (string.IsNullOrWhiteSpace(rest) || isName == null)
		{
			return false;
		}
		// If the whole rest is a name, there is no text to send, so the split fails.
		if (isName(rest.Trim()))
		{
			return false;
		}
		string[] whole = rest.Trim().Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		// Tries the longest prefix first and always leaves at least one word of text. For "Red Fox
		// hi there", "Red Fox hi" fails and "Red Fox" matches, giving the text "hi there".
		for (int split = whole.Length - 1; split >= 1; split--)
		{
			string candidate = string.Join(" ", whole, 0, split);
			if (isName(candidate))
			{
				name = candidate;
				text = string.Join(" ", whole, split, whole.Length - split);
				return true;
			}
		}
		return false;
	}
}
