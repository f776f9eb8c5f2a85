/*
 * Two presentation components are defined here, and neither one changes game state.
 * DayStartAnnouncement watches the synced day number and, when a new day opens within its first
 * five seconds, plays a sound and shows an animated "DAY N" card through immediate-mode GUI for
 * Duration seconds. LateUpdate advances the card's age and OnGUI draws it from that age.
 * LivePlayerPortrait finds the humanoid renderers under a networked player and redraws them into a
 * 160×160 RenderTexture at up to 30 frames per second. It uses its own command buffer, so no scene
 * camera is involved.
 */
using UnityEngine;

namespace Devolution.Multiplayer
{
    /// <summary>
    /// Local full-screen Day N session-start card with a sound cue.
    /// It is presentation only and never changes the day timer or game state.
    /// </summary>
    public sealed class DayStartAnnouncement : MonoBehaviour
    {
        public const float Duration = 2.8f;
        private WorldSync world;
        private AudioSource sound;
        private int observedDay;
        private int pendingDay;
        private float pendingAt;
        private GUIStyle title;
        private Texture2D underline, shade;
        /// <summary>
        /// Seconds since the card started, or -1 when no card is running. It keeps counting past
        /// Duration, and Visible then turns false.
        /// </summary>
        private float age = -1f;

        public bool Visible => age >= 0f && age < Duration && !MultiplayerSession.InputBlocked;
        public int PresentedDay => world != null && world.Day != null ? world.Day.DisplayDayNumber : 1;
        public int PlayCount { get; private set; }
        public float Age => age;
        public bool SoundPlaying => sound != null && sound.isPlaying;

        void Awake()
        {
            world = GetComponent<WorldSync>();
            sound = gameObject.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            sound.loop = false;
            sound.spatialBlend = 0f;
            sound.volume = 0.72f;
            sound.priority = 20;
            sound.clip = Resources.Load<AudioClip>("Audio/DayStart");
        }

        void LateUpdate()
        {
            var session = MultiplayerSession.Instance;
            // Leaving the game or closing the day drops any queued card. observedDay is not reset
            // here, so reopening the same day number does not replay the card.
            if (session == null || !session.InGame || session.Busy || !world.Day.IsOpen)
            {
                pendingDay = 0;
                age = -1f;
                if (sound.isPlaying) sound.Stop();
                return;
            }
            // While the tutorial runs, the day is not observed and a running card is hidden. This
            // keeps the card from being shown under tutorial UI.
            if (world.Tutorial.Active) { age = -1f; return; }
            // Only a change seen within the day's first five seconds queues a card, so joining
            // later in a day shows nothing. Day 1 waits an extra second; a later day shows on the
            // next eligible frame.
            if (world.Day.DayNumber != observedDay)
            {
                observedDay = world.Day.DayNumber;
                if (world.Day.ElapsedSeconds < 5d)
                {
                    pendingDay = observedDay;
                    pendingAt = Time.unscaledTime + (observedDay == 1 ? 1f : 0f);
                }
            }
            // Blocked input hides the card and stops the sound but keeps pendingDay, so a queued
            // card still plays once input is released.
            if (MultiplayerSession.InputBlocked)
            {
                if (age >= 0f) age = -1f;
                if (sound.isPlaying) sound.Stop();
                return;
            }
            // On the start frame age stays at 0, and it first advances on the following frame.
            if (pendingDay != 0 && Time.unscaledTime >= pendingAt)
            {
                pendingDay = 0;
                age = 0f;
                PlayCount++;
                sound.Play();
            }
            else if (age >= 0f)
                age += Time.unscaledDeltaTime;
        }

