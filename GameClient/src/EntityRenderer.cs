using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using GameCore;

namespace GameClient
{
    /// <summary>
    /// Every creature standing in the current place, as a visible body filling its own
    /// collider, daubed with its name.
    ///
    /// It asks <see cref="WorldClient"/> for what is there each frame and treats that as the
    /// whole truth: what is in view, where it is standing and what form it takes all come
    /// back out of the stream the server is sending right now.
    /// </summary>
    [DisallowMultipleComponent]
    public class EntityRenderer : MonoBehaviour
    {
        /// <summary>
        /// Every avatar out on the floor, by entity id. A row stays here while its copy is switched
        /// off and waiting for a position, and it leaves only through Return.
        /// </summary>
        readonly Dictionary<int, GameObject> _live = new Dictionary<int, GameObject>();

        /// <summary>
        /// Spare copies of each definition, by definition id, so a creature that leaves
        /// and comes back does not cost a fresh set of Transforms, Renderers and the
        /// hydration around them.
        /// </summary>
        readonly Dictionary<string, Queue<GameObject>> _pool = new Dictionary<string, Queue<GameObject>>();

        /// <summary>Which pool each live row's copy came from, so it goes back where it belongs.</summary>
        readonly Dictionary<int, string> _borrowedFrom = new Dictionary<int, string>();

        /// <summary>
        /// Scratch list for the ids to return. The dictionary cannot be changed while it is being
        /// enumerated, and keeping one list avoids allocating a new one each frame.
        /// </summary>
        readonly List<int> _stale = new List<int>();

        /// <summary>
        /// The nameplates in the scene, for <see cref="FaceBillboards"/>. Kept as a list rather than
        /// taken with <c>FindObjectsByType</c> each frame.
        /// </summary>
        readonly List<Transform> _billboards = new List<Transform>();

        /// <summary>
        /// One tint per live entity, bound to its avatar when the avatar is borrowed and set back
        /// to zero when it is returned.
        /// </summary>
        readonly Dictionary<int, DamageTint> _tints = new Dictionary<int, DamageTint>();
        /// <summary>
        /// Windups currently showing, by entity. An entity is never in this and in _sustained at
        /// the same moment: a new swing removes the sustained entry, and a finished windup moves
        /// into _sustained.
        /// </summary>
        readonly Dictionary<int, WindUp> _windUps = new Dictionary<int, WindUp>();

        /// <summary>
        /// Strikes already played, per creature, so a swing is played once per strike rather than
        /// once per frame it is on the record.
        ///
        /// A count and not a flag, because the server keeps the latest only and a fast one can
        /// outrun a frame: when the count has gone up by more than one, the gaps are skipped
        /// rather than played late.
        /// </summary>
        readonly Dictionary<int, int> _playedStrikes = new Dictionary<int, int>();

        /// <summary>
        /// Windups and sustained specials cut short, by entity, kept briefly so the creature
        /// can show being interrupted rather than freeze.
        /// </summary>
        readonly Dictionary<int, Interruption> _interrupted = new Dictionary<int, Interruption>();
        /// <summary>
        /// The Time.time at which each entity's windup was last cut, read by WasCutSince. It is
        /// cleared only when the entity is returned, so an old cut time still answers for a later
        /// "since".
        /// </summary>
        readonly Dictionary<int, float> _cutAt = new Dictionary<int, float>();
        readonly Dictionary<int, Sustained> _sustained = new Dictionary<int, Sustained>();
        /// <summary>
        /// Shared scratch list of keys for the three ageing passes. Each pass clears it before and
        /// after use, so the passes must never run nested.
        /// </summary>
        readonly List<int> _ageing = new List<int>();

        /// <summary>
        /// How long a creature remains POSED like its interruption, in seconds.
        /// </summary>
        public const float InterruptedSeconds = 0.8f;

        /// <summary>
        /// An interruption pose. SecondsAgo counts up from zero until it reaches
        /// InterruptedSeconds.
        /// </summary>
        struct Interruption
        {
            public EntitySpecial Special;
            public float SecondsAgo;
        }

