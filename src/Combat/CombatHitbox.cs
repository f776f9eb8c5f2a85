/*
 * Adds trigger colliders that carry gunfire to people and cars: a box hitbox that sends damage to
 * a customer driver or a highway occupant, a capsule that follows a networked player's character
 * controller, and plain bullet-catching boxes on cars. Damage is applied only where
 * MultiplayerSession reports world authority. A Customer reference takes precedence over Traffic.
 * BindDinosaur rewires hitboxes already built under an animal, including inactive ones.
 */
using UnityEngine;
using Devolution.CarMechanic;
using Devolution.Multiplayer;

namespace Devolution.Combat
{
    public sealed class BulletSurface : MonoBehaviour { }

    public sealed class CombatHitbox : MonoBehaviour
    {
        /// <summary>
        /// Checked before Traffic in Damage; if both this and Traffic are null, Damage returns
        /// false.
        /// </summary>
        public CarMechanicArrivalVehicle Customer;
        public HighwayOccupant Traffic;
        NetworkPlayer player;
        CapsuleCollider playerShape;

        /// <summary>
        /// The player object must carry a CharacterController, because LateUpdate copies its
        /// center, height and radius every frame.
        /// </summary>
        public static void AttachPlayer(NetworkPlayer player)
        {
            var child = new GameObject("Player damage capsule").transform;
            child.SetParent(player.transform, false);
            var hitbox = child.gameObject.AddComponent<CombatHitbox>();
            hitbox.player = player;
            hitbox.playerShape = child.gameObject.AddComponent<CapsuleCollider>();
            hitbox.playerShape.isTrigger = true;
            // Sizes the capsule at once, so it matches the controller before the first frame's
            // LateUpdate.
            hitbox.LateUpdate();
        }

        void LateUpdate()
        {
            // Hitboxes made by Attach have no player, so only player capsules run the rest.
            if (player == null) return;
            var controller = player.GetComponent<CharacterController>();
            playerShape.center = controller.center;
            playerShape.height = controller.height;
            playerShape.radius = controller.radius;
            // While the player is unspawned or knocked down, the capsule is off and cannot be hit.
            playerShape.enabled = player.IsSpawned && !player.KnockedDown.Value;
        }

        public bool Damage(int amount, out bool explosion, out Vector3 center, NetworkPlayer shooter = null)
        {
            // The out values are set first so that every early return leaves them defined.
            explosion = false; center = Vector3.zero;
            if (!MultiplayerSession.WorldAuthority) return false;
            if (Customer != null) return Customer.DamageDriver(amount, out explosion, out center, shooter);
            return Traffic != null && Traffic.Damage(amount, out explosion, out center, shooter);
        }

        public static void Attach(Transform parent, Vector3 center, Vector3 size,
            CarMechanicArrivalVehicle customer = null, HighwayOccupant traffic = null)
        {
            var child = new GameObject("Person hitbox").transform;
            child.SetParent(parent, false);
            child.localPosition = center;
            var hitbox = child.gameObject.AddComponent<CombatHitbox>();
            hitbox.Customer = customer;
            hitbox.Traffic = traffic;
            var shape = child.gameObject.AddComponent<BoxCollider>();
            shape.size = size;
            shape.isTrigger = true;
        }

        public static void BindDinosaur(Transform animal, CarMechanicArrivalVehicle customer = null, HighwayOccupant traffic = null)
        {
            // Passing true includes inactive children. Both references are overwritten on every
            // hitbox, so an omitted argument clears that link.
            foreach (var hitbox in animal.GetComponentsInChildren<CombatHitbox>(true))
            { hitbox.Customer = customer; hitbox.Traffic = traffic; }
        }

        public static void AddVehicleSurfaces(Transform car)
        {
            // A sibling shell keeps the visible model intact while exposing
            // a deliberately broad hit area, with a separate roof trigger.
            void Box(string name, Vector3 center, Vector3 size)
            {
                var child = new GameObject(name).transform;
                child.SetParent(car, false);
                child.localPosition = center;
                child.gameObject.AddComponent<BulletSurface>();
                var shape = child.gameObject.AddComponent<BoxCollider>();
                shape.size = size; shape.isTrigger = true;
            }
            // Repeat calls add nothing, but only the hull's name is checked.
            if (car.Find("Bullet hull") != null) return;
            Box("Bullet hull", new Vector3(0, .65f, 0), new Vector3(1.7f, .65f, 3.8f));
            Box("Bullet roof", new Vector3(0, 1.83f, -.05f), new Vector3(1.65f, .12f, 1.75f));
        }
    }
}
