/*
 * Adds two kinds of catalog entry on top of the base item: one gathered through a skill, carrying
 * an xp award and a typical weight in grams, and one that carries readable text. Each reports its
 * own Kind.
 */
namespace GameCore;

public sealed class QuarryDef : ItemDef
{
    public QuarryDef(int id, string key, string displayName, bool stackable,
        SkillId skill, int xp,
        string? iconKey = null, string? inspectText = null, string? groundPrefabKey = null,
        int value = 0, int typicalGrams = 0)
        : base(id, key, displayName, stackable, iconKey, inspectText, groundPrefabKey, value)
    {
        Skill = skill;
        // Negative xp and grams are clamped to zero.
        Xp = xp > 0 ? xp : 0;
        TypicalGrams = typicalGrams > 0 ? typicalGrams : 0;
    }

    public override ItemKind Kind => ItemKind.Quarry;
    public SkillId Skill { get; }
    public int Xp { get; }
    public int TypicalGrams { get; }
}

public sealed class ReadableDef : ItemDef
{
    public ReadableDef(int id, string key, string displayName, bool stackable, string text,
        string? iconKey = null, string? inspectText = null, string? groundPrefabKey = null,
        int value = 0)
        : base(id, key, displayName, stackable, iconKey, inspectText, groundPrefabKey, value)
    {
        // Null text is stored as an empty string.
        Text = text ?? string.Empty;
    }

    public override ItemKind Kind => ItemKind.Readable;
    public string Text { get; }
}