        /// <summary>
        /// A special held in its pose after its windup ran out. Armed has the same meaning as on
        /// WindUp and is carried over from the windup.
        /// </summary>
        struct Sustained
        {
            public float SecondsLeft;
            public float TotalSeconds;
            public EntitySpecial Special;
            public float Reach;
            public bool Armed;
        }

        struct WindUp
        {
            public float SecondsLeft;
            public float TotalSeconds;
            public EntitySpecial Special;
            public float Reach;
            public int Target;

            /// <summary>
            /// Whether the server has yet been heard to say this windup is NOT stunned.
            ///
            /// A windup only counts as broken by a stun once it has been seen without one; one
            /// that arrives already stunned is not read as cancelled.
            /// </summary>
            public bool Armed;
        }

        /// <summary>Spawn, reconcile and tear down, against the client's current placements.</summary>
        void LateUpdate()
        {
            // Unity's overloaded null check, so a destroyed SimRunner counts as no client.
            WorldClient client = _runner != null ? _runner.ActiveClient : null;

            // Polled before the session is checked, so the table follows the client even while
            // nothing is drawn.
            Table.Poll(client, Time.deltaTime);

            // No session — signed out, previewing a model, or simply nothing running yet.
            // Whatever was standing here belonged to somewhere else now, so take all of it
            // off the floor rather than leaving a knight or a kobold standing in the menu.
            if (client == null || !client.IsReady)
            {
                // The pooled copies stay alive, so a session that starts again reuses them.
                ReturnAll();
                return;
            }

            // Done before the loop so that ApplyFlash and PoseSpecial below read this frame's
            // windups rather than last frame's.
            StepWindUps(client, Time.deltaTime);

            foreach (int entityId in Table.Ids)
            {
                // An id that cannot be read is skipped here. If it has a live copy, ReturnDeparted
                // below will return that copy.
                if (!Table.TryGet(entityId, out EntityTable.Known known)) { continue; }

                if (!_live.TryGetValue(entityId, out GameObject avatar))
                {
                    // A borrowed copy comes back switched off. It stays off until the render state
                    // gives it a position, so it never appears for a frame at the origin.
                    avatar = Borrow(in known);
                    _live.Add(entityId, avatar);

                    DamageTint tint = new DamageTint();
                    tint.Bind(avatar);
                    _tints[entityId] = tint;
                }

                // Without a render state the avatar keeps its last pose. Animation, lid and
                // strikes are driven only for a placed avatar.
                if (client.TryGetEntityRenderState(entityId, out System.Numerics.Vector3 position, out float yaw))
                {
                    avatar.transform.SetPositionAndRotation(
                        position.ToUnity(),
                        Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f));

                    if (!avatar.activeSelf) { avatar.SetActive(true); }

                    Animate(avatar, position, Time.deltaTime);
                    PoseSpecial(entityId, avatar);

                    ShowLid(client, entityId, avatar, in known);
                    PlayStrikes(entityId, avatar);
                }

                // Dressed every frame, like the position above: an avatar built before its
                // definition arrived can start as a cube and dress itself in place once the
                // definition does, which a one-shot build could never do.
                Avatars.DressEntity(client, avatar, in known);

                DressStation(client, avatar, entityId);

                // Done after the windup step, so a windup that ended this frame does not tint its
                // entity.
                ApplyFlash(entityId);
            }

            // Done after the loop, so an entity that left the table this frame goes back to the
            // pool in the same frame.
            ReturnDeparted();

            FaceBillboards();
        }

