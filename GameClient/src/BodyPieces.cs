/*
 * Dresses a character body at runtime. It indexes the body's child transforms by name and sorts
 * its renderers into slot regions, skin and face. It then swaps in a worn piece for each
 * appearance slot. Apply drives the work: it returns early when both the appearance and the worn
 * objects already match, and otherwise wears every slot, toggles the face and repaints skin and
 * hair. Bind runs from Awake and fills the bone, region and skin tables that WearPiece and the
 * painters read. Pieces that have no attachment bone are parented to the body root and rebound
 * onto its bones.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    public sealed class BodyPieces : MonoBehaviour
    {
        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        private readonly Dictionary<string, Renderer> _regions = new Dictionary<string, Renderer>();
        private readonly Dictionary<string, Mesh> _regionMeshes = new Dictionary<string, Mesh>();
        private readonly List<Renderer> _skin = new List<Renderer>();
        private readonly List<Renderer> _face = new List<Renderer>();
        private readonly List<Renderer> _hairRenderers = new List<Renderer>();
        /// <summary>
        /// Kept index-aligned with _hairRenderers, so a hair tone with no material can put each
        /// renderer's own materials back.
        /// </summary>
        private readonly List<Material[]> _hairOriginals = new List<Material[]>();
        private readonly Dictionary<AppearanceSlot, GameObject> _worn = new Dictionary<AppearanceSlot, GameObject>();
        /// <summary>
        /// Slots whose last Apply left nothing worn, so WornMatches does not keep expecting a piece
        /// that could not be built and reapply on every call.
        /// </summary>
        private readonly HashSet<AppearanceSlot> _drewNothing = new HashSet<AppearanceSlot>();
        private Transform _rootBone;
        private BodyType? _bodyType;
        private GameObject _bodyPrefab;
        private Material _defaultSkin;
        private Material _appliedSkin;
        private GameObject _hairPainted;
        private Material _appliedHair;
        /// <summary>
        /// Caches the "Tip" lookup against the head piece it was found in, so the tree is searched
        /// again only after that piece changes.
        /// </summary>
        private Transform _heldPieceForTip;
        private Transform _heldTip;
        private BodyAppearance _applied;
        /// <summary>
        /// Guards the first Apply, since a default _applied could otherwise match the incoming
        /// appearance and skip the initial dressing.
        /// </summary>
        private bool _everApplied;
        private WorldClient _client;

        public Transform PieceIn(AppearanceSlot slot)
        {
            // A destroyed piece compares equal to null in Unity, so a stale dictionary entry
            // yields null rather than a dead transform.
            return _worn.TryGetValue(slot, out GameObject worn) && worn != null ? worn.transform : null;
        }

        public bool TryGetHeldTip(out Transform tip)
        {
            Transform piece = PieceIn(AppearanceSlot.Head);
            if (piece == null)
            {
                _heldPieceForTip = null;
                _heldTip = null;
                tip = null;
                return false;
            }

            if (piece != _heldPieceForTip)
            {
                _heldPieceForTip = piece;
                // Falls back to the head piece itself when it has no descendant named exactly
                // "Tip".
                _heldTip = FindDescendant(piece, "Tip") ?? piece;
            }

            tip = _heldTip;
            return tip != null;
        }

        /// <summary>
        /// Depth-first pre-order search with an exact, case-sensitive name match; the first hit
        /// wins.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), name);
                if (found != null) return found;
            }

            return null;
        }

        public static BodyPieces Attach(GameObject body, BodyType? bodyType)
        {
            if (body == null) return null;
            BodyPieces pieces = body.GetComponent<BodyPieces>();
            // AddComponent runs Awake, and so Bind, before the body type below is set; a component
            // that already exists is reused without rebinding.
            if (pieces == null) pieces = body.AddComponent<BodyPieces>();
            pieces._bodyType = bodyType;
            pieces._bodyPrefab = bodyType.HasValue ? Avatars.BodyPrefab(bodyType.Value) : null;
            return pieces;
        }

        private void Awake()
        {
            Bind();
        }

        private void OnDestroy()
        {
        }

        private void Bind()
        {
            _bones.Clear();
            _regions.Clear();
            _regionMeshes.Clear();
            _skin.Clear();
            _face.Clear();
            _rootBone = null;
            _defaultSkin = null;

            string[] bodyMeshes = AppearanceSkin.BodyMeshes();
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            // With duplicate names the transform visited last wins, because the indexer
            // overwrites.
            foreach (Transform transform in transforms) _bones[transform.name] = transform;

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                string name = renderer.gameObject.name;
                // A renderer joins the first slot whose region name occurs in its object name. A
                // later renderer matching the same region replaces the earlier one, and slots with
                // an empty region are skipped.
                foreach (AppearanceSlot slot in AppearanceSlots.All)
                {
                    string region = AppearanceRegions.For(slot);
                    if (region.Length == 0 || !Contains(name, region)) continue;
                    _regions[region] = renderer;
                    // The unclothed mesh is remembered here so DressRegion can restore it once the
                    // garment is removed.
                    _regionMeshes[region] = GarmentFit.MeshOf(renderer);
                    break;
                }

                for (int i = 0; i < bodyMeshes.Length; i++)
                {
                    if (!Contains(name, bodyMeshes[i])) continue;
                    _skin.Add(renderer);
                    // The first body-mesh renderer found supplies the fallback skin material used
                    // by PaintSkin.
                    if (_defaultSkin == null) _defaultSkin = renderer.sharedMaterial;
                    break;
                }

                if (Contains(name, "Face")) _face.Add(renderer);

                // Takes the root bone of the first skinned renderer whose rootBone is set; Rebind
                // uses it when a piece's own root has no counterpart on the body.
                if (_rootBone == null && renderer is SkinnedMeshRenderer skinned) _rootBone = skinned.rootBone;
            }
        }

        public void Apply(WorldClient client, in BodyAppearance appearance)
        {
            // A different client may resolve piece ids differently, so the record of empty slots
            // is discarded.
            if (!ReferenceEquals(client, _client)) _drewNothing.Clear();
            _client = client;
            if (_everApplied && appearance.Matches(in _applied) && WornMatches(in appearance)) return;
            _applied = appearance;
            _everApplied = true;
            _drewNothing.Clear();
            foreach (AppearanceSlot slot in AppearanceSlots.All)
            {
                // Hair is forced to id 0 when the appearance hides it, so WearPiece removes any
                // hair object.
                int piece = slot == AppearanceSlot.Hair && appearance.HidesHair ? 0 : appearance.PieceOf(slot);
                WearPiece(slot, piece);
                // Any slot still empty after WearPiece is recorded, whether the id was 0 or the
                // piece could not be built.
                if (!_worn.TryGetValue(slot, out GameObject now) || now == null) _drewNothing.Add(slot);
            }

            ShowFace(!appearance.HidesFace);
            PaintSkin(appearance.SkinTone);
            PaintHair(appearance.HairTone);
        }

        private void ShowFace(bool shown)
        {
            for (int i = 0; i < _face.Count; i++)
            {
                Renderer renderer = _face[i];
                // The enabled flag is written only when it differs from the wanted state.
                if (renderer != null && renderer.enabled != shown) renderer.enabled = shown;
            }
        }

        private void PaintHair(HairTone tone)
        {
            _worn.TryGetValue(AppearanceSlot.Hair, out GameObject hair);
            if (hair == null)
            {
                _hairPainted = null;
                _hairRenderers.Clear();
                _hairOriginals.Clear();
                _appliedHair = null;
                return;
            }

            // A new hair object has its original materials captured once, before any tint
            // overwrites them.
            if (hair != _hairPainted)
            {
                _hairPainted = hair;
                _hairRenderers.Clear();
                _hairOriginals.Clear();
                _appliedHair = null;
                foreach (Renderer r in hair.GetComponentsInChildren<Renderer>(true))
                {
                    _hairRenderers.Add(r);
                    _hairOriginals.Add(r.sharedMaterials);
                }
            }

            Material want = Resources.Load<Material>(HairTones.MaterialPath(tone));
            // Skips repainting when the same non-null material is already applied. A null material
            // still runs the loop, restoring the originals.
            if (ReferenceEquals(want, _appliedHair) && _appliedHair != null) return;
            _appliedHair = want;

            for (int i = 0; i < _hairRenderers.Count; i++)
            {
                Renderer r = _hairRenderers[i];
                if (r == null) continue;
                if (want == null)
                {
                    r.sharedMaterials = _hairOriginals[i];
                    continue;
                }

                Material[] targets = r.sharedMaterials;
                // Every material slot of the renderer gets the one tint material.
                for (int s = 0; s < targets.Length; s++) targets[s] = want;
                r.sharedMaterials = targets;
            }
        }

        private void PaintSkin(SkinTone tone)
        {
            // Falls back to the body's first skin material when the tone has no path or its
            // material fails to load; with neither, nothing is painted.
            Material want = _defaultSkin;
            string path = SkinTones.MaterialPath(tone);
            if (path.Length > 0)
            {
                Material tinted = Resources.Load<Material>(path);
                if (tinted != null) want = tinted;
            }

            if (want == null) return;
            Material was = _appliedSkin;
            bool changed = !ReferenceEquals(want, _appliedSkin);
            _appliedSkin = want;

            // Body renderers are rewritten only when the skin material changed. Worn pieces below
            // are always scanned, because a newly worn piece can still carry the stock or previous
            // skin.
            if (changed)
            for (int i = 0; i < _skin.Count; i++)
            {
                Renderer renderer = _skin[i];
                if (renderer == null) continue;
                Material[] mats = renderer.sharedMaterials;
                for (int s = 0; s < mats.Length; s++) mats[s] = want;
                renderer.sharedMaterials = mats;
            }

            foreach (KeyValuePair<AppearanceSlot, GameObject> worn in _worn)
            {
                if (worn.Value == null) continue;
                foreach (Renderer renderer in worn.Value.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] mats = renderer.sharedMaterials;
                    bool touched = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (ReferenceEquals(mats[i], want) || mats[i] == null) continue;
                        // A slot is replaced when its material name contains "Skin" or it is the
                        // previously applied skin. For example, going from tone A to tone B swaps
                        // a garment's "ArmSkin" slot and any slot still holding A's material to B,
                        // while cloth materials stay.
                        if (!Contains(mats[i].name, "Skin") &&
                            (was == null || !ReferenceEquals(mats[i], was))) continue;
                        mats[i] = want;
                        touched = true;
                    }

                    if (touched) renderer.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Returns false as soon as one slot's presence disagrees with what the appearance would
        /// produce, which makes Apply rebuild every slot.
        /// </summary>
        private bool WornMatches(in BodyAppearance appearance)
        {
            foreach (AppearanceSlot slot in AppearanceSlots.All)
            {
                _worn.TryGetValue(slot, out GameObject now);
                // A piece is expected only for a nonzero id that did not come up empty last time
                // and would draw something now.
                bool wants = appearance.PieceOf(slot) != 0 && !_drewNothing.Contains(slot) &&
                             WouldDrawSomething(appearance.PieceOf(slot), slot);
                if (wants != (now != null)) return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same tests as WearPiece without building anything: the definition exists,
        /// belongs to this slot, has a prefab key for this body type, and its attachment bone, if
        /// any, exists.
        /// </summary>
        private bool WouldDrawSomething(int pieceId, AppearanceSlot slot)
        {
            if (_client == null || !_client.Pieces.TryGet(pieceId, out AppearancePieceDef def) ||
                   def.Slot != slot || GarmentFit.PrefabKeyFor(def, _bodyType).Length == 0) return false;
            string bone = AppearanceAttachments.For(slot);
            return bone.Length == 0 || _bones.ContainsKey(bone);
        }

        private void WearPiece(AppearanceSlot slot, int pieceId)
        {
            if (_worn.TryGetValue(slot, out GameObject existing) && existing != null) Destroy(existing);
            // The slot is cleared before anything else, so any early return below leaves it empty.
            _worn[slot] = null;

            string region = AppearanceRegions.For(slot);
            AppearancePieceDef def = null;
            if (pieceId != 0 && _client != null)
            {
                _client.Pieces.TryGet(pieceId, out def);
                // A definition registered for another slot is ignored.
                if (def != null && def.Slot != slot) def = null;
            }

            GameObject prefab = GarmentFit.Resolve(def, _bodyType);
            // The body region is updated even without a prefab, which puts the uncovered body mesh
            // back.
            if (region.Length > 0 && _regions.TryGetValue(region, out Renderer self) && self != null)
            {
                DressRegion(region, self, prefab);
            }

            if (prefab == null) return;

            string bone = AppearanceAttachments.For(slot);
            Transform mount = null;
            // When the attachment bone is named but missing on this body, the piece is not
            // created.
            if (bone.Length > 0 && !_bones.TryGetValue(bone, out mount)) return;

            GameObject piece = mount != null
                ? Instantiate(prefab, mount, false)
                : Instantiate(prefab, transform);
            piece.name = def.Key;
            _worn[slot] = piece;

            Collider[] colliders = piece.GetComponentsInChildren<Collider>(true);
            // Colliders are removed from the worn copy.
            foreach (Collider collider in colliders) Destroy(collider);

            // Only pieces parented to the body root need their skinning remapped; bone-mounted
            // pieces follow their bone.
            if (mount == null) Rebind(piece);
        }

        private void DressRegion(string region, Renderer renderer, GameObject prefab)
        {
            // Called from WearPiece with the renderer found for this region during Bind.
            _regionMeshes.TryGetValue(region, out Mesh body);
            if (prefab == null)
            {
                Assign(renderer, body);
                renderer.enabled = true;
                return;
            }

            Mesh skin = GarmentFit.Uncovered(_bodyPrefab, region, prefab, out Mesh own);
            // The body mesh is hidden outright when no uncovered remainder exists or the garment
            // was fitted against a different region mesh than the one bound here.
            if (skin == null || own == null || own != body)
            {
                renderer.enabled = false;
                return;
            }

            Assign(renderer, skin);
            renderer.enabled = true;
        }

        private static void Assign(Renderer renderer, Mesh mesh)
        {
            // A null mesh leaves the renderer's current mesh in place.
            if (mesh == null) return;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh != mesh) skinned.sharedMesh = mesh;
                return;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != mesh) filter.sharedMesh = mesh;
        }

        private void Rebind(GameObject piece)
        {
            // Matches each rig bone of the piece to the body transform with the same name. Bones
            // without a match become null in the remapped array.
            if (_bones.Count == 0) return;
            SkinnedMeshRenderer[] meshes = piece.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer mesh in meshes)
            {
                Transform[] rigBones = mesh.bones;
                Transform[] mapped = new Transform[rigBones.Length];
                for (int i = 0; i < rigBones.Length; i++)
                {
                    if (rigBones[i] != null && _bones.TryGetValue(rigBones[i].name, out Transform target))
                        mapped[i] = target;
                }

                mesh.bones = mapped;
                if (mesh.rootBone != null && _bones.TryGetValue(mesh.rootBone.name, out Transform root))
                    mesh.rootBone = root;
                else if (_rootBone != null) mesh.rootBone = _rootBone;

                Transform meshTransform = mesh.transform;
                // Moves each skinned mesh to be a direct child of the piece, so the cleanup loop
                // below keeps it.
                meshTransform.SetParent(piece.transform, false);
            }

            // Walks backwards and destroys every direct child without a skinned renderer, together
            // with its descendants.
            for (int i = piece.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = piece.transform.GetChild(i);
                if (child.GetComponent<SkinnedMeshRenderer>() != null) continue;
                Destroy(child.gameObject);
            }
        }

        public static bool Contains(string name, string needle)
        {
            // Case-insensitive substring test; a null or empty name never matches.
            return !string.IsNullOrEmpty(name) &&
                   name.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
