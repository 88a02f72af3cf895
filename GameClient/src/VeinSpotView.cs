using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Puts the vein the server has dealt to a spot in the world on it, in its exposed or emptied
    /// look, and takes it off when none is dealt there. The rules for what a spot shows are in
    /// GameCore.OreFieldRules, where a test can reach them.
    /// </summary>
    [AddComponentMenu("Glimgoria/Vein Spot")]
    [RequireComponent(typeof(InteractableAuthoring))]
    [DisallowMultipleComponent]
    public sealed class VeinSpotView : MonoBehaviour
    {
        [Tooltip("Seconds a vein takes to grow out of the rock when it is dealt here, and to sink " +
                 "back when it moves on or you have taken your share. 0 pops.")]
        [SerializeField] private float growSeconds = 0.35f;
        [Tooltip("Only matters when this spot stands on a rock — a mesh under this object. Ticked: " +
                 "the vein's Look already has the rock in it (the copper vein is the rock with ore " +
                 "on it), so the rock is hidden while a vein is here and the ore appears and " +
                 "disappears on it in one go. Unticked: the Look is only the ore, and it grows out " +
                 "of the rock, which always shows.")]
        [SerializeField] private bool hideRockUnderVein = true;

        private const float SameSpotMetres = 0.01f;
        private static readonly Color GizmoColour = new Color(0.95f, 0.6f, 0.25f, 0.85f);

        private InteractableAuthoring _authoring;
        private SimRunner _runner;
        private WorldClient _client;

        private int _placementId;
        private bool _searched;
        /// <summary>The Gather Veins <c>Serial</c> last reacted to, so a check that changed nothing
        /// is not re-dealt on every poll.</summary>
        private int _serialSeen = -1;

        private int _wanted;
        private bool _wantedEmptied;
        private GameObject _shown;
        private int _shownDefId;
        private bool _shownEmptied;
        private Vector3 _shownScale = Vector3.one;
        private float _grow;
        private bool _warnedLook;

        private MeshRenderer[] _rock;
        private bool _rockShown = true;

        /// <summary>Whether there is rock to hide at all.</summary>
        private bool StandsOnRock
        {
            get { return _rock != null && _rock.Length != 0; }
        }

        private void Awake()
        {
            _authoring = GetComponent<InteractableAuthoring>();
            _rock = GetComponentsInChildren<MeshRenderer>(true);
        }

        private void OnDisable()
        {
            // A rock left hidden would stay hidden with nothing here to bring it back, since this
            // component is what hid it.
            ShowRock(true);
        }

        private void Update()
        {
            if (_runner == null)
            {
                _runner = FindAnyObjectByType<SimRunner>();
            }

            // A new or lost client makes everything looked up from the old one meaningless, so the
            // placement, serial and wanted vein are all cleared for a fresh search.
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (!ReferenceEquals(client, _client))
            {
                _client = client;
                _placementId = 0;
                _searched = false;
                // -1 never equals a real Serial that starts at zero or above, so the first poll on
                // the new client always decides what to want.
                _serialSeen = -1;
                _wanted = 0;
            }

            if (client != null && client.IsReady)
            {
                // The placement is found once and remembered: an interactable never moves. If it is
                // not there, the warning was said once and there is nothing more to ask.
                if (!_searched)
                {
                    _searched = true;
                    _placementId = FindPlacement(client);
                }

                // Decided again only when the client's veins have changed.
                if (_placementId != 0 && client.Veins.Serial != _serialSeen)
                {
                    _serialSeen = client.Veins.Serial;
                    Want(client);
                }
            }

            Animate();
        }

        /// <summary>Decides what should be on this spot from what the client now knows. The
        /// picture comes from GameCore.OreFieldRules, which a test reaches.</summary>
        private void Want(WorldClient client)
        {
            _wanted = 0;
            _wantedEmptied = false;
            InteractableDef field = null;
            // Both lookups must succeed; when the vein is dealt but its definition is unknown to
            // this client, known is false and field stays null.
            bool known = client.Veins.TryGetVein(_placementId, out int defId, out bool emptied)
                         && client.Defs.TryGet(defId, out field);

            SpotPicture picture = OreFieldRules.WhatASpotShows(known, emptied, StandsOnRock,
                known && field.EmptiedLookKey.Length > 0);
            if (picture == SpotPicture.Vein || picture == SpotPicture.Emptied)
            {
                _wanted = defId;
                _wantedEmptied = picture == SpotPicture.Emptied;
            }
            // Otherwise no vein is wanted here.
        }

        /// <summary>Makes this spot show what it should at once: nothing, or a vein of the wanted
        /// kind and state, with the rock hidden while a vein is shown.</summary>
        private void Swap()
        {
            if (_shown != null)
            {
                // A different kind or a different state both mean a fresh object; the old one is
                // destroyed before a new one is spawned.
                if (_shownDefId != _wanted || _shownEmptied != _wantedEmptied)
                {
                    Object.Destroy(_shown);
                    _shown = null;
                    _shownDefId = 0;
                }
            }

            if (_shown == null && _wanted != 0)
            {
                _shown = Spawn(_wanted, _wantedEmptied);
                _shownDefId = _wanted;
                _shownEmptied = _wantedEmptied;
            }

            if (_shown != null)
            {
                // Grown fully from the start: the rock went at the same moment, and a vein growing
                // out of a rock that has disappeared would appear first, where there was not one.
                _shown.transform.localScale = _shownScale;
            }

            // The rock shows exactly when no vein is shown, so the two never both vanish and never
            // both show in this mode.
            ShowRock(_shown == null);
        }

        /// <summary>Shows or hides the rock this spot stands on — every mesh under this object, as
        /// CollectableView's node does.</summary>
        private void ShowRock(bool shown)
        {
            // _rockShown starts true and matches the renderers at Awake, so repeated calls with
            // the same value touch no renderer.
            if (_rock == null || _rockShown == shown)
            {
                return;
            }
            _rockShown = shown;
            for (int i = 0; i < _rock.Length; i++)
            {
                // A child mesh destroyed after Awake leaves a null entry in the array, which is
                // skipped.
                if (_rock[i] != null)
                {
                    _rock[i].enabled = shown;
                }
            }
        }

        /// <summary><c>hideRockUnderVein</c>: the rock and the vein are one object then, with the
        /// ore already in the mesh, so the rock is swapped the moment there is something to swap
        /// to. Otherwise the vein grows out of the rock and sinks back into it.</summary>
        private void Animate()
        {
            if (StandsOnRock && hideRockUnderVein)
            {
                Swap();
                return;
            }

            // A spot that has been put down where no rock is, after one was.
            ShowRock(true);

            // A growSeconds of zero or less gives a step of 1, so a vein grows or sinks fully in
            // one frame and no division by zero happens.
            float step = growSeconds <= 0f ? 1f : Time.deltaTime / growSeconds;

            // This runs before the sink check, so an emptied vein of the same kind keeps its _grow
            // value and is not shrunk to nothing first.
            if (_shown != null && _wanted != 0 && _shownDefId == _wanted
                && _shownEmptied != _wantedEmptied)
            {
                // Same kind, other state: the seam worked empty. A change of state is not a change
                // of vein, so it is not grown out again — the shown one is swapped in place.
                Object.Destroy(_shown);
                // Spawn sets the new object's scale to zero, but the easing at the end of this
                // method puts it back at the current _grow before the frame is drawn.
                _shown = Spawn(_wanted, _wantedEmptied);
                _shownEmptied = _wantedEmptied;
            }

            if (_shown != null && _shownDefId != _wanted)
            {
                // Sinking away — another vein wants this spot, or there is nothing to deal: back
                // into the rock, then gone.
                _grow -= step;
                if (_grow <= 0f)
                {
                    Object.Destroy(_shown);
                    _shown = null;
                    _shownDefId = 0;
                    _grow = 0f;
                }
            }

            // Runs in the same frame the old vein finished sinking, so the next vein starts
            // growing with no empty frame between them.
            if (_shown == null && _wanted != 0)
            {
                _shown = Spawn(_wanted, _wantedEmptied);
                _shownDefId = _wanted;
                _shownEmptied = _wantedEmptied;
                _grow = 0f;
            }

            if (_shown == null)
            {
                return;
            }

            // Growth only goes up while the shown vein is still the wanted one; when it is
            // leaving, the sink above has already taken its step down this frame.
            if (_shownDefId == _wanted)
            {
                _grow = Mathf.Min(1f, _grow + step);
            }
            float t = Mathf.Clamp01(_grow);
            // Ease-out: at t = 0.5 the scale is 1 - 0.5 * 0.5 = 0.75 of full, so most of the
            // growth shows early and the last part settles slowly.
            float eased = 1f - (1f - t) * (1f - t);
            _shown.transform.localScale = _shownScale * eased;
        }

        /// <summary>The vein's look put on this spot — the depleted one when <c>emptied</c> — or a
        /// box when there is no look to load, which is a content problem said once. It is placed at
        /// this object's origin; its own scale is remembered and it starts at zero.</summary>
        private GameObject Spawn(int veinDefId, bool emptied)
        {
            GameObject tile = null;
            string key = string.Empty;
            if (_client != null && _client.Defs.TryGet(veinDefId, out InteractableDef field)
                && OreFieldRules.TryGetLook(field, emptied, out key)
                && key.Length > 0)
            {
                // Resources.Load returns null for a key outside any Resources folder, and that
                // case falls through to the box.
                tile = Resources.Load<GameObject>(key);
            }

            GameObject fresh;
            if (tile != null)
            {
                fresh = Instantiate(tile, transform, false);
            }
            else
            {
                fresh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The box is only something to look at; removing its collider keeps it from
                // getting in the way of the spot's own interaction.
                Destroy(fresh.GetComponent<Collider>());
                fresh.transform.SetParent(transform, false);
                fresh.transform.localScale = Vector3.one * 0.6f;
                // Warned only once per spot, however many veins are drawn as boxes afterwards.
                if (!_warnedLook)
                {
                    _warnedLook = true;
                    Debug.LogWarning(key.Length == 0
                        ? $"Vein {veinDefId} dealt to spot '{name}' has no Look, so it is drawn as a " +
                          "box. Give it one on its page in Glimgoria > Content, then Bake Content."
                        : $"Vein {veinDefId} dealt to spot '{name}' looks like '{key}', which is not "
                            + "under a Resources folder in this build. Drawn as a box.", this);
                }
            }
            fresh.name = "Vein";
            fresh.transform.localPosition = Vector3.zero;
            // The scale the look was authored with is kept here, because the live scale is changed
            // by growing and sinking; every animation scales from this value.
            _shownScale = fresh.transform.localScale;
            fresh.transform.localScale = Vector3.zero;
            return fresh;
        }

        /// <summary>Finds the baked placement this spot is for, 1-based so 0 means "none". A spot
        /// authored without a definition, or not in the baked world, never shows anything — said
        /// once, because that is a content mistake.</summary>
        private int FindPlacement(WorldClient client)
        {
            InteractableDefAsset definition = _authoring != null ? _authoring.Definition : null;
            if (definition == null)
            {
                Debug.LogWarning($"Vein spot '{name}' names no ore field, so no vein will appear "
                    + "here. Set its Interactable's Definition to an Ore Field.", this);
                return 0;
            }

            // Matched by definition and position within SameSpotMetres, that is a squared distance
            // of 0.0001, so small float differences between authoring and bake still match.
            System.Numerics.Vector3 position = _authoring.ToInteractable().Position;
            InteractableSet set = client.Interactables;
            for (int i = 0; i < set.Count; i++)
            {
                Interactable held = set.At(i);
                if (held.DefId == definition.Id
                    && System.Numerics.Vector3.DistanceSquared(held.Position, position)
                        <= SameSpotMetres * SameSpotMetres)
                {
                    // Stored 1-based so that 0 can stand for "not found"; a match at index 0
                    // becomes placement 1.
                    return i + 1;
                }
            }

            Debug.LogWarning($"Vein spot '{name}' is not in the baked world, so no vein will appear "
                + "here. Run Glimgoria > Bake Collision (and restart the server).", this);
            return 0;
        }

        /// <summary>The first vein of this spot's ore field, drawn as wire boxes round its meshes;
        /// a wire sphere when there is no vein or no look on it.</summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = GizmoColour;
            if (!TryGetPreview(out GameObject look, out Matrix4x4 at))
            {
                Gizmos.DrawWireSphere(transform.position, 0.25f);
                return;
            }

            foreach (MeshFilter filter in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                // This puts each mesh at the same place relative to the look's root as it has in
                // the prefab, then moves that root onto this spot with the look's own rotation and
                // scale.
                Gizmos.matrix = at * look.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds b = filter.sharedMesh.bounds;
                Gizmos.DrawWireCube(b.center, b.size);
            }
            // The matrix is put back so that later gizmos are not drawn with this spot's
            // transform.
            Gizmos.matrix = Matrix4x4.identity;
        }

        /// <summary>Its own mesh, filled, where the object is selected — the way ExtractableAuthoring
        /// and DoorDefAsset show themselves.</summary>
        private void OnDrawGizmosSelected()
        {
            if (!TryGetPreview(out GameObject look, out Matrix4x4 at))
            {
                return;
            }

            Gizmos.color = new Color(GizmoColour.r, GizmoColour.g, GizmoColour.b, 0.45f);
            foreach (MeshFilter filter in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Gizmos.matrix = at * look.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Gizmos.DrawMesh(filter.sharedMesh);
            }
            Gizmos.matrix = Matrix4x4.identity;
        }

        private bool TryGetPreview(out GameObject look, out Matrix4x4 at)
        {
            look = null;
            at = Matrix4x4.identity;
            // In the editor, Awake may not have run, so the component is fetched directly.
            InteractableAuthoring authoring = _authoring != null ? _authoring : GetComponent<InteractableAuthoring>();
            if (authoring == null || !(authoring.Definition is OreFieldDefAsset field))
            {
                return false;
            }
            GatherDefAsset vein = field.FirstVein;
            look = vein != null ? vein.Look : null;
            if (look == null)
            {
                return false;
            }
            // The look's own rotation and scale, placed at this object.
            at = transform.localToWorldMatrix
                 * Matrix4x4.TRS(Vector3.zero, look.transform.localRotation, look.transform.localScale);
            return true;
        }
    }
}
