using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Every NPC and monster in one level, alive and deterministic.
///
/// It steps on the same fixed timestep the players step on. The creatures it spawns are decided by
/// the map. What they do afterwards is decided by the seed each of them was born with and nothing else.
/// </summary>
public sealed class EntityWorld
{
    private readonly CollisionWorld _collision;
    private readonly Navigation _navigation;

    /// <summary>How much the navigation bounds extend beyond a creature's reach.</summary>
    private const float NavMargin = 6f;

    /// <summary>Feet per tick a chaser runs flat out.</summary>
    private const float ChaseRunPerTick = 0.4f;

    /// <summary>How many ticks a creature keeps chasing something it cannot reach before giving up (20 Hz, 2 s).</summary>
    public const int GiveUpWhenStrandedTicks = 40;

    /// <summary>How close a creature must be to its home to count as back where it started.</summary>
    public const float HomeRadius = 1f;

    /// <summary>How far past a reachable path a creature puts itself when it is done waiting for one.</summary>
    public const float PutHomeBeyond = 3f;

    /// <summary>How long a creature may spend walking home before it is put there (20 Hz, 60 s).</summary>
    public const int MaxReturnTicks = 1200;

    /// <summary>How far off (feet) a creature's attack line it will settle for when it cannot stand on the call.</summary>
    public const float PlaceGap = 0.3f;

    /// <summary>How much of an enemy's own reach it places itself before its target.</summary>
    public const float PlaceReachShare = 0.5f;

    /// <summary>How close to its own place a creature must stand before it counts as there.</summary>
    public const float PlaceTolerance = 0.4f;

    /// <summary>How close to its own place a creature in a crowded ring must stand before it counts as settled.</summary>
    public const float CrowdedPlaceTolerance = 0.15f;

    /// <summary>How far out from its place a creature starts easing off, so it does not charge its mark at top speed.</summary>
    public const float PlaceSlowdown = 2.5f;

    /// <summary>Where the easing off bottoms out.</summary>
    public const float PlaceSlowest = 0.35f;

    /// <summary>How much of its reach a creature alone on its target closes onto.</summary>
    public const float LoneFollowEase = 0.5f;

    /// <summary>Relaxation passes that settle a ring onto its angles.</summary>
    private const int PlaceRelaxPasses = 24;

    /// <summary>The spawners the world was populated from.</summary>
    private EntitySpawnerSet _spawners;

    /// <summary>What every kind of creature a spawner brings forth is.</summary>
    private EntityDefSet _defs;

    /// <summary>Whether any spawner belongs to a camp; a world without one skips the per-step camp pass entirely.</summary>
    private bool _hasCamps;

    /// <summary>xorshift32 state; one stream for the whole world, so a replayed tick reproduces the exact walk.</summary>
    private uint _random;

    /// <summary>The places each spawner's creatures may be born, aligned with _spawners; null before the world is populated.</summary>
    private SpawnPlaces.Result[] _places;

    /// <summary>How many random spots are tried per creature before settling on the least crowded one.</summary>
    private const int SpawnCandidates = 6;

    /// <summary>The creatures engaged with each target this tick, keyed by the target's id.</summary>
    private readonly Dictionary<int, List<Entity>> _rings = new Dictionary<int, List<Entity>>();

    /// <summary>Rings handed back for reuse, so assigning places does not allocate every tick.</summary>
    private readonly List<List<Entity>> _ringLists = new List<List<Entity>>();

    /// <summary>The sweep's working arrays for one ring, in parallel and resized together.</summary>
    private float[] _ringAngles = new float[8];
    private float[] _ringWidths = new float[8];
    private float[] _ringRadii = new float[8];
    private Entity[] _ringOrder = new Entity[8];

    /// <summary>Every living creature, in stepping order, and the same creatures by id.</summary>
    private readonly List<int> _ids = new List<int>();
    private readonly Dictionary<int, Entity> _entities = new Dictionary<int, Entity>();

    /// <summary>Ids spawned and despawned since the last drain.</summary>
    private readonly List<int> _spawned = new List<int>();
    private readonly List<int> _despawned = new List<int>();

    /// <summary>Ids whose health has changed since the last drain.</summary>
    private readonly HashSet<int> _healthChanged = new HashSet<int>();

    /// <summary>Respawns that have not yet come round.</summary>
    private readonly List<PendingRespawn> _pending = new List<PendingRespawn>();

    /// <summary>Camps cleared and restocked since the last drain.</summary>
    private readonly List<int> _clearedCamps = new List<int>();
    private readonly List<int> _restockedCamps = new List<int>();

    /// <summary>Camp state keyed by number, and the same states in creation order.</summary>
    private readonly Dictionary<int, CampState> _camps = new Dictionary<int, CampState>();
    private readonly List<CampState> _campList = new List<CampState>();

    /// <summary>The area of every numbered camp; empty until Populate is handed the camps the map defines.</summary>
    private CampSet _campAreas = CampSet.Empty;
    private int _nextId = 1;

    /// <summary>Spawners last populated with no place to stand at all.</summary>
    private readonly List<int> _nowhereToStand = new List<int>();

    /// <summary>Spawners whose places were cut short on the last populate.</summary>
    private readonly List<int> _cutShort = new List<int>();

    /// <summary>Where living players are, for roaming creatures to walk towards.</summary>
    private readonly List<Vector3> _attractions = new List<Vector3>();

    /// <summary>Every roaming creature in the world.</summary>
    private readonly RoamCrowd _crowd = new RoamCrowd();

    /// <summary>Attacks broken off since the last drain.</summary>
    private readonly List<WindUpCut> _cuts = new List<WindUpCut>();

    public EntityWorld(CollisionWorld collision, uint seed = 0x5EED1E55u)
    {
        _collision = collision ?? throw new ArgumentNullException(nameof(collision));
        _navigation = new Navigation(collision);
        // Zero is a fixed point of xorshift32, where the stream would stay 0 forever, so it is
        // replaced with a nonzero seed.
        _random = seed == 0 ? 0x9E3779B9u : seed;
    }

    /// <summary>Living creatures, spawned by a spawner or directly.</summary>
    public int Count => _ids.Count;

    /// <summary>Where the creatures find their way.</summary>
    public Navigation Navigation => _navigation;

    public bool HasChurn => _spawned.Count != 0 || _despawned.Count != 0 || _healthChanged.Count != 0;

    /// <summary>
    /// Fills the world with everything each spawner calls for through the same <see cref="Spawn"/> a
    /// test uses. <paramref name="dangling"/> receives the def ids nothing defines.
    /// </summary>
    public void Populate(EntitySpawnerSet spawners, EntityDefSet defs, List<int> dangling)
    {
        Populate(spawners, defs, dangling, CampSet.Empty);
    }

    /// <param name="camps">
    /// The area of every numbered camp; null counts as empty. Replaces the set an earlier call supplied.
    /// </param>
    public void Populate(EntitySpawnerSet spawners, EntityDefSet defs, List<int> dangling, CampSet camps)
    {
        if (spawners is null) throw new ArgumentNullException(nameof(spawners));
        if (defs is null) throw new ArgumentNullException(nameof(defs));

        _campAreas = camps ?? CampSet.Empty;
        _spawners = spawners;
        _defs = defs;
        _places = new SpawnPlaces.Result[spawners.Count];

        _nowhereToStand.Clear();
        _cutShort.Clear();

        for (var s = 0; s < spawners.Count; s++)
        {
            var spawner = spawners.At(s);
            _hasCamps |= spawner.Camp != 0;
            if (!defs.TryGet(spawner.DefId, out var def))
            {
                dangling?.Add(spawner.DefId);
                continue;
            }

            var found = SpawnPlaces.Find(_collision, in spawner, def.Body);
            _places[s] = found;

            if (!SpawnPlaces.IsSpot(in spawner) && found.Places.Count == 0) _nowhereToStand.Add(s);
            if (found.Truncated) _cutShort.Add(s);

            for (var i = 0; i < spawner.Count; i++) Spawn(def, PlaceFor(s, in spawner), 0, s);
        }
    }