        /// <summary>
        /// Stands every nameplate upright and facing the camera.
        ///
        /// Only yaw is used — a nameplate that also tipped to the camera would lean under the
        /// ortho view, and "Quest Giver" is easier to read square than slanted. The forward
        /// direction is flattened first so climbing above or below a creature does not make its
        /// name look away.
        /// </summary>
        void FaceBillboards()
        {
            Camera camera = Camera.main;
            if (camera == null || _billboards.Count == 0) { return; }

            Vector3 forward = camera.transform.forward;
            forward.y = 0f;
            // With the camera looking straight up or down, the flattened forward is close to zero
            // and has no usable direction. The nameplates keep their last rotation instead.
            if (forward.sqrMagnitude < 1e-6f) { return; }

            Quaternion toCamera = Quaternion.LookRotation(forward.normalized, Vector3.up);

            // The loop runs backwards because destroyed nameplates are removed from the list as it
            // goes.
            for (int i = _billboards.Count - 1; i >= 0; i--)
            {
                Transform billboard = _billboards[i];
                if (billboard == null) { _billboards.RemoveAt(i); continue; }
                if (!billboard.gameObject.activeInHierarchy) { continue; }
                billboard.rotation = toCamera;
            }
        }

        /// <summary>
        /// The hinged lid, on anything whose definition can be opened.
        ///
        /// Read every frame rather than offered once at spawn: OPENED is per player and
        /// per place, and has to flip back down again — the creature is already standing
        /// here when the action that will close it finishes.
        /// </summary>
        static void ShowLid(WorldClient client, int entityId, GameObject avatar, in EntityTable.Known known)
        {
            if (known.Def == null || !known.Def.Offers(InteractionOption.Open)) { return; }

            ChestLid lid = ChestLid.Attach(avatar);
            if (lid != null) { lid.Show(client.IsEntityOpenedForLocal(entityId)); }
        }

        /// <summary>
        /// The work tools on the station's benches, and whatever this one copy of it is filled with.
        ///
        /// Gated on being drawn because the fill is NOT per player: it is the one shared copy a
        /// villager keeps gathering into. A copy that is pooled off never claims the reading, and
        /// ShowFill is only ever called on one that someone can see.
        /// </summary>
        private void DressStation(WorldClient client, GameObject avatar, int entityId)
        {
            // Attaching on a creature's prefab and waking it for every creature alive.
            // Deactivated copies get it on the frame they are shown, which is the one that matters.
            if (avatar == null || !avatar.activeInHierarchy) { return; }

            // Read before the active check below can bail out.
            StationKit kit = Table.KitOf(entityId);
            bool filled = Table.TryGetFill(entityId, out int held, out int wanted);

            // Undressed and unfilled has never looked different, so the component is only attached
            // once there is something to put on it.
            if (kit.IsDefault && !filled && avatar.GetComponent<StationDressing>() == null) { return; }

            StationDressing dressing = StationDressing.Attach(avatar);
            if (dressing == null) { return; }

            dressing.Apply(client, in kit);
            if (filled) { dressing.ShowFill(held); }
        }

        /// <summary>This renderer's own feed, so the view and its data are one unit.</summary>
        public EntityTable Table { get; } = new EntityTable();

        /// <summary>
        /// Drive whatever locomotion the creature's definition asked for.
        ///
        /// Only ever called for a copy that is up — the caller checks <c>activeInHierarchy</c>
        /// first — because this attaches to the prefab itself.
        /// </summary>
        static void Animate(GameObject avatar, System.Numerics.Vector3 position, float dt)
        {
            if (avatar == null || !avatar.activeInHierarchy) { return; }

            AvatarAnimator animator = AvatarAnimator.Attach(avatar);
            if (animator != null) { animator.Apply(position, dt); }
        }

        /// <summary>
        /// Play whatever the server has seen the creature do with its weapon.
        ///
        /// Reads the record rather than the event stream, for the reason the record exists: a
        /// consumer reads what IS rather than relying on having seen every change. Two swings can
        /// fall between two frames and the older one be gone — the count makes that visible, and
        /// only the latest is played.
        /// </summary>
        private void PlayStrikes(int entityId, GameObject avatar)
        {
            // No strike record leaves the played count unchanged. A record that comes back with
            // the same count is therefore not replayed.
            if (avatar == null || !Table.TryGetStrike(entityId, out EntityTable.Strike strike)) { return; }

            _playedStrikes.TryGetValue(entityId, out int played);
            // The count is compared for inequality, not order. A reset count that drops below the
            // played one still plays a single swing.
            if (played == strike.Count) { return; }

            AvatarAnimator animator = avatar.GetComponent<AvatarAnimator>();
            if (animator != null) { animator.Swing(strike.Animation); }

            _playedStrikes[entityId] = strike.Count;
        }

