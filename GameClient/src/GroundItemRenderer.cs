using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Makes the <see cref="GroundItemTable"/> something a player can see: one figure per
    /// thing lying in the world, authored from <see cref="ItemDefAsset.GroundPrefab"/>.
    ///
    /// Structurally this is <see cref="PoolingActorRenderer"/> rebuilt over the one difference
    /// an item has — its pool is keyed by what it IS rather than by which body is borrowing it.
    /// Fifty of the same feather therefore
    /// costs one asset and fifty transforms, which is the whole answer to "what if a player
    /// drops a hundred swords".
    ///
    /// Billboarded items face the camera every frame. That is a fact about how trees are drawn
    /// in this world (see <see cref="BillboardTrees"/>), applied to the same kind of sprite.
    /// </summary>
    [DisallowMultipleComponent]
    public class GroundItemRenderer : MonoBehaviour
    {
        public GroundItemTable Table { get; } = new();

        private SimRunner _runner;
        private Transform _root;

        private readonly Dictionary<int, GameObject> _live = new();
        private readonly Dictionary<string, Queue<GameObject>> _pool = new();
        private readonly Dictionary<int, string> _borrowedFrom = new();
        private readonly List<int> _stale = new();
        private readonly List<Transform> _billboards = new();

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _root = new GameObject("GroundItems").transform;
            _root.SetParent(transform, false);
        }

        private void LateUpdate()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            // Poll runs even when there is no client, so the table can catch up before the
            // renderer decides whether to draw anything.
            Table.Poll(client);

            // While there is no ready client, every figure goes back to its pool rather than being
            // destroyed, so a reconnect reuses them.
            if (client == null || !client.IsReady)
            {
                ReturnAll();
                return;
            }

            foreach (var id in Table.Ids)
            {
                // Only ids without a figure are borrowed. A figure already live keeps the position
                // it was given when it was borrowed.
                if (!_live.ContainsKey(id) && Table.TryGet(id, out var known))
                {
                    _live.Add(id, Borrow(in known));
                }
            }

            ReturnDeparted();
            FaceBillboards();
        }

        private GameObject Borrow(in GroundItemTable.Known known)
        {
            var key = PoolKey(in known);
            GameObject item;
            if (_pool.TryGetValue(key, out var parked) && parked.Count > 0)
            {
                item = parked.Dequeue();
            }
            else
            {
                item = Create(in known);
                // Only new objects are parented here, because a pooled one was already placed
                // under _root when it was first created.
                item.transform.SetParent(_root, false);
            }

            // The key is recorded at borrow time, so a figure is always parked back in the queue
            // it came from, even if its definition resolves differently later.
            _borrowedFrom[known.GroundItemId] = key;

            item.transform.position = known.Position.ToUnity();
            item.name = known.Def != null
                ? $"GroundItem_{known.Def.Key}_{known.GroundItemId}"
                : $"GroundItem_unknown{known.ItemId}_{known.GroundItemId}";
            item.SetActive(true);
            return item;
        }

        private GameObject Create(in GroundItemTable.Known known)
        {
            // Billboards are registered only on creation. A pooled object being reused is already
            // in the list, so it is not added twice.
            var item = ItemModels.Create(known.Def, out var billboard);
            if (billboard != null)
            {
                _billboards.Add(billboard);
            }

            return item;
        }

        /// <summary>Faces sprites toward the camera along its OWN forward axis rather than
        /// toward it, for the trees' reason: the camera is steeply angled, the sprites stand
        /// vertical, and <c>LookRotation(-cam.right, up)</c> tipped a standing card into
        /// leaning away from the camera. See <see cref="BillboardTrees"/>.</summary>
        private void FaceBillboards()
        {
            var camera = Camera.main;
            if (camera == null || _billboards.Count == 0)
            {
                return;
            }

            var along = camera.transform;
            // The loop walks backwards so that RemoveAt does not skip the entry that shifts into
            // the freed index.
            for (var i = _billboards.Count - 1; i >= 0; i--)
            {
                var billboard = _billboards[i];
                if (billboard == null)
                {
                    // Gone with its item — no Remove callback exists to keep this in sync,
                    // and scanning a handful every frame is cheaper than subscribing.
                    _billboards.RemoveAt(i);
                }
                else if (billboard.gameObject.activeInHierarchy)
                {
                    // Take the camera's own forward and up, so the card lies in the view plane.
                    billboard.rotation = Quaternion.LookRotation(along.forward, along.up);
                }
            }
        }

        private static string PoolKey(in GroundItemTable.Known known)
        {
            return ItemModels.PoolKey(known.Def, known.ItemId);
        }

        private void ReturnDeparted()
        {
            // Stale ids are collected first, because Return removes from _live and the dictionary
            // cannot be changed while it is being enumerated.
            _stale.Clear();
            foreach (var pair in _live)
            {
                if (!Table.TryGet(pair.Key, out _))
                {
                    _stale.Add(pair.Key);
                }
            }

            for (var i = 0; i < _stale.Count; i++)
            {
                Return(_stale[i]);
            }
        }

        private void ReturnAll()
        {
            if (_live.Count == 0)
            {
                return;
            }

            _stale.Clear();
            foreach (var pair in _live)
            {
                _stale.Add(pair.Key);
            }

            for (var i = 0; i < _stale.Count; i++)
            {
                Return(_stale[i]);
            }
        }

        private void Return(int groundItemId)
        {
            if (!_live.TryGetValue(groundItemId, out var item))
            {
                return;
            }

            _live.Remove(groundItemId);
            // A figure with no recorded key is parked under the empty string rather than being
            // dropped.
            var key = _borrowedFrom.TryGetValue(groundItemId, out var borrowed) ? borrowed : string.Empty;
            _borrowedFrom.Remove(groundItemId);

            // A figure that has already been destroyed is forgotten rather than pooled, so a dead
            // object never comes back out of a queue.
            if (item == null)
            {
                return;
            }

            item.SetActive(false);
            if (!_pool.TryGetValue(key, out var parked))
            {
                parked = new Queue<GameObject>();
                _pool.Add(key, parked);
            }

            parked.Enqueue(item);
        }
    }
}