    /// <summary>
    /// Hands over the places roaming creatures may walk towards: the players standing in the world.
    /// Null clears them.
    /// </summary>
    public void SetAttractions(IEnumerable<Vector3> points)
    {
        _attractions.Clear();
        if (points is not null) _attractions.AddRange(points);
    }

    /// <summary>What roaming creatures may walk towards.</summary>
    public IReadOnlyList<Vector3> Attractions => _attractions;

    /// <summary>Indices of the spawners whose last populate found no place to stand at all.</summary>
    public IReadOnlyList<int> SpawnersWithNowhereToStand => _nowhereToStand;

    /// <summary>Indices of the spawners whose places were cut short on the last populate.</summary>
    public IReadOnlyList<int> SpawnersCutShort => _cutShort;

    /// <summary>Where one spawner's creatures may be born, or null while the world has not been populated that far.</summary>
    public SpawnPlaces.Result PlacesOf(int spawnerIndex)
    {
        if (_places == null || spawnerIndex < 0 || spawnerIndex >= _places.Length) return null;

        return _places[spawnerIndex];
    }

    /// <summary>
    /// Where the next body of a spawner is laid: the least crowded of a few of its own places, or a
    /// random point around the spawner when it has none.
    /// </summary>
    private Vector3 PlaceFor(int spawnerIndex, in EntitySpawner spawner)
    {
        var spread = PlacesOf(spawnerIndex);
        if (spread == null || spread.Places.Count == 0) return ScatterAround(spawner.Position, spawner.Radius);

        var best = Vector3.Zero;
        var bestNear = int.MaxValue;

        // The search stops early on a spot with no nearby kin. Otherwise it keeps the first of the
        // least crowded candidates among up to 6 tries.
        for (var attempt = 0; attempt < SpawnCandidates && bestNear > 0; attempt++)
        {
            // NextUnit is under 1, but the float product can round up to Count, so the next line
            // clamps the slot.
            var slot = (int)(NextUnit() * spread.Places.Count);
            var candidate = spread.Places[slot < spread.Places.Count ? slot : spread.Places.Count - 1];

            var near = 0;
            for (var i = 0; i < _ids.Count; i++)
            {
                var entity = _entities[_ids[i]];
                if (entity.SpawnerIndex == spawnerIndex && RoamCrowd.Near(entity.State.Position, candidate)) near++;
            }

            if (near < bestNear)
            {
                best = candidate;
                bestNear = near;
            }
        }

        return best;
    }

    // ------------------------------------------------------------------ entities

    /// <summary>
    /// Brings a creature into the world at <paramref name="position"/>, settled onto whatever surface
    /// is under it.
    /// </summary>
    public Entity Spawn(EntityDef def, Vector3 position, ushort yaw, int spawnerIndex = -1, Vector3? home = null)
    {
        if (def is null) throw new ArgumentNullException(nameof(def));

        var state = CharacterState.Spawn(
            new Vector3(position.X, _collision.SupportHeightAt(position.X, position.Z, position.Y), position.Z),
            yaw,
            onGround: true);

        EntityBrain brain = def.Behaviour switch
        {
            EntityBehaviour.Wander => new WanderBrain(def as WanderDef
                ?? throw new ArgumentException(
                    $"Entity definition '{def.Key}' claims the Wander behaviour but carries no wander parameters.",
                    nameof(def)), NextSeed()),
            // A roaming creature walks among its spawner's places and towards the attractions.
            EntityBehaviour.Roam => new RoamBrain(def as WanderDef
                ?? throw new ArgumentException(
                    $"Entity definition '{def.Key}' claims the Roam behaviour but carries no wander parameters.",
                    nameof(def)), NextSeed(),
                    PlacesOf(spawnerIndex)?.Places,
                    _attractions,
                    _crowd),
            _ => IdleBrain.Instance,
        };

        var entity = new Entity(_nextId++, def, in state, home ?? position, brain, spawnerIndex);
        if (brain is RoamBrain) _crowd.Add(entity);
        entity.Navigator = new PathFollower(_navigation, def.Body);
        entity.NavBounds = NavBoundsFor(entity);
        entity.SpecialDueAfter = EntitySpecials.FirstSwingsBeforeSpecial(entity.Id);

        _ids.Add(entity.Id);
        _entities.Add(entity.Id, entity);
        _spawned.Add(entity.Id);
        return entity;
    }

    public bool Despawn(int id)
    {
        // The check that the entity is present and the Remove must both pass. The lookup supplies
        // the entity for the camp and respawn bookkeeping below.
        if (!_entities.TryGetValue(id, out var entity) || !_entities.Remove(id)) return false;

        var camp = CampNumberOf(entity);
        if (camp != 0)
        {
            // A camp creature is owed back to its camp, and the camp's countdown starts over.
            var state = CampFor(camp);
            state.Owed.Add(entity.SpawnerIndex);
            // 6000 ticks is 5 min at 20 Hz. Every death restarts the whole camp's countdown, not
            // just this creature's.
            state.QuietTicks = CampRules.RestockTicks;
        }
        else if (entity.SpawnerIndex >= 0 && entity.Def.RespawnTicks > 0)
        {
            _pending.Add(new PendingRespawn { SpawnerIndex = entity.SpawnerIndex, TicksLeft = entity.Def.RespawnTicks });
        }

        _ids.Remove(id);
        if (entity.Brain is RoamBrain) _crowd.Remove(entity);
        _healthChanged.Remove(id);

        // A creature spawned and despawned within one drain window is reported as neither.
        if (!_spawned.Remove(id)) _despawned.Add(id);
        return true;
    }

    /// <summary>
    /// Applies damage dealt by a character, reporting whether the blow landed and whether it killed.
    /// Being struck turns the creature toward the attacker unless someone else's provocation holds it.
    /// </summary>
    public bool TryDamage(int id, int amount, int attackerCharacterId, Vector3 from, out bool killed)
    {
        killed = false;
        if (!_entities.TryGetValue(id, out var entity) || !entity.IsAttackable || entity.Health <= 0) return false;
        if (entity.IsReturning) return false;
        if (amount < 0) amount = 0;

        // Any hit keeps the fight alive for at least 100 ticks (5 s).
        if (entity.EngagedTicks < CombatRules.EngageTicks) entity.EngagedTicks = CombatRules.EngageTicks;

        // A provocation held by someone else keeps the creature's facing and target while still
        // letting the damage land.
        if (!entity.IsProvoked || entity.ProvokedBy == attackerCharacterId)
        {
            entity.HeldFacing = from;
            if (attackerCharacterId != 0) entity.Engaged = attackerCharacterId;
        }

        entity.Health -= amount;
        if (entity.Health > 0)
        {
            _healthChanged.Add(id);
            return true;
        }

        entity.Health = 0;
        killed = true;
        Despawn(id);
        return true;
    }

    /// <summary>
    /// Calls a creature's attention onto a character without hurting it. A creature provoked by
    /// somebody else is not taken away. Reports whether the call took.
    /// </summary>
    public bool Provoke(int id, int characterId, Vector3 from)
        => Provoke(id, characterId, from, 0);

