namespace GameCore;

/// <summary>
/// What an option does against each kind of target, and the geometric rules
/// an interaction is held against — distance while standing, facing when it
/// starts.
/// </summary>
public static class InteractionRules
{
    /// <summary>How far past the targeted radius a hold survives before it breaks.</summary>
    public const float BreakRangePadding = 1f;

    /// <summary>Ticks the hold is held after a move starts before distance is judged.</summary>
    public const int GatherMoveGraceTicks = 10;

    /// <summary>How far from a person the hails still land, in world metres.</summary>
    public const float TalkRange = 4f;

    /// <summary>How long the attending lasts before it simply ends, in ticks.</summary>
    public const int AttendTicks = 10;

    /// <summary>How far from a loose item a carry reaches, in world metres.</summary>
    public const float PickUpRange = 2f;

    /// <summary>
    /// How far to EITHER side of dead-ahead an interaction still counts as
    /// "in front of" the player.
    /// </summary>
    public const float FacingHalfAngleDegrees = 60f;

    /// <summary>
    /// The closest two near-equal angles are allowed to differ and still fall
    /// to distance.
    /// </summary>
    public const float EquallyFacedDegrees = 10f;

    /// <summary>
    /// Inside this radius a facing cannot be trusted: the direction to the
    /// interactable normalizes from nearly nothing.
    /// </summary>
    public const float UnderfootRange = 0.5f;

    /// <summary>
    /// The verb a working action carries — Mine for a vein, Gather for
    /// everything else, derived from the skill.
    /// </summary>
    public static InteractionOption GatherVerb(SkillId skill) => skill == SkillId.Mining
        ? InteractionOption.Mine
        : InteractionOption.Gather;

    /// <summary>
    /// Every degree from dead-ahead of the direction to a point, given the
    /// character's own standing position and a unit forward vector by its
    /// components. A target within <see cref="UnderfootRange"/> cannot be
    /// aimed at, so it reads as the very edge of the facing cone.
    /// </summary>
    public static float DegreesOffFacing(in System.Numerics.Vector3 from, float forwardX, float forwardZ,
                                         in System.Numerics.Vector3 at)
    {
        // Only the horizontal plane counts; a height difference never widens or narrows the angle.
        float dx = at.X - from.X, dz = at.Z - from.Z;
        float length = (float)System.Math.Sqrt(dx * dx + dz * dz);
        // Below half a metre the direction is too short to trust, so the target counts as exactly
        // on the cone's edge, which Faces still accepts because that test uses <=.
        if (length < UnderfootRange) return FacingHalfAngleDegrees;

        float dot = (dx * forwardX + dz * forwardZ) / length;
        // Float rounding can push the dot product slightly past ±1, and Acos of that is NaN;
        // clamping keeps the result between 0 and 180.
        dot = dot < -1f ? -1f : dot > 1f ? 1f : dot;
        return (float)(System.Math.Acos(dot) * (180.0 / System.Math.PI));
    }

    /// <summary>
    /// Whether a facing places a target within the cone that counts as "in
    /// front of the player".
    /// </summary>
    public static bool Faces(in System.Numerics.Vector3 from, ushort yaw, in System.Numerics.Vector3 at)
    {
        // Yaw spans the full turn in 65536 steps; for example, 16384 is a quarter turn, giving a
        // forward of (1, 0) in X and Z.
        float radians = yaw * (float)(System.Math.PI * 2.0 / 65536.0);
        float forwardX = (float)System.Math.Sin(radians);
        float forwardZ = (float)System.Math.Cos(radians);
        // The cone is 60 degrees to either side, 120 in all, with the edge itself counted as
        // faced.
        return DegreesOffFacing(in from, forwardX, forwardZ, in at) <= FacingHalfAngleDegrees;
    }

    /// <summary>Dropped goods take only PickUp.</summary>
    public static bool AcceptsAgainstGroundItem(InteractionOption option) => option == InteractionOption.PickUp;

    /// <summary>
    /// Whether a Talk against an entity reaches a conversation: the definition
    /// names a dialogue that the set holds and that has a root node.
    /// </summary>
    public static bool AcceptsAgainstEntity(EntityDef def, InteractionOption option,
                                            DialogueDefSet dialogues, out DialogueDef dialogue)
    {
        dialogue = null;
        // Dialogue id 0 means none is named, so the lookup is skipped.
        if (def == null || option != InteractionOption.Talk || def.DialogueId == 0) return false;
        // A dialogue with no root node has nowhere to start, so it counts as not reaching a
        // conversation.
        return dialogues != null && dialogues.TryGet(def.DialogueId, out dialogue)
            && dialogue.RootNodeId != 0;
    }

    /// <summary>Whether a behaviour takes the option against something placed here.</summary>
    public static bool Accepts(InteractableBehaviour behaviour, InteractionOption option) => behaviour switch
    {
        InteractableBehaviour.Gather  => option == InteractionOption.Gather || option == InteractionOption.Mine,
        InteractableBehaviour.Fish    => option == InteractionOption.SetUp,
        InteractableBehaviour.Collect => option == InteractionOption.Deliver,
        InteractableBehaviour.Quest   => option == InteractionOption.Use,
        InteractableBehaviour.Door    => option == InteractionOption.Enter,
        InteractableBehaviour.Craft   => option == InteractionOption.Use,
        _ => false,
    };

    /// <summary>Whether the behaviour works on again and again after each outcome.</summary>
    public static bool IsContinuous(InteractableBehaviour behaviour) => behaviour == InteractableBehaviour.Gather;

    /// <summary>Whether a behaviour byte is defined and nothing else.</summary>
    public static bool IsDefined(byte value) => value > 0 && value <= 7;
}