        /// <summary>
        /// Put a creature into whatever posed sustained special it is standing in, or take it out
        /// of one which has ended.
        /// </summary>
        void PoseSpecial(int entityId, GameObject avatar)
        {
            if (avatar == null) { return; }
            AvatarAnimator animator = avatar.GetComponent<AvatarAnimator>();
            if (animator == null) { return; }

            animator.Special(TryGetSustained(entityId, out EntitySpecial special, out _, out _, out _)
                ? special
                : EntitySpecial.None);
        }

        /// <summary>Tint one entity for a fresh hit, or for a windup it is gathering.</summary>
        void ApplyFlash(int entityId)
        {
            if (!_tints.TryGetValue(entityId, out DamageTint tint)) { return; }

            bool hurt = Table.TryGetHit(entityId, out _, out float hitAge);
            // 0.35 s is how long a hit takes precedence. After that, a windup tint can show even
            // though the hit is still on record.
            if (hurt && hitAge < 0.35f)
            {
                tint.Fade(hitAge);
                return;
            }

            // A fresh hit wins over a windup: it is the more important thing to say about the
            // frame it lands on, and both are gone within the second.
            if (TryGetWindUp(entityId, out float progress, out EntitySpecial special, out _))
            {
                tint.Set(progress, TintFor(special));
                return;
            }

            // An infinite age fades the tint out completely.
            tint.Fade(hurt ? hitAge : float.PositiveInfinity);
        }

        /// <summary>The weight glint of a creature gathering itself, per special.</summary>
        static Color TintFor(EntitySpecial special) =>
            special == EntitySpecial.Taunt ? DamageTint.Taunt : DamageTint.WindUp;

        /// <summary>
        /// Take on the windups this frame reported, and age the ones already showing.
        ///
        /// A windup is dropped the frame it runs out, is stunned out of, or is evaded, so a
        /// creature which stops winding up visibly stops rather than being stuck mid-flourish.
        /// </summary>
        void StepWindUps(WorldClient client, float deltaSeconds)
        {
            while (client.TryDequeueEntitySwing(out EntitySwingMessage s))
            {
                // Ticks converted at 20 per second, for example 30 ticks gives 1.5 s.
                float secondsLeft = s.WindUpTicks / (float)SimConstants.TickRate;

                // A swing with no windup time is how the server signals a cut. It is recorded even
                // if nothing was showing, so that WasCutSince still answers.
                if (secondsLeft <= 0f)
                {
                    // No windup left: the server has cut this one short. Whatever was showing is
                    // stood down into an interruption pose.
                    _cutAt[s.EntityId] = Time.time;

                    if (_windUps.TryGetValue(s.EntityId, out WindUp showing))
                    {
                        _windUps.Remove(s.EntityId);
                        // A windup that is showing takes priority over a sustained pose. An entity
                        // only ever has one of the two.
                        _interrupted[s.EntityId] = new Interruption { Special = showing.Special };
                    }
                    else if (_sustained.TryGetValue(s.EntityId, out Sustained sustaining))
                    {
                        _sustained.Remove(s.EntityId);
                        _interrupted[s.EntityId] = new Interruption { Special = sustaining.Special };
                    }
                    continue;
                }

                // The two kinds of track are never shown together: the record carries one track per
                // creature, so the one arriving now is the one being performed.
                _sustained.Remove(s.EntityId);

                _windUps[s.EntityId] = new WindUp
                {
                    SecondsLeft = secondsLeft,
                    TotalSeconds = secondsLeft,
                    Special = (EntitySpecial)s.Special,
                    Reach = s.Reach,
                    Target = s.Target,
                    // Already stunned when it arrives does not count as a cancel until the windup
                    // has been seen without a stun.
                    Armed = !client.IsEntityStunned(s.EntityId),
                };
                // And one being gathered again is no longer interrupted.
                _interrupted.Remove(s.EntityId);
            }

            // The interruptions are aged before this frame's breaks are added, so a fresh
            // interruption starts at zero seconds.
            AgeInterruptions(deltaSeconds);
            // Sustained poses are aged before the windups finish. A pose created below is
            // therefore not aged in the same frame it was made.
            AgeSustained(client, deltaSeconds);

            if (_windUps.Count == 0) { return; }

            _ageing.Clear();
            _ageing.AddRange(_windUps.Keys);

            for (int i = 0; i < _ageing.Count; i++)
            {
                int entityId = _ageing[i];
                WindUp wound = _windUps[entityId];
                wound.SecondsLeft -= deltaSeconds;

                bool stunned = client.IsEntityStunned(entityId);
                if (!stunned) { wound.Armed = true; }

                bool evaded = client.IsEntityEvading(entityId);

                // Stunned out of a windup that still had time left on it.
                bool broke = !evaded && wound.SecondsLeft > 0f && wound.Armed && stunned;

                if (wound.SecondsLeft <= 0f || broke || evaded)
                {
                    _windUps.Remove(entityId);

                    if (broke)
                    {
                        _interrupted[entityId] = new Interruption { Special = wound.Special };
                    }
                    else if (!evaded)
                    {
                        // Ran to its end: a special that sustains holds its pose for its own length.
                        float remaining = EntitySpecials.SustainTicks(wound.Special) * SimConstants.TickDelta;

                        if (remaining > 0f)
                        {
                            _sustained[entityId] = new Sustained
                            {
                                SecondsLeft = remaining + wound.SecondsLeft,
                                TotalSeconds = remaining,
                                Special = wound.Special,
                                Reach = wound.Reach,
                                Armed = wound.Armed,
                            };
                        }
                    }
                }
                else
                {
                    _windUps[entityId] = wound;
                }
            }

            _ageing.Clear();
        }

