/*
 * Finds the ArmL, ArmR, LegL and LegR children and remembers their rest rotations. Each LateUpdate
 * layers two motions on top of that pose: a limb swing driven by how far the object moved, and an
 * arm jab timed from the latest Punch time. Punch times come in server time, so every peer plays
 * the jab in step.
 */
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.CarMechanic
{
    /// <summary>Procedural stride and punch for the pursuing monkey.</summary>
    public sealed class MonkeyMotion : MonoBehaviour
    {
        Transform leftArm, rightArm, leftLeg, rightLeg;
        Quaternion armL, armR, legL, legR;
        Vector3 previous;
        float stride, moving;
        double punchedAt;

        void Awake()
        {
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "ArmL") leftArm = child;
                if (child.name == "ArmR") rightArm = child;
                if (child.name == "LegL") leftLeg = child;
                if (child.name == "LegR") rightLeg = child;
            }
            // Any missing limb disables the component, so LateUpdate never runs on null
            // transforms.
            if (leftArm == null || rightArm == null || leftLeg == null || rightLeg == null)
            {
                enabled = false;
                return;
            }
            armL = leftArm.localRotation;
            armR = rightArm.localRotation;
            legL = leftLeg.localRotation;
            legR = rightLeg.localRotation;
        }

        void OnEnable()
        {
            // Re-basing the previous position means a jump made while disabled is not counted as a
            // stride.
            previous = transform.position;
            moving = 0;
            punchedAt = 0;
        }

        public void Punch(double time)
        {
            if (time > punchedAt)
            {
                punchedAt = time;
            }
        }

        void LateUpdate()
        {
            float distance = Vector3.Distance(previous, transform.position);
            previous = transform.position;
            // Eases toward 1 while moving and 0 when still over about .1 seconds, fading the swing
            // in and out.
            moving = Mathf.MoveTowards(moving, distance > .0001f ? 1 : 0, Time.deltaTime * 10f);
            // The step is capped at .3 per frame so a teleport cannot spin the gait; for example,
            // a .1 unit step advances the phase by .9 radians.
            stride += Mathf.Min(distance, .3f) * 9f;
            float swing = Mathf.Sin(stride) * moving;
            MultiplayerSession session = MultiplayerSession.Instance;
            // Uses the same clock as the punch times: server time while networking, local time
            // otherwise.
            double now = session != null && session.Manager != null && session.Manager.IsListening ? session.Manager.ServerTime.Time : Time.timeAsDouble;
            // Rises from 0 to 1 and back over .42 seconds, peaking at .21; a zero punchedAt means
            // no punch yet.
            float punch = punchedAt > 0 ? Mathf.Sin(Mathf.Clamp01((float)(now - punchedAt) / .42f) * Mathf.PI) : 0;
            leftArm.localRotation = armL * Quaternion.Euler(swing * 24f - punch * 90f, 0, 0);
            rightArm.localRotation = armR * Quaternion.Euler(-swing * 24f - punch * 65f, 0, 0);
            leftLeg.localRotation = legL * Quaternion.Euler(-swing * 30f, 0, 0);
            rightLeg.localRotation = legR * Quaternion.Euler(swing * 30f, 0, 0);
        }

        void OnDisable()
        {
            // Skips the restore when the left arm was never found.
            if (leftArm == null)
            {
                return;
            }
            leftArm.localRotation = armL;
            rightArm.localRotation = armR;
            leftLeg.localRotation = legL;
            rightLeg.localRotation = legR;
        }
    }
}