    /// <summary>
    /// <paramref name="holdTicks"/> is how long the provocation holds, overriding anyone else's;
    /// 0 keeps the plain call. Reports whether the call took.
    /// </summary>
    public bool Provoke(int id, int characterId, Vector3 from, int holdTicks)
    {
        if (characterId == 0) return false;
        if (!_entities.TryGetValue(id, out var entity) || !entity.IsAttackable || entity.Health <= 0) return false;

        // A creature on its way home cannot be called back.
        if (entity.IsReturning) return false;

        // A plain call, with holdTicks of 0, cannot take a creature away from a held provocation
        // by somebody else. A held call always can.
        if (holdTicks <= 0 && entity.IsProvoked && entity.ProvokedBy != characterId) return false;

        // Engagement is topped up to at least 100 ticks or to the hold length, whichever is
        // longer.
        var reset = holdTicks > 100 ? holdTicks : 100;
        if (entity.EngagedTicks < reset) entity.EngagedTicks = reset;
        entity.HeldFacing = from;
        entity.Engaged = characterId;
        if (holdTicks > 0)
        {
            entity.ProvokedBy = characterId;
            entity.ProvokedTicks = holdTicks;
        }
        return true;
    }

    /// <summary>
    /// Sends every idle creature within hearing range of a noise at <paramref name="at"/> to
    /// investigate it. Reports how many heard it.
    /// </summary>
    public int Hear(System.Numerics.Vector3 at)
    {
        var heard = 0;

        for (var i = 0; i < _ids.Count; i++)
        {
            var entity = _entities[_ids[i]];
            var combat = entity.Def?.Combat;
            if (combat is null || combat.HearingRange <= 0f) continue;
            if (entity.Health <= 0 || entity.IsEngaged || entity.IsReturning || entity.IsAttending) continue;

            if (Vector3.DistanceSquared(entity.State.Position, at) > combat.HearingRange * combat.HearingRange) continue;

            // A noise past the creature's leash is ignored.
            if (IsPastLeash(entity, at)) continue;

            var dx = at.X - entity.State.Position.X;
            var dz = at.Z - entity.State.Position.Z;
            var distance = System.MathF.Sqrt(dx * dx + dz * dz);

            entity.HeardAt = at;
            // The countdown is the travel time to the noise plus 120 ticks (6 s) to look about
            // once there.
            entity.HeardTicks = HearingRules.TravelTicksFor(distance) + 120;
            // Whatever path the creature was following leads elsewhere.
            entity.Navigator?.Reset();
            heard++;
        }

        return heard;
    }

    /// <summary>
    /// Holds a creature still for <paramref name="ticks"/>, keeping the longer of this and any stun
    /// already running, and breaks the attack in progress. Reports whether the stun took; a creature
    /// still immune from its last stun is not stunned.
    /// </summary>
    public bool Stun(int id, int ticks)
    {
        if (ticks <= 0) return false;
        if (!_entities.TryGetValue(id, out var entity) || !entity.IsAttackable || entity.Health <= 0) return false;
        if (entity.IsReturning) return false;

        if (entity.StunImmuneTicks > 0) return false;

        if (ticks > entity.StunTicks) entity.StunTicks = ticks;
        Interrupt(entity);
        return true;
    }

    /// <summary>
    /// Breaks any attack a creature is winding up and any effect it is sustaining, recording each to
    /// <see cref="DrainInterruptions"/>.
    /// </summary>
    private void Interrupt(Entity entity)
    {
        if (entity.SwingTicks > 0)
        {
            // A cut is recorded only for a swing actually winding up. Some specials still advance
            // their rhythm as if spent.
            _cuts.Add(new WindUpCut { EntityId = entity.Id, Special = entity.WindingUp });
            if (EntitySpecials.SpentWhenInterrupted(entity.WindingUp))
                EntitySpecials.AdvanceRhythm(entity, entity.WindingUp, NextSeed());
        }

        entity.SwingTicks = 0;
        entity.SwingTarget = 0;
        entity.SwingTravelTicks = 0;
        entity.WindingUp = EntitySpecial.None;

        if (entity.SustainTicks > 0) _cuts.Add(new WindUpCut { EntityId = entity.Id, Special = entity.Sustaining });
        EndSustained(entity);
    }

    /// <summary>Ends a creature's sustained effect.</summary>
    internal static void EndSustained(Entity entity)
    {
        entity.Sustaining = EntitySpecial.None;
        entity.SustainTicks = 0;
    }

    /// <summary>Every attack broken off since this was last drained.</summary>
    public void DrainInterruptions(List<WindUpCut> into) { into.AddRange(_cuts); _cuts.Clear(); }

    /// <summary>One attack that has been broken off.</summary>
    public struct WindUpCut { public int EntityId; public EntitySpecial Special; }

    /// <summary>
    /// Starts or renews a bleed on a creature. A renewal replaces the old dose rather than stacking.
    /// </summary>
    public bool Bleed(int id, int characterId, int damage, SkillId skill)
    {
        if (characterId == 0 || damage <= 0) return false;
        if (!_entities.TryGetValue(id, out var entity) || !entity.IsAttackable || entity.Health <= 0) return false;
        if (entity.IsReturning) return false;

        entity.BleedBy = characterId;
        entity.BleedTicks = Abilities.BleedDurationTicks;
        entity.BleedDamage = damage;
        entity.BleedSkill = skill;
        return true;
    }

    /// <summary>Ends a creature's bleed.</summary>
    internal static void EndBleed(Entity entity)
    {
        entity.BleedBy = 0;
        entity.BleedTicks = 0;
        entity.BleedDamage = 0;
        entity.BleedSkill = SkillId.None;
    }

    /// <summary>
    /// Throws a creature away from a point along a leap arc lasting <paramref name="flightTicks"/>.
    /// Only the flat direction from <paramref name="from"/> counts; a creature standing on that point
    /// is thrown backwards from its facing. Reports false for one that stands its ground, is airborne,
    /// swimming or cannot otherwise be moved.
    /// </summary>
    public bool Push(int id, Vector3 from, float distance, int flightTicks)
    {
        if (distance <= 0f || flightTicks <= 0) return false;
        if (!_entities.TryGetValue(id, out var entity) || !entity.IsAttackable || entity.Health <= 0) return false;
        if (entity.IsReturning) return false;
        if (entity.Def.Combat.StandsGround) return false;
        if (!entity.State.OnGround || entity.State.Swimming || entity.State.LeapTicks > 0) return false;

        var dx = entity.State.Position.X - from.X;
        var dz = entity.State.Position.Z - from.Z;
        var length = System.MathF.Sqrt(dx * dx + dz * dz);
        System.Numerics.Vector2 direction;
        if (length > 0.01f) direction = new System.Numerics.Vector2(dx / length, dz / length);
        else
        {
            // With the creature standing on the shove point, the direction is minus its forward
            // vector, so it is pushed backwards.
            var bearing = entity.State.Yaw * 9.58738e-05f;
            direction = new System.Numerics.Vector2(-System.MathF.Sin(bearing), -System.MathF.Cos(bearing));
        }

        var vector = LeapArc.Shove(direction, distance, flightTicks);
        entity.State = LeapArc.Launch(in entity.State, vector, flightTicks);

        // The shove cuts off any attack in progress.
        Interrupt(entity);
        return true;
    }

    public bool TryGet(int id, out Entity entity) => _entities.TryGetValue(id, out entity);

    /// <summary>
    /// Makes every creature drop a character at once: fights with it end, its bleeds stop and its
    /// provocations lapse.
    /// </summary>
    public void DisengageAll(int characterId)
    {
        if (characterId == 0) return;

        for (var i = 0; i < _ids.Count; i++)
        {
            var entity = _entities[_ids[i]];
            if (entity.Engaged == characterId) LoseTarget(entity);
            else if (entity.BleedBy == characterId) EndBleed(entity);
            if (entity.ProvokedBy == characterId)
            {
                entity.ProvokedBy = 0;
                entity.ProvokedTicks = 0;
            }
        }
    }

