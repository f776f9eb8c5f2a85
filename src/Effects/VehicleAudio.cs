/*
 * Gives each networked car an engine loop and, for non-kiosk cars, a proximity horn. The listener
 * is the local player's camera, otherwise any active AudioListener, searched for at most once a
 * second. Each LateUpdate smooths car and listener velocities from position changes, computes a
 * clamped Doppler pitch by hand and eases the engine volume. The horn sounds when the listener
 * stands just ahead of the front bumper. It is limited per car and, through a static timer, across
 * all cars. Jumps, listener changes and leaving the game reset the motion state.
 */
using UnityEngine;
using Devolution.Multiplayer;

namespace Devolution.Effects
{
    /// One restrained loop and one distance-gated honk for a networked taxi.
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(500)]
    public sealed class VehicleAudio : MonoBehaviour
    {
        [SerializeField] bool kiosk;
        AudioSource engine, horn;
        Vector3 previousPosition, previousListener, velocity, listenerVelocity;
        Transform listener;
        /// <summary>
        /// frontBumper stays at 1.9 m unless Start finds a BoxCollider.
        /// </summary>
        float basePitch = 1f, nextHorn, nextListenerSearch, frontBumper = 1.9f;
        bool sampled, nearby, running;
        /// <summary>
        /// Shared by all instances, so any horn blocks every other car's horn for 2.5 s.
        /// ResetSession clears it when a run starts.
        /// </summary>
        static float nextLocalHorn;
        public bool IsKiosk => kiosk;
        public int HonkCount { get; private set; }
        public float EngineVolume => engine ? engine.volume : 0f;
        public bool EnginePlaying => engine && engine.isPlaying;
        public float DopplerPitch { get; private set; } = 1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession() => nextLocalHorn = 0f;

        public static void Attach(GameObject car, bool kioskCar, int voice = 0)
        {
            var audio = car.TryGetComponent(out VehicleAudio existing) ? existing : car.AddComponent<VehicleAudio>();
            audio.kiosk = kioskCar;
            // The operators bind as (voice % 9) * 0.01. For example, voice 12 gives 12 % 9 = 3, so
            // basePitch is 0.99. A negative voice gives a negative remainder, for example -1 gives
            // 0.95.
            audio.basePitch = 0.96f + voice % 9 * 0.01f;
        }

        void Start()
        {
            var clips = WorldAudioClips.Load();
            // Missing clips leave engine null, so LateUpdate returns at once.
            if (!clips || !clips.engine || !clips.horn) { enabled = false; return; }
            engine = CreateSource("Engine hum", clips.engine, true, 150);
            var box = GetComponent<BoxCollider>();
            // For example, a center z of 0.2 and a size z of 4 place the bumper at 2.2 m.
            if (box) frontBumper = box.center.z + box.size.z * .5f;
            if (!kiosk) horn = CreateSource("Proximity horn", clips.horn, false, 90);
        }

        AudioSource CreateSource(string label, AudioClip clip, bool loop, int priority)
        {
            var child = new GameObject(label).transform;
            child.SetParent(transform, false);
            child.localPosition = new Vector3(0f, .75f, 1f);
            var source = child.gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 1f;
            // Unity's Doppler is off because LateUpdate sets the pitch from its own smoothed
            // velocities.
            source.dopplerLevel = 0f;
            source.minDistance = 2f;
            source.maxDistance = 65f;
            source.rolloffMode = AudioRolloffMode.Custom;
            // Curve times are distance divided by maxDistance: full volume to 2 m, then 0.38 at 8
            // m, 0.10 at 20 m, 0.018 at 45 m and silence at 65 m.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(2f/65f, 1f), new Keyframe(8f/65f, .38f),
                new Keyframe(20f/65f, .10f), new Keyframe(45f/65f, .018f), new Keyframe(1f, 0f)));
            source.volume = 0f;
            source.priority = priority;
            return source;
        }

        Transform FindListener()
        {
            if (NetworkPlayer.Local) return NetworkPlayer.Local.ViewCamera.transform;
            if (listener && listener.gameObject.activeInHierarchy) return listener;
            // Between searches this returns null, so the car stays silent until a listener is
            // found.
            if (Time.unscaledTime < nextListenerSearch) return null;
            nextListenerSearch = Time.unscaledTime + 1f;
            foreach (var found in FindObjectsByType<AudioListener>())
                if (found.isActiveAndEnabled) return found.transform;
            return null;
        }

        void LateUpdate()
        {
            if (!engine) return;
            // With no session the audio plays. With a session that is not in game, the target is
            // null and the audio stops.
            var target = MultiplayerSession.Instance == null || MultiplayerSession.Instance.InGame ? FindListener() : null;
            if (!target) { StopAudio(); return; }
            // Clearing sampled makes this frame count as a teleport, so no false velocity comes
            // from the switch.
            if (listener != target) { listener = target; sampled = false; }
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) return;
            var carPoint = transform.position;
            var earPoint = listener.position;
            var movedCar = carPoint - previousPosition;
            var movedEar = earPoint - previousListener;
            // The car threshold is max(4, 100·dt). At 60 fps, 100·dt is about 1.7, so a jump above
            // 4 m counts. At dt 0.1 the threshold becomes 10 m.
            var teleported = !sampled || movedCar.magnitude > Mathf.Max(4f, 100f * dt)
                || movedEar.magnitude > Mathf.Max(3f, 60f * dt);
            if (teleported) { velocity = listenerVelocity = Vector3.zero; nearby = false; DopplerPitch = 1f; engine.volume = 0f; if (horn) horn.Stop(); }
            else
            {
                // This is exponential smoothing with a 0.12 s time constant. At dt 1/60, follow is
                // about 0.13.
                float follow = 1f - Mathf.Exp(-dt / .12f);
                velocity = Vector3.Lerp(velocity, Vector3.ClampMagnitude(movedCar / dt, 65f), follow);
                listenerVelocity = Vector3.Lerp(listenerVelocity, Vector3.ClampMagnitude(movedEar / dt, 30f), follow);
            }
            previousPosition = carPoint; previousListener = earPoint; sampled = true;
            var toEar = earPoint - carPoint;
            float distance = toEar.magnitude;
            var directionToEar = distance > .1f ? toEar / distance : Vector3.zero;
            // 343 m/s is the speed of sound. For example, a still listener and a car approaching
            // at 20 m/s give 343/323, about 1.06.
            DopplerPitch = Mathf.Clamp((343f - Vector3.Dot(listenerVelocity, directionToEar)) /
                (343f - Vector3.Dot(velocity, directionToEar)), .8f, 1.25f);
            engine.pitch = basePitch * DopplerPitch;
            if (!running)
            {
                // Vary each body's exact phase.
                engine.time = engine.clip.length * Mathf.Repeat(basePitch * 137f, 1f);
                engine.Play(); running = true;
            }
            // Kiosk volume runs from 0.025 at rest to 0.045 at 12 m/s or faster, because Lerp
            // clamps. Other cars use a fixed 0.12.
            float targetVolume = kiosk ? Mathf.Lerp(.025f, .045f, velocity.magnitude / 12f) : .12f;
            // Volume changes by at most 0.12 per second.
            engine.volume = Mathf.MoveTowards(engine.volume, targetVolume, dt * .12f);
            if (!horn) return;
            horn.pitch = DopplerPitch;
            var ears = transform.InverseTransformPoint(earPoint);
            // After this shift, z = 0 is the bumper plane in the car's local space.
            ears.z -= frontBumper;
            bool aheadOfFrontBumper = ears.z > 0f && ears.z < 6f &&
                Mathf.Abs(ears.x) < 1.3f && ears.y > -1f && ears.y < 3f;
            // The reset zone is larger than the honk zone, so one approach honks once until the
            // listener clearly leaves.
            if (ears.z < -1f || ears.z > 9f || Mathf.Abs(ears.x) > 2f || Mathf.Abs(ears.y) > 4f) nearby = false;
            if (!teleported && !nearby && aheadOfFrontBumper && Time.unscaledTime >= nextHorn &&
                Time.unscaledTime >= nextLocalHorn)
            {
                horn.volume = .1f; horn.Play(); HonkCount++;
                // The 9 s per-car cooldown comes on top of the shared 2.5 s one.
                nearby = true; nextHorn = Time.unscaledTime + 9f;
                nextLocalHorn = Time.unscaledTime + 2.5f;
            }
        }

        void StopAudio()
        {
            if (engine) { engine.Stop(); engine.volume = 0f; }
            if (horn) horn.Stop();
            // Clearing running makes the next start seek a new phase, and clearing sampled treats
            // the next frame as a teleport.
            running = sampled = nearby = false; velocity = listenerVelocity = Vector3.zero;
            DopplerPitch = 1f;
        }

        void OnDisable() => StopAudio();

        /// Recycled taxi bodies cannot keep a hidden engine or horn alive.
        public static void SilenceWreck(GameObject wreck)
        {
            // Passing true reaches inactive children too. Disabling the component calls OnDisable,
            // which stops its sources.
            foreach (var audio in wreck.GetComponentsInChildren<VehicleAudio>(true)) audio.enabled = false;
            foreach (var source in wreck.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.enabled = false;
            }
        }
    }
}
