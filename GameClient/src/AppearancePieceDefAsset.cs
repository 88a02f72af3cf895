using System;
using GameCore;
using UnityEngine;

namespace GameClient
{
    // One designer-editable wardrobe garment, as an asset. It is kept apart from
    // world items: a piece is an option in a wardrobe cycle and a region of
    // someone's body, never an entity in the world, so it has its own registry
    // (AppearancePieceDefRegistry).
    [CreateAssetMenu(menuName = "Glimgoria/Appearance Piece", fileName = "NewAppearancePiece")]
    public class AppearancePieceDefAsset : ScriptableObject
    {
        [Tooltip("The authored identity, such as wardrobe.linen_shirt. Lower case, dotted, "
            + "and stable — this is what a designer reads. The numeric id is assigned by the "
            + "registry so that nobody ever types one.")]
        [SerializeField] private string key = "";

        [Tooltip("What the wardrobe writes between the cycle arrows — 'Linen shirt'.")]
        [SerializeField] private string displayName = "";

        [Tooltip("Which garment this is, and therefore both which region of the base body "
            + "it hides and whether it is worn or held. A shirt hides the torso, trousers the "
            + "legs; a main hand or off hand hides nothing and hangs off a hand bone instead. "
            + "Both mappings are code rather than fields here, so a piece cannot disagree with "
            + "the mesh it is.")]
        [SerializeField] private AppearanceSlot slot = AppearanceSlot.Shirt;

        [Tooltip("Which bodies this piece is cut for.\n\n"
            + "UNISEX: both — give it a Male prefab AND a Female prefab, one cut for each "
            + "body in Blender. The tailor offers it to everybody, and gear or an NPC pointing "
            + "at it is drawn on either body. A unisex piece with only one of the two prefabs "
            + "is refused at bake: cut the other, or lock the piece.\n\n"
            + "MALE or FEMALE: that body alone — one prefab, in that body's field. The tailor "
            + "offers it to that body only, the other body cannot pick it and takes it off if "
            + "it changes body at the mirror, and gear pointing at it draws nothing on the "
            + "other body (the character shows what they chose underneath instead).\n\n"
            + "Ignored on a HELD piece (main hand, off hand, carried), which is rigid and "
            + "hangs off a hand bone both rigs share — one prefab, every body. Leave those on "
            + "Unisex. See docs/design/appearance.md.")]
        [SerializeField] private PieceCut cut = PieceCut.Unisex;

        [Tooltip("What the MALE body draws — or, for a held piece, what every body draws.\n\n"
            + "WORN garments (shirt, trousers, head, hands, feet, hair): a mesh skinned to the "
            + "SAME armature the player model uses, cut for the male body. The body region "
            + "under it is hidden only where the mesh covers it, so a collar shows the neck "
            + "and a short sleeve shows the arm. Leave it EMPTY for a piece that draws nothing "
            + "— the body shows bare, exactly as with no piece at all.\n\n"
            + "HELD garments (main hand, off hand): a plain rigid mesh with NO armature. Its "
            + "root transform is the grip pose — where it sits in the hand — so pose it by "
            + "parenting the prefab under the hand bone in a scratch scene and copying the "
            + "local transform back. The one prefab is drawn on every body.\n\n"
            + "Either way it must live under a Resources folder. See docs/design/appearance.md, "
            + "and run Glimgoria > Check Appearance Pieces.")]
        [SerializeField] private GameObject prefab;

        [Tooltip("What the FEMALE body draws: the same garment cut for the female body in "
            + "Blender, skinned to the same armature, under a Resources folder. Wanted on a "
            + "Unisex or a Female piece; must be empty on a Male one and on any held piece. "
            + "There is no fallback — a female character in a piece with nothing here is "
            + "drawn with nothing there.")]
        [SerializeField] private GameObject femalePrefab;

        [Tooltip("Whether a player can pick this at a tailor.\n\n"
            + "OFF is the default and is correct for most pieces. A piece that a GEAR item "
            + "points at should stay off — otherwise the mirror sells the look of armour to "
            + "somebody who owns none. A piece meant only for NPCs should stay off too.\n\n"
            + "Turn it ON only for clothes you want in the tailor's cycle arrows.\n\n"
            + "This does not affect gear or NPCs: both reach a piece by id and never by "
            + "asking what is on offer, so an unticked piece is still drawn perfectly well "
            + "on anything that points at it. See docs/design/appearance.md.")]
        [SerializeField] private bool offeredByTailor = false;

        // The registry's, never the author's — see AppearancePieceDefRegistry.
        [SerializeField, HideInInspector] private int id;

        public int Id => id;

        public string Key => key ?? string.Empty;

        public string DisplayName => displayName ?? string.Empty;

        public AppearanceSlot Slot => slot;

        public bool OfferedByTailor => offeredByTailor;

        // The raw enum, for callers that need to tell the three cuts apart.
        public PieceCut Cut => cut;

        public bool IsCutFor(BodyType body) => BodyTypes.IsCutFor(cut, body);

        // The prefab's load key, or empty if nothing is assigned. Never the raw
        // Object reference.
        public string PrefabKey => KeyOf(prefab);

