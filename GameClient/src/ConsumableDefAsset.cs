using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Authoring source for a consumable — something that is not fed to you. A mushroom
    /// that poisons you, an herb that does nothing at all and is worth gold anyway; these
    /// things are in the world today as bare <see cref="ItemDefAsset"/>s, which means a
    /// player can hold one and there is nothing kind to DO with it until the kind exists.
    ///
    /// What is authorable today is the one effect the sim actually has: how much health
    /// eating one restores. Everything that will want more — feeding a hunger meter, a
    /// cooldown, a buff when the Cooking skill that will produce most of this food lands —
    /// is a field to ADD here later, and because <see cref="ToCoreDef"/> already has to
    /// carry it for the client's bag and inspect text, that work is confined to this file,
    /// its twin, and the contract.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Consumable", fileName = "NewConsumable")]
    public class ConsumableDefAsset : ItemDefAsset
    {
        [Tooltip("How much health eating one of these gives back. Clamped to the character's "
            + "maximum when it is eaten, so this is what the food is worth and not what the "
            + "player ends up with. 0 is allowed and means it restores nothing — which is "
            + "what a consumable that eventually does something else will hold.")]
        [SerializeField] private int healAmount = 10;

        public int HealAmount => healAmount;

        public override ItemDef ToCoreDef()
        {
            // Passes the base item's fields plus healAmount. A field added to this class reaches
            // the sim and the client only if it is also passed here.
            return new ConsumableDef(Id, Key, DisplayName, Stackable, healAmount, IconKey,
                InspectText, GroundPrefabKey, Value);
        }

        public override string Validate()
        {
            // The base checks run first, so a missing key, id or name is reported before anything
            // about food. Only the first failure is returned, so fixing one can reveal the next.
            var failure = base.Validate();
            if (failure != null)
            {
                return failure;
            }

            // Only negatives are refused. 0 passes as "restores nothing", and any positive amount
            // passes uncapped here because the clamp to maximum health happens when the food is
            // eaten.
            if (healAmount < 0)
            {
                return $"heals {healAmount}, which is not food that hurts you — it is a typo. " +
                       "Use 0 for a consumable that restores nothing.";
            }

            return null;
        }
    }
}
