/*
 * Once at start, adds a paper price tag showing the buy price in front of each purchasable,
 * non-weapon item with a positive price. Every tag is a collider-less quad with a child TextMesh.
 * All tags share two materials created here and destroyed with the component.
 */
using Devolution.Combat;
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Player
{
    public sealed class WarehousePriceTags : MonoBehaviour
    {
        private Material paper;
        private Material ink;

        private void Start()
        {
            // Requires a WorldSync on the same GameObject whose items are filled by the time Start
            // runs.
            WorldSync world = GetComponent<WorldSync>();
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            paper = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            paper.SetColor("_BaseColor", Color.white);
            // The text material uses the built-in font's glyph atlas, which TextMesh geometry
            // samples.
            ink = new Material(Shader.Find("Devolution/Neighborhood Text")) { mainTexture = font.material.mainTexture };
            foreach (var item in world.Items)
            {
                PickupItem pickup = item.Object;
                if (!pickup.RequiresPurchase || pickup.BuyPrice <= 0 || WeaponCombat.IsWeapon(pickup.Kind))
                {
                    continue;
                }
                Bounds visualBounds = StoreShelves.VisualBounds(pickup);
                Vector3 forward = item.Rotation * Vector3.forward;
                // Sits 0.055 below the item's visual bottom and 0.275 out along its stored facing
                // rather than its current transform rotation.
                Vector3 lowTagPosition = new Vector3(visualBounds.center.x, visualBounds.min.y - 0.055f, visualBounds.center.z) + forward * 0.275f;
                GameObject tag = GameObject.CreatePrimitive(PrimitiveType.Quad);
                tag.name = $"Shelf price ${pickup.BuyPrice}";
                // Removing the collider keeps the tag out of physics and raycasts.
                Object.Destroy(tag.GetComponent<Collider>());
                // The tag is parented to the item's parent and keeps its world pose, so it stays
                // in place when the item is carried off.
                tag.transform.SetParent(pickup.transform.parent, true);
                tag.transform.SetPositionAndRotation(lowTagPosition, Quaternion.LookRotation(-forward, Vector3.up));
                tag.transform.localScale = new Vector3(0.22f, 0.09f, 1);
                var tagRenderer = tag.GetComponent<MeshRenderer>();
                tagRenderer.sharedMaterial = paper;
                tagRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tagRenderer.receiveShadows = false;

                TextMesh text = new GameObject("Price").AddComponent<TextMesh>();
                text.transform.SetParent(tag.transform, false);
                // Offsets the text slightly off the quad's surface so the two do not z-fight.
                text.transform.localPosition = new Vector3(0, 0, -0.002f);
                // These values are the inverse of the tag's 0.22 by 0.09 scale, so the text is not
                // stretched.
                text.transform.localScale = new Vector3(4.5454545f, 11.111111f, 1f);
                text.font = font;
                text.text = $"${pickup.BuyPrice}";
                text.fontSize = 64;
                text.characterSize = 0.009f;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.color = Color.black;
                var textRenderer = text.GetComponent<MeshRenderer>();
                textRenderer.sharedMaterial = ink;
                textRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                textRenderer.receiveShadows = false;
            }
        }

        private void OnDestroy()
        {
            // Materials created at runtime are destroyed explicitly here.
            if (paper != null) Object.Destroy(paper);
            if (ink != null) Object.Destroy(ink);
        }
    }
}
