/*
 * Reads local attack input and resolves hits for guns and fists. Update, on the player with local
 * input, turns F or an empty-handed click into PunchRpc, and mouse input with a held pistol or SMG
 * into FireWeaponRpc; both share one nextInput cooldown. The static Fire casts a sorted hitscan
 * ray and damages the first player or hitbox that counts. It then requests corpse, dinosaur, shot
 * and explosion effects through the shooter's RPCs and applies blast damage to nearby players.
 * Punch casts a short ray and reports whether it struck anything solid, and OnGUI shows control
 * hints; Kick and Recoil drive the weapon's recoil curve.
 */
using System.Linq;
using Devolution.Effects;
using Devolution.Multiplayer;
using Devolution.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Devolution.Combat
{
    public sealed class WeaponCombat : MonoBehaviour
    {
        /// <summary>
        /// Damage per shot; the kill checks in Fire also use it as their health threshold.
        /// </summary>
        public const int Damage = 8;
        public const int MaximumHealth = 100;
        public const int PunchDamage = 3;          // chip damage from a fist
        public const float PunchRange = 2f;
        public const float PunchDuration = .4f;     // the punch pose lasting - a punch can't start again until it's finished
        public const float PunchInterval = .6f;     // barely longer than the punch is, so back-to-back punches chain smoothly
        public const float PunchRagdollDuration = 1f; // how long a punched player tumbles before standing back up
        /// <summary>
        /// Hitscan length in world units.
        /// </summary>
        public const float Range = 150f;
        /// <summary>
        /// Players whose point one unit above their position is within this distance of an
        /// explosion take MaximumHealth damage.
        /// </summary>
        public const float BlastRadius = 6f;

        private static AudioClip punchSound;
        private static AudioClip punchMissSound;
        private NetworkPlayer player;
        /// <summary>
        /// lastShot starts at -10, so Recoil is effectively zero at startup; nextInput is the
        /// cooldown shared by punches and shots.
        /// </summary>
        private float lastShot = -10f, nextInput;

        // 1 → 0 after firing.
        public float Recoil => Mathf.Exp(-(Time.time - lastShot) * 24f);

        public static bool IsWeapon(ProductKind kind) => kind == ProductKind.Pistol || kind == ProductKind.SMG;
        /// <summary>
        /// Seconds between shots: .1 for the SMG (ten per second while held) and .25 for the
        /// pistol.
        /// </summary>
        public static float Interval(ProductKind kind) => kind == ProductKind.SMG ? .1f : .25f;

        private void Awake()
        {
            player = GetComponent<NetworkPlayer>();
        }

        private void Update()
        {
            // Only the locally controlled player who is not knocked down and whose input is not
            // blocked reads attacks.
            if (!player.LocalInput || player.KnockedDown.Value || MultiplayerSession.InputBlocked) return;

            PickupItem weapon = player.Pickup.HeldItem;

            // F punches; with empty hands the left mouse button punches too.
            if ((Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame
                 || weapon == null && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                && Time.time >= nextInput)
            {
                // A punch reserves .6 s on the shared cooldown, so it also delays the next shot.
                nextInput = Time.time + PunchInterval;
                player.PunchRpc(player.ViewCamera.transform.forward);
                // Returning here keeps a punch and a shot from starting in the same frame.
                return;
            }

            if (player.IsPunching) return; // mid-punch: let the punch finish before another attack, and never on top of one

            if (weapon == null || !IsWeapon(weapon.Kind) || Mouse.current == null) return;

            // A pistol wants a deliberate click per shot; the SMG rattles at a finger's pace.
            bool pressed = weapon.Kind == ProductKind.SMG ? Mouse.current.leftButton.isPressed : Mouse.current.leftButton.wasPressedThisFrame;
            // SMG fire held down is limited only by nextInput: a shot at 2.00 blocks until 2.10.
            if (!pressed || Time.time < nextInput) return;

            nextInput = Time.time + Interval(weapon.Kind);
            // Firing cancels any dance.
            player.Movement.StopDance();
            player.FireWeaponRpc(player.ViewCamera.transform.forward);
        }

        public void Kick() => lastShot = Time.time;

        /// <summary>
        /// The clip is picked and cached per outcome; a hit plays at volume .65 and a miss at .39.
        /// </summary>
        public static void PlayPunchSound(Vector3 position, bool hit)
        {
            AudioClip clip;
            if (hit)
            {
                if (punchSound == null) punchSound = Resources.Load<AudioClip>("Audio/Punch");
                clip = punchSound;
            }
            else
            {
                if (punchMissSound == null) punchMissSound = Resources.Load<AudioClip>("Audio/PunchMiss");
                clip = punchMissSound;
            }
            if (clip != null) AudioSource.PlayClipAtPoint(clip, position, hit ? .65f : .39f);
        }

        public static void Fire(NetworkPlayer shooter, Vector3 direction)
        {
            // Settle transforms moved since the last physics step before the hitscan ray.
            Physics.SyncTransforms();
            // end defaults to the full Range, so a miss still yields an end point 150 units out.
            Vector3 origin = shooter.EyePosition, end = origin + direction * Range;
            bool hit = false, explosion = false;
            Vector3 blast = Vector3.zero;
            // Replaced by the collider name and positions for the first hit that counts.
            shooter.LastShotSurface = "Miss";

            // The shooter's own colliders never stop the shot.
            foreach (RaycastHit shot in Physics.RaycastAll(origin, direction, Range, TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                // RaycastAll is unordered, hence the distance sort; the loop stops at the first
                // hit that is not skipped.
                if (shot.transform.IsChildOf(shooter.transform)) continue;

                CombatHitbox hitbox = shot.collider.GetComponent<CombatHitbox>();
                // Vehicle colliders without a hitbox are passed through; only their hitbox
                // colliders register.
                if (hitbox == null && shot.collider.GetComponent<HighwayOccupant>() != null) continue;
                if (hitbox == null && shot.collider.GetComponent<Devolution.CarMechanic.CarMechanicArrivalVehicle>() != null) continue;
                // Triggers count only when they carry a hitbox or BulletSurface; any other solid
                // collider stops the shot like a wall.
                if (shot.collider.isTrigger && hitbox == null && shot.collider.GetComponent<BulletSurface>() == null) continue;

                end = shot.point;
                shooter.LastShotSurface = $"{shot.collider.name} at {shot.point.ToString()} from {origin.ToString()}";
                // Players take damage directly, and the ray ends.
                if (shot.collider.GetComponentInParent<NetworkPlayer>() is NetworkPlayer victim)
                {
                    hit = victim.TakeCombatDamage(Damage, direction);
                    break;
                }
                // A non-player collider without a hitbox ends the shot with no damage.
                if (hitbox == null) break;

                Devolution.CarMechanic.CarMechanicArrivalVehicle customer = hitbox.Customer;
                HighwayOccupant traffic = hitbox.Traffic;
                // Kill flags are computed before Damage changes health, and a kill means health
                // between 1 and 8 before the shot. Customers qualify only if they are not
                // dinosaurs and are outside the car, a monkey or a caveman order; traffic drivers
                // qualify only for Style 4 and 5, and dinosaurs for Style 6 and above.
                bool customerDriverKilled = customer != null && !customer.IsDinosaur && customer.DriverHealth > 0 && customer.DriverHealth <= Damage
                                            && (customer.DriverOutside || customer.IsMonkey || customer.Order.IsCaveman);
                bool trafficDriverKilled = traffic != null && traffic.Health > 0 && traffic.Health <= Damage
                                           && traffic.Style >= 4 && traffic.Style < 6;
                bool dinosaurKilled = traffic != null && traffic.Style >= 6 && traffic.Health > 0 && traffic.Health <= Damage;
                bool monkeyDriver = (customer != null ? customer.IsMonkey : traffic != null && traffic.IsMonkey);
                bool driverOutside = customer != null && customer.DriverOutside;
                // Corpse pose: an outside driver uses the monkey or raid pose, while a seated one
                // is placed below DriverPosition by 1.1 for a monkey or 1.35 otherwise. Zero when
                // no driver dies.
                Vector3 corpsePosition = customerDriverKilled
                    ? driverOutside ? (monkeyDriver ? customer.Monkey.Position : customer.Raid.Position)
                        : customer.DriverPosition - Vector3.up * (monkeyDriver ? 1.1f : 1.35f)
                    : trafficDriverKilled ? traffic.HeadPosition - Vector3.up * (monkeyDriver ? 1.1f : 1.35f) : Vector3.zero;
                Quaternion corpseRotation = customerDriverKilled
                    ? driverOutside ? (monkeyDriver ? customer.Monkey.Rotation : customer.Raid.Rotation)
                        : customer.transform.rotation
                    : trafficDriverKilled ? traffic.transform.rotation : Quaternion.identity;
                // The dinosaur pose falls back to the vehicle transform unless the dinosaur is
                // outside.
                Vector3 dinosaurPosition = dinosaurKilled && traffic.DriverOutside ? traffic.Dinosaur.Position
                    : traffic != null ? traffic.transform.position : Vector3.zero;
                Quaternion dinosaurRotation = dinosaurKilled && traffic.DriverOutside ? traffic.Dinosaur.Rotation
                    : traffic != null ? traffic.transform.rotation : Quaternion.identity;
                // Damage also reports whether the hitbox exploded and where.
                hit = hitbox.Damage(Damage, out explosion, out blast, shooter);
                // Style - 6 gives the dinosaur's index among the styles from 6 upward (Style 7
                // gives 1), sent with the session's server time.
                if (hit && dinosaurKilled)
                    shooter.DinosaurDeathEffectRpc(dinosaurPosition, dinosaurRotation, traffic.Style - 6,
                        MultiplayerSession.Instance.Manager.ServerTime.Time);
                // Death effects run only when the damage landed and the check before the shot
                // predicted a driver death.
                if (!hit || !(customerDriverKilled || trafficDriverKilled)) break;
                // Launch impulse: outside drivers get direction * 2.5 plus 1 up, seated ones
                // direction * 4 plus 3 up.
                shooter.CavemanDeathEffectRpc(corpsePosition, corpseRotation,
                    monkeyDriver,
                    direction * (driverOutside ? 2.5f : 4f) + Vector3.up * (driverOutside ? 1f : 3f));
                break;
            }

            // Sent for hits and misses alike, with the final end point.
            shooter.ShotEffectRpc(origin, end, hit);
            if (explosion)
            {
                shooter.ExplosionEffectRpc(blast);
                // Iterates over a copy, so changes to Players during damage cannot break the loop.
                foreach (NetworkPlayer victim in NetworkPlayer.Players.Values.ToArray())
                    if (Vector3.Distance(victim.transform.position + Vector3.up, blast) <= BlastRadius)
                        victim.TakeCombatDamage(MaximumHealth, (victim.transform.position - blast).normalized);
            }
        }

        // A punch is a melee swing, not an explosion: one ray along the punch's own direction, nothing else.
        public static bool Punch(NetworkPlayer attacker, Vector3 direction)
        {
            // Same sorting as Fire; the first hit that counts decides the result.
            Physics.SyncTransforms();
            foreach (RaycastHit punched in Physics.RaycastAll(attacker.EyePosition, direction, PunchRange, TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                if (punched.transform.IsChildOf(attacker.transform)) continue;
                NetworkPlayer victim = punched.collider.GetComponentInParent<NetworkPlayer>();
                // A trigger with no player, hitbox or BulletSurface is ignored, as in Fire.
                if (punched.collider.isTrigger && victim == null
                    && punched.collider.GetComponent<CombatHitbox>() == null
                    && punched.collider.GetComponent<BulletSurface>() == null) continue;
                // Any other collider that counts returns true without damage, so true means
                // contact rather than a player hit.
                if (victim != null) victim.TakePunchDamage(direction);
                return true;
            }
            return false;
        }

        private void OnGUI()
        {
            // Hidden while input is blocked.
            if (!player.LocalInput || MultiplayerSession.InputBlocked) return;

            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            PickupItem weapon = player.Pickup.HeldItem;
            // Weapon hints replace the punch hint; a knocked-down player sees neither.
            if (weapon != null && IsWeapon(weapon.Kind) && !player.KnockedDown.Value)
            {
                style.alignment = TextAnchor.LowerRight;
                style.fontSize = 15;
                style.normal.textColor = Color.white;
                GUI.Label(new Rect(Screen.width - 355, Screen.height - 75, 330, 55), "AMMO  ∞\n" + (weapon.Kind == ProductKind.SMG ? "Hold LMB to fire" : "LMB to fire") + "   •   Q drop   •   F punch", style);
                return;
            }

            if (!player.KnockedDown.Value)
            {
                // Shown while holding a non-weapon too - the punch then needs a free slot.
                style.alignment = TextAnchor.LowerRight;
                style.fontSize = 15;
                GUI.Label(new Rect(Screen.width - 355, Screen.height - 55, 330, 35), weapon == null ? "LMB / F punch" : "F punch (needs an empty slot)", style);
            }
        }
    }
}