    /// <summary>Makes a creature stand by a character, watching it, for the next ten ticks.</summary>
    public void AttendTo(int entityId, int characterId)
    {
        if (characterId == 0) return;
        if (!_entities.TryGetValue(entityId, out var entity)) return;
        entity.Attending = characterId;
        entity.AttendingTicks = InteractionRules.AttendTicks;
    }

    /// <summary>Renews an attendance that is still running for the same character.</summary>
    public void KeepAttending(int entityId, int characterId)
    {
        if (characterId == 0 || !_entities.TryGetValue(entityId, out var entity)) return;
        if (entity.Attending != characterId) return;
        entity.AttendingTicks = InteractionRules.AttendTicks;
    }

    /// <summary>Copies every living creature's id.</summary>
    public void CopyIds(List<int> results)
    {
        results.Clear();
        results.AddRange(_ids);
    }

    // ------------------------------------------------------------------ step

    /// <summary>
    /// Advances every creature one fixed tick from its own input, exactly as a character is advanced
    /// from a client's.
    /// </summary>
    public void Step(ICharacterPositions characters)
    {
        if (characters is null) throw new ArgumentNullException(nameof(characters));

        // Respawns and camps run before places are assigned, so creatures born this tick join
        // rings at once.
        _navigation.BeginTick();
        StepRespawns();
        StepCamps(characters);

        // Places around each target are decided before any creature moves, so a ring settles as one.
        AssignPlaces(characters);

        for (var i = 0; i < _ids.Count; i++)
        {
            var entity = _entities[_ids[i]];

            // An idle roaming creature's home is wherever it is.
            if (entity.Def.Behaviour == EntityBehaviour.Roam && !entity.IsEngaged && !entity.IsReturning && !entity.State.Swimming)
            {
                entity.Home = entity.State.Position;
                entity.NavBounds = NavBoundsFor(entity);
            }

            InputCommand command;

            // An attendance runs out unless it is renewed.
            if (entity.AttendingTicks > 0 && --entity.AttendingTicks <= 0) StopAttending(entity);

            // A held provocation runs out the same way.
            if (entity.ProvokedTicks > 0 && --entity.ProvokedTicks <= 0) entity.ProvokedBy = 0;

            if (entity.IsReturning)
            {
                command = Return(entity);
            }
            else if (entity.StunTicks > 0)
            {
                // A stunned creature holds its facing and stays still; when the stun ends it is
                // immune to another for a while.
                if (--entity.StunTicks == 0) entity.StunImmuneTicks = CombatRules.StunImmunityTicks;
                command = Still(entity.State.Yaw * 9.58738e-05f);
            }
            else
            {
                if (entity.StunImmuneTicks > 0) entity.StunImmuneTicks--;

                // A creature sustaining an effect stands still.
                if (entity.SustainTicks > 0)
                {
                    command = Still(entity.State.Yaw * 9.58738e-05f);
                }
                else
                {
                    if (!entity.IsEngaged) Notice(entity, characters);

                    // Nothing left to investigate once there is something to fight or to watch.
                    if (entity.IsInvestigating && (entity.IsEngaged || entity.IsAttending)) entity.HeardTicks = 0;

                    command = entity.IsEngaged
                        ? Engage(entity, characters)
                        : entity.IsAttending
                            ? Attend(entity, characters)
                            : entity.IsInvestigating
                                ? Investigate(entity)
                                : entity.Brain.Think(entity, _collision);
                }
            }

            // 0.05 s is the 20 Hz tick that every tick count in this class assumes.
            entity.State = Movement.Step(in entity.State, in command, SimConstants.TickDelta, _collision, entity.Def.Body);
        }
    }

