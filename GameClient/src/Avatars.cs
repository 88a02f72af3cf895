using GameCore;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    /// Primitive body builders.
    internal static class Avatars
    {
        /// Builds a Unity capsule whose size matches a server BodySize.
        public static GameObject CreateCapsule(string name, in BodySize size)
        {
            GameObject root = new GameObject(name);
            GameObject capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            capsule.name = "Body";
            StripCollider(capsule);
            capsule.transform.SetParent(root.transform, false);

            // Unity's capsule is unit diameter and two units tall, centred at its origin.
            capsule.transform.localScale = new Vector3(
                size.Radius / 0.5f,
                size.Height / 2f,
                size.Radius / 0.5f);
            // Raising the capsule by half its height puts its bottom on the root's origin, where
            // the body's position is.
            capsule.transform.localPosition = new Vector3(0f, size.Height * 0.5f, 0f);
            return root;
        }

        /// The prefab named by a body's engine type, or null when there is none,
        /// which is logged.
        public static GameObject BodyPrefab(BodyType body)
        {
            // The path is computed from the BodyType, so a missing prefab means a file is absent
            // rather than a wrong setting.
            string path = GameCore.BodyTypes.PrefabPath(body);
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
                Debug.LogError("No body prefab at 'Resources/" + path + "', so "
                    + GameCore.BodyTypes.Label(body)
                    + " characters will be drawn as capsules. Create it under a Resources folder — the path is derived from the BodyType member and is not authored anywhere.");
            return prefab;
        }

        /// Instantiates a character body asset, falling back to a scaled capsule when
        /// the body has no art yet. The asset's own colliders are removed.
        public static GameObject CreatePlayer(GameObject prefab, string name, in BodySize size)
        {
            if (prefab == null) return CreateCapsule(name, size);
            GameObject body = Object.Instantiate(prefab);
            body.name = name;
            // Passing true also removes colliders on inactive children; Object.Destroy takes
            // effect at the end of the frame.
            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
                Object.Destroy(collider);
            return body;
        }

        /// Keys already warned about, so each is logged once.
        private static readonly HashSet<string> WarnedKeys = new HashSet<string>();

        /// Builds an entity's drawn body from its definition: its prefab, else its
        /// billboard, else a capsule of its body size.
        public static GameObject CreateEntity(in EntityTable.Known known,
                                              out Transform billboard)
        {
            billboard = null;
            // A missing definition is read as an empty key, which skips straight to the next
            // fallback.
            string key = known.Def != null ? known.Def.PrefabKey : string.Empty;
            if (key.Length > 0)
            {
                GameObject prefab = Resources.Load<GameObject>(key);
                if (prefab != null) return Object.Instantiate(prefab);
                if (WarnedKeys.Add(key))
                    Debug.LogWarning("Entity '" + known.Def.Key + "' names prefab '" + key
                        + "', which is not under any Resources folder in this build, "
                        + "so it is drawn as a capsule. Re-bake content, or move the prefab.");
            }
            string billboardKey = known.Def != null ? known.Def.BillboardKey : string.Empty;
            if (billboardKey.Length > 0)
            {
                Texture2D texture = Resources.Load<Texture2D>(billboardKey);
                if (texture != null)
                {
                    BodySize body = known.Def.Body;
                    // The width keeps the texture's aspect at the body's height: a 256 by 512
                    // texture on a 2 m body is 1 m wide. A zero-height texture falls back to a
                    // square.
                    float width = texture.height > 0
                        ? body.Height * texture.width / texture.height
                        : body.Height;
                    // Centring the quad at half the height makes its bottom edge sit on the
                    // entity's origin.
                    return CreateBillboard("EntityBillboard", texture,
                                           width, body.Height, body.Height * 0.5f,
                                           out billboard);
                }
                if (WarnedKeys.Add(billboardKey))
                    Debug.LogWarning("Entity '" + known.Def.Key + "' names billboard '"
                        + billboardKey + "', which is not under any Resources folder in this build, "
                        + "so it is drawn as a capsule. Re-bake content, or move the texture.");
            }
            return Placeholder(known);
        }

        /// A capsule of the entity's body size, or a player's when it has no definition.
        private static GameObject Placeholder(in EntityTable.Known known)
        {
            string name = "EntityPlaceholder";
            // BodySize.Player is used only when there is no definition at all.
            BodySize size = known.Def != null ? known.Def.Body : BodySize.Player;
            return CreateCapsule(name, in size);
        }

        public static void DressEntity(WorldClient client, GameObject avatar,
            in global::GameCore.EntityTable.Known known)
        {
            if (avatar == null || known.Def == null) return;
            // Inactive avatars are left undressed; a later call once it is active dresses it.
            if (!avatar.activeInHierarchy) return;
            // A default appearance needs no pieces unless the avatar already has some, which are
            // then re-dressed to the default.
            if (known.Def.Appearance.IsDefault
                && avatar.GetComponent<BodyPieces>() == null) return;
            BodyType engineType = default;
            // Only a prefab key that maps back to a BodyType yields a body type; any other key
            // passes null to BodyPieces.Attach.
            BodyType? body = GameCore.BodyTypes.TryFromPrefabPath(known.Def.PrefabKey, out engineType)
                ? (BodyType?)engineType : null;
            BodyPieces pieces = BodyPieces.Attach(avatar, body);
            if (pieces != null)
                pieces.Apply(client, new BodyAppearance { Chosen = known.Def.Appearance });
        }

        /// A cube of the given size with its bottom face on the origin.
        public static GameObject CreateGroundCube(string name, float size)
        {
            GameObject root = new GameObject(name);
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "Body";
            StripCollider(cube);
            cube.transform.SetParent(root.transform, false);
            cube.transform.localScale = Vector3.one * size;
            // Raising the cube by half its size puts its bottom face on the origin.
            cube.transform.localPosition = new Vector3(0f, size * 0.5f, 0f);
            return root;
        }

        /// A textured quad standing on the entity's origin. The quad is handed back so
        /// the caller can turn it toward the camera.
        public static GameObject CreateBillboard(string name, Texture texture,
                                                 float width, float height,
                                                 float centreHeight, out Transform quad)
        {
            GameObject root = new GameObject(name);
            GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Quad);
            surface.name = "Face";
            StripCollider(surface);
            Renderer renderer = surface.GetComponent<Renderer>();
            // A flat quad would cast a thin, turning shadow as it faces the camera, so shadows are
            // off.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            surface.transform.SetParent(root.transform, false);
            surface.transform.localPosition = new Vector3(0f, centreHeight, 0f);
            surface.transform.localScale = new Vector3(width, height, 1f);
            // Each billboard gets its own material instance, so textures do not leak between
            // entities that share a shader.
            renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = texture
            };
            quad = surface.transform;
            return root;
        }

        private static void StripCollider(GameObject obj)
        {
            Collider collider = obj.GetComponent<Collider>();
            // The primitive's collider is removed so drawn bodies never take part in physics;
            // collision is left to the server.
            if (collider != null) Object.Destroy(collider);
        }
    }
}
