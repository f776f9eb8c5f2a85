/*
 * Builds the humanoid body used by both the scene's own player and the network player prefab.
 * Shape makes a mesh that only spans a box, so renderers get bounds. Build puts a character
 * capsule, an eye camera and an animated avatar on a root, and adds the networking and pickup
 * components only when networked. Avatar builds the bone tree and a skinned body renderer. It also
 * makes an animator controller and an Avatar that maps bone names to HumanBodyBones, and the quota
 * collector reuses it without the dance.
 */
using Devolution.Multiplayer;
using Devolution.Player;
using Unity.Netcode;
using UnityEngine;

namespace Devolution.Content
{
    /// <summary>
    /// The player's body: capsule, eye camera and a humanoid rig with its animator, shared by the scene's player and
    /// the network player prefab.
    /// </summary>
    internal static class PlayerRig
    {
        // A blank mesh that only spans the given box, enough for renderer bounds.
        internal static Mesh Shape(string name, Vector3 size, Vector3 center)
        {
            // The two vertices are opposite corners, so the bounds are exactly the box. With size
            // (.6, 1.8, .4) and center (0, .9, 0), they run from (-.3, 0, -.2) to (.3, 1.8, .2).
            var mesh = new Mesh { name = name, vertices = new[] { center - size / 2, center + size / 2 } };
            mesh.RecalculateBounds();
            return mesh;
        }

        internal const float EyeHeight = 1.62f;

        internal static GameObject Build(string name, bool networked)
        {
            var root = new GameObject(name);
            var capsule = root.AddComponent<CharacterController>();
            capsule.height = 1.8f;
            capsule.radius = .35f;
            // With a 1.8 m capsule centred at 0.9, its bottom sits at the root's origin, so the
            // root's position is the player's feet.
            capsule.center = new Vector3(0, .9f, 0);
            capsule.stepOffset = .3f;

            // The MainCamera tag is what Camera.main looks for, such as when the host prints the
            // world around the camera.
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.transform.SetParent(root.transform, false);
            // The eye sits 0.18 m below the capsule's 1.8 m top.
            view.transform.localPosition = new Vector3(0, EyeHeight, 0);
            var camera = view.AddComponent<Camera>();
            camera.nearClipPlane = .05f;
            camera.farClipPlane = 1000f;
            view.AddComponent<AudioListener>();

            // The same clip instance becomes the controller's Macarena state and the controller
            // field macarenaDance.
            var dance = new AnimationClip { name = "Macarena", length = 8f };
            var animator = Avatar(root.transform, dance);
            if (networked)
            {
                // Netcode expects a NetworkObject on the root of a networked prefab; the scene's
                // own player is built without one.
                root.AddComponent<NetworkObject>();
                root.AddComponent<OwnerNetworkTransform>();
            }
            root.AddComponent<DevolutionFirstPersonController>()
                .Set("playerCamera", camera).Set("animator", animator).Set("macarenaDance", dance);
            if (networked)
            {
                root.AddComponent<PlayerPickupController>().Set("playerCamera", camera);
                root.AddComponent<NetworkPlayer>();
            }
            return root;
        }

