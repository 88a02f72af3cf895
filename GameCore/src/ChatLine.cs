/*
 * One formatted chat entry; a null or empty name marks a system line, shown without a name or
 * colon.
 */
namespace GameCore;
public readonly struct ChatLine
{
	public readonly string Prefix;
	public readonly string Name;
	public readonly string Text;
	public readonly ChatChannel Channel;
	public bool IsSystem
	{
		get
		{
			if (Name != null)
			{
				return Name.Length == 0;
			}
			return true;
		}
	}
	public string Attribution
	{
		get
		{
			if (!IsSystem)
			{
				// With prefix "[Party] ", name "Ash" and text "hi", Display is "[Party] Ash: hi".
				return Prefix + Name + ": ";
			}
			return Prefix;
		}
	}
	public string Display => Attribution + Text;
	public ChatLine(string prefix, string name, string text, ChatChannel channel)
	{
		// Prefix and Text become empty when null, but Name is kept as given because IsSystem
		// relies on null.
		Prefix = prefix ?? string.Empty;
		Name = name;
		Text = text ?? string.Empty;
		Channel = channel;
	}
}
