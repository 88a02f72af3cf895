using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// One spawned entity: a character the world (not a player) controls, with the same <see cref="CharacterState"/>
    /// the players have, moved by an <see cref="EntityBrain"/> that emits the same <see cref="InputCommand"/> a player does.
    /// </summary>
    public sealed class Entity
    {
        internal Entity(
            int id,
            EntityDef def,
            in CharacterState state,
            Vector3 home,
            EntityBrain brain,
            int spawnerIndex = -1)
        {
            Id = id;
            Def = def;
            State = state;
            Home = home;
            Brain = brain;
            // Default -1 marks an entity that came from no spawner.
            SpawnerIndex = spawnerIndex;

            // The combat definition says how much health an attackable stands up with; a non-attackable carries 0.
            Health = def?.Combat?.MaxHealth ?? 0;
        }

        /// <summary>The wire id.</summary>
        public int Id { get; }

        /// <summary>The authored definition.</summary>
        public EntityDef Def { get; }

        /// <summary>The definition's content id.</summary>
        public int DefId => Def.Id;

        /// <summary>The point this entity is anchored to.</summary>
        public Vector3 Home { get; internal set; }

        /// <summary>The spawner this entity came from, or <c>-1</c> for none.</summary>
        public int SpawnerIndex { get; }

        /// <summary>The shared movement state — the same component the players have.</summary>
        public CharacterState State;

        /// <summary>
        /// Hit points. Only meaningful while <see cref="IsAttackable"/> — a non-combat entity carries 0.
        /// </summary>
        public int Health;

        public int EngagedTicks;
        public int Engaged;
        public int SwingTicks;
        public uint NextSwingTick;
        public int SwingTarget;
        public int SwingTravelTicks;
        public EntitySpecial WindingUp;
        public bool StrikeAnnounced;
        public int SwingsSinceSpecial;
        public int SpecialIndex;
        public int SpecialDueAfter;
        public uint SpecialCooldownUntilTick;
        public EntitySpecial Sustaining;
        public int SustainTicks;
        public int StunTicks;
        public int StunImmuneTicks;
        public int ReturnTicks;
        public int StrandedTicks;
        public int Unreachable;
        public int ProvokedBy;
        public int ProvokedTicks;
        public int BleedBy;
        public int BleedTicks;
        public int BleedDamage;
        public SkillId BleedSkill;

        /// <summary>The facing it is held on — what the avatar keeps showing while it is still.</summary>
        public Vector3 HeldFacing;

        public int Attending;
        public int AttendingTicks;
        public Vector3 HeardAt;
        public int HeardTicks;

        /// <summary>Who owns this entity, if anyone.</summary>
        public int OwnerCharacterId;
        public int OwnerPartyId;

        /// <summary>
        /// Who and what earned the next payout for this entity — see <see cref="XpTally"/>.
        /// </summary>
        public XpTally Owed {get;} = new XpTally();

        /// <summary>The most health this entity stands up with, from its combat definition; 0 for none.</summary>
        public int MaxHealth => Def?.Combat?.MaxHealth ?? 0;

        public bool IsStunned => StunTicks > 0;

        public bool IsReturning => ReturnTicks > 0;

        /// <summary>
        /// Provocation needs both a live timer and a provoker; a zero provoker id never counts.
        /// </summary>
        public bool IsProvoked => ProvokedTicks > 0 && ProvokedBy != 0;

        /// <summary>
        /// A character id of 0 never matches, even when ProvokedBy is also 0.
        /// </summary>
        public bool IsProvokedBy(int characterId) => characterId != 0 && IsProvoked && ProvokedBy == characterId;

        /// <summary>
        /// Like provocation, bleeding needs both a live timer and a non-zero source.
        /// </summary>
        public bool IsBleeding => BleedTicks > 0 && BleedBy != 0;

        /// <summary>Whether a character owns this entity.</summary>
        public bool IsOwned => OwnerCharacterId != 0;

        /// <summary>Whether its aggro is still cooling.</summary>
        public bool IsEngaged => EngagedTicks > 0;
        public bool IsAttending { get { return AttendingTicks > 0; } }
        public bool IsInvestigating { get { return HeardTicks > 0; } }

        /// <summary>Whether this definition carries combat stats.</summary>
        public bool IsAttackable => Def?.Combat != null;

        internal EntityBrain Brain { get; }

        internal Vector3 Place { get; set; }

        internal bool HasPlace { get; set; }

        internal bool Crowded { get; set; }

        internal bool Settled { get; set; }

        /// <summary>What is walking it to its place (<see cref="PathFollower"/>).</summary>
        internal PathFollower Navigator { get; set; }

        /// <summary>The navigation bounds kept with this entity.</summary>
        internal NavBounds NavBounds { get; set; }
    }

    /// <summary>
    /// Something that drives an <see cref="Entity"/>, producing the SAME <see cref="InputCommand"/> a player's keyboard does.
    /// </summary>
    internal abstract class EntityBrain
    {
        /// <summary>One decision. The command it returns is what the entity is visible DOING this tick.</summary>
        public abstract InputCommand Think(Entity entity, CollisionWorld collision);

        /// <summary>
        /// Something outside the movement loop took the entity off it. By default nothing happens.
        /// </summary>
        public virtual void Interrupted(Entity entity) { }
    }

}
