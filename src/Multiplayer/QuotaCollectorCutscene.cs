/*
 * Plays a scripted end-of-day cinematic beside the ShopDay on the same object: a limousine brakes
 * to a stop, a collector walks a fixed path to a meeting point, and then the day's phase picks a
 * payment, an execution or, on the final quota, a betrayal in which a player-held pistol shoots
 * him and a ragdoll replaces him. LateUpdate builds the stage with Begin when ShowDayEnd turns on
 * and tears it down with Finish when it turns off. Every pose, camera shot and sound cue is
 * computed from ShopDay's CollectorElapsed and DecisionElapsed timers, not from state built up
 * frame by frame. While active it hides other players and traffic and silences other cameras,
 * listeners and audio, recording their prior state so Finish can restore it. OnGUI draws the
 * letterbox, the host's decision buttons, the fades and the ending titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Devolution.CarMechanic.HighwayTraffic;
using Devolution.Effects;
using UnityEngine;

namespace Devolution.Multiplayer
{
    /// <summary>
    /// The high execution order runs this LateUpdate after components with lower order, so the
    /// limousine, bone and camera poses it writes come after theirs in the frame.
    /// </summary>
    [DefaultExecutionOrder(2000), DisallowMultipleComponent]
    public sealed class QuotaCollectorCutscene : MonoBehaviour
    {
        /// <summary>
        /// Times in seconds on CollectorElapsed: the drive lasts 0–4 s, the collector exits around
        /// 4–5 s and walks from 5 s until he arrives at 11 s.
        /// </summary>
        public const float DriveEnd = 4f;
        public const float WalkStart = 5f;
        public const float ArrivalEnd = 11f;
        /// <summary>
        /// Before WalkCut, walked distance counts forward from WalkStart; from WalkCut on it counts
        /// back from ArrivalEnd, so he arrives exactly at 11 s. At t = 7 the distance jumps from 3
        /// m to about 35 m of the roughly 41 m path, and Frame changes shot at the same moment so
        /// the skip lands on a cut.
        /// </summary>
        const float WalkCut = 7f;
        const float WalkSpeed = 1.5f;
        const float WalkCycle = 1.16f;
        public const float PaymentEnd = 3f;
        /// <summary>
        /// Times on DecisionElapsed for a non-final failure: the shot fires at 1.4 s and the screen
        /// goes black 0.06 s later, the same length as the muzzle-flash window in FireAt.
        /// </summary>
        public const float ShotAt = 1.4f;
        public const float BlackAt = 1.46f;
        /// <summary>
        /// Betrayal timing: shot at 4.4 s after the decision, black at 7 s, leaving the fall time
        /// to play.
        /// </summary>
        public const float BetrayShotAt = 4.4f;
        public const float BetrayBlackAt = 7f;
        /// <summary>
        /// The final paid ending still runs Execute, firing at 2.1 s and going black at 3.1 s.
        /// </summary>
        public const float PaidShotAt = 2.1f;
        public const float PaidBlackAt = 3.1f;
        static readonly Vector3 Park = new Vector3(53.18f, 0.025f, 21.5f);
        static readonly Vector3 Exit = new Vector3(51.5f, 0.025f, 21.5f);
        static readonly Vector3 Meeting = new Vector3(14f, -0.17f, 13.5f);
        /// <summary>
        /// Polyline from the car door through two corners to the meeting point; WalkPosition maps
        /// progress along it by arc length.
        /// </summary>
        static readonly Vector3[] WalkPath =
        { Exit, new Vector3(43f, -0.17f, 21.5f), new Vector3(35.5f, -0.17f, 13.5f), Meeting };
        /// <summary>
        /// Precomputed path length, about 8.5 + 11.0 + 21.5 ≈ 41 m.
        /// </summary>
        static readonly float WalkLength = Vector3.Distance(WalkPath[0], WalkPath[1])
            + Vector3.Distance(WalkPath[1], WalkPath[2]) + Vector3.Distance(WalkPath[2], WalkPath[3]);
        /// <summary>
        /// Seconds into each footstep clip where the foot lands, indexed by variant; variants past
        /// the end of the array start from 0.
        /// </summary>
        static readonly float[] FootstepOnsets = { 0.0568f, 0.04465f, 0.082f };
        ShopDay day;
        QuotaCollectorAssets assets;
        GameObject stage, limo, collector, gun;
        Camera camera;
        Animator animator;
        QuotaCollectorRagdoll ragdoll;
        AudioSource effects, footsteps, engine, music;
        Light flash;
        Transform upperArm, forearm, hand, head, playerArm, playerHand;
        Transform[] eyelids, wheels;
        Quaternion[] eyelidRotations, wheelRotations;
        Vector3[] wheelAxes;
        /// <summary>
        /// Each map holds an object's state from before the cutscene. TryAdd keeps the first value
        /// seen, so later discovery passes never record the forced state as the original; Finish
        /// restores and clears them.
        /// </summary>
        readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        readonly Dictionary<AudioSource, bool> muted = new Dictionary<AudioSource, bool>();
        readonly Dictionary<Camera, bool> cameras = new Dictionary<Camera, bool>();
        readonly Dictionary<AudioListener, bool> listeners = new Dictionary<AudioListener, bool>();
        /// <summary>
        /// previousElapsed lets the door cue detect the frame that crosses 4 s; nextDiscovery
        /// throttles HideGameplay's scene sweeps.
        /// </summary>
        float previousElapsed, nextDiscovery;
        /// <summary>
        /// -1 means no footstep has been taken in this run.
        /// </summary>
        int step = -1;
        bool leaving, shotPlayed, paidPlayed;
        /// <summary>
        /// Built lazily on the first OnGUI calls from the session's quota styles.
        /// </summary>
        GUIStyle label, title, button;
        GUIStyle endingTitle, creditNames, creditDetails;

        /// <summary>
        /// True once the final quota has been decided either way, paid or failed.
        /// </summary>
        public bool FinalEnding => day.IsFinalQuota && (day.Phase == ShopDay.DayPhase.Paid || day.Phase == ShopDay.DayPhase.Failed);
        bool Betraying => day.IsFinalQuota && day.Phase == ShopDay.DayPhase.Failed;
        float EndingBlackAt => Betraying ? BetrayBlackAt : PaidBlackAt;
        /// <summary>
        /// Seconds after the blackout before credits. The betrayal ending skips the second title
        /// line, so its credits start after 4.7 s instead of 9 s.
        /// </summary>
        float CreditsStart => Betraying ? 4.7f : 9f;
        public float EyeOpenness { get; private set; }
        public float FallProgress { get; private set; }
        public int RagdollBodies => ragdoll?.BodyCount ?? 0;
        public int RagdollJoints => ragdoll?.JointCount ?? 0;
        public Vector3 RagdollPelvis => ragdoll?.PelvisPosition ?? Vector3.zero;
        public float RagdollLimbSpread => ragdoll?.LimbSpread ?? 0f;
        public string EndingText => FinalEnding && day.DecisionElapsed < EndingBlackAt + 0.45f ? ""
            : FinalEnding && day.DecisionElapsed < EndingBlackAt + 4.2f ? "The End"
            : FinalEnding && day.DecisionElapsed < EndingBlackAt + 4.7f ? ""
            : FinalEnding && !Betraying && day.DecisionElapsed < EndingBlackAt + 8.45f ? "Big Brother betrayed you"
            : FinalEnding && day.DecisionElapsed < EndingBlackAt + CreditsStart ? "" : FinalEnding ? "Credits" : "";
        void Awake()
        {
            day = GetComponent<ShopDay>();
            // The asset bundle may fail to load; Begin then logs an error and disables the
            // component.
            assets = Resources.Load<QuotaCollectorAssets>("QuotaCollector/Assets");
        }
        void LateUpdate()
        {
            var session = MultiplayerSession.Instance;
            // Any way out of the day-end state tears the cinematic down and restores the scene.
            if (session == null || !session.InGame || !day.ShowDayEnd) { if (Active) Finish(); return; }
            if (!Active) Begin();
            // Begin can fail and disable the component, leaving no stage.
            if (!Active) return;
            // The ending is the viewer's own cutscene. Keep the host's pause
            // menu from opening over the walk and from swallowing the buttons.
            if (FinalEnding && session.MenuOpen) session.SetMenu(false);
            HideGameplay();
            // p runs 0→1 over the four-second drive.
            float t = day.CollectorElapsed, p = Mathf.Clamp01(t / DriveEnd);
            // At t = 0 the limousine is 70 m out, at t = 2 it is 17.5 m out, and at t = 4 it is
            // parked.
            float distance = 70f * (1f - p) * (1f - p); // constant deceleration to a stop
            limo.transform.position = Park + Vector3.forward * distance;
            // Exact rolling distance over the 0.36 m wheel radius.
            for (int i = 0; i < wheels.Length; i++)
                wheels[i].localRotation = wheelRotations[i] * Quaternion.AngleAxis((70f - distance) / 0.36f * Mathf.Rad2Deg, wheelAxes[i]);
            // The engine fades from 0.28 to 0.065 while braking, idles, and cuts out at 4.8 s.
            engine.volume = t < 4.8f ? Mathf.Lerp(0.28f, 0.065f, p) : 0f;
            engine.pitch = Mathf.Lerp(1.05f, 0.6f, p);
            // He appears at 4.25 s, just after the door sound, and stays hidden once the ragdoll
            // has replaced him.
            collector.SetActive(t >= 4.25f && ragdoll == null);
            float walk = Mathf.Clamp01((t < WalkCut
                ? Mathf.Max(0f, t - WalkStart) * WalkSpeed
                : WalkLength - Mathf.Max(0f, ArrivalEnd - t) * WalkSpeed) / WalkLength);
            // Heading comes from a central difference 2% either side, clamped at the ends and
            // flattened onto the ground so the height drop between Exit and the path doesn't tilt
            // him.
            var tangent = WalkPosition(Mathf.Min(1f, walk + 0.02f)) - WalkPosition(Mathf.Max(0f, walk - 0.02f));
            collector.transform.SetPositionAndRotation(WalkPosition(walk),
                Quaternion.LookRotation(Vector3.ProjectOnPlane(tangent, Vector3.up)));
            bool walking = t >= WalkStart && t < ArrivalEnd;
            animator.SetFloat("Speed", walking ? 1f : 0f);
            if (collector.activeSelf)
            {
                animator.speed = 0f; // advanced from Unity's clock, not an estimate from world speed
                // The walk plays one cycle per 1.16 s of walking, the idle one loop per 3 s of the
                // timer.
                animator.Play(walking ? "Base Layer.Walk" : "Base Layer.Idle", 0,
                    Mathf.Repeat(walking ? (t - WalkStart) / WalkCycle : t / 3f, 1f));
                // A zero-length update applies the chosen pose at once, so head, arm and hand
                // positions read later this frame see it.
                animator.Update(0f);
                // Negate the subtle idle sway: he should watch the car, not his feet.
                head.rotation = collector.transform.rotation;
            }
            // Footsteps follow the walk cycle; each source variant starts
            // at its own foot impact.
            int nextStep = walking ? Mathf.FloorToInt((t - WalkStart) / 0.58f) : -1;
            if (nextStep >= 0 && nextStep != step)
            {
                step = nextStep;
                // A step is voiced only within its first 0.1 s, so a step first reached late, for
                // example after a hitch, stays silent rather than playing off the beat.
                if ((t - WalkStart) % 0.58f < 0.1f && assets.footsteps != null && assets.footsteps.Length > 0 && assets.footsteps[step % assets.footsteps.Length] is AudioClip footstepClip && footstepClip != null)
                {
                    int index = step % assets.footsteps.Length;
                    footsteps.clip = footstepClip;
                    footsteps.time = index < FootstepOnsets.Length ? FootstepOnsets[index] : 0f;
                    footsteps.Play();
                    // Diagnostics: a total count, a bitmask of the variant indices used, and the
                    // largest lateness in seconds, which stays under 0.1.
                    StepsPlayed++; FootstepVariantsPlayed |= 1 << index;
                    MaxFootstepPhaseError = Mathf.Max(MaxFootstepPhaseError, (t - WalkStart) % 0.58f);
                }
            }
            // The door plays once as the timer crosses 4 s. Begin seeds previousElapsed with the
            // current time and the 4.5 s cap applies, so starting the cinematic late skips the
            // cue.
            if (previousElapsed < 4f && t >= 4f && t < 4.5f) { effects.pitch = 1f; effects.PlayOneShot(assets.door, 0.65f); }
            previousElapsed = t;
            // Frame places the camera first; Betray later overrides its rotation and field of view
            // once the shot lands.
            Frame(t);
            gun.SetActive(day.Phase == ShopDay.DayPhase.Failed || FinalEnding);
            // Betraying implies Failed, so the else branch covers a non-final failure and the
            // final paid ending.
            if (Betraying) Betray();
            else if (day.Phase == ShopDay.DayPhase.Failed || FinalEnding) Execute();
            if (day.Phase == ShopDay.DayPhase.Paid && !paidPlayed) { paidPlayed = true; effects.pitch = 1f; effects.PlayOneShot(assets.payment, .65f); }
            // The final ending leaves 9.3 s after credits start, after their fade-out ends at 8.6
            // s (for the paid ending 3.1 + 9 + 9.3 = 21.4 s after the decision). A non-final
            // failure leaves 4.2 s after the decision. The latch keeps Leave to a single call.
            if ((FinalEnding ? day.DecisionElapsed > EndingBlackAt + CreditsStart + 9.3f : day.Phase == ShopDay.DayPhase.Failed && day.DecisionElapsed > 4.2f) && !leaving)
            {
                leaving = true; session.Leave();
            }
            return;
        }
        public bool Active => stage != null;
        public Vector3 LimoPosition => limo == null ? Vector3.zero : limo.transform.position;
        public Vector3 CollectorPosition => collector == null ? Vector3.zero : collector.transform.position;
        /// <summary>
        /// Cosine between the head's facing and the direction to the camera: 1 when he looks
        /// straight into the lens, 0 with no stage.
        /// </summary>
        public float FaceAlignment => head != null && camera != null ? Vector3.Dot(head.forward, (camera.transform.position - head.position).normalized) : 0;
        public int StepsPlayed { get; private set; }
        public int ShotsPlayed { get; private set; }
        public int FootstepVariantsPlayed { get; private set; }
        public float MaxFootstepPhaseError { get; private set; }
        /// <summary>
        /// Names the current shot using the same time thresholds as LateUpdate, Frame and
        /// DrawEnding. On the betrayal it reports the gun raise until the eyes are open, then shock
        /// until 4.4 s, then the fall until black.
        /// </summary>
        public string Shot => Active ? FinalEnding
            ? day.DecisionElapsed < EndingBlackAt ? (Betraying ? day.DecisionElapsed < BetrayShotAt ? EyeOpenness < .99f ? "Player raises gun" : "Shocked" : "Fall" : "Final execution") : EndingText == "Credits" ? "Credits" : "Black"
            : day.Phase == ShopDay.DayPhase.Failed ? day.DecisionElapsed < BlackAt ? "Execution" : "Black"
            : day.Phase == ShopDay.DayPhase.Paid ? "Paid" : day.CollectorElapsed < DriveEnd ? "Limousine" : day.CollectorElapsed < WalkStart ? "Exit" : day.CollectorElapsed < ArrivalEnd ? "Walk" : "Decision" : "None";
        void Begin()
        {
            // Disabling the component stops LateUpdate, so no partial stage is ever built.
            if (assets == null || assets.limousine == null || assets.collector == null || assets.pistol == null) { Debug.LogError("Quota collector assets missing. Run Tools/Devolution/Build Quota Collector."); enabled = false; return; }
            MultiplayerSession.Instance.SetMenu(false);
            stage = new GameObject("Quota collector cutscene");
            limo = Instantiate(assets.limousine, stage.transform); limo.name = "Collector limousine";
            limo.transform.rotation = Quaternion.Euler(0, 180, 0);
            collector = Instantiate(assets.collector, stage.transform); collector.name = "Quota collector";
            animator = collector.GetComponentInChildren<Animator>();
            // The bones are posed by hand each frame, so they must keep evaluating even when
            // off-screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            upperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            forearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            // Eyelids are found by name prefix; their rest rotations let Betray open them relative
            // to the original pose.
            eyelids = collector.GetComponentsInChildren<Transform>().Where(x => x.name.StartsWith("Half closed eyelid ")).ToArray();
            eyelidRotations = eyelids.Select(x => x.localRotation).ToArray();
            gun = Instantiate(assets.pistol, stage.transform); gun.SetActive(false);
            // Only the final quota can reach Betray, which is the only code that uses the player
            // arm.
            if (day.IsFinalQuota) CreatePlayerArm();
            // Parented to the pistol, so FireAt's offsets are in gun space and the light follows
            // the muzzle.
            var flashObject = new GameObject("Collector muzzle flash"); flashObject.transform.SetParent(gun.transform);
            flash = flashObject.AddComponent<Light>(); flash.range = 5; flash.color = new Color(1, .7f, .3f); flash.enabled = false;
            var cameraObject = new GameObject("Quota cinematic camera"); cameraObject.transform.SetParent(stage.transform);
            camera = cameraObject.AddComponent<Camera>();
            // Keep the live player's camera settings rather than deriving a
            // second set of renderer state in this cutscene object.
            if (NetworkPlayer.Local != null) camera.CopyFrom(NetworkPlayer.Local.ViewCamera);
            // Depth 100 draws over any lower-depth camera. The listener sits under the stage, so
            // HideGameplay leaves it enabled while it disables every other listener.
            camera.enabled = true; camera.depth = 100f; camera.nearClipPlane = .03f; camera.cullingMask = ~0; cameraObject.AddComponent<AudioListener>();
            // Sources are fully 2D (spatial blend 0) and live under the stage, so Finish's destroy
            // removes them.
            effects = Source("Collector effects", null, false); footsteps = Source("Collector footsteps", null, false);
            footsteps.volume = 0.72f;
            // The engine clip may be absent; Source starts looping playback only when a clip is
            // present.
            engine = Source("Limousine engine", WorldAudioClips.Load()?.engine, true);
            music = Source("Quota tension", assets.tension, true); music.volume = .18f;
            // Spin each road wheel about its own axle from the distance driven.
            wheels = limo.GetComponentsInChildren<Transform>().Where(x => x.name.StartsWith("cadillac wheel_")).ToArray();
            wheelRotations = wheels.Select(x => x.localRotation).ToArray();
            // The limousine's right axis in each wheel's local space, taken once at setup, serves
            // as that wheel's axle.
            wheelAxes = wheels.Select(x => x.InverseTransformDirection(limo.transform.right)).ToArray();
            // Resets all per-run state so a second day-end starts clean.
            previousElapsed = day.CollectorElapsed; nextDiscovery = 0; step = -1; leaving = shotPlayed = paidPlayed = false;
            StepsPlayed = ShotsPlayed = FootstepVariantsPlayed = 0; MaxFootstepPhaseError = 0; EyeOpenness = FallProgress = 0;
        }
        AudioSource Source(string name, AudioClip clip, bool loop)
        {
            var o = new GameObject(name); o.transform.SetParent(stage.transform); var s = o.AddComponent<AudioSource>();
            // Looping sources start at once; one-shot sources wait for PlayOneShot or Play.
            s.playOnAwake = false; s.clip = clip; s.loop = loop; s.spatialBlend = 0; s.priority = 10; if (loop && clip != null) s.Play(); return s;
        }
        /// <summary>
        /// Discovery is throttled to every 0.25 s of unscaled time, but the overrides are reapplied
        /// every frame.
        /// </summary>
        void HideGameplay()
        {
            // Discover players, traffic, cameras and audio only occasionally.
            if (Time.unscaledTime >= nextDiscovery)
            {
                nextDiscovery = Time.unscaledTime + .25f;
                // Includes inactive children, so parts that activate later are already recorded
                // and hidden.
                foreach (var player in NetworkPlayer.Players.Values) foreach (var renderer in player.GetComponentsInChildren<Renderer>(true)) Hide(renderer);
                var sync = WorldSync.Instance;
                if (sync.Traffic != null) foreach (Car car in sync.Traffic.Cars) foreach (var renderer in car.Transform.GetComponentsInChildren<Renderer>(true)) Hide(renderer);
                // Each camera's original enabled state is recorded only the first time it is seen.
                foreach (var renderedCamera in Camera.allCameras) if (renderedCamera != camera) { cameras.TryAdd(renderedCamera, renderedCamera.enabled); renderedCamera.enabled = false; }
                foreach (var listener in FindObjectsByType<AudioListener>()) if (!listener.transform.IsChildOf(stage.transform)) { listeners.TryAdd(listener, listener.enabled); listener.enabled = false; }
                foreach (var source in FindObjectsByType<AudioSource>()) if (!source.transform.IsChildOf(stage.transform)) { muted.TryAdd(source, source.mute); source.mute = true; }
            }
            foreach (var pair in cameras) if (pair.Key != null) pair.Key.enabled = false;
            foreach (var pair in listeners) if (pair.Key != null) pair.Key.enabled = false;
            foreach (var pair in muted) if (pair.Key != null) pair.Key.mute = true;
            // Respawn may reactivate renderers between discovery passes, so
            // the forced-render state is reapplied every frame.
            foreach (var pair in hidden) if (pair.Key != null) pair.Key.forceRenderingOff = true;
        }
        /// <summary>
        /// Records the renderer's own forced-off state before forcing it, so Finish puts back
        /// exactly what was there.
        /// </summary>
        void Hide(Renderer renderer) { hidden.TryAdd(renderer, renderer.forceRenderingOff); renderer.forceRenderingOff = true; }
        /// <summary>
        /// Arc-length lookup: subtracts whole segment lengths until the remaining distance falls
        /// within one. Progress 0.25 is about 10.24 m, which is 1.74 m into the second 10.97 m
        /// segment, about 16% along it.
        /// </summary>
        static Vector3 WalkPosition(float progress)
        {
            float distance = Mathf.Clamp01(progress) * WalkLength;
            for (int i = 1; i < WalkPath.Length; i++)
            {
                float segment = Vector3.Distance(WalkPath[i - 1], WalkPath[i]);
                if (distance <= segment) return Vector3.Lerp(WalkPath[i - 1], WalkPath[i], distance / segment);
                distance -= segment;
            }
            // Reached only if rounding leaves a distance past the last segment.
            return Meeting;
        }
        /// <summary>
        /// Five shots by time: a chase view of the braking car, a fixed view of the door, a low
        /// close follow until the cut at 7 s, a side follow until 9.5 s, then a fixed view from the
        /// meeting point. That last view holds 52° until arrival at 11 s and then narrows to 44° by
        /// 14 s.
        /// </summary>
        void Frame(float t)
        {
            Vector3 position, target;
            if (t < DriveEnd) { position = limo.transform.position + new Vector3(4.8f, 1.65f, -9f); target = limo.transform.position + Vector3.up * .75f; camera.fieldOfView = 48f; }
            else if (t < WalkStart) { position = Exit + new Vector3(-4.5f, 1.1f, -3.5f); target = Exit + Vector3.up * 1.05f; camera.fieldOfView = 48f; }
            else if (t < WalkCut) { position = collector.transform.position + new Vector3(-1.5f, 0.3f, -1.6f); target = collector.transform.position + Vector3.up * .3f; camera.fieldOfView = 45f; }
            else if (t < 9.5f) { position = collector.transform.position + new Vector3(-3.25f, 1.45f, 0); target = collector.transform.position + Vector3.up * 1.2f; camera.fieldOfView = 48f; }
            else { position = Meeting + new Vector3(-1.55f, 1.72f, 0); target = collector.transform.position + Vector3.up * 1.6f; camera.fieldOfView = Mathf.Lerp(52f, 44f, Mathf.Clamp01((t - ArrivalEnd) / 3f)); }
            camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position));
        }
        /// <summary>
        /// Clones the local player's right forearm with its children, or the collector's forearm
        /// when no humanoid player rig is found. The hierarchy must contain a bone named hand.R,
        /// otherwise First throws.
        /// </summary>
        void CreatePlayerArm()
        {
            var player = NetworkPlayer.Local ? NetworkPlayer.Local.GetComponentsInChildren<Animator>().FirstOrDefault(a => a.isHuman) : null;
            var sourceRoot = player != null ? player.GetBoneTransform(HumanBodyBones.RightLowerArm) : forearm;
            playerArm = Instantiate(sourceRoot, stage.transform);
            // The clone's parent is the stage, so copying the world scale keeps the arm the same
            // size as the original.
            playerArm.name = "Cinematic player forearm"; playerArm.localScale = sourceRoot.lossyScale; // preserve the source arm's world scale
            playerHand = playerArm.GetComponentsInChildren<Transform>().First(x => x.name == "hand.R");
            foreach (var renderer in playerArm.GetComponentsInChildren<Renderer>())
            {
                // The clone is under the stage, not under a player, so HideGameplay's sweep skips
                // it; any hidden or disabled state copied from the source is cleared here.
                renderer.enabled = true; renderer.forceRenderingOff = false; renderer.gameObject.layer = 0; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Curl the fingers into a grip and tuck the thumb in.
            foreach (Transform bone in playerHand)
            {
                if (bone.name == "thumb.R") bone.localRotation *= Quaternion.Euler(0, 0, -28);
                else if (bone.name.StartsWith("finger"))
                {
                    bone.localRotation *= Quaternion.Euler(bone.name == "finger1.R" ? -78 : -100, 0, 0);
                    bone.localScale = Vector3.Scale(bone.localScale, new Vector3(1, .72f, 1));
                }
            }
            playerArm.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs each frame of the betrayal on DecisionElapsed. The gun rises over 1.15 s, the eyes
        /// open between 0.85 and 1.1 s, the shot fires at 4.4 s, and recoil decays over 0.3 s while
        /// the fall eases over 1.3 s.
        /// </summary>
        void Betray()
        {
            float t = day.DecisionElapsed, raise = Mathf.SmoothStep(0, 1, t / 1.15f);
            EyeOpenness = Mathf.SmoothStep(0, 1, (t - 0.85f) / 0.25f);
            // The half-closed lids roll up 105° as the eyes open and are hidden once openness
            // reaches 0.99.
            for (int i = 0; i < eyelids.Length; i++) { eyelids[i].localRotation = eyelidRotations[i] * Quaternion.Euler(-105f * EyeOpenness, 0, 0); eyelids[i].gameObject.SetActive(EyeOpenness < .99f); }
            float shock = t >= BetrayShotAt ? Mathf.Clamp01(1 - (t - BetrayShotAt) / .3f) : 0f;
            FallProgress = Mathf.SmoothStep(0, 1, (t - BetrayShotAt) / 1.3f);
            if (t >= BetrayShotAt)
            {
                if (ragdoll == null)
                {
                    // Poses the idle at the timer value the shot was due, not the current frame's,
                    // so the ragdoll starts from the same pose even if this frame came late.
                    animator.Play("Base Layer.Idle", 0, Mathf.Repeat((day.CollectorElapsed - t + BetrayShotAt) / 3f, 1));
                    animator.Update(0);
                    head.rotation = collector.transform.rotation;
                    // Built once; passes the vector from the camera to the collector, and the
                    // check on the next line keeps the collector inactive from now on.
                    ragdoll = new QuotaCollectorRagdoll(collector, collector.transform.position - camera.transform.position);
                    // Hide the animated collector; the ragdoll takes its place.
                    collector.SetActive(false);
                }
                ragdoll.Sample(t - BetrayShotAt);
                // The head belongs to the now-inactive collector, so it holds its pose from the
                // shot; the camera eases from it to the ragdoll's focus over 0.7 s.
                var focus = Vector3.Lerp(head.position, ragdoll.Focus, Mathf.SmoothStep(0, 1, (t - BetrayShotAt) / .7f));
                camera.transform.rotation = Quaternion.LookRotation(focus - camera.transform.position);
                camera.fieldOfView = Mathf.Lerp(44f, 55f, FallProgress);
            }
            // The gun moves in camera space from low at the side to raised in front as raise goes
            // 0→1.
            var local = Vector3.Lerp(new Vector3(0.3f, -0.8f, 0.4f), new Vector3(0.24f, -0.17f, 0.65f), raise);
            var muzzle = camera.transform.TransformPoint(local);
            var shot = Quaternion.LookRotation(head.position + Vector3.up * .035f - muzzle);
            // Recoil pushes the gun back 6.5 cm and pitches it up 9°, both fading as shock decays;
            // while lowered it is tipped 65° muzzle-down.
            gun.transform.SetPositionAndRotation(muzzle - camera.transform.forward * (shock * .065f), shot * Quaternion.Euler(-shock * 9f + (1 - raise) * 65f, 0, 0));
            playerArm.gameObject.SetActive(true);
            // Rotation is applied before the hand is set and the arm translated, because rotating
            // the arm moves the hand; the final shift puts the hand at a fixed grip offset in gun
            // space.
            playerArm.rotation = Quaternion.FromToRotation(playerArm.up, gun.transform.forward) * playerArm.rotation;
            playerHand.rotation = gun.transform.rotation * Quaternion.LookRotation(Vector3.right, Vector3.forward);
            playerArm.position += gun.transform.TransformPoint(new Vector3(0.032f, -.03f, -.12f)) - playerHand.position;
            FireAt(t, BetrayShotAt);
        }

        /// <summary>
        /// The collector aims at the camera. In the final paid ending the raise starts 0.7 s in,
        /// otherwise at once, and takes 0.95 s. It runs after the animator update in LateUpdate, so
        /// each frame it blends from the freshly animated pose.
        /// </summary>
        void Execute()
        {
            float t = day.DecisionElapsed, raise = Mathf.SmoothStep(0, 1, (t - (FinalEnding ? .7f : 0)) / .95f);
            var toCamera = camera.transform.position - upperArm.position;
            // Blends between the animated rotation and one turning the bone's up axis toward the
            // camera, so raise = 0 keeps the animation and 1 points the arm straight at the
            // viewer.
            upperArm.rotation = Quaternion.Slerp(upperArm.rotation, Quaternion.FromToRotation(upperArm.up, toCamera.normalized) * upperArm.rotation, raise);
            forearm.rotation = Quaternion.Slerp(forearm.rotation, Quaternion.FromToRotation(forearm.up, toCamera.normalized) * forearm.rotation, raise);
            gun.transform.position = hand.position + toCamera.normalized * .06f;
            // The barrel swings from straight down to pointing at the camera.
            gun.transform.rotation = Quaternion.LookRotation(Vector3.Slerp(Vector3.down, (camera.transform.position - gun.transform.position).normalized, raise));
            FireAt(t, FinalEnding ? PaidShotAt : ShotAt);
        }

        void FireAt(float t, float shotAt)
        {
            // Flash offset along the barrel: 15 cm for final endings, 25 cm otherwise.
            flash.transform.localPosition = new Vector3(0, .04f, FinalEnding ? .15f : .25f);
            // The flash is lit for 0.06 s from the shot time.
            flash.enabled = t >= shotAt && t < shotAt + .06f;
            flash.intensity = 8f;
            // The shot is handled once per run. The sound plays only within 0.6 s of the shot
            // time, so a late start stays silent, but the count still rises and music and engine
            // still stop.
            if (t >= shotAt && !shotPlayed) { shotPlayed = true; ShotsPlayed++; effects.pitch = 1f; if (t < shotAt + .6f) effects.PlayOneShot(assets.gunshot, .95f); music.Stop(); engine.Stop(); }
        }

        void OnGUI()
        {
            if (!Active) return;
            // Lower depth draws over other OnGUI output.
            GUI.depth = -100;
            var session = MultiplayerSession.Instance;
            // The session menu can replace the cinematic only before a failure and outside the
            // final ending.
            if (session.MenuOpen && day.Phase != ShopDay.DayPhase.Failed && !FinalEnding) { session.DrawSessionMenu(); return; }
            var ui = GUI.matrix;
            // Lays out on a 1600×1000 virtual canvas. At 1920×1080 the scale is min(1.2, 1.08) =
            // 1.08, giving w ≈ 1778, h = 1000 and bars 115 units tall.
            float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 1000f);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            float w = Screen.width / scale, h = Screen.height / scale;
            float bar = h * .115f;
            Fill(new Rect(0, 0, w, bar), Color.black); Fill(new Rect(0, h - bar, w, bar), Color.black);
            if (label == null) label = new GUIStyle(session.QuotaLabelStyle) { fontSize = 28, alignment = TextAnchor.MiddleCenter };
            if (title == null) title = new GUIStyle(session.QuotaLabelStyle) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            if (button == null) button = new GUIStyle(session.QuotaButtonStyle);
            if (day.CollectorReady)
            {
                Fill(new Rect(0, h - 210, w, 210), new Color(.025f, .045f, .075f, .94f));
                GUI.Label(new Rect(0, h - 202, w, 28), "BIG BROTHER", title);
                GUI.Label(new Rect(0, h - 167, w, 38), $"“Your quota. ${day.Quota}. In full.”", label);
                // Only the host gets the buttons; other players see a waiting line.
                if (MultiplayerSession.Instance.Manager.IsHost)
                {
                    // GUI.enabled is restored after the pay button, so the second button stays
                    // clickable even when the quota can't be afforded.
                    bool enabled = GUI.enabled;
                    GUI.enabled = day.CanAffordQuota;
                    if (GUI.Button(new Rect(w / 2 - 360, h - 118, 350, 72), day.CanAffordQuota ? $"Pay quota  ·  ${day.Quota}" : "Not enough money", button)) day.PayQuota();
                    GUI.enabled = enabled;
                    if (GUI.Button(new Rect(w / 2 + 10, h - 118, 350, 72), day.IsFinalQuota ? "Betray Big Brother" : "End game", button)) day.EndGame();
                }
                else GUI.Label(new Rect(0, h - 112, w, 50), "Waiting for the host's decision…", label);
            }
            else if (FinalEnding)
            {
                DrawEnding(w, h);
            }
            else if (day.Phase == ShopDay.DayPhase.Paid) Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, Mathf.Clamp01((day.DecisionElapsed - 1.8f) / .8f)));
            else if (day.Phase == ShopDay.DayPhase.Failed) { if (day.DecisionElapsed >= BlackAt || leaving) Fill(new Rect(0, 0, w, h), Color.black); }
            // Fade in from black at the start of the drive.
            if (day.CollectorElapsed < .65f) Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 1 - day.CollectorElapsed / .65f));
            GUI.matrix = ui;
            return;
        }
        /// <summary>
        /// Fades to black over the 0.9 s before the blackout, then shows the title lines and the
        /// credits on the schedule EndingText mirrors.
        /// </summary>
        void DrawEnding(float w, float h)
        {
            float t = day.DecisionElapsed;
            float black = EndingBlackAt;
            Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, Mathf.SmoothStep(0, 1, (t - (black - .9f)) / .9f)));
            if (t < black) return;
            if (endingTitle == null)
            {
                endingTitle = new GUIStyle { font = GUI.skin.font, fontSize = 100, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
                creditNames = new GUIStyle(endingTitle) { fontSize = 64 };
                creditDetails = new GUIStyle(endingTitle) { fontSize = 30, fontStyle = FontStyle.Normal };
            }
            float elapsed = t - black;
            var previous = GUI.color;
            if (elapsed < CreditsStart)
            {
                string text = elapsed < 4.2f ? "The End" : "Big Brother betrayed you";
                float localTime = elapsed < 4.2f ? elapsed - 0.45f : elapsed - 4.7f;
                // A negative local time gives zero alpha, keeping the screen black for the 0.5 s
                // before betrayal credits.
                if (Betraying && elapsed >= 4.2f) localTime = -1f; // only "The End" on the betrayal ending
                // Keep both lines fully on-screen on phones as well as desktops.
                endingTitle.fontSize = 100;
                float textWidth = endingTitle.CalcSize(new GUIContent(text)).x;
                // Measured at 100 pt and scaled to fit w − 140. A 2000-unit-wide line on a
                // 1778-wide canvas gives floor(100 × 1638 / 2000) = 81 pt.
                endingTitle.fontSize = Mathf.FloorToInt(100 * Mathf.Min(1, (w - 140) / textWidth));
                GUI.color = new Color(1, 1, 1, Mathf.SmoothStep(0, 1, localTime / .55f) * (1 - Mathf.SmoothStep(0, 1, (localTime - 3.2f) / .55f)));
                GUI.Label(new Rect(60, h / 2 - 100, w - 120, 200), text, endingTitle);
            }
            else
            {
                // Credits fade in over 0.8 s and fade out between 7.6 and 8.6 s.
                float c = elapsed - CreditsStart;
                GUI.color = new Color(1, 1, 1, Mathf.SmoothStep(0, 1, c / .8f) * (1 - Mathf.SmoothStep(0, 1, (c - 7.6f) / 1f)));
                GUI.Label(new Rect(60, h / 2 - 245, w - 120, 65), "DEVOLUTION", creditNames);
                GUI.Label(new Rect(60, h / 2 - 138, w - 120, 48), "A game by", creditDetails);
                GUI.Label(new Rect(60, h / 2 - 77, w - 120, 80), "Tomas Brightwell", creditNames);
                GUI.Label(new Rect(60, h / 2 + 2, w - 120, 80), "Oliver Fenwick", creditNames);
                GUI.Label(new Rect(60, h / 2 + 112, w - 120, 48), "Design · Code · Art · Sound · Everything", creditDetails);
                GUI.Label(new Rect(60, h / 2 + 177, w - 120, 48), "Made in 48 hours for a Game Jam · 2026", creditDetails);
            }
            GUI.color = previous;
        }
        /// <summary>
        /// Tints Unity's white texture, then restores the previous GUI color.
        /// </summary>
        static void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }

        /// <summary>
        /// Restores every recorded renderer, source, camera and listener that still exists, then
        /// clears the maps so the next run records fresh originals.
        /// </summary>
        void Finish()
        {
            ragdoll?.Dispose(); ragdoll = null;
            foreach (var pair in hidden) if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
            foreach (var pair in muted) if (pair.Key != null) pair.Key.mute = pair.Value;
            foreach (var pair in cameras) if (pair.Key != null) pair.Key.enabled = pair.Value;
            foreach (var pair in listeners) if (pair.Key != null) pair.Key.enabled = pair.Value;
            hidden.Clear(); muted.Clear(); cameras.Clear(); listeners.Clear();
            // Deactivating first stops the stage's rendering and audio at once, since Destroy
            // takes effect only later in the frame.
            if (stage != null) { stage.SetActive(false); Destroy(stage); } stage = null;
            // Close the session menu when play resumes after the cutscene.
            var session = MultiplayerSession.Instance;
            // Skipped while the session is busy.
            if (session != null && session.InGame && !session.Busy) session.SetMenu(false);
        }
        /// <summary>
        /// Also restores the scene if the component is destroyed mid-cinematic.
        /// </summary>
        void OnDestroy() => Finish();
    }
}