        /// <summary>
        /// Age the posed sustained specials, and drop the ones that have ended, been evaded, or
        /// been stunned out of.
        /// </summary>
        void AgeSustained(WorldClient client, float deltaSeconds)
        {
            if (_sustained.Count == 0) { return; }

            _ageing.Clear();
            _ageing.AddRange(_sustained.Keys);

            for (int i = 0; i < _ageing.Count; i++)
            {
                int entityId = _ageing[i];
                Sustained posed = _sustained[entityId];
                posed.SecondsLeft -= deltaSeconds;

                bool stunned = client.IsEntityStunned(entityId);
                if (!stunned) { posed.Armed = true; }

                bool evaded = client.IsEntityEvading(entityId);

                // Knocked off the posture mid-hold.
                bool broke = !evaded && posed.SecondsLeft > 0f && posed.Armed && stunned;

                if (posed.SecondsLeft <= 0f || broke || evaded)
                {
                    _sustained.Remove(entityId);

                    if (broke)
                    {
                        _interrupted[entityId] = new Interruption { Special = posed.Special };
                    }
                    continue;
                }

                _sustained[entityId] = posed;
            }

            _ageing.Clear();
        }

        /// <summary>
        /// Let the interruptions run out, so a creature that had its stance knocked away comes
        /// back upright after <see cref="InterruptedSeconds"/>.
        /// </summary>
        void AgeInterruptions(float deltaSeconds)
        {
            if (_interrupted.Count == 0) { return; }

            _ageing.Clear();
            _ageing.AddRange(_interrupted.Keys);

            for (int i = 0; i < _ageing.Count; i++)
            {
                int entityId = _ageing[i];
                Interruption interruption = _interrupted[entityId];
                interruption.SecondsAgo += deltaSeconds;

                // With InterruptedSeconds at 0.8, a pose lasts about 0.8 s no matter the frame
                // rate, give or take one frame.
                if (interruption.SecondsAgo >= InterruptedSeconds)
                {
                    _interrupted.Remove(entityId);
                }
                else
                {
                    _interrupted[entityId] = interruption;
                }
            }

            _ageing.Clear();
        }

