using Devolution.CarMechanic;
using Devolution.Combat;
using UnityEngine;
using UnityEngine.AI;

namespace Devolution.Content
{
    /// <summary>
    /// The Forest's and Dino's drivers and their cars as Resources: cavemen and monkeys seated and standing, the banana
    /// car, the convertible, the six dinosaurs riding and walking, and the navigation data they walk on.
    /// </summary>
    internal static class Creatures
    {
        internal static void Register(StandIn.Content content)
        {
            var resources = content.Resources;
            resources["Cavemen/Seated"] = () => Figure("Caveman seated", new Vector3(.5f, 1.1f, .5f), new Vector3(0, .55f, 0));
            resources["Cavemen/Standing"] = Caveman;
            // The car adds the seated monkey's hitbox; its head turns toward the window.
            resources["Monkeys/Seated"] = () =>
            {
                var monkey = Figure("Monkey seated", new Vector3(.5f, .9f, .45f), new Vector3(0, .45f, 0));
                Node("Head", monkey.transform, ForestVehiclePresentation.MonkeyHead - ForestVehiclePresentation.MonkeySeat);
                return monkey;
            };
            resources["Monkeys/Standing"] = Monkey;
            resources["Monkeys/BananaCar"] = () => Figure("Banana car", new Vector3(1.7f, 1.3f, 4.05f), new Vector3(0, .65f, 0));
            resources["Monkeys/ForestNavigation"] = () => new NavMeshData { name = "ForestNavigation" };
            // The convertible's renderer takes the visit's paint.
            resources["Dinosaurs/Convertible"] = () => Figure("Convertible", new Vector3(1.96f, 1.3f, 4.6f), new Vector3(0, .65f, 0));
            resources["Dinosaurs/SmallNavigation"] = () => new NavMeshData(content.NavAgentTypes["Small dinosaurs"]) { name = "SmallNavigation" };
            resources["Dinosaurs/LargeNavigation"] = () => new NavMeshData(content.NavAgentTypes["Large dinosaurs"]) { name = "LargeNavigation" };
            for (int species = 0; species < DinosaurCatalog.Count; species++)
            {
                int kind = species;
                resources["Dinosaurs/" + DinosaurCatalog.Names[kind]] = () => Passenger(kind);
                resources["Dinosaurs/Walking/" + DinosaurCatalog.Names[kind]] = () => Walking(kind);
            }
        }

        // A caveman on foot: hips, legs and arms as the walk animation and the corpse's ragdoll name them.
        static GameObject Caveman()
        {
            var caveman = new GameObject("Caveman standing");
            var hips = Node("Hips", caveman.transform, new Vector3(0, .95f, 0));
            Transform Limb(string side, string upper, string lower, Vector3 at, float length)
            {
                var bone = Node(side + " " + upper, hips, at);
                Node(side + " " + lower, bone, Vector3.down * length);
                return bone;
            }
            var walk = caveman.AddComponent<CavemanWalkAnimation>();
            walk.hips = hips;
            walk.leftThigh = Limb("Left", "thigh", "shin", new Vector3(-.1f, -.05f, 0), .41f);
            walk.rightThigh = Limb("Right", "thigh", "shin", new Vector3(.1f, -.05f, 0), .41f);
            walk.leftArm = Limb("Left", "arm", "forearm", new Vector3(-.22f, .5f, 0), .32f);
            walk.rightArm = Limb("Right", "arm", "forearm", new Vector3(.22f, .5f, 0), .32f);
            walk.leftShin = walk.leftThigh.GetChild(0); walk.rightShin = walk.rightThigh.GetChild(0);
            walk.leftForearm = walk.leftArm.GetChild(0); walk.rightForearm = walk.rightArm.GetChild(0);
            Shape(hips.gameObject, new Vector3(.5f, 1.7f, .35f), new Vector3(0, -.05f, 0));
            return caveman;
        }

