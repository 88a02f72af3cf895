using System.Numerics;

namespace GameCore;

/// <summary>
/// A brain that does nothing: it stands and keeps the yaw it has.
/// </summary>
internal sealed class IdleBrain : EntityBrain
{
    /// <summary>
    /// It has no state, so the one shared instance serves every entity.
    /// </summary>
    private IdleBrain() { }

    public override InputCommand Think(Entity entity, CollisionWorld collision) =>
        new InputCommand { Yaw = entity.State.Yaw };

    public static readonly IdleBrain Instance = new();
}
