/*
 * A debug overlay, toggled by F3, that shows each creature's combat numbers in two places.
 * LateUpdate draws rings and lines in world space, but only while this client is attached to a
 * host it runs itself. OnGUI rebuilds a text panel into _lines through Build and then paints it.
 * Build describes the player, then up to eight nearest creatures taken from the local host, or
 * only the name, health and distance the client has received when no local host exists. The Hud,
 * Table and Worn helpers look up sibling components on first use and cache them.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Draws where a creature's combat numbers are. F3.
    ///
    /// Rings on the ground: reach (red while it is engaged), the full leash
    /// around home, aggro and hearing. On screen, one block per creature:
    ///
    ///     #17 Skeleton: hp 37/40  4.20m away
    ///        attack: dmg 2-4  reach 2.7m (too far)  swing 27t
    ///        idle (not provoked)  leash 0.00m of 26.41m
    ///
    /// WHERE THESE NUMBERS ARE
    ///
    /// Aggro, the swing, the grudge and the engaged character are in
    /// <c>SimRunner.LocalHost.Entities</c>, which only a host you started
    /// yourself owns. Against a remote server the panel says so, and lists
    /// only what the wire carries — name, health and distance — from
    /// <c>ActiveClient</c>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatDebug : MonoBehaviour
    {
        /// <summary>
        /// Panel sizes are in GUI pixels. The panel's height follows its line count, so only the
        /// width is fixed.
        /// </summary>
        private const float PanelWidth = 460f;
        private const float LineHeight = 17f;
        private const float ScreenMargin = 12f;
        /// <summary>
        /// Caps how many creatures get a block of text. The rest are summarised as a count on one
        /// line.
        /// </summary>
        private const int MaxListed = 8;
        /// <summary>
        /// Each ring is made of this many straight segments, each spanning 2π/28 radians (about
        /// 12.9°).
        /// </summary>
        private const int RingSegments = 28;

        /// <summary>
        /// These lists are reused on every call so that drawing each frame does not allocate new
        /// ones. _ids is filled by CopyIds and is shared by LateUpdate and Build.
        /// </summary>
        private readonly List<int> _ids = new List<int>();
        private readonly List<string> _lines = new List<string>();
        private readonly List<Watched> _watched = new List<Watched>();

        private SimRunner _runner;
        private CombatHud _hud;
        private EntityRenderer _renderer;
        private EquipmentPanel _equipment;
        private GUIStyle _style;
        private Texture2D _panelBack;

        /// <summary>
        /// Starts closed. Only the F3 handler in Update changes it, and other code can only read
        /// it.
        /// </summary>
        public bool IsOpen { get; private set; }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void Update()
        {
            // F3 is ignored while a text field, chat or dialogue owns the keyboard, so the panel
            // cannot toggle underneath them.
            if (GameHud.IsCapturingInput || ChatPanel.IsTyping || DialoguePanel.IsOpen)
                return;

            if (Input.GetKeyDown(KeyCode.F3))
                IsOpen = !IsOpen;
        }

        private void OnGUI()
        {
            if (!IsOpen)
                return;

            // GUI.skin can only be read inside OnGUI, so the style is created here on the first
            // draw and not in Awake. Build runs on every OnGUI event, so the text always matches
            // the current state.
            EnsureStyle();
            Build();

            // Height is lines × 17 plus a 12 px margin. For example, 10 lines give 182 px, and on
            // a 1920 px wide screen the box's left edge sits at 1920 − 460 − 12 = 1448.
            float height = _lines.Count * LineHeight + ScreenMargin;
            Rect box = new Rect(Screen.width - PanelWidth - ScreenMargin, ScreenMargin, PanelWidth, height);
            GUI.DrawTexture(box, _panelBack);

            for (int i = 0; i < _lines.Count; i++)
            {
                // Each label is inset 6 px from the box edge and stepped down by one LineHeight
                // per line.
                GUI.Label(
                    new Rect(box.x + 6f, box.y + 6f + i * LineHeight, PanelWidth - 12f, LineHeight),
                    _lines[i],
                    _style);
            }
        }

        private void LateUpdate()
        {
            if (!IsOpen)
                return;

            WorldHost host = _runner != null ? _runner.LocalHost : null;
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            // World drawing needs the authoritative entities, so nothing is drawn against a remote
            // server or before the client is ready. The text panel still reports that case.
            if (host == null || client == null || !client.IsReady)
                return;

            // From the authority: every attackable entity the local host owns.
            host.Entities.CopyIds(_ids);
            for (int i = 0; i < _ids.Count; i++)
            {
                // Creatures that cannot be attacked get no rings. They still appear in the text
                // panel.
                if (!host.Entities.TryGet(_ids[i], out Entity entity) || !entity.IsAttackable)
                    continue;

                AttackProfile profile = CombatRules.EnemyProfileFor(entity.Def.Combat);
                Vector3 at = entity.State.Position.ToUnity();
                // Reach is computed from both the creature's body and the player's body. The ring
                // shows the distance at which a swing connects, not the raw authored range.
                float reach = CombatRules.ReachBetween(profile.Range, entity.Def.Body, BodySize.Player);

                // The reach ring turns solid red while the creature is engaged, and is a faint
                // orange otherwise.
                Ring(at, reach, entity.IsEngaged ? Color.red : new Color(1f, 0.5f, 0f, 0.5f));

                float leash = CombatRules.LeashRangeFor(entity.Def.Combat);
                // The leash ring is centred on the creature's home, not on where it stands now.
                // This shows how far it may chase before it gives up.
                Ring(entity.Home.ToUnity(), leash, new Color(0.4f, 0.7f, 1f, 0.4f));

                // Its own aggro: bright while it is inside its leash and
                // watching, dim while it is outside it.
                if (entity.Def.Combat.AggroRange > 0f)
                {
                    // Distance from home is measured in the XZ plane only, so height differences
                    // do not count. A creature exactly at the leash radius still counts as
                    // watching. AppendAggro uses the same test.
                    bool watching = Vector2.Distance(
                        new Vector2(entity.State.Position.X, entity.State.Position.Z),
                        new Vector2(entity.Home.X, entity.Home.Z)) <= leash;

                    Ring(
                        at,
                        CombatRules.ReachBetween(
                            entity.Def.Combat.AggroRange,
                            entity.Def.Body,
                            BodySize.Player),
                        watching ? new Color(1f, 0.45f, 0f, 0.55f) : new Color(0.35f, 0.25f, 0.15f, 0.4f));
                }

                // Hearing in purple, and a line to the noise it is going to look at.
                if (entity.Def.Combat.HearingRange > 0f)
                    Ring(at, entity.Def.Combat.HearingRange, new Color(0.7f, 0.4f, 1f, 0.35f));

                // The purple line runs 0.5 m above the ground from the creature to the point it
                // heard, and is drawn only while it is investigating.
                if (entity.IsInvestigating)
                    Debug.DrawLine(at + Vector3.up * 0.5f, entity.HeardAt.ToUnity() + Vector3.up * 0.5f,
                        new Color(0.7f, 0.4f, 1f, 1f), 0f, false);

                // An engaged creature with Engaged == 0 has no attacker to point at. Otherwise a
                // red line is drawn to that character, but only if the world can still find its
                // position.
                if (entity.IsEngaged && entity.Engaged != 0 &&
                    host.World.TryGetPosition(entity.Engaged, out System.Numerics.Vector3 who))
                {
                    // A duration of 0 makes each line last a single frame, so LateUpdate must
                    // redraw everything every frame while the panel is open.
                    Debug.DrawLine(at + Vector3.up * 0.5f, who.ToUnity() + Vector3.up * 0.5f, Color.red, 0f, false);
                }
            }
        }

        private void Build()
        {
            // Both lists are cleared before rebuilding, so repeated OnGUI events within one frame
            // do not pile up duplicate lines.
            _lines.Clear();
            _watched.Clear();

            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            WorldHost host = _runner != null ? _runner.LocalHost : null;

            _lines.Add("── Combat debug (F3) ──");

            if (client == null || !client.IsReady)
            {
                _lines.Add("Not in a world.");
                return;
            }

            // Without a CombatHud there is no combat state. Health then prints as -1 and the
            // target as "nobody".
            CombatState state = Hud() != null ? Hud().Combat : null;
            Vector3 me = client.PredictedState.Position.ToUnity();

            // The player's attack profile combines worn gear, the client's items and the skill
            // book. Any of these may be missing.
            AttackProfile own = CombatRules.ProfileFor(
                Worn()?.Worn, client.Items,
                SkillsPanel.Instance != null ? SkillsPanel.Instance.Book?.Own : null);
            // Swing time is printed in ticks and in seconds (ticks ÷ TickRate). For example, 27
            // ticks at a rate of 30 per second prints 0.9s.
            _lines.Add(
                $"You: hp {(state != null ? state.Health : -1)}  " +
                $"ad {own.AttackDamage}  dmg {ProfileRange(in own)}  reach {own.Range:0.##}m  " +
                $"swing {own.SwingTicks}t ({own.SwingTicks / (float)SimConstants.TickRate:0.##}s)");
            _lines.Add($"     at ({me.x:0.#}, {me.y:0.#}, {me.z:0.#})   " +
                       $"fighting: {(state != null && state.IsFighting ? state.Target.Id.ToString() : "nobody")}");

            // No local host means a remote server. Only the client-side entity table is listed,
            // and the method returns before touching host.
            if (host == null)
            {
                _lines.Add(string.Empty);
                _lines.Add("Remote Server mode: a creature's aggro, swing timer and leash");
                _lines.Add("never reach the wire, so this client cannot see them.");
                _lines.Add("Switch SimRunner's Network Mode to In-Process Host to watch them.");
                AppendClientSideEntities(client);
                return;
            }

            _lines.Add(string.Empty);
            _lines.Add($"World: {host.Entities.Count} entities, tick {host.World.Tick}");

            host.Entities.CopyIds(_ids);
            if (_ids.Count == 0)
            {
                // No entities at all usually means the baked definitions are stale.
                _lines.Add(string.Empty);
                _lines.Add("No entities at all. Every spawner named a definition this build");
                _lines.Add("does not have, which is what a stale defs.server looks like.");
                _lines.Add("Run Glimgoria > Bake Content and restart Play mode.");
                return;
            }

            // Nearest first: the creatures close enough to matter are the ones
            // this panel exists to explain.
            for (int i = 0; i < _ids.Count; i++)
            {
                if (!host.Entities.TryGet(_ids[i], out Entity entity))
                    continue;

                // Non-attackable entities are ranked here as well. AppendEntity gives them a short
                // block of their own.
                _watched.Add(new Watched
                {
                    Id = entity.Id,
                    Distance = Vector3.Distance(me, entity.State.Position.ToUnity()),
                });
            }

            // Sorting ascending puts the nearest creature first. The cut at MaxListed then keeps
            // the closest ones.
            _watched.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            int listed = Mathf.Min(_watched.Count, MaxListed);
            for (int i = 0; i < listed; i++)
            {
                // The creature is looked up again by id. An id that no longer resolves is skipped,
                // and the "further away" count still includes it.
                if (!host.Entities.TryGet(_watched[i].Id, out Entity entity))
                    continue;

                AppendEntity(entity, _watched[i].Distance, me);
            }

            if (_watched.Count > listed)
                _lines.Add($"... and {_watched.Count - listed} further away");
        }

        private void AppendEntity(Entity entity, float distance, Vector3 me)
        {
            _lines.Add(string.Empty);
            // If the definition is missing or its display name is empty, the name falls back to
            // the definition id.
            string name = entity.Def != null && entity.Def.DisplayName.Length > 0
                ? entity.Def.DisplayName
                : $"def {entity.DefId}";

            if (!entity.IsAttackable)
            {
                _lines.Add($"#{entity.Id} {name}: cannot be attacked  ({distance:0.#}m away)");
                _lines.Add("   Tick Attackable on its definition asset, then re-bake.");
                return;
            }

            AttackProfile profile = CombatRules.EnemyProfileFor(entity.Def.Combat);
            float reach = CombatRules.ReachBetween(profile.Range, entity.Def.Body, BodySize.Player);
            // The 3D distance to the player is compared against body-adjusted reach, and sitting
            // exactly at reach counts as in reach.
            bool inReach = distance <= reach;

            _lines.Add($"#{entity.Id} {name}: hp {entity.Health}/{entity.MaxHealth}  " +
                       $"{distance:0.##}m away");
            _lines.Add($"   attack: dmg {DamageRange(entity.Def.Combat)}  " +
                       $"reach {reach:0.##}m ({(inReach ? "IN REACH" : "too far")})  " +
                       $"swing {profile.SwingTicks}t");

            // A creature with no damage never hits, whatever else is set.
            bool standsGround = entity.Def.Combat.StandsGround;
            // MaxDamage at or below zero gets a warning line. StandsGround only changes which
            // wording is shown.
            if (entity.Def.Combat.MaxDamage <= 0)
            {
                _lines.Add(standsGround
                    ? "   DAMAGE IS 0 — it will neither chase nor hit. Set Damage on its asset."
                    : "   DAMAGE IS 0 — it will chase but never hit. Set Damage on its asset.");
            }

            float leash = CombatRules.LeashRangeFor(entity.Def.Combat);
            float fromHome = Vector2.Distance(
                new Vector2(entity.State.Position.X, entity.State.Position.Z),
                new Vector2(entity.Home.X, entity.Home.Z));

            // The grudge line shows how many ticks the creature stays engaged. A positive
            // SwingTicks means a swing is planted and counting down, and zero or below shows as
            // ready.
            if (entity.IsEngaged)
            {
                string who = entity.Engaged != 0
                    ? $"character {entity.Engaged}"
                    : "nobody (a blow with no attacker)";
                _lines.Add($"   AGGRO on {who}  " +
                           $"grudge {entity.EngagedTicks}t  " +
                           $"swing {(entity.SwingTicks > 0 ? $"{entity.SwingTicks}t (PLANTED)" : "ready")}");

                // The provocation and the bleed are separate grudges with
                // separate holders, so they get separate lines.
                if (entity.IsProvoked)
                {
                    _lines.Add($"   PROVOKED by character {entity.ProvokedBy} for " +
                               $"{entity.ProvokedTicks}t — nobody else's blows move it, and its " +
                               "blows on them are halved.");
                }

                if (entity.IsBleeding)
                {
                    _lines.Add($"   BLEEDING for character {entity.BleedBy}: {entity.BleedDamage} " +
                               $"over the bleed, {entity.BleedTicks}t left — each pulse turns it on them.");
                }

                if (standsGround)
                {
                    _lines.Add("   STANDS GROUND — authored never to chase. It will swing if you step " +
                               "into its reach. (Leash cannot apply.)");
                }
                else
                {
                    // "OVER" appears only when the distance from home strictly exceeds the leash.
                    // For example, 26.50 m of 26.41 m is over, while 26.41 m of 26.41 m is not.
                    _lines.Add($"   leash {fromHome:0.##}m of {leash:0.##}m" +
                               (fromHome > leash ? "  — OVER, giving up" : string.Empty));
                }
            }
            else
            {
                // A creature that stands its ground shows no leash figure at all, because it never
                // chases.
                if (standsGround)
                    _lines.Add("   idle (not provoked)  stands its ground when hit");
                else
                    _lines.Add($"   idle (not provoked)  leash {fromHome:0.##}m of {leash:0.##}m");
            }

            // The aggro line is added after the engaged or idle lines and reuses the same distance
            // from home and the same leash, so the two sections cannot disagree.
            AppendAggro(entity, distance, fromHome, leash);

            // Hearing range, and how long it still has to look at a noise.
            if (entity.Def.Combat.HearingRange > 0f)
            {
                // The seconds left to investigate are HeardTicks divided by TickRate, printed with
                // one decimal.
                _lines.Add($"   hearing {entity.Def.Combat.HearingRange:0.##}m" +
                           (entity.IsInvestigating
                               ? $"  — GOING TO LOOK at a noise, {entity.HeardTicks / (float)SimConstants.TickRate:0.0}s left"
                               : string.Empty));
            }
        }

        /// <summary>
        /// Its own aggro range, and whether you are in it. Outside its leash it
        /// notices nobody until it has walked home, which gets a line of its own.
        /// </summary>
        private void AppendAggro(Entity entity, float distance, float fromHome, float leash)
        {
            float range = entity.Def.Combat.AggroRange;
            // Creatures with no aggro range add no aggro lines.
            if (range <= 0f)
                return;

            // Aggro reach is adjusted for body sizes in the same way as attack reach, so "inside
            // it" uses the same kind of distance as the reach check.
            float aggroReach = CombatRules.ReachBetween(range, entity.Def.Body, BodySize.Player);
            bool watching = fromHome <= leash;

            _lines.Add($"   aggro: {aggroReach:0.##}m " +
                       $"({(distance <= aggroReach ? "YOU ARE INSIDE IT" : "you are outside it")})  " +
                       $"authored {range:0.##}m");

            if (!watching)
            {
                _lines.Add("   NOT WATCHING — it is outside its own leash, so it notices nobody " +
                           "until it has walked home. This is deliberate: without it, a chase " +
                           "that ends by leashing restarts on the next tick.");
            }
        }

        /// <summary>
        /// The remote case, where there is no authority to ask: only what the
        /// server has told this client survives, and not even that until the
        /// entity is in view.
        /// </summary>
        private void AppendClientSideEntities(WorldClient client)
        {
            // The table comes from EntityRenderer. A missing renderer and an empty table print the
            // same message.
            EntityTable table = Table();
            if (table == null || table.Ids.Count == 0)
            {
                _lines.Add(string.Empty);
                _lines.Add("No entities in view.");
                return;
            }

            _lines.Add(string.Empty);
            _lines.Add($"{table.Ids.Count} entities in view (what the wire carries):");

            // These entries follow the table's own id order, not distance, so the first eight are
            // not necessarily the nearest.
            int listed = Mathf.Min(table.Ids.Count, MaxListed);
            for (int i = 0; i < listed; i++)
            {
                if (!table.TryGet(table.Ids[i], out EntityTable.Known known))
                    continue;

                // Distance is measured from the predicted player position to the entity's render
                // position. An entity without a render state yet is shown as not yet placed.
                string dist = client.TryGetEntityRenderState(known.EntityId, out System.Numerics.Vector3 at, out _)
                    ? $"{Vector3.Distance(client.PredictedState.Position.ToUnity(), at.ToUnity()):0.##}m"
                    : "not yet placed";

                _lines.Add($"  #{known.EntityId} {(known.DisplayName.Length > 0 ? known.DisplayName : "unknown")}: " +
                           $"hp {known.Health}/{known.MaxHealth}  {dist}");
            }
        }

        private void Ring(Vector3 centre, float radius, Color color)
        {
            // A zero or negative radius draws nothing, so unset ranges never produce a point or a
            // degenerate ring.
            if (radius <= 0f)
                return;

            Vector3 start = centre + Vector3.right * radius;
            // The loop starts at angle 0 on the +X side and ends at i == RingSegments, where the
            // angle is 2π. The last segment therefore closes back onto the start point.
            for (int i = 1; i <= RingSegments; i++)
            {
                float angle = i / (float)RingSegments * Mathf.PI * 2f;
                Vector3 end = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Debug.DrawLine(start, end, color, 0f, false);
                start = end;
            }
        }

        private CombatHud Hud()
        {
            // A failed lookup is not cached as a result, so a component added later is found on a
            // later call.
            if (_hud == null)
                _hud = GetComponent<CombatHud>();
            return _hud;
        }

        private EntityTable Table()
        {
            if (_renderer == null)
                _renderer = GetComponent<EntityRenderer>();
            return _renderer != null ? _renderer.Table : null;
        }

        private Loadout Worn()
        {
            if (_equipment == null)
                _equipment = GetComponent<EquipmentPanel>();
            return _equipment != null ? _equipment.Worn : null;
        }

        private void EnsureStyle()
        {
            if (_style != null)
                return;

            // The style copies the current skin's label style and turns rich text off, so
            // characters in creature names are printed as they are.
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = 12,
                richText = false,
            };
            _style.normal.textColor = Color.white;

            // The panel background is a single translucent black pixel that DrawTexture stretches
            // over the whole box.
            _panelBack = Solid(new Color(0f, 0f, 0f, 0.75f));
        }

        /// <summary>"9-15" when the profile rolls, just "9" when it is a fixed number.</summary>
        private static string ProfileRange(in AttackProfile profile)
        {
            // Both ends are taken straight from the profile, which CombatRules.ProfileFor builds.
            return profile.MinDamage != profile.MaxDamage
                ? $"{profile.MinDamage}-{profile.MaxDamage}"
                : $"{profile.MinDamage}";
        }

        /// <summary>
        /// The floor comes from <see cref="CombatDef.ResolvedMinDamage"/>, so the
        /// panel shows the range the creature actually rolls with.
        /// </summary>
        private static string DamageRange(CombatDef combat)
        {
            // ResolvedMinDamage supplies the lower bound. When it equals MaxDamage, a single
            // number is printed instead of a range.
            int min = combat.ResolvedMinDamage;
            return min != combat.MaxDamage ? $"{min}-{combat.MaxDamage}" : min.ToString();
        }

        private static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            // Apply is needed for the pixel set above to show up when the texture is drawn.
            // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes.
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// A snapshot of one creature's id and its distance from the player, taken during a single
        /// Build. It is used only for sorting.
        /// </summary>
        private struct Watched
        {
            public int Id;
            public float Distance;
        }
    }
}
