using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// An entity that stands where it was put and says nothing. A browsing
    /// cat, a towel, a lectern.
    /// <para>
    /// Deliberately has no more knobs than <see cref="EntityDefAsset"/>
    /// already has. "Does it wander" is answered by its
    /// <see cref="EntityBehaviour"/>.
    /// </para>
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Entity/Idle", fileName = "NewIdleDef")]
    public class IdleDefAsset : EntityDefAsset
    {
        /// <summary>
        /// Idle is the only behaviour this asset can produce; wandering needs a WanderDefAsset.
        /// </summary>
        public override EntityBehaviour Behaviour => EntityBehaviour.Idle;

        public override EntityDef ToCoreDef()
        {
            // Behaviour is passed as Idle directly, matching the override above.
            return new EntityDef(
                Id, Key, DisplayName, PrefabKey, OptionArray(),
                EntityBehaviour.Idle, Body, DialogueId, Combat, RespawnTicks, Appearance, BillboardKey, null);
        }
    }
}
