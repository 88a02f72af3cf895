using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// Who is fishing, in which phase, and where their hook sits, as the server has told this
/// client. The fishing twin of <see cref="GatherPoseLog"/>, and forgotten the same way: by the
/// game, when it stops tracking a character.
/// </summary>
public sealed class FishingPoseLog
{
    /// <summary>Holds only characters fishing; a None phase removes the entry.</summary>
    private readonly Dictionary<int, FishingPoseMessage> _poses = new Dictionary<int, FishingPoseMessage>();
    private WorldClient _drainedFor;

    /// <summary>
    /// Drain the pose messages into the log. A different client starts from an empty log.
    /// </summary>
    public void Poll(WorldClient client)
    {
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            _poses.Clear();
        }

        if (client == null)
        {
            return;
        }

        // In arrival order, so the last pose for a character within one poll wins.
        while (client.TryDequeueFishingPose(out FishingPoseMessage msg))
        {
            if (msg.Phase == FishingPhase.None)
            {
                _poses.Remove(msg.CharacterId);
            }
            else
            {
                _poses[msg.CharacterId] = msg;
            }
        }
    }

    /// <summary>The phase a character is fishing in; None for one not fishing or never told of.</summary>
    public FishingPhase PhaseOf(int characterId)
        => _poses.TryGetValue(characterId, out FishingPoseMessage pose) ? pose.Phase : FishingPhase.None;

    /// <summary>
    /// Where a character's hook is. False while they are not fishing, and before the line is out:
    /// the server sends a zero hook until then.
    /// </summary>
    public bool TryGetHook(int characterId, out float hookX, out float hookZ)
    {
        if (_poses.TryGetValue(characterId, out FishingPoseMessage pose) && (pose.HookX != 0f || pose.HookZ != 0f))
        {
            hookX = pose.HookX;
            hookZ = pose.HookZ;
            return true;
        }

        hookX = 0f;
        hookZ = 0f;
        return false;
    }

    /// <summary>Stop remembering a character.</summary>
    public void Forget(int characterId) => _poses.Remove(characterId);
}
