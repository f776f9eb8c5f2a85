/*
 * Hides distant purchasable stock that no one has touched, using a CullingGroup that follows the
 * active camera. Each purchasable item gets a 0.5-unit sphere at its stored position, and the
 * group has one band boundary at 35 units. When an item is beyond 35 units and is unpaid, unowned
 * and not dynamic, its renderers are forced off. Update tracks the local player's view camera and
 * re-shows hidden items once they qualify, and ShowPurchasedItem lets other code show one
 * directly.
 */
using System.Collections.Generic;
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Player
{
    public sealed class WarehouseStockVisibility : MonoBehaviour
    {
        /// <summary>
        /// Maps each stock item to its shared index in stock, renderers and hidden.
        /// </summary>
        private readonly Dictionary<PickupItem, int> indices = new Dictionary<PickupItem, int>();

        private CullingGroup group;
        private WorldSync world;
        private WorldSync.Item[] stock;
        private Renderer[][] renderers;
        private Camera currentCamera;
        private bool[] hidden;
        /// <summary>
        /// Counts the stock items currently hidden, kept in step by SetHidden.
        /// </summary>
        public int CulledCount { get; private set; }

        private void Start()
        {
            world = GetComponent<WorldSync>();
            List<WorldSync.Item> forSale = new List<WorldSync.Item>();
            foreach (WorldSync.Item item in world.Items)
            {
                if (item.Object.RequiresPurchase)
                {
                    forSale.Add(item);
                }
            }
            stock = forSale.ToArray();
            renderers = new Renderer[stock.Length][];
            hidden = new bool[stock.Length];
            var spheres = new BoundingSphere[stock.Length];
            for (int i = 0; i < stock.Length; i++)
            {
                indices.Add(stock[i].Object, i);
                renderers[i] = stock[i].Object.GetComponentsInChildren<Renderer>(true);
                spheres[i] = new BoundingSphere(stock[i].Position, 0.5f);
            }
            group = new CullingGroup();
            group.SetBoundingSpheres(spheres);
            group.SetBoundingSphereCount(spheres.Length);
            // Band 0 is within 35 units of the reference point, and band 1 lies beyond.
            group.SetBoundingDistances(new float[] { 35 });
            group.onStateChanged = OnVisibilityChanged;
            // Until a local player's camera exists, the first enabled camera found is used.
            foreach (Camera camera in Object.FindObjectsByType<Camera>())
            {
                if (!camera.enabled)
                {
                    continue;
                }
                SetCamera(camera);
                break;
            }
        }

        private void Update()
        {
            // Keeps the current camera while there is no local player.
            Camera camera = NetworkPlayer.Local != null ? NetworkPlayer.Local.ViewCamera : currentCamera;
            if (camera != null && camera != currentCamera)
            {
                SetCamera(camera);
            }
            // Bands change only with the distance to an item's start position, so a hidden item that a player
            // has since touched is shown here.
            for (int i = 0; i < stock.Length; i++)
            {
                if (hidden[i] && (stock[i].Paid || stock[i].Owner != WorldSync.Nobody || stock[i].Dynamic))
                {
                    SetHidden(i, false);
                }
            }
        }

        private void SetCamera(Camera camera)
        {
            currentCamera = camera;
            group.targetCamera = camera;
            group.SetDistanceReferencePoint(camera.transform);
        }

        private void OnVisibilityChanged(CullingGroupEvent change)
        {
            WorldSync.Item item = stock[change.index];
            // A band above 0 means beyond 35 units; an untouched item 40 units away is hidden, and
            // one 30 units away is shown.
            bool hide = change.currentDistance > 0 && !item.Paid && item.Owner == WorldSync.Nobody && !item.Dynamic;
            SetHidden(change.index, hide);
        }

        private void SetHidden(int index, bool value)
        {
            // Repeated calls with the same value change nothing, which keeps CulledCount exact.
            if (hidden[index] == value)
            {
                return;
            }
            hidden[index] = value;
            CulledCount += value ? 1 : -1;
            foreach (Renderer renderer in renderers[index])
            {
                if (renderer != null)
                {
                    // forceRenderingOff leaves each renderer's enabled state alone; destroyed
                    // renderers are skipped.
                    renderer.forceRenderingOff = value;
                }
            }
        }

        public void ShowPurchasedItem(PickupItem item)
        {
            // Items that are not purchasable stock are ignored.
            if (indices.TryGetValue(item, out int index))
            {
                SetHidden(index, false);
            }
        }

        private void OnDestroy()
        {
            // The CullingGroup is released explicitly when the component goes away.
            group?.Dispose();
        }
    }
}