        // The same, for the Female prefab — "" when there is none.
        public string FemalePrefabKey => KeyOf(femalePrefab);

        private static string KeyOf(GameObject candidate)
        {
#if UNITY_EDITOR
            // Resolve the full Resources-relative path, not the leaf name: two
            // unrelated prefabs in different folders may share a leaf.
            return WorldPrefabKeys.FromProjectPath(UnityEditor.AssetDatabase.GetAssetPath(candidate));
#else
            return string.Empty;
#endif
        }

        // Entry point for AppearancePieceDefRegistry.EnsureId.
        public void AssignId(int assigned)
        {
            id = assigned;
        }

        public AppearancePieceDef ToCoreDef()
        {
            return new AppearancePieceDef(
                Id,
                Key,
                DisplayName,
                slot,
                PrefabKey,
                offeredByTailor,
                cut,
                FemalePrefabKey);
        }

        // Every reason this asset would be wrong in the game, or null.
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return "has no key. Give it one like wardrobe.linen_shirt.";
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "has no display name, so the wardrobe would draw a blank between its arrows.";
            }

            // Every piece is exactly one garment slot.
            if (slot == AppearanceSlot.None)
            {
                return "is a wardrobe piece with no garment slot, so nothing could "
                    + "ever wear it. Pick one.";
            }

            // A held piece covers no body region, so without a prefab it would
            // be the same as an empty hand.
            if (prefab == null && AppearanceSlots.IsHeld(slot))
            {
                return "is a " + AppearanceSlots.Label(slot).ToLowerInvariant() + " piece with "
                    + "no prefab, so it would draw nothing and hide nothing. Unlike a shirt, "
                    + "a held piece covers no body region, so 'deliberately empty' means "
                    + "nothing here — an empty hand is piece 0 and needs no definition. Give "
                    + "it a mesh or delete it.";
            }

            // A held piece is never chosen at a tailor.
            if (offeredByTailor && AppearanceSlots.IsHeld(slot))
            {
                return "is a " + AppearanceSlots.Label(slot).ToLowerInvariant() + " piece marked "
                    + "as offered by a tailor, which cannot happen — a held garment is never "
                    + "choosable at a mirror, only ever put in a hand by the gear you are "
                    + "wielding. Untick it, or move the piece to a worn garment.";
            }

            // A held piece is drawn on every body, so a cut means nothing on it.
            if (AppearanceSlots.IsHeld(slot) && cut != PieceCut.Unisex)
            {
                return "is a " + AppearanceSlots.Label(slot).ToLowerInvariant() + " piece cut for "
                    + PieceCuts.Label(cut) + " only, which cannot mean anything — a held piece "
                    + "is one rigid mesh on a hand bone both rigs share, drawn on every body "
                    + "from its one prefab. Set it back to Unisex.";
            }

            // And so is a second prefab, which nothing would ever choose between.
            if (AppearanceSlots.IsHeld(slot) && femalePrefab != null)
            {
                return "is a " + AppearanceSlots.Label(slot).ToLowerInvariant() + " piece with "
                    + "a Female prefab, which nothing would ever draw — a held piece has one "
                    + "prefab, in the Prefab field, and every body gets it. Clear the Female "
                    + "prefab.";
            }

            // A gender-specific garment lives in exactly one of the two fields.
            if (cut == PieceCut.Male && femalePrefab != null)
            {
                return "is cut for Male only but has a Female prefab, which would never be "
                    + "drawn. Set it to Unisex so both bodies wear it, or clear the Female "
                    + "prefab.";
            }

            if (cut == PieceCut.Female && prefab != null)
            {
                return "is cut for Female only but has a Male prefab, which would never be "
                    + "drawn. Set it to Unisex so both bodies wear it, or clear the Male "
                    + "prefab.";
            }

            // A worn unisex garment must have a prefab for both bodies or for
            // neither.
            if (cut == PieceCut.Unisex && !AppearanceSlots.IsHeld(slot)
                && (prefab == null) != (femalePrefab == null))
            {
                string have = prefab != null ? "Male" : "Female";
                string absent = prefab != null ? "Female" : "Male";
                return "is cut for every body but has only a " + have + " prefab, so the "
                    + absent + " body would be drawn with nothing in this garment. Cut it "
                    + "for the " + absent + " body and put that prefab in the " + absent
                    + " Prefab field, or set the piece to " + have + " — which takes it "
                    + "out of the " + absent + " body's cycler and off any NPC or gear on "
                    + "that body.";
            }

            if (prefab != null && PrefabKey.Length == 0)
            {
                return "has a prefab that is not under a Resources folder, so the "
                    + "client could never load it. Move it under Assets/Resources.";
            }

            if (femalePrefab != null && FemalePrefabKey.Length == 0)
            {
                return "has a Female prefab that is not under a Resources folder, so the "
                    + "client could never load it. Move it under Assets/Resources.";
            }

            if (PrefabKey.Length > 96
                || FemalePrefabKey.Length > 96)
            {
                return "has a prefab path longer than 96 "
                    + "characters, which the definition format cannot carry.";
            }

            return null;
        }
    }
}
