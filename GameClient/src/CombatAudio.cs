using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>The combat sounds, the strike landing and the damage arriving and someone going down.</summary>
    /// <remarks>
    /// Read off the counters the combat HUD, the entity table and the swing log keep, so each counted event plays once.
    /// </remarks>
    [RequireComponent(typeof(SimRunner))]
    public class CombatAudio : MonoBehaviour
    {
        /// <summary>`Resources/Sounds/Combat/` under the game root.</summary>
        private const string HitPath = "Sounds/Combat/Hit";

        private const string GlancePath = "Sounds/Combat/Glance";
        private const string CritPath = "Sounds/Combat/Crit";

        private const string HurtPath = "Sounds/Combat/Hurt";
        private const string KillPath = "Sounds/Combat/Kill";

        /// <summary>Folder of the body types' own hurt voices.</summary>
        private const string HurtVoicePath = "Sounds/Combat/";

        /// <summary>How quiet a glance is, since it is a hit that did nothing.</summary>
        private const float GlanceVolume = 0.6f;

        /// <summary>The chance of a grunt when hurt.</summary>
        private const float GruntChance = 0.5f;

        /// <summary>Least seconds between two grunts.</summary>
        private const float GruntGapSeconds = 4f;

        /// <summary>Playback pitch around 1, so one strike never sounds like a recording of itself.</summary>
        private const float PitchJitter = 0.08f;

        /// <summary>Below this volume a sound is not played at all.</summary>
        private const float AudibleFloor = 0.01f;

        private SimRunner _runner;
        private AudioSource _source;
        private CombatHud _hud;
        private EntityRenderer _entities;

        private AudioClip _hit;
        private AudioClip _glance;
        private AudioClip _crit;
        private AudioClip _hurt;
        private AudioClip _kill;

        private int _playedHits;
        private int _playedHurts;
        private int _playedKills;

        private float _lastGruntAt = float.NegativeInfinity;

        /// <summary>
        /// Ability activations already heard, compared by count against the book's own.
        /// </summary>
        private readonly Dictionary<AbilityId, int> _playedActivations = new Dictionary<AbilityId, int>();

        /// <summary>A leap's sound wants the landing, and nothing reports one, so the predicted state's leap ticks are watched.</summary>
        private bool _leapArmed;

        private bool _leapAirborne;
        private float _leapArmedAt;
        private const float LeapLaunchPatienceSeconds = 1f;

        /// <summary>The client last read for; another one clears what was heard for the old.</summary>
        private WorldClient _readFor;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            // Every OneShot here is an effect, so the source is routed to that channel.
            _source = GetComponent<AudioSource>();
            if (_source == null) _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f; // the HUD's own voice, nothing is positional here
            GameAudio.Route(_source, AudioChannel.Effects, 1f);

            _hit = Load(HitPath);
            _glance = Load(GlancePath);
            _crit = Load(CritPath);
            _hurt = Load(HurtPath);
            _kill = Load(KillPath);
        }

        private static AudioClip Load(string path)
        {
            var clip = Resources.Load<AudioClip>(path);
            if (clip == null) Debug.LogWarning($"CombatAudio: no clip at Resources/{path}, so that sound is off.");
            return clip;
        }

        /// <summary>
        /// How loud a sound at a position is for the local body, out of 1.
        /// </summary>
        private float VolumeAt(Vector3 position)
        {
            return VolumeAt(_runner != null ? _runner.LocalBody : null, position);
        }

        /// <summary>How loud a sound at a position is for a listener at <paramref name="ear"/>, out of 1.</summary>
        /// <remarks>
        /// Full inside <see cref="NearDistance"/>, nothing from <see cref="FarDistance"/> on, and between them falling off with
        /// distance and linearly toward Far together.<br/>
        /// `null` is full strength everywhere.
        /// </remarks>
        public static float VolumeAt(Transform ear, Vector3 position)
        {
            if (ear == null) return 1f;

            var from = ear.position;
            float dx = position.x - from.x;
            float dz = position.z - from.z;
            // Height is ignored, so a sound directly above or below the listener is as loud as one
            // on the ground at that spot.
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            if (distance <= NearDistance) return 1f;
            if (distance >= FarDistance) return 0f;
            // The inverse falloff is multiplied by a linear fade; at 20.5m that gives 6/20.5 × 0.5
            // ≈ 0.146.
            return NearDistance / distance * (1f - (distance - NearDistance) / (FarDistance - NearDistance));
        }

        /// <summary>The play plane is y = 0, so this is ground distance.</summary>
        private const float NearDistance = 6f;

        private const float FarDistance = 35f;

        private void Update()
        {
            var hud = Hud();
            var combat = hud?.Combat;
            var entities = Entities();

            // The hop check runs before any counter is read, so entries belonging to the old
            // client are never compared against the new one.
            NoticeHop();

            PlayHits(entities);

            PlaySwings();

            PlayActivations();

            PlayPendingAbilities();

            WatchLeap();

            // Hits, swings and abilities have already been handled above, so a missing HUD only
            // silences hurts and kills.
            if (combat == null) return;

            // `DamageTakenCount` steps once per number even when two of them land in the same millisecond and share every other field, so neither of
            // them is swallowed as a repeat of the other.
            if (combat.DamageTakenCount != _playedHurts)
            {
                Play(_hurt);
                MaybeGrunt();
                _playedHurts = combat.DamageTakenCount;
            }

            if (combat.KillCount != _playedKills)
            {
                Play(_kill);
                _playedKills = combat.KillCount;
            }
        }

        /// <summary>A new client starts with nothing heard for it.</summary>
        private void NoticeHop()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            if (client == _readFor) return;

            _readFor = client;
            _playedSwings.Clear();
            _pendingAbilities.Clear();
            _leapArmed = false;
        }

        // MARK: Firing
        /// <summary>One sound per new swing in the log, for every character, at that character's distance.</summary>
        private void PlaySwings()
        {
            if (_runner == null) return;

            var log = _runner.Swings;
            var client = _runner.ActiveClient;
            SwingLog.Swing swing;
            var characters = log.Characters;
            for (int slot = 0; slot < characters.Count; slot++)
            {
                int characterId = characters[slot];
                if (!log.TryGet(characterId, out swing)) continue;
                // A character that has never been heard reads as 0 played, so its first swing
                // plays unless the swing count is itself 0.
                _playedSwings.TryGetValue(characterId, out int played);
                if (played == swing.Count) continue;
                _playedSwings[characterId] = swing.Count;

                Play(SwingClip(swing.Animation), VolumeOfCharacter(client, characterId));
            }
        }

        /// <summary>
        /// One landing per hit newer than what was already heard, each with the blow the HUD attributes to it.
        /// </summary>
        private void PlayHits(EntityTable table)
        {
            if (table == null || table.HitCount == _playedHits) return;

            var client = _runner != null ? _runner.ActiveClient : null;
            var hud = Hud();

            var ids = table.Ids;
            for (int slot = 0; slot < ids.Count; slot++)
            {
                int entityId = ids[slot];
                // Only hits whose Sequence is above the last HitCount heard are new; each entity
                // keeps just its latest hit, so an entity hit twice between two frames plays once.
                if (!table.TryGetHit(entityId, out var hit, out float longAgo) || hit.Sequence <= _playedHits) continue;

                var landing = hud != null
                    ? hud.BlowOf(entityId, hit.Sequence, longAgo)
                    : default(BlowAttribution.Blow);
                PlayLanding(landing, VolumeOfEntity(client, entityId));
            }

            // The baseline moves to HitCount even when no entity reported a hit, so the same gap
            // is never checked again.
            _playedHits = table.HitCount;
        }

        /// <summary>
        /// Every hit gets its sound, and the attribution only decides which one.
        /// <para>A glance and a critical add their own sound on top of the strike's landing.</para>
        /// </summary>
        private void PlayLanding(in BlowAttribution.Blow blow, float volume)
        {
            if (!blow.IsClaimed)
            {
                Play(_hit, volume);
                return;
            }

            var hitClip = HitClip(blow.Animation);
            switch (blow.Kind)
            {
                case BlowKind.Glancing:
                    Play(hitClip, volume * GlanceVolume);
                    Play(_glance, volume * GlanceVolume);
                    break;
                case BlowKind.Critical:
                    Play(hitClip, volume);
                    Play(_crit, volume);
                    break;
                default:
                    Play(hitClip, volume);
                    break;
            }
        }

        /// <summary>
        /// One per activation, against the book's own count.
        /// </summary>
        private void PlayActivations()
        {
            var book = Hud()?.Book;
            if (book == null) return;

            for (int i = 0; i < Abilities.All.Length; i++)
            {
                var ability = Abilities.All[i];
                int count = book.ActivationCount(ability);
                _playedActivations.TryGetValue(ability, out int played);
                // Several activations of one ability within a single frame are heard as one sound.
                if (count > played) HearLanding(ability);
                // The count is stored even when it drops, so a book that resets does not replay
                // sounds on the next rise.
                _playedActivations[ability] = count;
            }
        }

        /// <summary>An ability is heard when it lands, and a leap when it touches down.</summary>
        private void HearLanding(AbilityId ability)
        {
            if (ability == AbilityId.Leap)
            {
                // The leap is not played here; it is armed, and WatchLeap plays it once the
                // predicted state lands.
                _leapArmed = true;
                _leapAirborne = false;
                _leapArmedAt = Time.time;
                return;
            }

            int landsAfter = Abilities.LandsAfterTicks(ability, OwnMotion());
            if (landsAfter <= 0)
            {
                Play(AbilityClip(ability));
                return;
            }

            _pendingAbilities.Add(new PendingAbility
            {
                Ability = ability,
                DueAt = Time.time + landsAfter * SimConstants.TickDelta
            });
        }

        private void PlayPendingAbilities()
        {
            // Iterating backward lets RemoveAt run without skipping the entry that moves into the
            // freed slot.
            for (int i = _pendingAbilities.Count - 1; i >= 0; i--)
            {
                var pending = _pendingAbilities[i];
                if (Time.time < pending.DueAt) continue;
                Play(AbilityClip(pending.Ability));
                _pendingAbilities.RemoveAt(i);
            }
        }

        /// <summary>
        /// The instant leap is heard when it comes down on ground or in water after being airborne; a launch that does not
        /// leave the ground within <see cref="LeapLaunchPatienceSeconds"/> is dropped.
        /// </summary>
        private void WatchLeap()
        {
            if (!_leapArmed) return;

            var client = _runner != null ? _runner.ActiveClient : null;
            if (client == null)
            {
                _leapArmed = false;
                return;
            }

            var state = client.PredictedState;
            // While leap ticks remain, the leap is airborne; touching down is only judged once
            // they reach zero after that.
            if (state.LeapTicks > 0)
            {
                _leapAirborne = true;
                return;
            }

            if (_leapAirborne)
            {
                _leapArmed = false;
                // A landing that is neither on ground nor in water ends the watch without any
                // sound.
                if (state.OnGround || state.Swimming) Play(AbilityClip(AbilityId.Leap));
                return;
            }

            // A leap that never leaves the ground is dropped after one second, so a later airborne
            // state cannot set it off.
            if (Time.time - _leapArmedAt > LeapLaunchPatienceSeconds) _leapArmed = false;
        }

        /// <summary>Sometimes a grunt in the local body's own voice when hurt, never two close together.</summary>
        private void MaybeGrunt()
        {
            // The time gap is checked before the random draw, so grunts are at least 4 seconds
            // apart and half of the eligible hurts grunt.
            if (Time.time - _lastGruntAt < GruntGapSeconds || UnityEngine.Random.value >= GruntChance) return;

            var clip = Derived(HurtVoicePath + LocalBody() + "Hurt");
            if (clip == null) return;

            // The grunt timer only restarts when a voice clip actually exists, so a body type with
            // no clip never blocks a later one.
            _lastGruntAt = Time.time;
            Play(clip);
        }

        /// <summary>An ability activation whose sound waits until it lands.</summary>
        private struct PendingAbility
        {
            public AbilityId Ability;
            public float DueAt;
        }

        /// <summary>
        /// How loud a character's sound is here; the own character and one without a known position are full strength.
        /// </summary>
        private float VolumeOfCharacter(WorldClient client, int characterId)
        {
            if (client == null || characterId == client.CharacterId) return 1f;
            return client.TryGetRemoteRenderState(characterId, out var at, out _) ? VolumeAt(at.ToUnity()) : 1f;
        }

        private float VolumeOfEntity(WorldClient client, int entityId)
        {
            return client != null && client.TryGetEntityRenderState(entityId, out var at, out _) ? VolumeAt(at.ToUnity()) : 1f;
        }

        private readonly List<PendingAbility> _pendingAbilities = new List<PendingAbility>();

        private readonly Dictionary<int, int> _playedSwings = new Dictionary<int, int>();

        /// <summary>The swing's own clip, the slash's when it has none, and none for a spellcast.</summary>
        private static AudioClip SwingClip(AttackAnimation animation)
        {
            if (animation == AttackAnimation.BoltCast) return null;
            var specific = Derived(AttackAnimations.SoundPath(animation));
            // A Slash with no clip returns null at once rather than looking up the same path a
            // second time.
            if (specific != null || animation == AttackAnimation.Swing) return specific;
            return Derived(AttackAnimations.SoundPath(AttackAnimation.Swing));
        }

        /// <summary>The strike's own landing, then the slash's when that one has none, then the plain hit.</summary>
        private AudioClip HitClip(AttackAnimation animation)
        {
            var specific = Derived(AttackAnimations.HitSoundPath(animation));
            if (specific == null && animation != AttackAnimation.Swing)
                specific = Derived(AttackAnimations.HitSoundPath(AttackAnimation.Swing));
            return specific != null ? specific : _hit;
        }

        private AudioClip AbilityClip(AbilityId ability)
        {
            var path = Abilities.SoundPath(ability);
            if (string.IsNullOrEmpty(path)) return null;
            // A body's own copy is heard first, and with none the ability's shared sound plays for every body.
            return Derived(path + "/" + LocalBody()) ?? Derived(path);
        }

        /// <summary>
        /// `LocalBody` read live rather than carried on the cast: the body as it is now is what is heard now.
        /// </summary>
        private BodyType LocalBody()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            return client == null ? BodyAppearance.Default.BodyType : _runner.Appearances.Of(client.CharacterId).BodyType;
        }

        /// <summary>The local character's latest swing animation, the slash when there is none.</summary>
        private AttackAnimation OwnMotion()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !_runner.Swings.TryGet(client.CharacterId, out SwingLog.Swing swing))
                return AttackAnimation.Swing;
            return swing.Animation;
        }

        /// <summary>One of the clips under a path, loaded once and then picked so the same one rarely plays twice in a row.</summary>
        private static AudioClip Derived(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;

            // Each path is loaded once for the life of the process, and an empty result is cached
            // too, so a missing folder is not searched again.
            if (!DerivedClips.TryGetValue(path, out var bag))
            {
                bag = new Bag { Clips = Resources.LoadAll<AudioClip>(path) ?? System.Array.Empty<AudioClip>() };
                DerivedClips[path] = bag;
            }
            return bag.Pick();
        }

        private void Play(AudioClip clip)
        {
            Play(clip, 1f);
        }

        private void Play(AudioClip clip, float volume)
        {
            if (clip == null || volume < AudibleFloor) return;

            // The pitch set here is the source's own, so every one-shot started this frame shares
            // whichever jitter was set last.
            _source.pitch = 1f + UnityEngine.Random.Range(-PitchJitter, PitchJitter);
            _source.PlayOneShot(clip, volume);
        }

        private CombatHud Hud()
        {
            if (_hud == null) _hud = GetComponent<CombatHud>();
            return _hud;
        }

        private EntityTable Entities()
        {
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities != null ? _entities.Table : null;
        }

        private static readonly Dictionary<string, Bag> DerivedClips = new Dictionary<string, Bag>();

        /// <summary>The clips of one path, and which of them played last.</summary>
        private sealed class Bag
        {
            public AudioClip[] Clips = System.Array.Empty<AudioClip>();
            private int _lastPlayed = -1;

            public AudioClip Pick()
            {
                if (Clips.Length == 0) return null;
                if (Clips.Length == 1) return Clips[0];

                int index = UnityEngine.Random.Range(0, Clips.Length);
                if (index == _lastPlayed)
                    index = (index + 1 + UnityEngine.Random.Range(0, Clips.Length - 1)) % Clips.Length;
                _lastPlayed = index;
                return Clips[index];
            }
        }
    }
}