        /// <summary>
        /// The pool key is the numeric defId, not the def key. A definition that arrives later
        /// therefore lands in the same pool as copies made without it.
        /// </summary>
        static string PoolKey(in EntityTable.Known known) =>
            known.DefId.ToString(CultureInfo.InvariantCulture);

        /// <summary>An avatar for this entity, from the pool if one of this definition is spare.</summary>
        GameObject Borrow(in EntityTable.Known known)
        {
            string key = PoolKey(in known);

            if (_pool.TryGetValue(key, out Queue<GameObject> spare) && spare.Count > 0)
            {
                // A reused copy keeps the name and nameplate of the entity it was built for. Its
                // nameplate is already in _billboards.
                GameObject reused = spare.Dequeue();
                _borrowedFrom[known.EntityId] = key;
                return reused;
            }

            GameObject avatar = Avatars.CreateEntity(in known, out Transform billboard);
            if (billboard != null) { _billboards.Add(billboard); }
            // The name is only a label in the hierarchy, and it is not updated when the copy is
            // reused.
            avatar.name = known.Def != null ? $"Entity_{known.Def.Key}_{known.EntityId}" : $"Entity_unknown{known.DefId}_{known.EntityId}";
            avatar.transform.SetParent(_root, false);
            // Down while borrowed: a copy sitting in the pool must not render or collide.
            // It is switched on again on the first frame it has somewhere to stand.
            avatar.SetActive(false);

            // Recorded so that Return puts the copy back into this same pool.
            _borrowedFrom[known.EntityId] = key;
            return avatar;
        }

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _root = new GameObject("Entities").transform;
            _root.SetParent(transform, false);
        }

        SimRunner? _runner;
        Transform? _root;

        /// <summary>The body standing in for an entity, if it is in view.</summary>
        public bool TryGetBody(int entityId, out Transform? body)
        {
            if (_live.TryGetValue(entityId, out GameObject existing) && existing != null)
            {
                body = existing.transform;
                return true;
            }

            body = null;
            return false;
        }

        /// <summary>How far a creature has got through its windup, 0 just begun to 1 about to swing.</summary>
        public bool TryGetWindUp(int entityId, out float progress, out EntitySpecial special, out float reach)
        {
            return TryGetWindUp(entityId, out progress, out special, out reach, out _);
        }

        /// <summary>
        /// <see cref="TryGetWindUp(int, out float, out EntitySpecial, out float)"/>, plus how long
        /// is left of the windup, so a tell can be kept up for exactly as long as it shows.
        /// </summary>
        public bool TryGetWindUp(
            int entityId, out float progress, out EntitySpecial special, out float reach, out float secondsLeft)
        {
            // The TotalSeconds check keeps the division away from zero.
            if (_windUps.TryGetValue(entityId, out WindUp wound) && wound.TotalSeconds > 0f)
            {
                progress = Mathf.Clamp01(1f - wound.SecondsLeft / wound.TotalSeconds);
                special = wound.Special;
                reach = wound.Reach;
                secondsLeft = Mathf.Max(0f, wound.SecondsLeft);
                return true;
            }

            progress = 0f;
            special = EntitySpecial.None;
            reach = 0f;
            secondsLeft = 0f;
            return false;
        }

        /// <summary>The posed sustained special a creature is standing in, if any, and how much of it is left.</summary>
        public bool TryGetSustained(int entityId, out EntitySpecial special, out float reach, out float secondsLeft, out float totalSeconds)
        {
            if (_sustained.TryGetValue(entityId, out Sustained posed) && posed.TotalSeconds > 0f)
            {
                special = posed.Special;
                reach = posed.Reach;
                secondsLeft = Mathf.Max(0f, posed.SecondsLeft);
                totalSeconds = posed.TotalSeconds;
                return true;
            }

            special = EntitySpecial.None;
            reach = 0f;
            secondsLeft = 0f;
            totalSeconds = 0f;
            return false;
        }

        /// <summary>Who a creature is holding the windup on, for the readied feet they square round to it.</summary>
        public bool TryGetWindUpTarget(int entityId, out int characterId)
        {
            // A target of zero means there is no target.
            if (_windUps.TryGetValue(entityId, out WindUp wound) && wound.Target != 0)
            {
                characterId = wound.Target;
                return true;
            }

            characterId = 0;
            return false;
        }

        /// <summary>Whether this creature's windup was last cut at or after the given moment.</summary>
        public bool WasCutSince(int entityId, float since)
        {
            return _cutAt.TryGetValue(entityId, out float at) && at >= since;
        }

        /// <summary>
        /// Whether this creature is currently showing an interruption, which special was cut, and
        /// how long ago.
        /// </summary>
        public bool TryGetInterrupted(int entityId, out EntitySpecial special, out float secondsAgo)
        {
            if (_interrupted.TryGetValue(entityId, out Interruption interrupted))
            {
                special = interrupted.Special;
                secondsAgo = interrupted.SecondsAgo;
                return true;
            }

            special = EntitySpecial.None;
            secondsAgo = 0f;
            return false;
        }

        /// <summary>
        /// Back onto the shelf every row that has gone.
        ///
        /// Off the floor and on it again rather than destroyed: despawn, death, a newer
        /// placement update and a place change are all one event here, and destroying them
        /// instead would be paying to discard exactly the objects this is for.
        /// </summary>
        void ReturnDeparted()
        {
            _stale.Clear();

            foreach (KeyValuePair<int, GameObject> pair in _live)
            {
                // A row leaves when the table no longer knows the entity, whatever the reason it
                // left.
                if (!Table.TryGet(pair.Key, out _)) { _stale.Add(pair.Key); }
            }

            for (int i = 0; i < _stale.Count; i++) { Return(_stale[i]); }
        }

        /// <summary>The same, for when there is no active session any more.</summary>
        void ReturnAll()
        {
            if (_live.Count == 0) { return; }

            _stale.Clear();
            // The ids are copied first, because Return removes entries from _live.
            foreach (KeyValuePair<int, GameObject> pair in _live) { _stale.Add(pair.Key); }
            for (int i = 0; i < _stale.Count; i++) { Return(_stale[i]); }
        }

        /// <summary>Take one entity off the floor and put its copy on the shelf.</summary>
        void Return(int entityId)
        {
            if (!_live.TryGetValue(entityId, out GameObject avatar)) { return; }

            if (_tints.TryGetValue(entityId, out DamageTint tint))
            {
                // Reset to no tint, so a copy that comes back from the pool does not carry an old
                // flash.
                tint.Set(0f);
                _tints.Remove(entityId);
            }

            _windUps.Remove(entityId);
            _sustained.Remove(entityId);
            _cutAt.Remove(entityId);
            _interrupted.Remove(entityId);
            _playedStrikes.Remove(entityId);

            // Wiped down before it goes back up, so this entity's work does not hang off
            // whatever body takes its place, and so it goes back on the shelf at rest.
            if (avatar != null)
            {
                AvatarAnimator animator = avatar.GetComponent<AvatarAnimator>();
                if (animator != null) { animator.Forget(); }

                StationDressing dressing = avatar.GetComponent<StationDressing>();
                if (dressing != null) { dressing.Reset(); }

                ChestLid lid = avatar.GetComponent<ChestLid>();
                if (lid != null) { lid.Forget(); }
            }

            _live.Remove(entityId);
            // A copy with no recorded source goes into the pool under the empty key. No PoolKey
            // produces that key, so Borrow never hands that copy out.
            if (!_borrowedFrom.TryGetValue(entityId, out string key)) { key = string.Empty; }
            _borrowedFrom.Remove(entityId);

            // A copy that was destroyed outside this class is simply dropped here, and its
            // bookkeeping has already been cleared above.
            if (avatar == null) { return; }

            // Switched off before it is queued, so nothing in the pool renders or collides.
            avatar.SetActive(false);

            if (!_pool.TryGetValue(key, out Queue<GameObject> spare))
            {
                spare = new Queue<GameObject>();
                _pool.Add(key, spare);
            }
            spare.Enqueue(avatar);
        }
    }
}