        // A monkey on foot: a body with two arms and two legs, as its motion and the corpse's ragdoll name them.
        static GameObject Monkey()
        {
            var monkey = new GameObject("Monkey standing");
            var body = Node("Body", monkey.transform, new Vector3(0, .5f, 0));
            Node("ArmL", body, new Vector3(-.2f, .45f, 0));
            Node("ArmR", body, new Vector3(.2f, .45f, 0));
            Node("LegL", body, new Vector3(-.1f, 0, 0));
            Node("LegR", body, new Vector3(.1f, 0, 0));
            Shape(body.gameObject, new Vector3(.5f, 1.3f, .4f), new Vector3(0, .15f, 0));
            return monkey;
        }

        // A dinosaur riding in the convertible: its head, and a trigger hitbox the car binds to the customer or traffic.
        static GameObject Passenger(int species)
        {
            var dinosaur = Figure(DinosaurCatalog.Names[species], new Vector3(1.2f, 2, 2), new Vector3(-.5f, 1.3f, .4f));
            var passenger = dinosaur.AddComponent<DinosaurPassenger>();
            passenger.species = species;
            passenger.head = Node("Head", dinosaur.transform, new Vector3(-.5f, 2.1f, 1.1f));
            Hitbox(dinosaur.transform, new Vector3(-.5f, 1.3f, .4f), new Vector3(1.2f, 2, 2));
            return dinosaur;
        }

        // A dinosaur on foot: its motion with the animator on a child (lowered as the corpse sinks), the states it plays
        // and their clips, its head, and a trigger hitbox. A raptor is small, the others large.
        static GameObject Walking(int species)
        {
            float length = DinosaurCatalog.Lengths[species], height = species == 4 ? 1.8f : 3.5f;
            var dinosaur = new GameObject(DinosaurCatalog.Names[species] + " walking");
            var model = Figure("Model", new Vector3(1.5f, height, length * .6f), new Vector3(0, height / 2, 0));
            model.transform.SetParent(dinosaur.transform, false);
            var controller = new RuntimeAnimatorController { name = DinosaurCatalog.Names[species] };
            AnimationClip Clip(string state, float seconds)
            {
                var clip = new AnimationClip { name = state, length = seconds };
                controller.States["Base Layer." + state] = clip;
                return clip;
            }
            var motion = dinosaur.AddComponent<DinosaurMotion>();
            motion.idle = Clip("Idle", 1); motion.run = Clip("Run", .8f); motion.attack = Clip("Attack", 1); motion.death = Clip("Death", 2);
            motion.animator = model.AddComponent<Animator>();
            motion.animator.runtimeAnimatorController = controller;
            motion.head = Node("Head", model.transform, new Vector3(0, height, length * .3f));
            motion.species = species;
            Hitbox(dinosaur.transform, new Vector3(0, height / 2, 0), new Vector3(1.5f, height, length * .6f));
            return dinosaur;
        }

        static void Hitbox(Transform parent, Vector3 center, Vector3 size)
        {
            var hitbox = Node("Hitbox", parent, center).gameObject;
            hitbox.AddComponent<CombatHitbox>();
            var box = hitbox.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = true;
        }

        // An object with a blank mesh of the given size, and no collider: riders and walkers never block anything.
        static GameObject Figure(string name, Vector3 size, Vector3 center)
        {
            var figure = new GameObject(name);
            Shape(figure, size, center);
            return figure;
        }

        static void Shape(GameObject target, Vector3 size, Vector3 center)
        {
            target.AddComponent<MeshFilter>().sharedMesh = PlayerRig.Shape(target.name, size, center);
            target.AddComponent<MeshRenderer>();
        }

        static Transform Node(string name, Transform parent, Vector3 at)
        {
            var node = new GameObject(name).transform;
            node.SetParent(parent, false);
            node.localPosition = at;
            return node;
        }
    }
}