    /// <summary>Counts down pending respawns and restocks each spawner whose respawn has come due.</summary>
    private void StepRespawns()
    {
        // The loop walks backwards so RemoveAt does not skip entries. PendingRespawn is a struct,
        // so the decremented copy must be written back.
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            var pending = _pending[i];
            if (--pending.TicksLeft > 0) { _pending[i] = pending; continue; }

            _pending.RemoveAt(i);
            Restock(pending.SpawnerIndex);
        }
    }

    private void Restock(int spawnerIndex)
    {
        if (_spawners == null || _defs == null || spawnerIndex < 0 || spawnerIndex >= _spawners.Count) return;

        var spawner = _spawners.At(spawnerIndex);
        if (!_defs.TryGet(spawner.DefId, out var def)) return;

        Spawn(def, PlaceFor(spawnerIndex, in spawner), 0, spawnerIndex);
    }

    /// <summary>
    /// Runs every camp for one tick: gathers its living members, announces it cleared once all are
    /// down, restocks what it is owed once it has been quiet long enough or left unoccupied, and
    /// rallies its members when one of them is fighting.
    /// </summary>
    private void StepCamps(ICharacterPositions characters)
    {
        // _hasCamps is only ever set to true, so a world that once had camps keeps running this
        // pass after a repopulate.
        if (!_hasCamps) return;

        for (var i = 0; i < _campList.Count; i++) _campList[i].Members.Clear();

        for (var i = 0; i < _ids.Count; i++)
        {
            var entity = _entities[_ids[i]];
            var number = CampNumberOf(entity);
            if (number != 0) CampFor(number).Members.Add(entity);
        }

        for (var i = 0; i < _campList.Count; i++)
        {
            var camp = _campList[i];
            var fighting = false;
            // The loop stops at the first engaged member.
            for (var m = 0; m < camp.Members.Count && !fighting; m++) fighting = camp.Members[m].IsEngaged;

            // No living members but still owed: announced once, until the camp is restocked.
            var depleted = camp.Owed.Count > 0 && camp.Members.Count == 0;
            if (depleted && !camp.Cleared)
            {
                camp.Cleared = true;
                _clearedCamps.Add(camp.Number);
            }

            // Occupancy is claimed afresh every tick.
            var occupied = camp.Occupied;
            camp.Occupied = false;

            if (camp.Owed.Count > 0)
            {
                // A camp with an area that nobody is fighting in or standing in, and that still has
                // living members, counts towards being abandoned.
                var quiet = !fighting && !depleted && !occupied
                    && _campAreas.OfNumber(camp.Number) != null;
                // Any tick that is not quiet resets the run. Restock after 1200 consecutive quiet
                // ticks (60 s) reuses MaxReturnTicks as the threshold.
                camp.AbandonedTicks = quiet ? camp.AbandonedTicks + 1 : 0;

                if (fighting)
                {
                    camp.QuietTicks = CampRules.RestockTicks;
                }
                else if (--camp.QuietTicks <= 0 || camp.AbandonedTicks >= MaxReturnTicks)
                {
                    for (var o = 0; o < camp.Owed.Count; o++) Restock(camp.Owed[o]);
                    camp.Owed.Clear();
                    camp.AbandonedTicks = 0;
                    camp.Cleared = false;
                    _restockedCamps.Add(camp.Number);
                }
            }

            if (fighting) SoundAlarm(camp, characters);
        }
    }

    /// <summary>Records that a character stands inside a camp's area this tick.</summary>
    public void MarkCampOccupied(int camp)
    {
        if (camp != 0 && _camps.TryGetValue(camp, out var state)) state.Occupied = true;
    }

    /// <summary>
    /// Whether a camp is at peace: nothing it lost is still owed and none of its members is fighting.
    /// An unknown camp is at peace.
    /// </summary>
    public bool IsCampAtPeace(int camp)
    {
        if (!_camps.TryGetValue(camp, out var state)) return true;
        if (state.Owed.Count > 0) return false;

        for (var i = 0; i < state.Members.Count; i++)
        {
            if (state.Members[i].IsEngaged) return false;
        }

        return true;
    }

    /// <summary>
    /// Hands over the camps cleared and restocked since the last drain, and empties both.
    /// </summary>
    public void DrainCampChanges(List<int> cleared, List<int> restocked)
    {
        if (cleared is null) throw new ArgumentNullException(nameof(cleared));
        if (restocked is null) throw new ArgumentNullException(nameof(restocked));
        cleared.AddRange(_clearedCamps);
        restocked.AddRange(_restockedCamps);
        _clearedCamps.Clear();
        _restockedCamps.Clear();
    }

    private void SoundAlarm(CampState camp, ICharacterPositions characters)
    {
        var members = camp.Members;
        // This is 8 ft squared. Only rallying fighters reach members farther away.
        var alarmRangeSquared = 64f;

        for (var i = 0; i < members.Count; i++)
        {
            var fighter = members[i];
            if (!fighter.IsEngaged || fighter.Engaged == 0 || fighter.IsReturning) continue;
            if (!characters.TryGetPosition(fighter.Engaged, out var target)) continue;
            var rallies = fighter.Def.Combat is { RalliesCamp: true };

            for (var j = 0; j < members.Count; j++)
            {
                if (j == i) continue;
                var other = members[j];

                if (other.IsEngaged || other.IsReturning) continue;

                // A rallying fighter calls the whole camp; otherwise only members close by.
                if (!rallies && Vector3.DistanceSquared(fighter.State.Position, other.State.Position) > alarmRangeSquared)
                {
                    continue;
                }

                // This is a plain provoke with no hold, so it does not override another
                // character's held provocation.
                Provoke(other.Id, fighter.Engaged, target);
            }
        }
    }

    /// <summary>The numbered camp a creature spawned at, or 0, read through its spawner.</summary>
    private int CampNumberOf(Entity entity)
    {
        var at = entity.SpawnerIndex;
        if (_spawners is null || at < 0 || at >= _spawners.Count) return 0;
        return _spawners.At(at).Camp;
    }

    /// <summary>The area of a creature's camp, or null where no camp placed it.</summary>
    private CampArea AreaOf(Entity entity) => _campAreas.OfNumber(CampNumberOf(entity));

    /// <summary>
    /// Whether a creature is past its leash: measured from its camp's area where it has one, and from
    /// its home otherwise.
    /// </summary>
    private bool IsPastLeash(Entity entity) => IsPastLeash(entity, entity.State.Position);

    /// <summary>The same, asked about a point rather than where the creature is standing.</summary>
    private bool IsPastLeash(Entity entity, Vector3 at)
    {
        var leash = CombatRules.LeashRangeFor(entity.Def.Combat);

        var area = AreaOf(entity);
        // With a camp area, the leash is measured outside the area's edge, so anywhere inside it
        // counts as distance 0.
        if (area != null) return area.FlatDistanceOutside(at.X, at.Z) > leash;

        var dx = at.X - entity.Home.X;
        var dz = at.Z - entity.Home.Z;
        return dx * dx + dz * dz > leash * leash;
    }

    /// <summary>Whether a point is inside the area of a creature's own camp.</summary>
    private bool IsInsideItsCamp(Entity entity, Vector3 point)
    {
        var area = AreaOf(entity);
        return area != null && area.Contains(point.X, point.Z);
    }

    /// <summary>
    /// Where a creature's navigation may reach: around its home, or around its camp's footprint wide
    /// enough to cover both its leash and its home.
    /// </summary>
    private NavBounds NavBoundsFor(Entity entity)
    {
        var reach = NavReachOf(entity.Def) + NavMargin;

        var area = AreaOf(entity);
        if (area == null) return new NavBounds(entity.Home, reach);

        area.GetFootprintSquare(out var center, out var half);

        var leash = entity.Def.Combat != null ? CombatRules.LeashRangeFor(entity.Def.Combat) : 0f;
        var homeOffset = System.MathF.Max(System.MathF.Abs(entity.Home.X - center.X), System.MathF.Abs(entity.Home.Z - center.Z));
        // The half-extent must cover the camp square plus the leash, and also the home's offset
        // from the centre plus the creature's own reach.
        return new NavBounds(center, System.MathF.Max(half + leash + NavMargin, homeOffset + reach));
    }

    /// <summary>Returns a camp's state, creating it on first use.</summary>
    private CampState CampFor(int number)
    {
        if (!_camps.TryGetValue(number, out var state))
        {
            state = new CampState { Number = number };
            _camps.Add(number, state);
            _campList.Add(state);
        }

        return state;
    }

    /// <summary>
    /// Engages an attackable creature with the nearest character inside its aggro range, unless the
    /// creature is past its leash or that character is the one it last gave up on.
    /// </summary>
    private void Notice(Entity entity, ICharacterPositions characters)
    {
        var combat = entity.Def?.Combat;
        if (combat is null || combat.AggroRange <= 0f) return;
        if (!entity.IsAttackable || entity.Health <= 0) return;

        if (IsPastLeash(entity)) return;

        var reach = CombatRules.ReachBetween(combat.AggroRange, entity.Def.Body, BodySize.Player);
        // Finding no one in reach clears Unreachable, so a character the creature gave up on
        // becomes noticeable again once they leave and return.
        if (!characters.TryFindNearest(entity.State.Position, reach, out var characterId, out var position)) { entity.Unreachable = 0; return; }

        // Someone it gave up on stays ignored while they stay near.
        if (characterId == entity.Unreachable) return;

        entity.EngagedTicks = 100;
        entity.HeldFacing = position;
        entity.Engaged = characterId;
    }

    /// <summary>
    /// One engaged step: face the target, and close in on it or on the creature's place around it.
    /// The fight ends when the target is gone, the creature is past its leash, its engagement runs
    /// out, or it stays stranded too long.
    /// </summary>
    private InputCommand Engage(Entity entity, ICharacterPositions characters)
    {
        var yaw = entity.State.Yaw * 9.58738e-05f;
        var aim = entity.HeldFacing;
        var reachable = false;

        if (entity.Engaged != 0)
        {
            if (characters.TryGetPosition(entity.Engaged, out var live))
            {
                aim = live;
                reachable = true;
            }
            else
            {
                LoseTarget(entity);
                return Still(yaw);
            }
        }

        // The leash is checked only while the target's position is live, because an unknown target
        // cannot drag a creature further out.
        if (reachable && IsPastLeash(entity))
        {
            GiveUp(entity);
            return Still(yaw);
        }

        var bearing = Facing.Toward(entity.State.Position, aim);

        var turnRate = EntitySpecials.TurnPerTick(entity.WindingUp);
        var turnToward = float.IsNaN(bearing) ? yaw : Facing.TurnToward(yaw, bearing, turnRate);

        // A target inside the creature's own camp keeps the fight going.
        if (reachable && IsInsideItsCamp(entity, aim) && entity.EngagedTicks < 100) entity.EngagedTicks = 100;

        // The counter drops by one each engaged tick. Only damage, provocation, notice or the camp
        // rule above refill it.
        if (--entity.EngagedTicks <= 0)
        {
            GiveUp(entity);
            return Still(turnToward);
        }

        if (!reachable) return Still(turnToward);

        // A creature winding up a planted attack holds its ground until the strike lands.
        if (entity.SwingTicks > 0 && EntitySpecials.PlantsWhileWindingUp(entity.WindingUp))
        {
            return Still(turnToward);
        }

        var enemy = CombatRules.EnemyProfileFor(entity.Def.Combat);

        var engageBody = entity.Def.Body;

        var inReach = CombatRules.IsWithinReach(entity.State.Position, engageBody,
            aim, BodySize.Player, enemy.Range);

        // placeDistance is the flat distance to the place, or 0 without one. depth is computed only for
        // a lone fighter, since only that branch reads it.
        var placeDistance = entity.HasPlace ? MathF.Sqrt(FlatDistanceSquared(entity.State.Position, entity.Place)) : 0f;
        var atPlace = entity.HasPlace && placeDistance <= PlaceTolerance;
        var depth = entity.HasPlace ? 0f : BeyondLoneDepth(entity, aim, enemy.Range);

        if (inReach)
        {
            bool quiescent;

            // A lone fighter settles once it is deep enough in its reach, or when it cannot walk any
            // closer; one with a place settles on reaching it.
            if (!entity.HasPlace) quiescent = depth <= 0f || !_navigation.IsWalkableLine(engageBody, entity.State.Position, aim, 0.4f);
            else if (entity.Crowded) quiescent = placeDistance <= CrowdedPlaceTolerance;
            else quiescent = entity.Settled | atPlace;

            if (quiescent)
            {
                entity.Settled = true;
                entity.StrandedTicks = 0;
                return Still(turnToward);
            }
        }
        else
        {
            entity.Settled = false;
        }

        // One that stands its ground does not move.
        if (entity.Def.Combat != null && entity.Def.Combat.StandsGround) return Still(turnToward);

        // Out of reach but already standing at its place, the creature heads for the target itself
        // instead.
        var toPlace = entity.HasPlace && (inReach || !atPlace);
        var mark = toPlace ? entity.Place : aim;

        var waypoint = mark;

        if (entity.Navigator != null)
        {
            if (!entity.Navigator.TryAim(in entity.State, mark, 0.4f, entity.NavBounds, out waypoint))
            {
                // In reach with no path, it waits in place and does not count as stranded.
                if (inReach) { entity.StrandedTicks = 0; return Still(turnToward); }

                // At 20 Hz, 40 failed aims in a row is 2 s before the creature gives up.
                if (++entity.StrandedTicks >= GiveUpWhenStrandedTicks)
                {
                    var stranded = entity.Engaged;
                    GiveUp(entity);
                    // Remembered, so the creature does not notice the same character again at once.
                    entity.Unreachable = stranded;
                    return Still(yaw);
                }

                return Still(turnToward);
            }
        }

        entity.StrandedTicks = 0;

        // Ease off near the mark rather than charging it at full speed.
        var throttle = 1f;
        if (toPlace && placeDistance < PlaceSlowdown)
        {
            // Easing is linear inside PlaceSlowdown. For example, 1 ft from the place gives 1/2.5
            // = 0.4, and anything under 0.875 ft floors at 0.35.
            var eased = placeDistance / PlaceSlowdown;
            throttle = eased < PlaceSlowest ? PlaceSlowest : eased;
        }
        else if (!entity.HasPlace && depth < 0.5f)
        {
            // A lone fighter eases over its last half foot of depth, with the same floor.
            var eased = depth / 0.5f;
            throttle = eased < PlaceSlowest ? PlaceSlowest : eased;
        }

        return Steer(yaw, entity.State.Position, waypoint, turnRate, turnToward, throttle);
    }

    /// <summary>
    /// Gathers, before anything is stepped, the creatures fighting each target, and spreads every
    /// target's group of two or more round it so no two are walked to the same spot.
    /// </summary>
    private void AssignPlaces(ICharacterPositions characters)
    {
        // Each list is cleared and returned to the pool before the dictionary is emptied, so every
        // ring list from last tick can be reused.
        foreach (var ring in _rings.Values) { ring.Clear(); _ringLists.Add(ring); }
        _rings.Clear();

        for (var i = 0; i < _ids.Count; i++)
        {
            var entity = _entities[_ids[i]];
            entity.HasPlace = false;
            entity.Crowded = false;

            var combat = entity.Def.Combat;
            if (!entity.IsEngaged || entity.Engaged == 0 || entity.IsReturning || combat is null || combat.StandsGround) continue;

            if (!_rings.TryGetValue(entity.Engaged, out var ring))
            {
                // Reused from the last tick rather than built.
                ring = _ringLists.Count > 0 ? _ringLists[^1] : new List<Entity>();
                if (_ringLists.Count > 0) _ringLists.RemoveAt(_ringLists.Count - 1);
                _rings.Add(entity.Engaged, ring);
            }

            ring.Add(entity);
        }

        foreach (var pair in _rings)
        {
            // A lone creature needs no place.
            if (pair.Value.Count < 2) continue;
            // When the target cannot be found, no one in the ring gets a place this tick.
            if (!characters.TryGetPosition(pair.Key, out var target)) continue;

            SpreadRound(pair.Value, target);
        }
    }

    /// <summary>
    /// Spreads one target's creatures round it: each starts at its own bearing from the target, the
    /// bearings are relaxed apart until every body has its width, and each is then given a place at
    /// its bearing. Creatures whose bodies overlap are marked crowded.
    /// </summary>
    private void SpreadRound(List<Entity> ring, Vector3 target)
    {
        var count = ring.Count;

        // The arrays grow to double the needed count and never shrink, so a ring of 5 after one of
        // 3 reallocates to 10 once. Their contents are rewritten in full each call.
        if (_ringAngles.Length < count)
        {
            _ringAngles = new float[count * 2];
            _ringWidths = new float[count * 2];
            _ringRadii = new float[count * 2];
            _ringOrder = new Entity[count * 2];
        }

        // Each creature's bearing, angular width and radius, kept sorted by bearing.
        for (var i = 0; i < count; i++)
        {
            var entity = ring[i];
            var dx = entity.State.Position.X - target.X;
            var dz = entity.State.Position.Z - target.Z;
            // With no horizontal offset the bearing falls back to directly behind the creature's
            // facing. The yaw is converted at 9.58738e-05 rad per unit, where 65536 units make one
            // full turn.
            var bearing = dx * dx + dz * dz > 0.000001f
                ? MathF.Atan2(dx, dz)
                : entity.State.Yaw * 9.58738e-05f + MathF.PI;

            var attackRange = CombatRules.EnemyProfileFor(entity.Def.Combat).Range;

            // Measured from the target's centre to the creature's centre.
            var radius = BodySize.Player.Radius + entity.Def.Body.Radius + attackRange * EntityWorld.PlaceReachShare;

            // This is the angle the body plus the crowded tolerance subtends at this radius. The
            // ratio is clamped to 1, so Asin never sees more than 1 and the width tops out at pi
            // for a body wider than its ring.
            var minWidth = 2f * MathF.Asin(MathF.Min(
                (entity.Def.Body.Radius + CrowdedPlaceTolerance) / radius, 1f));

            // This is an insertion sort by bearing. All four parallel arrays move together, so an
            // index names the same creature in each of them.
            var insertAt = i;
            while (insertAt > 0 && _ringAngles[insertAt - 1] > bearing)
            {
                _ringAngles[insertAt] = _ringAngles[insertAt - 1];
                _ringWidths[insertAt] = _ringWidths[insertAt - 1];
                _ringRadii[insertAt] = _ringRadii[insertAt - 1];
                _ringOrder[insertAt] = _ringOrder[insertAt - 1];
                insertAt--;
            }

            _ringAngles[insertAt] = bearing;
            _ringWidths[insertAt] = minWidth;
            _ringRadii[insertAt] = radius;
            _ringOrder[insertAt] = entity;
        }

        // When the widths add up to more than the whole circle, every one is shrunk to fit.
        var total = 0f;
        for (var i = 0; i < count; i++) total += _ringWidths[i];
        // The widths are scaled only when they overflow a full circle. For example, widths
        // totalling 9 rad give shrink = 6.283/9 ≈ 0.70, so the needed gaps can all fit.
        var shrink = total > MathF.PI * 2f ? MathF.PI * 2f / total : 1f;

        // Neighbours closer than their widths allow are pushed apart, half each, pass after pass.
        for (var pass = 0; pass < PlaceRelaxPasses; pass++)
        {
            for (var i = 0; i < count; i++)
            {
                // The last creature's neighbour wraps to the first. That gap is measured across
                // the 2π seam, so a ring straddling ±π is still relaxed.
                var next = i + 1 < count ? i + 1 : 0;
                var needed = (_ringWidths[i] + _ringWidths[next]) * 0.5f * shrink;
                var gap = next == 0
                    ? _ringAngles[0] + MathF.PI * 2f - _ringAngles[i]
                    : _ringAngles[next] - _ringAngles[i];

                if (gap < needed)
                {
                    // Each side moves half of the shortfall. Angles may drift outside [-π, π]
                    // here, and that is harmless because they are only fed to Sin and Cos.
                    var move = (needed - gap) * 0.5f;
                    _ringAngles[i] -= move;
                    _ringAngles[next] += move;
                }
            }
        }

        for (var i = 0; i < count; i++)
        {
            PlaceAt(_ringOrder[i], target, _ringAngles[i], _ringRadii[i]);
        }

        // Bodies that overlap right now are crowded.
        for (var i = 0; i < count; i++)
        {
            var first = ring[i];
            for (var j = i + 1; j < count; j++)
            {
                var second = ring[j];
                var paired = first.Def.Body.Radius + second.Def.Body.Radius;
                if (FlatDistanceSquared(first.State.Position, second.State.Position) >= paired * paired) continue;

                first.Crowded = true;
                second.Crowded = true;
            }
        }
    }

    /// <summary>
    /// Gives one creature its place at a bearing and radius from the target: the first of the nudged
    /// bearings where it can stand and walk to from the target. None found leaves it without a place.
    /// </summary>
    private void PlaceAt(Entity entity, Vector3 target, float bearing, float radius)
    {
        for (var i = 0; i < PlaceNudges.Length; i++)
        {
            // Nudges are tried in the order 0, ±0.35, ±0.7 rad. A creature whose every nudge fails
            // keeps HasPlace false from AssignPlaces.
            var veer = bearing + PlaceNudges[i];
            var x = target.X + MathF.Sin(veer) * radius;
            var z = target.Z + MathF.Cos(veer) * radius;
            var candidate = new Vector3(x,
                _collision.SupportHeightAt(x, z, target.Y), z);

            if (entity.Navigator != null)
            {
                // The place must be both standable and reachable in a straight walkable line from
                // the target. That keeps places on the target's side of walls.
                if (!entity.Navigator.CanStand(x, z, target.Y)
                    || !entity.Navigator.CanWalk(target, candidate, 0.4f)) continue;
            }

            entity.Place = candidate;
            entity.HasPlace = true;
            return;
        }
    }

    /// <summary>Horizontal distance squared between two positions, ignoring height.</summary>
    private static float FlatDistanceSquared(Vector3 a, Vector3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// How far a lone creature still is from standing a share of its reach into the fight; zero or
    /// less once it is there.
    /// </summary>
    private static float BeyondLoneDepth(Entity entity, Vector3 target, float range)
    {
        var probe = range * LoneFollowEase;

        var reachScale = CombatRules.ReachBetween(probe, entity.Def.Body, BodySize.Player);

        return Vector3.Distance(entity.State.Position, target) - reachScale;
    }

    /// <summary>
    /// The bearing offsets (radians) tried in turn when placing a creature, nearest first.
    /// </summary>
    private static readonly float[] PlaceNudges = { 0f, 0.35f, -0.35f, 0.7f, -0.7f };

    /// <summary>
    /// Turns toward a point and walks to it, scaled by <paramref name="throttle"/>; with no bearing to
    /// turn to, stands facing <paramref name="stillYaw"/>.
    /// </summary>
    private static InputCommand Steer(float current, Vector3 from, Vector3 aim, float turnPerTick, float stillYaw,
        float throttle = 1f)
    {
        var wanted = Facing.Toward(from, aim);
        if (float.IsNaN(wanted)) return Still(stillYaw);

        var heading = Facing.TurnToward(current, wanted, turnPerTick);

        // Thrust along the new heading, so body and face turn together.
        var advance = MathF.Cos(Facing.Shortest(wanted - heading));

        return InputCommand.Create(0, 0f, advance > 0f ? advance * throttle : 0f,
            heading, 0f, InputButtons.None);
    }

    /// <summary>How far from home a creature may go, for the nav grid's extent.</summary>
    private static float NavReachOf(EntityDef def)
    {
        var reach = def is WanderDef wander ? wander.RoamRadius : 0f;
        if (def.Combat != null) reach = MathF.Max(reach, CombatRules.LeashRangeFor(def.Combat));
        return reach;
    }

    /// <summary>Breaks off every engagement, swing, provocation, bleed and sustained effect.</summary>
    internal static void Disengage(Entity entity)
    {
        entity.EngagedTicks = 0;
        entity.Engaged = 0;
        entity.SwingTicks = 0;
        entity.SwingTarget = 0;
        entity.StrandedTicks = 0;
        entity.Settled = false;
        entity.ProvokedBy = 0;
        entity.ProvokedTicks = 0;
        EndBleed(entity);
        entity.WindingUp = EntitySpecial.None;
        EndSustained(entity);

        entity.Brain.Interrupted(entity);
    }

    /// <summary>Breaks off, heals back to full, and sets off for home.</summary>
    private void GiveUp(Entity entity)
    {
        Disengage(entity);

        entity.StunTicks = 0;
        entity.StunImmuneTicks = 0;
        entity.Attending = 0;
        entity.AttendingTicks = 0;
        entity.Navigator?.Reset();

        var dx = entity.State.Position.X - entity.Home.X;
        var dz = entity.State.Position.Z - entity.Home.Z;
        entity.ReturnTicks = ReturnTicksFor(MathF.Sqrt(dx * dx + dz * dz));

        var maxHealth = entity.MaxHealth;
        if (entity.Health < maxHealth)
        {
            entity.Health = maxHealth;
            _healthChanged.Add(entity.Id);
        }

        // The owed list is cleared on giving up. Entity.Owed is the creature's own, not the
        // camp's.
        entity.Owed.Clear();
    }

    /// <summary>
    /// How long a creature this far from home may spend walking there: three seconds plus three for
    /// every eight feet, capped at <see cref="MaxReturnTicks"/>.
    /// </summary>
    private static int ReturnTicksFor(float distance)
    {
        // For example, 16 ft gives (3 + 6) × 20 = 180 ticks. The result is clamped to between 1
        // and 1200.
        var ticks = (int)((3f + distance / 8f * 3f) * SimConstants.TickRate);
        return ticks < 1 ? 1 : ticks > EntityWorld.MaxReturnTicks ? EntityWorld.MaxReturnTicks : ticks;
    }

    /// <summary>
    /// Drops a creature's target without sending it home, along with any provocation or bleed that
    /// target owned.
    /// </summary>
    private static void LoseTarget(Entity entity)
    {
        var target = entity.Engaged;
        entity.Engaged = 0;
        entity.SwingTicks = 0;
        entity.SwingTarget = 0;
        entity.WindingUp = EntitySpecial.None;
        entity.StrandedTicks = 0;

        if (target != 0 && entity.ProvokedBy == target)
        {
            entity.ProvokedBy = 0;
            entity.ProvokedTicks = 0;
        }

        if (target != 0 && entity.BleedBy == target) EndBleed(entity);
    }

    private InputCommand Return(Entity entity)
    {
        var yaw = entity.State.Yaw * 9.58738e-05f;
        var position = entity.State.Position;
        var home = entity.Home;

        const float arrivedSquared = HomeRadius * HomeRadius;
        var dx = home.X - position.X;
        var dz = home.Z - position.Z;

        // Arrival is tested before the countdown, so a creature already home never spends a return
        // tick.
        if (dx * dx + dz * dz <= arrivedSquared)
        {
            FinishReturn(entity);
            return Still(yaw);
        }

        var ticksLeft = --entity.ReturnTicks;

        // Out of time: the creature is put home.
        if (ticksLeft <= 0)
        {
            PutHome(entity);
            FinishReturn(entity);
            return Still(entity.State.Yaw * 9.58738e-05f);
        }

        var aim = home;

        if (entity.Navigator != null)
        {
            if (!entity.Navigator.TryAim(in entity.State, home, 0.4f, entity.NavBounds, out var route))
            {
                // No way home: a creature more than three feet off is put there, and the return ends.
                if (dx * dx + dz * dz > 9f) PutHome(entity);
                FinishReturn(entity);
                return Still(entity.State.Yaw * 9.58738e-05f);
            }

            aim = route;
        }

        return Steer(yaw, position, aim, 0.175f, yaw);
    }

    /// <summary>Ends a return and tells the brain.</summary>
    private static void FinishReturn(Entity entity)
    {
        entity.ReturnTicks = 0;
        entity.Navigator?.Reset();
        entity.Brain.Interrupted(entity);
    }

    /// <summary>Puts a creature down at its home, moved out of anything it would overlap.</summary>
    private void PutHome(Entity entity)
    {
        var home = entity.Home;
        var x = home.X;
        var z = home.Z;
        var start = _collision.SupportHeightAt(x, z, home.Y);

        // Placement is resolved before the height is re-read, because moving x and z may change
        // the supporting surface.
        _collision.ResolvePlacement(ref x, ref z, start, entity.Def.Body);

        entity.State = CharacterState.Spawn(
            new Vector3(x, _collision.SupportHeightAt(x, z, start), z),
            entity.State.Yaw,
            onGround: true);
    }

    private InputCommand Attend(Entity entity, ICharacterPositions characters)
    {
        var yaw = entity.State.Yaw * 9.58738e-05f;
        if (!characters.TryGetPosition(entity.Attending, out var subject))
        {
            StopAttending(entity);
            return Still(yaw);
        }

        // Stands still, turning to face the character.
        var wanted = Facing.Toward(entity.State.Position, subject);
        return Still(float.IsNaN(wanted) ? yaw : Facing.TurnToward(yaw, wanted, 0.175f));
    }

    /// <summary>Ends an attendance and tells the brain.</summary>
    private static void StopAttending(Entity entity)
    {
        entity.Attending = 0;
        entity.AttendingTicks = 0;
        entity.Brain.Interrupted(entity);
    }

    /// <summary>
    /// Walks a creature toward a noise it heard until its countdown runs out; close by, or with no
    /// way there, it stands and looks toward it instead.
    /// </summary>
    private InputCommand Investigate(Entity entity)
    {
        var yaw = entity.State.Yaw * 9.58738e-05f;
        var position = entity.State.Position;
        var noise = entity.HeardAt;

        var ticksLeft = --entity.HeardTicks;
        if (ticksLeft <= 0)
        {
            StopInvestigating(entity);
            return Still(yaw);
        }

        // Within three feet it just looks.
        var dx = noise.X - position.X;
        var dz = noise.Z - position.Z;
        // This is 3 ft squared.
        if (dx * dx + dz * dz <= 9f) return LookToward(entity, yaw, noise);

        var aim = noise;

        if (entity.Navigator != null && !entity.Navigator.TryAim(in entity.State, noise, 0.24000001f, entity.NavBounds, out aim))
        {
            // No navigable way to the noise: looking at it is all there is to do.
            return LookToward(entity, yaw, noise);
        }

        return Steer(yaw, position, aim, 0.175f, yaw, 0.6f);
    }

    /// <summary>Stays put and turns toward the noise, capping what is left of the countdown at 120 ticks.</summary>
    private static InputCommand LookToward(Entity entity, float current, Vector3 noise)
    {
        // This only shortens the countdown. Looking never extends an investigation past 6 s.
        if (entity.HeardTicks > 120) entity.HeardTicks = 120;

        var wanted = Facing.Toward(entity.State.Position, noise);
        return Still(float.IsNaN(wanted) ? current : Facing.TurnToward(current, wanted, 0.175f));
    }

    private static void StopInvestigating(Entity entity)
    {
        entity.HeardTicks = 0;
        entity.Navigator?.Reset();
        entity.Brain.Interrupted(entity);
    }

    /// <summary>A command that keeps a creature standing still, facing the given yaw.</summary>
    private static InputCommand Still(float yawRadians) => InputCommand.Create(0, 0f, 0f, yawRadians, 0f, InputButtons.None);

    // ------------------------------------------------------------------ snapshots

    /// <summary>The snapshot form of one creature, as seen by the given character.</summary>
    public static EntitySnapshot SnapshotOf(in Entity entity, int viewerCharacterId)
    {
        return new EntitySnapshot
        {
            EntityId = entity.Id,
            Position = entity.State.Position,
            Yaw = entity.State.Yaw,
            EngagedWithViewer = entity.IsEngaged && viewerCharacterId != 0 && entity.Engaged == viewerCharacterId,
            Stunned = entity.IsStunned,
            Provoked = entity.IsProvoked,
            Bleeding = entity.IsBleeding,
            Evading = entity.IsReturning,
        };
    }

    /// <summary>
    /// Hands over what changed about this creature population since the last drain, and empties.
    /// </summary>
    public void DrainChurn(List<int> spawned, List<int> despawned, List<int> healthChanged)
    {
        // The output lists are cleared first, unlike DrainCampChanges, which appends.
        spawned.Clear();
        spawned.AddRange(_spawned);
        _spawned.Clear();

        despawned.Clear();
        despawned.AddRange(_despawned);
        _despawned.Clear();

        healthChanged.Clear();
        healthChanged.AddRange(_healthChanged);
        _healthChanged.Clear();
    }

    // ------------------------------------------------------------------ rng

    /// <summary>
    /// A uniformly scattered point within the horizontal disk of the given radius around a centre, at
    /// the centre's height.
    /// </summary>
    private Vector3 ScatterAround(Vector3 centre, float radius)
    {
        if (radius <= 0f) return centre;

        var distance = radius * MathF.Sqrt(NextUnit());
        var bearing = NextUnit() * MathF.PI * 2f;
        return new Vector3(
            centre.X + MathF.Sin(bearing) * distance,
            centre.Y,
            centre.Z + MathF.Cos(bearing) * distance);
    }

    /// <summary>One xorshift32 step, drawing on the shared stream.</summary>
    private uint NextSeed()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        return _random;
    }

    /// <summary>A uniform value in [0, 1), drawn from the same stream.</summary>
    private float NextUnit() => (NextSeed() >> 8) * (1f / 16777216f);

    // ------------------------------------------------------------------ camps

    /// <summary>The running state of one numbered camp.</summary>
    private sealed class CampState
    {
        public int QuietTicks;

        /// <summary>The camp's own number.</summary>
        public int Number;

        /// <summary>Whether a character stood in this camp's area this tick; cleared every pass.</summary>
        public bool Occupied;
        public int AbandonedTicks;

        /// <summary>Whether this camp's depletion has already been announced.</summary>
        public bool Cleared;

        /// <summary>The spawner index of every creature this camp has lost and is owed, in the order lost.</summary>
        public readonly List<int> Owed = new List<int>();

        /// <summary>This step's living members of the camp, rebuilt every pass.</summary>
        public readonly List<Entity> Members = new List<Entity>();
    }

    /// <summary>A spawner waiting to restock one creature.</summary>
    private struct PendingRespawn
    {
        public int SpawnerIndex;
        public int TicksLeft;
    }
}
