/*
 * Client-side chat history and speech bubbles. Update is fed elapsed time and advances its own
 * clock. It first appends local lines queued by AddLocal, then drains the client's chat messages.
 * Whispers update WhisperPartner, while other messages also put a bubble above the speaker.
 * History keeps 200 lines, bubbles last 6 seconds of accumulated time, and the optional list
 * receives only the lines added during that call.
 */
using System.Collections.Generic;
namespace GameCore;
public sealed class ChatLog
{
	public const int MaxLines = 200;
	public const double BubbleSeconds = 6.0;
	private readonly List<string> _lines = new List<string>();
	private readonly Dictionary<int, Bubble> _bubbles = new Dictionary<int, Bubble>();
	private readonly List<int> _expired = new List<int>();
	private readonly Queue<LocalLine> _local = new Queue<LocalLine>();
	private WorldClient _drainedFor;
	/// <summary>
	/// Sum of the elapsedSeconds passed to Update; bubble expiry is measured against this clock.
	/// </summary>
	private double _clock;
	public IReadOnlyList<string> Lines => _lines;
	public string WhisperPartner { get; private set; }
	public void AddLocal(string text)
	{
		AddLocal(text, ChatChannel.World);
	}
	public void AddLocal(string text, ChatChannel channel)
	{
		if (!string.IsNullOrWhiteSpace(text))
		{
			_local.Enqueue(new LocalLine(text, channel));
		}
	}
	public void Update(WorldClient client, double elapsedSeconds, List<ChatLine> appended)
	{
		appended?.Clear();
		_clock += elapsedSeconds;
		// Local lines are flushed before the client-change check, so they are not dropped on a
		// switch. They carry a null name and display as system lines.
		while (_local.Count > 0)
		{
			LocalLine line = _local.Dequeue();
			Append(new ChatLine(string.Empty, null, line.Text, line.Channel), appended);
		}
		if (client != _drainedFor)
		{
			_drainedFor = client;
			_bubbles.Clear();
			WhisperPartner = null;
		}
		if (client != null)
		{
			while (client.TryDequeueChat(out var message))
			{
				if (message.Channel == ChatChannel.Whisper)
				{
					// For a whisper, the partner is the target when this client sent it and the
					// sender otherwise. Whispers raise no bubble.
					bool fromMe = message.CharacterId == client.CharacterId;
					string partner = (fromMe ? message.Target : message.Name);
					Append(new ChatLine(fromMe ? "To " : "From ", partner, message.Text, ChatChannel.Whisper), appended);
					WhisperPartner = partner;
					continue;
				}
				string prefix = ((message.Channel == ChatChannel.Party) ? "[Party] " : string.Empty);
				Append(new ChatLine(prefix, message.Name, message.Text, message.Channel), appended);
				// A new message from the same speaker replaces their bubble and restarts its 6
				// seconds.
				_bubbles[message.CharacterId] = new Bubble
				{
					Text = message.Text,
					ExpiresAt = _clock + BubbleSeconds
				};
			}
		}
		ExpireBubbles();
	}
	private void Append(ChatLine line, List<ChatLine> appended)
	{
		_lines.Add(line.Display);
		if (_lines.Count > MaxLines)
		{
			// The oldest line is dropped once the count passes 200.
			_lines.RemoveAt(0);
		}
		appended?.Add(line);
	}
	public bool TryGetBubble(int characterId, out string text)
	{
		if (_bubbles.TryGetValue(characterId, out var bubble))
		{
			text = bubble.Text;
			return true;
		}
		text = null;
		return false;
	}
	private void ExpireBubbles()
	{
		// Expired keys are collected first, because the dictionary cannot be modified while it is
		// enumerated.
		_expired.Clear();
		foreach (KeyValuePair<int, Bubble> pair in _bubbles)
		{
			if (_clock >= pair.Value.ExpiresAt)
			{
				_expired.Add(pair.Key);
			}
		}
		foreach (int characterId in _expired)
		{
			_bubbles.Remove(characterId);
		}
	}
	private readonly struct LocalLine
	{
		public readonly string Text;
		public readonly ChatChannel Channel;
		public LocalLine(string text, ChatChannel channel)
		{
			Text = text;
			Channel = channel;
		}
	}
	private struct Bubble
	{
		public string Text;
		public double ExpiresAt;
	}
}
