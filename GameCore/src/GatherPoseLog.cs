using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// Who is crouched over a patch, and at which skill, as the server has told
/// this client.
///
/// A game forgets a character here when it stops tracking them, because the
/// log has no way of hearing that on its own.
/// </summary>
public sealed class GatherPoseLog
{
    /// <summary>
    /// Holds only characters currently gathering; a None pose removes the entry rather than storing
    /// None.
    /// </summary>
    private readonly Dictionary<int, SkillId> _poses = new Dictionary<int, SkillId>();
    private WorldClient _drainedFor;

    public IEnumerable<int> Characters => _poses.Keys;

    /// <summary>
    /// Drain the pose messages into the log. Without a client there is
    /// nothing to read.
    /// </summary>
    public void Poll(WorldClient client)
    {
        // Drained for one client only: a game that builds a fresh client on
        // reconnection starts from an empty log.
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            _poses.Clear();
        }

        if (client == null)
        {
            return;
        }

        // Messages apply in arrival order, so the last pose for a character within one poll wins.
        while (client.TryDequeueGatherPose(out GatherPoseMessage msg))
        {
            // A None skill means the character stopped gathering.
            if (msg.Skill == SkillId.None)
            {
                _poses.Remove(msg.CharacterId);
            }
            else
            {
                _poses[msg.CharacterId] = msg.Skill;
            }
        }
    }

    /// <summary>
    /// The skill a character is gathering at, or <see cref="SkillId.None"/> for
    /// a character that is not gathering or whose pose has not been sent.
    /// </summary>
    public SkillId SkillOf(int characterId)
        => _poses.TryGetValue(characterId, out SkillId skill) ? skill : SkillId.None;

    /// <summary>Stop remembering a character.</summary>
    public void Forget(int characterId) => _poses.Remove(characterId);
}
