/*
 * Marks a scene object as something the player can pick up and carries its settings: display name,
 * hold rotation, product kind and whether it must be bought. Buy price, sell price, icon and
 * default name all come from ProductEconomy, keyed by the kind, so changing the kind through
 * Configure changes all of them. Only Cheese gets a hold offset, which is measured from its
 * renderers and cached on the instance.
 */
using UnityEngine;

namespace Devolution.Player
{
    [DisallowMultipleComponent]
    public sealed class PickupItem : MonoBehaviour
    {
        [SerializeField] private string displayName = "Item";
        [SerializeField] private Vector3 holdRotation = new(0f, 25f, 0f);
        [SerializeField] private ProductKind productKind;
        [SerializeField] private bool requiresPurchase;
        private bool holdVisualCenterCached;
        private Vector3 holdVisualCenterFromPivot;

        /// <summary>
        /// A blank or whitespace name falls back to the GameObject's name.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? gameObject.name : displayName;
        public Vector3 HoldRotation => holdRotation;

        public Vector3 HoldVisualCenterFromPivot =>
            productKind == ProductKind.Cheese ? GetHoldVisualCenterFromPivot() : Vector3.zero;

        public ProductKind Kind => productKind;
        public bool RequiresPurchase => requiresPurchase;
        public int BuyPrice => ProductEconomy.BuyPrice(productKind);
        public int SellPrice => ProductEconomy.SellPrice(productKind);
        public Texture2D Icon => ProductEconomy.Icon(productKind);

        public void Configure(string newDisplayName)
        {
            displayName = newDisplayName;
        }

        public void Configure(ProductKind kind)
        {
            // The kind-only overload defaults to requiring purchase.
            Configure(kind, true);
        }

        public void Configure(ProductKind kind, bool purchaseRequired)
        {
            productKind = kind;
            // This overwrites any name set earlier through Configure(string), so a custom name
            // must be applied after the kind.
            displayName = ProductEconomy.DisplayName(kind);
            requiresPurchase = purchaseRequired;
        }

        private Vector3 GetHoldVisualCenterFromPivot()
        {
            if (holdVisualCenterCached)
                return holdVisualCenterFromPivot;

            // The flag is set before measuring, so the result is computed only once, even when it
            // is zero. Later changes to child renderers are not picked up.
            holdVisualCenterCached = true;
            var hasBounds = false;
            var bounds = new Bounds();
            var renderers = GetComponentsInChildren<Renderer>(true);
            for (var r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                var local = transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                var source = renderer.localBounds;
                for (var x = -1; x <= 1; x += 2)
                for (var y = -1; y <= 1; y += 2)
                for (var z = -1; z <= 1; z += 2)
                {
                    var corner = source.center + Vector3.Scale(source.extents, new Vector3(x, y, z));
                    // Unlike CameraBounds, no lossyScale is applied here, so the center stays in
                    // the item's local, unscaled units.
                    var point = local.MultiplyPoint3x4(corner);
                    if (hasBounds)
                    {
                        bounds.Encapsulate(point);
                    }
                    else
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        hasBounds = true;
                    }
                }
            }

            // With no renderers, the offset is zero.
            holdVisualCenterFromPivot = hasBounds ? bounds.center : Vector3.zero;
            return holdVisualCenterFromPivot;
        }
    }
}
