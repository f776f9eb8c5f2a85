/*
 * Draws combat feedback for every client from one lazily created object: floating numbers for hits
 * and cash rewards, a brief muzzle flash with a tracer line, and a gunshot sound. The static
 * ShowCash and Show entry points create the instance on demand and queue numbers or flashes.
 * Update expires numbers after .85 s and flashes after .045 s, and LateUpdate snaps the local
 * owner's flash to the first-person muzzle pose. OnGUI projects each number through the local
 * player's camera so it rises and fades. Show also sets the shooter's weapon kick before skipping
 * drawing on a machine without a graphics device.
 */
using System.Collections.Generic;
using System.Linq;
using Devolution.Multiplayer;
using Devolution.Player;
using UnityEngine;

namespace Devolution.Combat
{
    /// <summary>
    /// Everyone sees every shot regardless of network ownership.
    /// </summary>
    public sealed class ShotPresentation : MonoBehaviour
    {
        /// <summary>
        /// Loaded from Resources on the first shot and cached for every later instance.
        /// </summary>
        private static AudioClip gunshotSound;
        private static ShotPresentation instance;
        /// <summary>
        /// Each flash with its destruction time; holder is set only for the local owner's shots so
        /// LateUpdate can follow the viewmodel.
        /// </summary>
        private readonly List<(GameObject flash, float expiry, PlayerPickupController holder)> flashes = new List<(GameObject flash, float expiry, PlayerPickupController holder)>();
        /// <summary>
        /// Floating numbers, capped at 160 by dropping the oldest.
        /// </summary>
        private readonly List<Number> numbers = new List<Number>();
        /// <summary>
        /// Sequence counter for cash numbers, which feeds their sideways drift.
        /// </summary>
        private int rewardsShown;
        private static Material lineMaterial;

        public int HitsShown { get; private set; }
        /// <summary>
        /// Zero until the first Show or ShowCash creates the instance.
        /// </summary>
        public static int TotalHits => instance == null ? 0 : instance.HitsShown;

        private static void EnsureInstance()
        {
            if (instance == null) instance = new GameObject("Combat feedback").AddComponent<ShotPresentation>();
        }

        private void AddNumber(Vector3 position, string text, Color tint, int sequence)
        {
            if (numbers.Count >= 160) numbers.RemoveAt(0);

            // Drift is in pixels per second of age and cycles through -26, -13, 0, 13, 26 as
            // sequence goes 0 to 4; sequence 7 gives (2 - 2) * 13 = 0.
            numbers.Add(new Number
            {
                Position = position,
                At = Time.time,
                // Consecutive numbers drift apart sideways so they don't stack on each other.
                Drift = (sequence % 5 - 2) * 13f,
                Text = text,
                Tint = tint
            });
        }

        public static void ShowCash(int amount, Vector3? position = null)
        {
            // Zero or negative amounts show nothing.
            if (amount <= 0) return;
            // Without a position the number floats 2 units in front of the local camera; with no
            // local camera nothing is shown.
            if (position == null)
            {
                NetworkPlayer local = NetworkPlayer.Local;
                if (local == null || local.ViewCamera == null) return;
                position = local.ViewCamera.transform.TransformPoint(new Vector3(0f, 0f, 2f));
            }

            EnsureInstance();
            // The invariant culture keeps the amount free of locale-specific digits or grouping.
            instance.AddNumber(position.Value, "+$" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                new Color(.3f, 1f, .45f), ++instance.rewardsShown);
        }

        public static void Show(NetworkPlayer shooter, Vector3 origin, Vector3 end, bool hit)
        {
            EnsureInstance();

            // HitsShown also serves as the drift sequence for hit numbers.
            if (hit)
            {
                instance.HitsShown++;
                instance.AddNumber(end, "8", new Color(1f, .86f, .35f), instance.HitsShown);
            }

            // Sets the recoil start time that WeaponCombat.Recoil decays from.
            shooter.GetComponent<WeaponCombat>().Kick();

            // No graphics device (batchmode server): nothing to draw, but kick (above) stays.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            Vector3 direction = (end - origin).normalized;
            // Approximate muzzle for viewers other than the owner: .65 ahead along the shot, .2 to
            // the shooter's right and .15 down.
            Vector3 muzzle = origin + direction * .65f + shooter.transform.right * .2f - Vector3.up * .15f;
            if (shooter.IsOwner)
            {
                // The held prop's own muzzle is the pose actually on screen.
                muzzle = shooter.Pickup.TryGetFirstPersonMuzzle(out Vector3 weaponMuzzle)
                    ? weaponMuzzle
                    : shooter.ViewCamera.transform.TransformPoint(new Vector3(.23f, -.19f, .75f));
            }

            // The flash object carries both the point light and the tracer, so one Destroy removes
            // both.
            GameObject flash = new GameObject("Muzzle flash");
            flash.transform.position = muzzle;
            Light light = flash.AddComponent<Light>();
            light.color = new Color(1f, .7f, .2f);
            light.intensity = 3f;
            light.range = 3f;

            LineRenderer line = flash.AddComponent<LineRenderer>();
            line.sharedMaterial = LineMaterial;
            line.startColor = new Color(1f, .8f, .25f);
            // The tracer fades to transparent toward the end point.
            line.endColor = new Color(1f, .6f, .15f, 0f);
            line.startWidth = .014f;
            line.endWidth = .004f;
            line.positionCount = 2;
            line.SetPosition(0, muzzle);
            line.SetPosition(1, end);

            // Update destroys the flash once .045 s have passed.
            instance.flashes.Add((flash, Time.time + .045f, shooter.IsOwner ? shooter.Pickup : null));

            if (gunshotSound == null) gunshotSound = Resources.Load<AudioClip>("Audio/Gunshot");
            // A missing clip is skipped; otherwise it plays once at the muzzle at volume .32.
            if (gunshotSound != null) AudioSource.PlayClipAtPoint(gunshotSound, muzzle, .32f);
        }

