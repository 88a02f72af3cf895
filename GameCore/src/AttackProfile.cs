namespace GameCore;

/// <summary>
/// Everything a single swing brings to the exchange: its damage, range, how long the wielder is busy with it, the pose it plays,
/// and the skill, accuracy and agility behind it.
/// </summary>
public readonly struct AttackProfile
{
    public AttackProfile(int minDamage, int maxDamage, float range, int swingTicks,
        AttackAnimation animation = AttackAnimation.Swing, SkillId combatSkill = SkillId.Attack, int accuracy = 0,
        bool dealsMagicDamage = false, int agility = 0, int baseDamage = 0)
    {
        MinDamage = minDamage;
        // If the cap is below the floor, it is raised to the floor so that `Roll` always has a
        // valid range.
        MaxDamage = maxDamage < minDamage ? minDamage : maxDamage;
        Range = range;
        SwingTicks = swingTicks;
        Animation = animation;
        CombatSkill = combatSkill;
        Accuracy = accuracy;
        DealsMagicDamage = dealsMagicDamage;
        Agility = agility;
        // A profile built without a base damage uses its cap.
        BaseDamage = baseDamage > 0 ? baseDamage : MaxDamage;
    }

    /// <summary>
    /// The damage this swing starts from, before power scales it.
    /// </summary>
    public int BaseDamage { get; }
    public int Agility { get; }
    public bool DealsMagicDamage { get; }
    public int Accuracy { get; }
    public int MinDamage { get; }
    public int MaxDamage { get; }

    /// <summary>The ceiling a swung blow rolls up to — `MaxDamage`.</summary>
    public int AttackDamage => MaxDamage;

    /// <summary>How close a blow has to land, in metres.</summary>
    public float Range { get; }

    /// <summary>How long the wielder is busy with it, in ticks.</summary>
    public int SwingTicks { get; }

    /// <summary>The pose the wielder plays with it.</summary>
    public AttackAnimation Animation { get; }

    /// <summary>Which skill's rating the wielder is measured by.</summary>
    public SkillId CombatSkill { get; }

    /// <summary>
    /// Rolls the damage of a blow against a target's defence and reports whether it was critical, glancing or normal.
    /// </summary>
    public int Roll(ref Xorshift32 rng, int targetDefence, out BlowKind kind) => Roll(ref rng, targetDefence, false, out kind);

    /// <summary>
    /// The floor this swing can land at against a target — `CombatRules.MinRollFor` when accuracy and defence are both in play.
    /// </summary>
    public int FloorAgainst(int targetDefence)
        => Accuracy > 0 && targetDefence > 0 ? CombatRules.MinRollFor(MaxDamage, Accuracy, targetDefence) : MinDamage;

    /// <summary>
    /// `critical` forces a critical strike rather than rolling for one.
    /// </summary>
    public int Roll(ref Xorshift32 rng, int targetDefence, bool critical, out BlowKind kind)
    {
        // The crit check runs after the damage roll, so the order in which `rng` is consumed is
        // fixed: first the damage, then the crit roll.
        int rolled = rng.NextInclusive(FloorAgainst(targetDefence), MaxDamage);
        // A forced critical skips the agility roll and does not advance `rng` for it.
        if (critical || CombatRules.RollsCritical(ref rng, Agility))
        {
            kind = BlowKind.Critical;
            return CombatRules.ApplyCrit(rolled);
        }
        // Only a strike that is not critical can be glancing; a critical low roll is still
        // reported as critical.
        kind = CombatRules.IsGlancing(rolled, MaxDamage) ? BlowKind.Glancing : BlowKind.Normal;
        return rolled;
    }

    /// <summary>A body's hands with no weapon drawn.</summary>
    public static AttackProfile Unarmed(int attackDamage, bool magic = false)
        => new(CombatRules.MinRollFor(attackDamage), attackDamage, CombatRules.UnarmedRange, CombatRules.UnarmedSwingTicks, AttackAnimation.Punch, CombatRules.UnarmedCombatSkill, 0, magic);
}
