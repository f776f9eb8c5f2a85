/*
 * StaticDriver clears controllers and stops legacy animations so driver models hold their pose.
 * VehicleWheelAnimation finds wheel meshes on a vehicle body, or builds them from separate meshes,
 * and wraps each one in a pivot at the wheel's centre. Each LateUpdate it turns the wheels by the
 * distance the vehicle transform travelled along its heading, divided by each wheel's radius. The
 * Attach methods set the vehicle transform before adding wheels, because AddWheel aligns each
 * pivot to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Devolution.CarMechanic
{
    /// <summary>Freezes animators and animations on driver models.</summary>
    [DisallowMultipleComponent]
    public sealed class StaticDriver : MonoBehaviour
    {
        void Awake()
        {
            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
            {
                animator.runtimeAnimatorController = null;
                animator.enabled = false;
            }
            foreach (Animation animation in GetComponentsInChildren<Animation>(true))
            {
                animation.Stop();
                animation.playAutomatically = false;
                animation.enabled = false;
            }
        }
    }

    /// <summary>Rotates vehicle wheels from measured travel.</summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(600)]
    public sealed class VehicleWheelAnimation : MonoBehaviour
    {
        /// <summary>
        /// restRotation is the pivot's starting local rotation, radius is in world units, and angle
        /// accumulates spin in degrees within 0 to 360.
        /// </summary>
        sealed class Wheel
        {
            public Transform pivot;
            public Quaternion restRotation;
            public float radius;
            public float angle;
        }

        Transform vehicle;
        readonly List<Wheel> wheels = new List<Wheel>();
        Vector3 previousPosition, previousForward;
        /// <summary>
        /// False until one frame has been recorded, so the first frame after enabling only stores a
        /// baseline.
        /// </summary>
        bool sampled;
        /// <summary>
        /// Cached statically and loaded once for all instances.
        /// </summary>
        static Mesh[] normalMeshes;
        static Mesh normalBody;

        public static void AttachNormal(Transform body, Transform vehicle)
        {
            // Does nothing for a null body or one that already has wheel animation.
            if (body == null || body.GetComponent<VehicleWheelAnimation>() != null)
            {
                return;
            }
            if (normalMeshes == null)
            {
                normalMeshes = Resources.LoadAll<Mesh>("VehicleWheels/NormalCar");
            }
            normalBody = normalBody ?? Resources.Load<Mesh>("VehicleWheels/NormalCar");
            // Any mesh count other than five, or a missing body mesh, leaves the car unanimated.
            if (normalMeshes.Length != 5 || normalBody == null)
            {
                return;
            }

            MeshFilter filter = body.GetComponentInChildren<MeshFilter>(true);
            if (filter == null)
            {
                return;
            }
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            VehicleWheelAnimation controller = body.gameObject.AddComponent<VehicleWheelAnimation>();
            controller.vehicle = vehicle;
            // The body's own mesh is replaced by the wheel-less body mesh; every other loaded mesh
            // becomes a child wheel that copies the body renderer's materials and shadow settings.
            filter.sharedMesh = normalBody;
            foreach (Mesh mesh in normalMeshes)
            {
                if (mesh == normalBody)
                {
                    continue;
                }
                GameObject wheel = new GameObject(mesh.name);
                wheel.transform.SetParent(filter.transform, false);
                wheel.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer meshRenderer = wheel.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = renderer.sharedMaterials;
                meshRenderer.shadowCastingMode = renderer.shadowCastingMode;
                meshRenderer.receiveShadows = renderer.receiveShadows;
                controller.AddWheel(wheel.GetComponent<MeshFilter>());
            }
        }

        public static void AttachBanana(GameObject body, Transform vehicle)
        {
            VehicleWheelAnimation controller = body.AddComponent<VehicleWheelAnimation>();
            controller.vehicle = vehicle;
            foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>(true))
            {
                // Matches "tire" exactly or the case-sensitive prefix "tire_".
                if (filter.name == "tire" || filter.name.StartsWith("tire_", System.StringComparison.Ordinal))
                {
                    controller.AddWheel(filter);
                }
            }
        }

        public static void AttachConvertible(GameObject body, Transform vehicle)
        {
            VehicleWheelAnimation controller = body.AddComponent<VehicleWheelAnimation>();
            controller.vehicle = vehicle;
            foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.name.StartsWith("Wheel_", System.StringComparison.Ordinal))
                {
                    controller.AddWheel(filter);
                }
            }
        }

        void AddWheel(MeshFilter mesh)
        {
            Bounds bounds = mesh.sharedMesh.bounds;
            Transform pivot = new GameObject(mesh.name + " pivot").transform;
            // The pivot is a sibling of the mesh at the bounds centre, aligned with the vehicle,
            // so its local x axis is the axle.
            pivot.SetParent(mesh.transform.parent, false);
            pivot.position = mesh.transform.TransformPoint(bounds.center);
            pivot.rotation = vehicle.rotation;
            // Half the bounds height scaled to world; extents.y of .35 on an object scaled 2 gives
            // a radius of .7.
            float radius = mesh.transform.TransformVector(Vector3.up * bounds.extents.y).magnitude;
            // Reparenting keeps the wheel's world pose, so rotating the pivot spins the wheel
            // about its own centre.
            mesh.transform.SetParent(pivot, true);
            wheels.Add(new Wheel { pivot = pivot, radius = radius, restRotation = pivot.localRotation });
        }

        void OnEnable() => sampled = false;

        void LateUpdate()
        {
            if (vehicle == null)
            {
                return;
            }
            Vector3 position = vehicle.position, forward = vehicle.forward;
            Vector3 delta = position - previousPosition;
            // Larger jumps count as teleports and are ignored; at 60 fps, 100*dt is about 1.67, so
            // the limit stays 4 units.
            float limit = Mathf.Max(4f, 100f * Time.deltaTime);
            if (sampled && delta.sqrMagnitude <= Mathf.Pow(limit, 2))
            {
                // Distance along the averaged old and new heading, so reversing gives a negative
                // value and backward spin.
                float signed = Vector3.Dot(delta, (previousForward + forward).normalized);
                foreach (Wheel wheel in wheels)
                {
                    if (wheel.radius <= .001f) continue;
                    // A .35 unit move on a .7 radius wheel is .5 radians, about 28.6 degrees.
                    wheel.angle = Mathf.Repeat(wheel.angle + signed / wheel.radius * Mathf.Rad2Deg, 360f);
                    wheel.pivot.localRotation = wheel.restRotation * Quaternion.AngleAxis(wheel.angle, Vector3.right);
                }
            }
            // Updated even after a skipped frame, so the next delta is measured from the new
            // position.
            previousPosition = position;
            previousForward = forward;
            sampled = true;
        }
    }
}