        void OnGUI()
        {
            // Everything is drawn only during Repaint. Layout and input events return early, so
            // each frame's drawing is not repeated.
            if (!Visible || Event.current.type != EventType.Repaint) return;
            EnsureArtwork();
            // travel ramps from 0 to 1 over the first 0.55 s, and ease is its cubic ease-out. At
            // age 0.275, travel is 0.5 and ease is 0.875. exit ramps from 2.25 s to the 2.8 s
            // Duration.
            float travel = Mathf.Clamp01(age / 0.55f);
            float ease = 1f - Mathf.Pow(1f - travel, 3f);
            float exit = Mathf.Clamp01((age - 2.25f) / 0.55f);
            float alpha = Mathf.SmoothStep(0f, 1f, age / 0.2f) * (1f - Mathf.SmoothStep(0f, 1f, exit));
            // Scale overshoots and then settles. It goes from 0.58 to 1.065 by 0.55 s (about 1.004
            // at age 0.275), eases back to 1 by 0.78 s, then grows slowly to 1.035 by 2.25 s. The
            // exit phase adds up to 0.08 more.
            float punch = age < 0.55f ? Mathf.Lerp(.58f, 1.065f, ease)
                : age < 0.78f ? Mathf.Lerp(1.065f, 1f, Mathf.SmoothStep(0f, 1f, (age - .55f) / .23f))
                : Mathf.Lerp(1f, 1.035f, Mathf.Clamp01((age - .78f) / 1.47f));
            punch += exit * .08f;
            // Layout is in 1200×800 logical units, scaled uniformly by the tighter axis. For
            // example, 1920×1080 gives min(1.6, 1.35) = 1.35.
            float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
            // The card rises from 90 logical units below 44% of the screen height as ease reaches
            // 1. During exit it lifts a further 75 units, growing quadratically.
            float baseY = Screen.height * .44f + (90f * (1f - ease) - 75f * exit * exit) * scale;
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColour = GUI.color; int oldDepth = GUI.depth;
            GUI.depth = -15; GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(0, 0, 0, alpha * .48f);
            // The backdrop is drawn in screen space with the identity matrix before the label
            // transform is set, so punch does not scale it.
            GUI.DrawTexture(new Rect(Screen.width * .5f - 470f * scale, baseY - 230f * scale, 940f * scale, 460f * scale), shade);
            GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width * .5f, baseY, 0), Quaternion.identity, Vector3.one * (scale * punch));
            // The label box is at least 390 logical units wide, plus 24 units of padding around
            // the measured text.
            string label = $"DAY {PresentedDay}"; float width = Mathf.Max(390f, title.CalcSize(new GUIContent(label)).x + 24f);
            // Shrink only numbers that cannot fit the intended 900-logical-px
            // maximum width.
            float fit = Mathf.Min(1f, 900f / width);
            // For example, a measured width of 1200 gives fit = 0.75, and anything up to 900 keeps
            // fit = 1.
            GUI.matrix *= Matrix4x4.Scale(new Vector3(fit, fit, 1f));
            Rect box = new Rect(-width * .5f, -96f, width, 168f);
            GUI.color = new Color(0, 0, 0, alpha * .25f);
            // Shadow copy, offset 4 units down at a quarter of the main alpha.
            GUI.Label(new Rect(box.x, box.y + 4f, box.width, box.height), label, title);
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.Label(box, label, title);
            // The underline grows outward from the centre between 0.18 s and 0.6 s. At lineTravel
            // 0 its rect has zero width.
            float lineTravel = Mathf.SmoothStep(0f, 1f, (age - .18f) / .42f);
            GUI.DrawTexture(new Rect(-width * .53f * lineTravel, 64f, width * 1.06f * lineTravel, 28f), underline);
            // GUI matrix, colour and depth are restored so that later OnGUI drawing is unaffected.
            GUI.matrix = oldMatrix; GUI.color = oldColour; GUI.depth = oldDepth;
        }

        void EnsureArtwork()
        {
            // The style is created lazily here because GUI.skin may only be read from inside
            // OnGUI.
            if (title == null)
                title = new GUIStyle { font = GUI.skin.font, fontSize = 128, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            if (underline != null) return;
            underline = Texture("Day-start curved underline", 1024, 64);
            Color[] c = new Color[65536];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 1024; x++)
                {
                    float p = (x + .5f) / 1024f;
                    // The curve's centre row follows a parabola. At the middle column (p ≈ 0.5) it
                    // is row 54, and at the extreme columns it is about row 12.
                    float center = 12f + 42f * (1f - Mathf.Pow(p * 2f - 1f, 2f));
                    float fade = Mathf.Clamp01(Mathf.Min(x, 1023 - x) / 5f);
                    // Alpha falls linearly over 3.6 rows either side of the curve, giving a band
                    // about 7 rows thick. The first and last 5 columns fade to zero.
                    c[y * 1024 + x] = new Color(1, 1, 1, Mathf.Clamp01(3.6f - Mathf.Abs(y + .5f - center)) * fade);
                }
            // Apply with makeNoLongerReadable frees the CPU pixel copy, so these textures cannot
            // be written again.
            underline.SetPixels(c); underline.Apply(false, true);
            shade = Texture("Day-start soft backdrop", 128, 128);
            c = new Color[16384];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    Vector2 v = new Vector2((x + .5f - 64f) / 64f, (y + .5f - 64f) / 64f);
                    // Radial falloff: alpha is 1 at the centre and 0 at distance 1 from it. The
                    // corners, at about 1.41, stay fully transparent.
                    c[y * 128 + x] = new Color(1, 1, 1, Mathf.SmoothStep(1f, 0f, v.magnitude));
                }
            shade.SetPixels(c); shade.Apply(false, true);
        }

        /// <summary>
        /// HideAndDontSave textures are not unloaded with scenes, which is why OnDestroy destroys
        /// them explicitly.
        /// </summary>
        private static Texture2D Texture(string name,int width,int height)
        {
            return new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name, filterMode=FilterMode.Bilinear, wrapMode=TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
            };
        }

        void OnDestroy()
        {
            if (underline != null) Destroy(underline); if (shade != null) Destroy(shade);
            // The AudioSource added in Awake is removed along with this component.
            if (sound != null) Destroy(sound);
        }
    }

    /// <summary>
    /// Renders each peer's real skinned mesh into a small portrait texture,
    /// framed on the peer's live humanoid head bone. The view follows the
    /// character's heading and briefly leans with recent turning.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class LivePlayerPortrait : MonoBehaviour
    {
        /// <summary>
        /// Each part holds one source renderer and the mesh that is drawn for it. Skinned renderers
        /// get their own mesh, which is baked every frame and marked OwnsMesh. Static renderers
        /// reuse their shared asset mesh.
        /// </summary>
        private sealed class Part
        {
            public Renderer Renderer;
            public Mesh Mesh;
            public SkinnedMeshRenderer Skin;
            public bool OwnsMesh;
            public Material[] Materials;
        }

        private static readonly int MVP = Shader.PropertyToID("_PortraitMVP");
        private static readonly int Normal = Shader.PropertyToID("_PortraitNormal");
        private readonly System.Collections.Generic.List<Part> parts = new System.Collections.Generic.List<Part>();
        /// <summary>
        /// Maps each source material to its portrait copy, so a material shared by several
        /// renderers is copied only once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Material,Material> materials = new System.Collections.Generic.Dictionary<Material,Material>();
        private NetworkPlayer player;
        private Transform head;
        private MaterialPropertyBlock properties;
        private UnityEngine.Rendering.CommandBuffer commands;
        private float previousYaw, nextFrame, characterScale;

        public RenderTexture Texture { get; private set; }
        public float Turn { get; private set; }
        public int RenderedFrames { get; private set; }

        void Start()
        {
            player = GetComponent<NetworkPlayer>();
            // Shader.Find returns null on the batchmode server even after the
            // project asset is listed in Always Included Shaders. Use the same
            // concrete Resources asset the client can find.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { enabled = false; return; }
            // Portrait copies are made from this Resources shader rather than from the characters'
            // own materials.
            var animator = GetComponentInChildren<Animator>(); var shader=Resources.Load<Shader>("Multiplayer/LivePlayerPortrait");
            if (animator == null || !animator.isHuman || shader == null) { enabled = false; return; }
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            if (head == null) { enabled = false; return; }
            Bounds bounds=new Bounds();
            foreach (var renderer in animator.GetComponentsInChildren<Renderer>(true))
            {
                var skin=renderer as SkinnedMeshRenderer; var source= skin!=null?skin.sharedMesh:renderer.GetComponent<MeshFilter>()?.sharedMesh; if(source==null)continue;
                // The first part initialises the bounds directly, so the empty default bounds at
                // the origin is never encapsulated into the union.
                if(parts.Count == 0) bounds=renderer.bounds; else bounds.Encapsulate(renderer.bounds);
                var original=renderer.sharedMaterials; var replacement=new Material[original.Length];
                for(int i=0;i<original.Length;i++)
                {
                    var sourceMaterial=original[i]; if(sourceMaterial==null)continue;
                    if(!materials.TryGetValue(sourceMaterial,out var copy))
                    {
                        copy=new Material(shader){hideFlags=HideFlags.HideAndDontSave};
                        // Only base colour and the base texture with its tiling and offset are
                        // carried over, taken from _BaseColor/_BaseMap where present and otherwise
                        // from color/_MainTex.
                        copy.SetColor("_BaseColor",sourceMaterial.HasProperty("_BaseColor")?sourceMaterial.GetColor("_BaseColor"):sourceMaterial.color);
                        string mapName=sourceMaterial.HasProperty("_BaseMap")?"_BaseMap":"_MainTex";
                        if(sourceMaterial.HasProperty(mapName)){ copy.SetTexture("_BaseMap",sourceMaterial.GetTexture(mapName)); copy.SetTextureScale("_BaseMap",sourceMaterial.GetTextureScale(mapName)); copy.SetTextureOffset("_BaseMap",sourceMaterial.GetTextureOffset(mapName)); }
                        materials.Add(sourceMaterial,copy);
                    }
                    replacement[i]=copy;
                }
                parts.Add(new Part { Renderer=renderer, Skin=skin, OwnsMesh=skin!=null, Mesh=skin!=null?new Mesh{name="Portrait pose",hideFlags=HideFlags.HideAndDontSave}:source, Materials=replacement });
            }
            // Framing scales with the character's world height relative to 1.8 units. A 2.7-unit
            // character gives 1.5, and the result never drops below 0.1.
            characterScale=Mathf.Max(.1f,bounds.size.y/1.8f);
            previousYaw = transform.eulerAngles.y;
            Texture = new RenderTexture(160, 160, 24, RenderTextureFormat.ARGB32)
            { name = "Live portrait " + player.OwnerClientId, hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Texture.Create();
            properties = new MaterialPropertyBlock();
            commands = new UnityEngine.Rendering.CommandBuffer { name = "Live crew portrait" };
        }

        void LateUpdate()
        {
            if (Texture == null || player == null || !player.IsSpawned || head == null) return;
            float yaw = transform.eulerAngles.y;
            // Turn accumulates this frame's signed yaw change, capped at ±28°, and decays with a
            // time constant of 0.25 s. A 10° turn in a 1/60 s frame leaves about 9.35°.
            Turn = Mathf.Clamp(Turn + Mathf.DeltaAngle(previousYaw, yaw), -28f, 28f) * Mathf.Exp(-4f * Time.unscaledDeltaTime);
            previousYaw = yaw;
            // Turn is updated every frame so it decays smoothly, but redrawing is throttled to 30
            // frames per second of unscaled time.
            if (Time.unscaledTime < nextFrame) return;
            nextFrame = Time.unscaledTime + 1f / 30f;
            // Orthographic head-and-shoulders framing on the real skinned mesh
            // and real head bone, scaled to the character's height.
            Vector3 target = head.position + Vector3.up * (.055f * characterScale);
            // Moves the framing point to the origin and removes the character's heading, offset by
            // Turn. The view therefore faces the character while leaning into recent turns.
            Matrix4x4 view = Matrix4x4.Rotate(Quaternion.Euler(0, Turn - yaw, 0)) * Matrix4x4.Translate(-target);
            // The camera sits 2×characterScale in front of the face, turned 180° to look back at
            // it. The z flip converts to view space looking down -z.
            Matrix4x4 camera = Matrix4x4.Scale(new Vector3(1,1,-1))* Matrix4x4.TRS(Vector3.forward*(2f*characterScale), Quaternion.Euler(0,180,0), Vector3.one).inverse;
            // The orthographic window is 0.72×characterScale square, and the far plane at
            // 4×characterScale places the target mid-depth. GetGPUProjectionMatrix with true
            // adapts clip space to the platform for rendering into a texture.
            float half=.36f*characterScale; Matrix4x4 projection = GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(-half,half,-half,half,.01f,4f*characterScale), true);
            commands.Clear();
            // Render through a command buffer, independent of any scene camera.
            commands.SetRenderTarget(Texture);
            commands.SetViewport(new Rect(0, 0, Texture.width, Texture.height));
            commands.ClearRenderTarget(true, true, new Color(.23f, .29f, .31f, 1));
            foreach (var part in parts)
            {
                if (part.Renderer==null || !part.Renderer.gameObject.activeInHierarchy) continue;
                // Baking captures the current animated pose into the owned mesh.
                if (part.Skin != null) part.Skin.BakeMesh(part.Mesh);
                Matrix4x4 model = view * part.Renderer.localToWorldMatrix;
                // The full transform goes through _PortraitMVP, so DrawMesh is given an identity
                // matrix.
                properties.SetMatrix(MVP, projection * camera * model);
                // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform
                // scale.
                properties.SetMatrix(Normal, model.inverse.transpose);
                // Stops at whichever is shorter, the submeshes or the material slots.
                for(int i=0;i<part.Mesh.subMeshCount&&i<part.Materials.Length;i++)
                    if (part.Materials[i]!=null) commands.DrawMesh(part.Mesh, Matrix4x4.identity, part.Materials[i], i, 0, properties);
            }
            RenderTexture previous = RenderTexture.active;
            // The previously active RenderTexture is restored even if execution throws.
            try { Graphics.ExecuteCommandBuffer(commands); } finally { RenderTexture.active = previous; }
            RenderedFrames++;
        }

        void OnDestroy()
        {
            commands?.Release();
            if (Texture != null) { Texture.Release(); Destroy(Texture); }
            foreach (var item in materials.Values) Destroy(item);
            // Only baked meshes are destroyed; static parts point at shared mesh assets.
            foreach(var part in parts) if(part.OwnsMesh) Destroy(part.Mesh);
        }
    }
}