        /// <summary>
        /// One material is shared by every tracer through sharedMaterial and is destroyed only with
        /// the live instance.
        /// </summary>
        private static Material LineMaterial => lineMaterial != null ? lineMaterial : (lineMaterial = new Material(Shader.Find("Sprites/Default")));

        private void Update()
        {
            // Numbers older than .85 s are removed, the same age at which OnGUI's alpha reaches
            // zero.
            numbers.RemoveAll(n => Time.time - n.At > .85f);
            // Iterates backward so that RemoveAt does not skip entries.
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                if (Time.time < flashes[i].expiry) continue;
                Destroy(flashes[i].flash);
                flashes.RemoveAt(i);
            }
        }

        // Unity's late script order gives the viewmodel's final bone placement; this catches the gun's last sway/recoil pose before rendering.
        private void LateUpdate()
        {
            foreach (var (flash, _, holder) in flashes)
            {
                // Remote shots and flashes that were already destroyed keep their spawn position.
                if (flash == null || holder == null) continue;
                if (!holder.TryGetFirstPersonMuzzle(out Vector3 muzzle)) continue;
                flash.transform.position = muzzle;
                flash.GetComponent<LineRenderer>().SetPosition(0, muzzle);
            }
        }

        private void OnGUI()
        {
            NetworkPlayer local = NetworkPlayer.Local;
            // Numbers are hidden while input is blocked.
            if (local == null || MultiplayerSession.InputBlocked) return;

            // The style is built on each OnGUI call, and its textColor is reassigned for every
            // label.
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 21,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };

            foreach (Number number in numbers)
            {
                float age = Time.time - number.At;
                // Numbers rise .55 world units per second.
                Vector3 screen = local.ViewCamera.WorldToScreenPoint(number.Position + Vector3.up * (age * .55f));
                // Points behind the camera are skipped.
                if (screen.z <= 0f) continue;

                // At least 48 pixels wide, otherwise the measured text plus 8 pixels of padding.
                float width = Mathf.Max(48, style.CalcSize(new GUIContent(number.Text)).x + 8);
                // GUI y grows downward, so screen.y is flipped; the label also climbs 42 pixels
                // per second and shifts sideways by Drift times age.
                Rect rect = new Rect(screen.x - width * .5f + number.Drift * age, Screen.height - screen.y - 25f - age * 42f, width, 32f);
                // Alpha stays 1 until age .6, then falls linearly to 0 at .85; age .725 gives .5.
                float alpha = Mathf.Clamp01((.85f - age) / .25f);

                // A black shadow offset by (1, 2) is drawn first, then the tinted text over it.
                style.normal.textColor = new Color(0f, 0f, 0f, alpha);
                GUI.Label(new Rect(rect.x + 1, rect.y + 2, rect.width, rect.height), number.Text, style);
                style.normal.textColor = new Color(number.Tint.r, number.Tint.g, number.Tint.b, alpha);
                GUI.Label(rect, number.Text, style);
            }

        }

        private void OnDestroy()
        {
            // One generated instance is shared; if it goes away, the next shot or reward recreates it.
            foreach (var (flash, _, _) in flashes) if (flash != null) Destroy(flash);
            if (instance != this) return;
            instance = null;
            if (lineMaterial != null) Destroy(lineMaterial);
        }

        /// <summary>
        /// One floating number: world anchor, spawn time, sideways drift in pixels per second, text
        /// and color.
        /// </summary>
        private struct Number
        {
            public Vector3 Position;
            public float At;
            public float Drift;
            public string Text;
            public Color Tint;
        }
    }
}