        // A plain humanoid skeleton with the bones the controllers and ragdolls look up, and a body renderer on it; the
        // player's rig dances, the quota collector's does not.
        internal static Animator Avatar(Transform parent, AnimationClip dance = null)
        {
            // The animator goes on this child rather than on the root, so the bones and the body
            // renderer sit under it.
            var avatarRoot = new GameObject("Avatar");
            avatarRoot.transform.SetParent(parent, false);
            Transform Bone(string name, Transform under, Vector3 at)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(under, false);
                bone.localPosition = at;
                return bone;
            }
            // Leg heights follow from the offsets: hips at 0.95, thigh 0.9, knee 0.48 and foot
            // 0.06 above the root.
            var hips = Bone("hips", avatarRoot.transform, new Vector3(0, .95f, 0));
            var spine = Bone("spine", hips, new Vector3(0, .15f, 0));
            var chest = Bone("chest", spine, new Vector3(0, .2f, 0));
            var neck = Bone("neck", chest, new Vector3(0, .2f, 0));
            Bone("head", neck, new Vector3(0, .1f, 0));
            var shoulder = Bone("shoulder.R", chest, new Vector3(.08f, .15f, 0));
            var upperArm = Bone("upper_arm.R", shoulder, new Vector3(.12f, 0, 0));
            var forearm = Bone("forearm.R", upperArm, new Vector3(.28f, 0, 0));
            var hand = Bone("hand.R", forearm, new Vector3(.25f, 0, 0));
            // Only the right hand has fingers and a thumb. Fingers 1 to 4 sit at z -0.02, 0, 0.02
            // and 0.04.
            for (int i = 1; i <= 4; i++) Bone("finger" + i + ".R", hand, new Vector3(.08f, 0, .02f * (i - 2)));
            Bone("thumb.R", hand, new Vector3(.03f, 0, .04f));
            var leftShoulder = Bone("shoulder.L", chest, new Vector3(-.08f, .15f, 0));
            var leftUpperArm = Bone("upper_arm.L", leftShoulder, new Vector3(-.12f, 0, 0));
            var leftForearm = Bone("forearm.L", leftUpperArm, new Vector3(-.28f, 0, 0));
            Bone("hand.L", leftForearm, new Vector3(-.25f, 0, 0));
            foreach (var side in new[] { "L", "R" })
            {
                var thigh = Bone("upper_leg." + side, hips, new Vector3(side == "L" ? -.1f : .1f, -.05f, 0));
                Bone("foot." + side, Bone("lower_leg." + side, thigh, new Vector3(0, -.42f, 0)), new Vector3(0, -.42f, 0));
            }

            var body = new GameObject("Body");
            body.transform.SetParent(avatarRoot.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            // The body box spans 0 to 1.8 m, matching the capsule's height.
            skin.sharedMesh = Shape("Body", new Vector3(.6f, 1.8f, .4f), new Vector3(0, .9f, 0));

            var controller = new RuntimeAnimatorController { name = "Player" };
            // Idle and Walk are registered by state name with no clip. Macarena exists only when a
            // dance is given, so the quota collector's controller lacks it.
            controller.States["Base Layer.Idle"] = null;
            controller.States["Base Layer.Walk"] = null;
            if (dance != null) controller.States["Base Layer.Macarena"] = dance;
            // Speed is a float and Crouching a bool.
            controller.Parameters["Speed"] = AnimatorControllerParameterType.Float;
            controller.Parameters["Crouching"] = AnimatorControllerParameterType.Bool;
            var avatar = new UnityEngine.Avatar { name = "Player avatar" };
            // These 19 entries name bones built above and must match them exactly. The fingers and
            // thumb are created but not mapped.
            foreach (var (bone, boneName) in new[] {
                (HumanBodyBones.Hips, "hips"), (HumanBodyBones.Spine, "spine"), (HumanBodyBones.Chest, "chest"), (HumanBodyBones.Neck, "neck"),
                (HumanBodyBones.Head, "head"), (HumanBodyBones.RightShoulder, "shoulder.R"), (HumanBodyBones.RightUpperArm, "upper_arm.R"),
                (HumanBodyBones.RightLowerArm, "forearm.R"), (HumanBodyBones.RightHand, "hand.R"), (HumanBodyBones.LeftShoulder, "shoulder.L"),
                (HumanBodyBones.LeftUpperArm, "upper_arm.L"), (HumanBodyBones.LeftLowerArm, "forearm.L"), (HumanBodyBones.LeftHand, "hand.L"),
                (HumanBodyBones.LeftUpperLeg, "upper_leg.L"), (HumanBodyBones.LeftLowerLeg, "lower_leg.L"), (HumanBodyBones.LeftFoot, "foot.L"),
                (HumanBodyBones.RightUpperLeg, "upper_leg.R"), (HumanBodyBones.RightLowerLeg, "lower_leg.R"), (HumanBodyBones.RightFoot, "foot.R") })
                avatar.HumanBones[bone] = boneName;
            var animator = avatarRoot.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            // Both the controller and the avatar are set before the animator is returned to the
            // caller.
            animator.avatar = avatar;
            return animator;
        }
    }
}
