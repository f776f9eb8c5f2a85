/*
 * Computes where and how a first-person hand holds an item, from its product kind and its bounds.
 * The constructor picks one of three grips: a fixed gun grip for pistols and SMGs, a side grip for
 * narrow bottle-like items, or an under-hand grip for everything else. It also sets the recoil and
 * finger values once, so the struct does not change after creation. CameraBounds measures an item
 * in the rotation it will be held at, producing bounds of the kind the constructor takes.
 * MaximumSize gives a size cap for each kind.
 */
using UnityEngine;

namespace Devolution.Player
{
    internal readonly struct FirstPersonItemPose
    {
        public readonly Vector3 Center;
        public readonly Vector3 WristFromCenter;
        public readonly Quaternion ItemRotation;
        public readonly Quaternion WristRotation;
        public readonly float FingerCurl;
        public readonly float IndexCurl;
        public readonly float ThumbCurl;
        public readonly float FingerLength;
        public readonly float RecoilLift;
        public readonly float RecoilTravel;

        public FirstPersonItemPose(ProductKind kind, Bounds bounds, Quaternion itemRotation)
        {
            var isPistol = kind == ProductKind.Pistol;
            var isSmg = kind == ProductKind.SMG;
            var isGun = isPistol || isSmg;
            var longBottle = kind == ProductKind.Soda || kind == ProductKind.WaterBottle || kind == ProductKind.WineBottle
                || kind == ProductKind.Ketchup || kind == ProductKind.PillBottle || kind == ProductKind.PotionBottle
                || kind == ProductKind.PeanutButter || kind == ProductKind.Milk || kind == ProductKind.Corn
                || kind == ProductKind.Banana || kind == ProductKind.ChickenDrumstick;
            var width = bounds.size.x;
            var height = bounds.size.y;

            ItemRotation = itemRotation;
            // Non-gun items keep full finger length and zero recoil, so these three values need no
            // branch later.
            FingerLength = isPistol ? 0.72f : isSmg ? 0.88f : 1f;
            RecoilLift = isPistol ? 9f : isSmg ? 4.5f : 0f;
            RecoilTravel = isPistol ? 0.045f : isSmg ? 0.025f : 0f;
            if (isGun)
            {
                Center = isPistol ? new Vector3(0.36f, -0.19f, 0.55f) : new Vector3(0.35f, -0.2f, 0.61f);
                WristFromCenter = isPistol
                    ? new Vector3(0.032f, -0.03f, -0.145f)
                    : new Vector3(0.043f, -0.05f, -0.045f);
                WristRotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);
                FingerCurl = isPistol ? -100f : -88f;
                IndexCurl = isPistol ? -78f : -72f;
                ThumbCurl = -28f;
            }
            else
            {
                Center = new Vector3(0.36f, -0.2f, 0.56f);
                // The width check below replaces Center outright, so a wide item loses the height
                // lift even if it is also tall.
                if (height > 0.25f) Center.y = -0.17f;
                if (width > 0.28f) Center = new Vector3(0.34f, -0.22f, 0.61f);
                if (longBottle && width < 0.16f)
                {
                    // The wrist sits 0.012 beyond the item's +x face, measured from the bounds
                    // center, so the hand clasps the item from the side.
                    WristFromCenter = new Vector3(bounds.extents.x + 0.012f, -0.02f, -0.085f);
                    WristRotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);
                    // Narrower items curl further. Example: a width of 0.0975 gives InverseLerp
                    // 0.5 and Lerp 82.5, so FingerCurl is -82.5 and IndexCurl is -72.5. Widths at
                    // or under 0.035 clamp to -105.
                    FingerCurl = -Mathf.Lerp(105f, 60f, Mathf.InverseLerp(0.035f, 0.16f, width));
                    IndexCurl = FingerCurl + 10f;
                    ThumbCurl = -25f;
                    // The early return skips the under-hand grip. Every field is already assigned
                    // by this point, as a struct constructor requires.
                    return;
                }
                // The wrist goes 0.015 below the item's bottom face, so the hand sits under the
                // item.
                WristFromCenter = new Vector3(0.015f, -bounds.extents.y - 0.015f, -0.065f);
                WristRotation = Quaternion.Euler(-80f, 175f, -8f);
                // Items narrower than 0.12 get the tighter curl of 42, and wider ones get 18.
                var grip = width < 0.12f ? 42f : 18f;
                FingerCurl = grip;
                IndexCurl = FingerCurl - 5f;
                ThumbCurl = -15f;
            }
        }

        /// <summary>
        /// Kinds not listed here, guns included, fall through to 0.34.
        /// </summary>
        public static float MaximumSize(ProductKind kind)
        {
            return kind switch
            {
                ProductKind.Egg => 0.11f,
                ProductKind.Peanut => 0.15f,
                ProductKind.Apple or ProductKind.Potato or ProductKind.Tomato or ProductKind.PillBottle => 0.180f,
                ProductKind.Grapes or ProductKind.PeanutButter => 0.220f,
                ProductKind.Ketchup or ProductKind.PotionBottle
                    or ProductKind.WaterBottle or ProductKind.Soda => 0.27f,
                ProductKind.Cereal or ProductKind.Milk or ProductKind.WineBottle => 0.32f,
                _ => 0.34f,
            };
        }

        public static Bounds CameraBounds(Transform item, Quaternion rotation)
        {
            var hasBounds = false;
            var bounds = new Bounds();
            var renderers = item.GetComponentsInChildren<Renderer>(true);
            for (var r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                // Maps the renderer's local space into the item's local space, which removes the
                // item's own position, rotation and scale.
                var local = item.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                var source = renderer.localBounds;
                for (var x = -1; x <= 1; x += 2)
                for (var y = -1; y <= 1; y += 2)
                for (var z = -1; z <= 1; z += 2)
                {
                    var corner = source.center + Vector3.Scale(source.extents, new Vector3(x, y, z));
                    // Multiplying by lossyScale restores the item's scale so sizes are in world
                    // units, and then the hold rotation is applied. The result is still relative
                    // to the item pivot.
                    var rotated = rotation * Vector3.Scale(item.lossyScale, local.MultiplyPoint3x4(corner));
                    // The first corner seeds the bounds, so a default Bounds at the origin is
                    // never encapsulated and stretched toward the pivot.
                    if (hasBounds)
                    {
                        bounds.Encapsulate(rotated);
                    }
                    else
                    {
                        bounds = new Bounds(rotated, Vector3.zero);
                        hasBounds = true;
                    }
                }
            }

            // With no renderers, this is a zero-size Bounds at the origin.
            return bounds;
        }
    }
}
