/*
 * Highlights the current tutorial destination for the local player: the warehouse during the
 * Warehouse step while the player is outside it, and the store during ReturnToStore. Start gathers
 * the renderers once by scene object names and unions the warehouse bounds, which ShopTutorial
 * also uses to decide whether the player is inside. Each LateUpdate renders those renderers into a
 * screen-sized mask and filters it through an outline shader into a second texture. OnGUI then
 * overlays that outline full-screen along with a clamped label giving the destination's distance.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Devolution.Multiplayer
{
    /// <summary>Client-local whole-destination halo, occluded by the current camera.</summary>
    public sealed class TutorialDestinationGlow : MonoBehaviour
    {
        private Renderer[] warehouse, store;
        private Bounds warehouseBounds;
        private RenderTexture mask, outline;
        private Material maskMaterial, outlineMaterial;
        private CommandBuffer commands;
        private bool visible;
        private GUIStyle label;

        private void Start()
        {
            GameObject map = GameObject.Find("Corrected City Map");
            // Keeps WH_ renderers but drops yard, ground, fence, marking and "gond" parts, so the
            // bounds cover the remaining building pieces.
            warehouse = map == null ? System.Array.Empty<Renderer>() : map.GetComponentsInChildren<Renderer>()
                .Where(r => r.name.StartsWith("WH_") && !r.name.Contains("Yard") && !r.name.Contains("gond")
                         && !r.name.Contains("Ground") && !r.name.Contains("Fence") && !r.name.Contains("Markings")).ToArray();
            GameObject shop = GameObject.Find("Drive Through Store");
            store = shop == null ? System.Array.Empty<Renderer>() : shop.GetComponentsInChildren<Renderer>();
            if (warehouse.Length > 0)
            {
                // The union starts from the first renderer's bounds rather than a default box, so
                // it isn't stretched toward the world origin.
                warehouseBounds = warehouse[0].bounds;
                foreach (Renderer r in warehouse) warehouseBounds.Encapsulate(r.bounds);
            }
            maskMaterial = new Material(Resources.Load<Shader>("Tutorial/DestinationMask"));
            outlineMaterial = new Material(Resources.Load<Shader>("Tutorial/DestinationOutline"));
            commands = new CommandBuffer { name = "Tutorial destination silhouette" };
        }

        /// <summary>
        /// The test is horizontal only, so any height counts; a zero-size box means no warehouse
        /// was found, and the test then always returns false.
        /// </summary>
        public bool Contains(Vector3 position) =>
            warehouseBounds.size != Vector3.zero && position.x >= warehouseBounds.min.x &&
            position.x <= warehouseBounds.max.x && position.z >= warehouseBounds.min.z && position.z <= warehouseBounds.max.z;

        private void LateUpdate()
        {
            // Cleared first so that OnGUI draws nothing after any early return below.
            visible = false;
            WorldSync world = WorldSync.Instance;
            NetworkPlayer player = NetworkPlayer.Local;
            if (world == null || player == null || player.ViewCamera == null || MultiplayerSession.InputBlocked) return;
            bool shopping = world.Tutorial.Phase == ShopTutorial.Step.Warehouse && !Contains(player.transform.position);
            bool returning = world.Tutorial.Phase == ShopTutorial.Step.ReturnToStore;
            if (!shopping && !returning) return;
            Renderer[] renderers = shopping ? warehouse : store;
            if (renderers == null || renderers.Length == 0) return;
            // Both textures are rebuilt together on first use and whenever the screen size
            // changes.
            if (mask == null || mask.width != Screen.width || mask.height != Screen.height)
            {
                ReleaseTextures();
                mask = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
                outline = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
                mask.Create(); outline.Create();
            }
            Camera cam = player.ViewCamera;
            commands.Clear();
            commands.SetRenderTarget(mask);
            // Clears only colour, to transparent, so each frame's mask starts empty.
            commands.ClearRenderTarget(false, true, Color.clear);
            // Uses the player camera's view and projection, with the projection adjusted for
            // render-texture targets on the current GPU.
            commands.SetViewProjectionMatrices(cam.worldToCameraMatrix, GL.GetGPUProjectionMatrix(cam.projectionMatrix, true));
            foreach (Renderer r in renderers)
            {
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                // One draw per material slot, so every submesh of the renderer enters the mask.
                for (int i = 0; i < r.sharedMaterials.Length; ++i) commands.DrawRenderer(r, maskMaterial, i);
            }
            Graphics.ExecuteCommandBuffer(commands);
            // Turns the mask into the outline image that OnGUI displays.
            Graphics.Blit(mask, outline, outlineMaterial);
            visible = true;
        }

        private void OnGUI()
        {
            // Draws only during repaint, and only after a LateUpdate that got as far as rendering.
            if (!visible || Event.current.type != EventType.Repaint) return;
            Matrix4x4 matrix = GUI.matrix; Color color = GUI.color; int depth = GUI.depth;
            GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.depth = 5;
            // Flips V on platforms whose UV origin is at the top, so the overlay lines up with the
            // screen.
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, Screen.width, Screen.height), outline,
                SystemInfo.graphicsUVStartsAtTop ? new Rect(0f, 1f, 1f, -1f) : new Rect(0f, 0f, 1f, 1f));
            NetworkPlayer player = NetworkPlayer.Local;
            bool shopping = WorldSync.Instance.Tutorial.Phase == ShopTutorial.Step.Warehouse;
            Vector3 target = shopping ? warehouseBounds.center : MultiplayerSession.Instance.StoreSpawnPosition;
            Vector3 screen = player.ViewCamera.WorldToScreenPoint(target);
            // A point behind the camera projects mirrored, so x is flipped back and y is centred
            // to keep the label on the target's side.
            if (screen.z < 0f) { screen.x = Screen.width - screen.x; screen.y = Screen.height * 0.5f; }
            // These margins keep the 240 by 32 label fully on screen.
            float x = Mathf.Clamp(screen.x, 120f, Screen.width - 120f);
            float y = Mathf.Clamp(Screen.height - screen.y, 185f, Screen.height - 130f);
            if (label == null) label = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.4f, 1f, 0.8f) } };
            GUI.Label(new Rect(x - 120f, y - 16f, 240f, 32f), $"{(shopping ? "WAREHOUSE" : "STORE")}  {Vector3.Distance(player.transform.position, target):0} m", label);
            GUI.matrix = matrix; GUI.color = color; GUI.depth = depth;
        }

        private void ReleaseTextures()
        {
            // Frees the GPU memory, then destroys the texture object.
            if (mask != null) { mask.Release(); Destroy(mask); }
            if (outline != null) { outline.Release(); Destroy(outline); }
        }
        private void OnDestroy()
        {
            ReleaseTextures(); commands?.Release();
            if (maskMaterial != null) Destroy(maskMaterial);
            if (outlineMaterial != null) Destroy(outlineMaterial);
        }
    }
}
