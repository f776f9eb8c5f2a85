/*
 * Builds a fixed set of shelf slots for the store's free stock and puts each stock item into one.
 * The constructor reads slot heights from the items already sitting on each empty-shelf renderer
 * and mirrors slots onto the far face of center gondolas. It then snaps every stock item to its
 * nearest free slot and records that pose as the item's stored state. FindTarget later picks the
 * slot that a player aiming at a shelf would fill, and Place sizes an item and rests it on a slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Devolution.Multiplayer;
using Devolution.Effects;

namespace Devolution.Player
{
    public sealed class StoreShelves
    {
        private readonly WorldSync world;
        private readonly Renderer[] shelves;
        /// <summary>
        /// The union of all shelf bounds in x and z, with a fixed 5-unit height around the union's
        /// center; it stays default when there are no shelves.
        /// </summary>
        private readonly Bounds interior;
        /// <summary>
        /// Holds the world scale of each product kind as stocked at start; when a kind appears more
        /// than once, the last item seen wins.
        /// </summary>
        private readonly Dictionary<ProductKind, Vector3> productScales = new Dictionary<ProductKind, Vector3>();

        public sealed class Slot
        {
            public Renderer Shelf;
            /// <summary>
            /// The point where the bottom-center of an item's visual bounds is placed.
            /// </summary>
            public Vector3 Surface;
            public Quaternion Rotation;
        }
        public Slot[] Slots { get; }

        /// <summary>Whether a position lies inside the store interior that the shelves span.</summary>
        public bool ContainsPlayer(Vector3 position) => interior.Contains(position);

        public StoreShelves(WorldSync world)
        {
            this.world = world;
            GameObject store = GameObject.Find("Drive Through Store");
            shelves = store == null ? Array.Empty<Renderer>()
                : store.GetComponentsInChildren<Renderer>().Where(r => r.name.IndexOf("EmptyShelves", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (shelves.Length == 0)
            {
                Slots = Array.Empty<Slot>();
                return;
            }
            Bounds source = shelves[0].bounds;
            foreach (Renderer shelf in shelves)
            {
                source.Encapsulate(shelf.bounds);
            }
            interior = new Bounds(source.center, new Vector3(source.size.x, 5.0f, source.size.z));
            List<Slot> slots = new List<Slot>();
            // Only non-purchase items under the root of that name are shelved here.
            WorldSync.Item[] stock = world.Items.Where(i => !i.Object.RequiresPurchase && i.Object.transform.root.name == "Interactive Product Stock").ToArray();
            foreach (WorldSync.Item item in stock)
            {
                productScales[item.Object.Kind] = item.Object.transform.lossyScale;
            }
            foreach (Renderer shelf in shelves)
            {
                // Each item belongs to the shelf whose bounds lie closest to its visual center.
                // That shelf's items are grouped into levels by visual bottom height rounded to
                // centimetres, lowest first.
                foreach (IGrouping<int, WorldSync.Item> shelfGroup in stock
                    .Where(i => shelves.OrderBy(r => Vector3.SqrMagnitude(r.bounds.ClosestPoint(VisualBounds(i.Object).center) - VisualBounds(i.Object).center)).First() == shelf)
                    .GroupBy(i => Mathf.RoundToInt(VisualBounds(i.Object).min.y * 100)).OrderBy(g => g.Key))
                {
                    // The first item on a level supplies the height, the x position and the facing
                    // for all three of that level's slots.
                    WorldSync.Item item = shelfGroup.First();
                    Bounds visual = VisualBounds(item.Object);
                    for (int column = 0; column < 3; column++)
                    {
                        // Splits the shelf's z extent into thirds; a shelf centred at z 10 with
                        // depth 3 gets slots at 9, 10 and 11.
                        slots.Add(new Slot { Shelf = shelf, Surface = new Vector3(visual.center.x, visual.min.y, shelf.bounds.center.z + (column - 1) * shelf.bounds.size.z / 3f),
                            Rotation = item.Object.transform.rotation });
                    }
                }
            }
            // Iterates over a copy because mirrored slots are appended to the list inside the
            // loop.
            foreach (Slot slot in slots.ToArray())
            {
                if (slot.Shelf.name.IndexOf("CenterGondola", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Reflects x across the gondola's center and turns the facing by 180 degrees;
                    // with a center x of 5, a surface at 4.6 is mirrored to 5.4.
                    Vector3 opposite = slot.Surface; opposite.x = 2 * slot.Shelf.bounds.center.x - opposite.x;
                    Quaternion oppositeRotation = Quaternion.AngleAxis(180, Vector3.up) * slot.Rotation;
                    slots.Add(new Slot { Shelf = slot.Shelf, Surface = opposite, Rotation = oppositeRotation });
                }
            }
            Slots = slots.ToArray();
            foreach (WorldSync.Item item in stock)
            {
                Bounds visual = VisualBounds(item.Object);
                // Each item takes the nearest slot that no stock item holds yet, and Place sets
                // ShelfSlot so later items skip it. There must be at least as many slots as stock
                // items, because First throws on an empty sequence.
                int slotIndex = Enumerable.Range(0, Slots.Length).Where(i => !stock.Any(other => other.ShelfSlot == i))
                    .OrderBy(i => (Slots[i].Surface - new Vector3(visual.center.x, visual.min.y, visual.center.z)).sqrMagnitude).First();
                Place(item, slotIndex);
                item.Position = item.Object.transform.position;
                item.Rotation = item.Object.transform.rotation;
                item.OriginalScale = item.Object.transform.localScale;
            }
        }

        public static Bounds VisualBounds(PickupItem item)
        {
            // Includes inactive children; an item without renderers gets a 0.2-unit cube around
            // its position.
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return new Bounds(item.transform.position, Vector3.one * 0.2f);
            }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        public bool FindTarget(NetworkPlayer player, out int slot, out bool full)
        {
            slot = -1; full = false;
            if (player == null || world.InventoryItem(player.OwnerClientId, player.SelectedInventorySlot.Value) == null)
            {
                return false;
            }
            Physics.SyncTransforms();
            // Takes the nearest hit within 3.25 units that is not on the player; when nothing is
            // hit, the default struct's collider is null.
            RaycastHit hit = Physics.RaycastAll(player.EyePosition, player.LookDirection, 3.25f, TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore)
                .Where(h => !h.transform.IsChildOf(player.transform)).OrderBy(h => h.distance).FirstOrDefault();
            if (hit.collider == null)
            {
                return false;
            }
            Renderer target = null;
            PickupItem current = hit.collider.GetComponentInParent<PickupItem>();
            if (current != null)
            {
                int itemId = world.IdOf(current);
                if (itemId >= 0 && world.Items[itemId].ShelfSlot >= 0)
                {
                    target = Slots[world.Items[itemId].ShelfSlot].Shelf;
                }
            }
            if (target == null)
            {
                foreach (Renderer shelf in shelves)
                {
                    // Also matches siblings that carry the shelf's prefix; for example,
                    // Aisle_EmptyShelves yields Aisle_.
                    string paired = shelf.name.Replace("_EmptyShelves", "_");
                    if (hit.transform == shelf.transform || hit.transform.IsChildOf(shelf.transform)
                        || (hit.transform.IsChildOf(shelf.transform.parent) && hit.transform.name.IndexOf(paired, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        target = shelf;
                        break;
                    }
                }
            }
            if (target == null)
            {
                return false;
            }
            // Keeps only the slots whose facing points toward the player's eye, so on a center
            // gondola only the near side qualifies.
            Slot[] faceSlots = Slots.Where(s => s.Shelf == target && Vector3.Dot(s.Rotation * Vector3.forward, player.EyePosition - target.bounds.center) > 0).ToArray();
            if (faceSlots.Length == 0)
            {
                return false;
            }
            float best = float.MaxValue, bestDistance = float.MaxValue;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot candidate = Slots[i];
                // A slot counts as taken only while an unconsumed item owned by nobody sits in it.
                if (!faceSlots.Contains(candidate) || world.Items.Any(item => item.ShelfSlot == i && !item.Consumed && item.Owner == WorldSync.Nobody))
                {
                    continue;
                }
                // Prefers the slot whose surface height plus 0.1 is vertically nearest the hit.
                // Heights within 0.02 of the best count as tied and are settled by squared
                // distance.
                float vertical = Mathf.Abs(candidate.Surface.y + 0.1f - hit.point.y), distance = (candidate.Surface - hit.point).sqrMagnitude;
                if (vertical < best - 0.02f || (Mathf.Abs(vertical - best) <= 0.02f && distance < bestDistance))
                {
                    best = vertical;
                    bestDistance = distance;
                    slot = i;
                }
            }
            // Returns true whenever a facing shelf was found; full reports that every facing slot
            // is taken, and slot stays -1.
            full = slot < 0;
            return true;
        }

        public void Place(WorldSync.Item item, int index)
        {
            Slot slot = Slots[index];
            Transform transform = item.Object.transform;
            if (item.Body != null)
            {
                // Interpolation is turned off so the pose jump below is not smoothed from the old
                // pose.
                item.Body.interpolation = RigidbodyInterpolation.None;
            }
            if (productScales.TryGetValue(item.Object.Kind, out Vector3 targetScale))
            {
                Vector3 parentScale = transform.parent == null ? Vector3.one : transform.parent.lossyScale;
                // Divides by the parent's world scale so the world scale matches the stocked one;
                // a target of 0.5 under a parent of scale 2 gives a local scale of 0.25.
                transform.localScale = new Vector3(targetScale.x / parentScale.x, targetScale.y / parentScale.y, targetScale.z / parentScale.z);
            }
            transform.rotation = slot.Rotation;
            item.Object.gameObject.SetActive(true);
            Bounds visual = VisualBounds(item.Object);
            float largest = Mathf.Max(visual.size.x, visual.size.y, visual.size.z);
            // An item whose largest dimension is over 0.31 is shrunk uniformly to 0.31, so an item
            // of 0.62 is halved, and its bounds are then measured again.
            if (largest > 0.31f)
            {
                transform.localScale *= 0.31f / largest;
                visual = VisualBounds(item.Object);
            }
            transform.position += new Vector3(slot.Surface.x - visual.center.x, slot.Surface.y - visual.min.y, slot.Surface.z - visual.center.z);
            if (item.Body != null)
            {
                // The rigidbody pose is set directly as well, so the physics body matches the
                // moved transform.
                item.Body.position = transform.position;
                item.Body.rotation = transform.rotation;
            }
            item.ShelfSlot = index;
        }
    }
}
