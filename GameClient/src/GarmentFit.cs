/*
 * Works out which triangles of a body part a garment covers and makes a copy of that part's mesh
 * without them, with helpers that read geometry in a prefab root's space. Uncovered finds the body
 * renderer for a region, gathers the garment's skinned geometry through TryGeometry, maps both
 * into the prefab root's frame through BindPose, asks GarmentCoverage which body triangles are
 * hidden, and rebuilds each submesh from the rest. Results are cached in a static dictionary keyed
 * by body mesh and garment prefab. PoseDeviation measures how far a skinned renderer's weighted
 * bones have moved from their bind pose.
 */
using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    public static class GarmentFit
    {
        public static GameObject Resolve(AppearancePieceDef def, BodyType? body)
        {
            string key = PrefabKeyFor(def, body);
            // An empty key returns null without a Resources.Load call.
            return key.Length > 0 ? Resources.Load<GameObject>(key) : null;
        }
        public static string PrefabKeyFor(AppearancePieceDef def, BodyType? body)
        {
            // A null body falls back to BodyType's default value.
            return def != null ? def.PrefabKeyFor(body.GetValueOrDefault()) : string.Empty;
        }
        public static Mesh Uncovered(GameObject bodyPrefab, string region, GameObject piecePrefab, out Mesh source)
        {
            source = null;
            // Any missing input returns null with source left null.
            if (bodyPrefab == null || piecePrefab == null || string.IsNullOrEmpty(region)) { return null; }

            Renderer bodyRenderer = FindRegion(bodyPrefab, region);
            Mesh raw = MeshOf(bodyRenderer);
            if (raw == null || !Readable(raw)) { return null; }

            // source is set before the cache lookup, so the caller learns the original mesh even
            // on a cache hit or a later geometry failure.
            source = raw;
            // A destroyed cached mesh compares equal to null under Unity's equality, so it is
            // rebuilt.
            if (s_uncovered.TryGetValue((raw, piecePrefab), out Mesh cached) && cached != null) { return cached; }

            // A garment with no readable skinned geometry returns null, with source already set.
            if (!TryGeometry(piecePrefab, out System.Numerics.Vector3[] hiding, out int[] hidingTris)) { return null; }
            BindPose(bodyRenderer, bodyPrefab.transform, out Vector3[] under, out Vector3[] underNormals);

            System.Numerics.Vector3[] skin = new System.Numerics.Vector3[under.Length];
            System.Numerics.Vector3[] skinNormals = new System.Numerics.Vector3[underNormals.Length];
            for (int i = 0; i < under.Length; i++)
            {
                skin[i] = under[i].ToNumerics();
                skinNormals[i] = underNormals[i].ToNumerics();
            }

            int[] tris = raw.triangles;
            bool[] hidden = GarmentCoverage.HiddenTriangles(skin, skinNormals, tris, hiding, hidingTris);

            // The copy keeps every vertex; only the index lists change.
            Mesh clipped = UnityEngine.Object.Instantiate(raw);
            clipped.name = raw.name + " under " + piecePrefab.name;
            clipped.hideFlags = HideFlags.HideAndDontSave;   // ours now, returned below
            // first counts triangles across all submeshes, matching hidden, which is indexed over
            // raw.triangles; if submesh 0 has 10 triangles, submesh 1's first triangle reads
            // hidden[10].
            int first = 0;
            var keep = new List<int>();
            for (int sub = 0; sub < raw.subMeshCount; sub++)
            {
                int[] t = raw.GetTriangles(sub);
                keep.Clear();
                for (int i = 0; i + 2 < t.Length; i += 3, first++)
                {
                    if (hidden[first]) { continue; }
                    keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]);
                }
                clipped.SetTriangles(keep, sub);
            }
            // Stored under the original mesh and garment prefab, so the next request for that pair
            // returns this same mesh.
            s_uncovered[(raw, piecePrefab)] = clipped;
            return clipped;
        }
        public static bool TryGeometry(GameObject piecePrefab,
                                       out System.Numerics.Vector3[] vertices, out int[] triangles)
        {
            vertices = null;
            triangles = null;
            if (piecePrefab == null) { return false; }

            var verts = new List<System.Numerics.Vector3>();
            var tris = new List<int>();
            foreach (SkinnedMeshRenderer smr in piecePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = smr.sharedMesh;
                if (mesh == null || !Readable(mesh)) { continue; }

                // Normals are discarded; only positions feed the coverage test.
                BindPose(smr, piecePrefab.transform, out Vector3[] pv, out Vector3[] _);
                // Each mesh's indices are offset by the vertices gathered before it; after a
                // 100-vertex mesh, the next mesh's index 0 becomes 100.
                int first = verts.Count;
                for (int i = 0; i < pv.Length; i++) { verts.Add(pv[i].ToNumerics()); }
                int[] t = mesh.triangles;
                for (int i = 0; i < t.Length; i++) { tris.Add(first + t[i]); }
            }
            // False when no readable skinned mesh contributed any triangles.
            if (tris.Count == 0) { return false; }

            vertices = verts.ToArray();
            triangles = tris.ToArray();
            return true;
        }
        public static void BindPose(Renderer renderer, Transform root,
                                    out Vector3[] vertices, out Vector3[] normals)
        {
            Mesh mesh = MeshOf(renderer);
            Vector3[] v = mesh.vertices;
            Vector3[] n = mesh.normals;
            // Missing or mismatched normals become zero vectors, which stay zero after
            // normalizing.
            if (n == null || n.Length != v.Length) { n = new Vector3[v.Length]; }

            vertices = new Vector3[v.Length];
            normals = new Vector3[v.Length];
            // The mesh's stored shape is mapped through the node's current transform into root
            // space; no skinning is applied.
            Matrix4x4 nodeToRoot = NodeToRoot(renderer.transform, root);
            for (int i = 0; i < v.Length; i++)
            {
                vertices[i] = nodeToRoot.MultiplyPoint3x4(v[i]);
                normals[i] = nodeToRoot.MultiplyVector(n[i]).normalized;
            }
        }
        public static float PoseDeviation(SkinnedMeshRenderer renderer, Transform root, out string bone)
        {
            bone = string.Empty;
            Mesh mesh = renderer != null ? renderer.sharedMesh : null;
            if (mesh == null) { return 0f; }

            Transform[] posed = renderer.bones;
            Matrix4x4[] bind = mesh.bindposes;
            Matrix4x4 nodeToRoot = NodeToRoot(renderer.transform, root);
            // rootToWorld holds the root's world-to-local matrix, so products with it land in root
            // space, like nodeToRoot.
            Matrix4x4 rootToWorld = root != null ? root.worldToLocalMatrix : Matrix4x4.identity;

            float worst = 0f;
            var influenced = new HashSet<int>();
            // An unreadable mesh records no influenced bones, so the result is 0 with an empty
            // bone name.
            if (Readable(mesh))
            {
                BoneWeight[] weights = mesh.boneWeights;
                for (int i = 0; i < weights.Length; i++)
                {
                    BoneWeight w = weights[i];
                    if (w.weight0 > 0f) { influenced.Add(w.boneIndex0); }
                    if (w.weight1 > 0f) { influenced.Add(w.boneIndex1); }
                    if (w.weight2 > 0f) { influenced.Add(w.boneIndex2); }
                    if (w.weight3 > 0f) { influenced.Add(w.boneIndex3); }
                }
            }

            for (int i = 0; i < posed.Length && i < bind.Length; i++)
            {
                if (posed[i] == null || !influenced.Contains(i)) { continue; }
                // At the bind pose, a bone's local-to-world matrix times its bind pose equals the
                // node's own matrix, so the translation gap measures how far the bone has moved.
                Matrix4x4 onTheBody = rootToWorld * posed[i].localToWorldMatrix * bind[i];
                // Only translation is compared; a bone that only rotates adds no drift.
                float drift = (onTheBody.GetColumn(3) - nodeToRoot.GetColumn(3)).magnitude;
                if (drift > worst) { worst = drift; bone = posed[i].name; }
            }
            return worst;
        }
        private static Matrix4x4 NodeToRoot(Transform node, Transform root)
        {
            return (root != null ? root.worldToLocalMatrix : Matrix4x4.identity) * node.localToWorldMatrix;
        }
        /// <summary>
        /// In the editor every mesh counts as readable; in a player only meshes marked readable.
        /// </summary>
        public static bool Readable(Mesh mesh) { return mesh != null && (Application.isEditor || mesh.isReadable); }
        public static Renderer FindRegion(GameObject bodyPrefab, string region)
        {
            if (bodyPrefab == null || string.IsNullOrEmpty(region)) { return null; }
            foreach (Renderer renderer in bodyPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // The first renderer in hierarchy order whose object name matches the region wins.
                if (BodyPieces.Contains(renderer.gameObject.name, region)) { return renderer; }
            }
            return null;
        }

        public static Mesh MeshOf(Renderer renderer)
        {
            // Skinned renderers give their shared mesh; others use a MeshFilter on the same
            // object, or null.
            if (renderer is SkinnedMeshRenderer smr) { return smr.sharedMesh; }
            MeshFilter mf = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            return mf != null ? mf.sharedMesh : null;
        }
        /// <summary>
        /// Never cleared here, so clipped meshes, marked HideAndDontSave, persist for the life of
        /// the process.
        /// </summary>
        private static readonly Dictionary<(Mesh, GameObject), Mesh> s_uncovered =
            new Dictionary<(Mesh, GameObject), Mesh>();
    }
}
