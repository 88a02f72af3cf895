namespace GameCore;

public sealed class GearDef : ItemDef
{
    public GearDef(int id, string key, string displayName, EquipSlot slot, int protection, int weaponDamage,
        string iconKey = null, string inspectText = null, string groundPrefabKey = null,
        float attackRange = 0f, int attackSwingTicks = 0, int value = 0,
        AbilityId[] grantedAbilityIds = null, AttackAnimation attackAnimation = AttackAnimation.None,
        SkillId combatSkill = SkillId.None,
        int appearancePieceId = 0, bool hidesHair = false, bool hidesFace = false,
        SkillRequirement requires = default, EquipmentStats stats = default,
        ToolKind tool = ToolKind.None, int finerFishPercent = 0)
        : base(id, key, displayName, stackable: false, iconKey, inspectText, groundPrefabKey, value)
    {
        Slot = slot;
        // Protection has its own parameter; passing a nonzero Protection in stats too throws so
        // the two cannot disagree.
        if (stats.Protection != 0) throw new System.ArgumentException("Set Protection through the `protection` parameter, not through `stats`.", nameof(stats));
        stats.Protection = protection;
        Stats = stats;
        // Negative weapon damage is stored as zero.
        WeaponDamage = weaponDamage < 0 ? 0 : weaponDamage;
        AttackRange = attackRange;
        AttackSwingTicks = attackSwingTicks;
        this.AttackAnimation = attackAnimation;
        CombatSkill = combatSkill;
        // A non-positive appearance piece is stored as zero.
        AppearancePieceId = appearancePieceId > 0 ? appearancePieceId : 0;
        HidesHair = hidesHair;
        HidesFace = hidesFace;
        Requires = requires;
        Tool = tool;
        // Only a fishing rod says how much finer its catches run.
        FinerFishPercent = tool == ToolKind.FishingRod && finerFishPercent > 0 ? finerFishPercent : 0;
        // A null ability list becomes a shared empty array, so callers never see null.
        GrantedAbilityIds = grantedAbilityIds ?? EmptyAbilityIds;
    }

    /// <summary>The piece's tool kind, if any.</summary>
    public ToolKind Tool { get; }

    /// <summary>Whether this piece is a fishing rod.</summary>
    public bool IsFishingRod => Tool == ToolKind.FishingRod;

    /// <summary>How much finer this rod's catches run — zero for anything but a fishing rod.</summary>
    public int FinerFishPercent { get; }

    public override ItemKind Kind => ItemKind.Gear;

    /// <summary>Which slot the piece is worn in.</summary>
    public EquipSlot Slot { get; }

    /// <summary>Each named stat this piece carries.</summary>
    public EquipmentStats Stats { get; }

    /// <summary>The piece's protection, carried in its stats.</summary>
    public int Protection => Stats.Protection;

    /// <summary>
    /// The damage the piece supplies as a <b>weapon base</b>.
    /// </summary>
    public int WeaponDamage { get; }

    /// <summary>Abilities this piece grants while worn, in order.</summary>
    public AbilityId[] GrantedAbilityIds { get; }

    public float AttackRange { get; }

    public int AttackSwingTicks { get; }

    /// <summary>How this piece's attack is animated.</summary>
    public AttackAnimation AttackAnimation { get; }

    /// <summary>The skill this piece attacks with.</summary>
    public SkillId CombatSkill { get; }

    public int AppearancePieceId { get; }

    public bool HidesHair { get; }

    public bool HidesFace { get; }

    /// <summary>The skill levels a wearer needs to equip this piece.</summary>
    public SkillRequirement Requires { get; }

    /// <summary>
    /// Shared by every piece that grants nothing.
    /// </summary>
    private static readonly AbilityId[] EmptyAbilityIds = new AbilityId[0];
}
