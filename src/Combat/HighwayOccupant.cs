/*
 * Gives one highway traffic car a driver that can be shot. Initialize binds the car to its traffic
 * slot and adds vehicle surfaces, the forest presentation and two driver hitboxes. Apply derives a
 * driver style from a hash of car id and pass, which fixes health and picks a seated caveman or
 * monkey, a combat driver prefab, or a dinosaur with an attack component. Damage lowers health and
 * has the owner destroy the car at zero.
 */
using UnityEngine;
using Devolution.CarMechanic;
using Devolution.Multiplayer;

namespace Devolution.Combat {
    public sealed class HighwayOccupant : MonoBehaviour {
        HighwayTraffic owner;
        int id;
        GameObject person;
        ForestVehiclePresentation presentation;
        public int Health { get; private set; } = 100;
        public int Style { get; private set; } = -1;
        int displayedPass = -1;
        Transform damageAnchor;
        DinosaurVehiclePresentation dinosaurPresentation;
        /// <summary>
        /// Uses the dinosaur's head while its driver is outside, otherwise the visible passenger's
        /// head, otherwise a fixed car-local point.
        /// </summary>
        public Vector3 HeadPosition => DriverOutside && Dinosaur.Motion != null ? Dinosaur.Motion.head.position
            : dinosaurPresentation != null && dinosaurPresentation.Passenger != null && dinosaurPresentation.Passenger.gameObject.activeSelf ? dinosaurPresentation.Passenger.head.position
            : transform.TransformPoint(Style == 5 ? ForestVehiclePresentation.MonkeyHead : new Vector3(-.48f, 1.53f, .34f));
        public bool IsMonkey => Style == 5;
        public DinosaurAttack Dinosaur { get; private set; }
        public bool DriverOutside => Dinosaur != null && Dinosaur.Active;

        /// <summary>
        /// Stops the car by zeroing its speed, next speed and step in the owner's car array.
        /// </summary>
        public void PauseForAttack() { var cars = owner.Cars; cars[id].Speed = cars[id].NextSpeed = cars[id].Step = 0; }
        public void Initialize(HighwayTraffic traffic, int carId) {
            owner = traffic; id = carId;
            CombatHitbox.AddVehicleSurfaces(transform);
            presentation = gameObject.AddComponent<ForestVehiclePresentation>();
            presentation.SetBanana(false);
            damageAnchor = new GameObject("Driver damage anchor").transform;
            damageAnchor.SetParent(transform, false);
            CombatHitbox.Attach(damageAnchor, Vector3.zero, new Vector3(.43f, .48f, .35f), null, this); // body
            CombatHitbox.Attach(damageAnchor, Vector3.up * .34f, new Vector3(.28f, .28f, .28f), null, this); // head
            Apply(100, 0);
        }

        public void Apply(int health, int pass) {
            // Mixes id and pass into a fixed pseudo-random slot, so the same car and pass always
            // yield the same style.
            uint slot = (uint)(id * 73856093 ^ pass * 19349663); slot ^= slot >> 16; slot *= 0x7feb352d; slot ^= slot >> 15;
            bool monkeyWorld = WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.ForestMap;
            bool ashWorld = WorldSync.Instance != null && WorldSync.Instance.CurrentMap == 2;
            // From 6 upward, the style minus 6 indexes DinosaurCatalog. In the forest, one slot in
            // four gets monkey style 5 and the rest get 4; elsewhere the style is 0 to 3. Slot 13
            // gives 4 in the forest and 1 elsewhere.
            int nextStyle = ashWorld ? 6 + (int)(slot % DinosaurCatalog.Count) : monkeyWorld ? (slot % 4 == 0 ? 5 : 4) : (int)(slot % 4);
            bool changed = Style != nextStyle || displayedPass != pass;
            int maxHealth = ashWorld ? DinosaurCatalog.HealthFor(nextStyle - 6) : 100;
            // The world authority resets health to full whenever style or pass changes. Other
            // clients clamp the given value, so 150 against a maximum of 100 becomes 100.
            Health = MultiplayerSession.WorldAuthority && changed ? maxHealth : Mathf.Clamp(health, 0, maxHealth);
            // Returns early when nothing changed and a model is already shown, or none is needed
            // in the ash world.
            if (Style == nextStyle && displayedPass == pass && (person != null || ashWorld)) return;
            displayedPass = pass;
            if (dinosaurPresentation == null) dinosaurPresentation = gameObject.AddComponent<DinosaurVehiclePresentation>();
            dinosaurPresentation.SetDinosaur(false, 0, 0, null, null);
            Style = nextStyle;
            if (ashWorld && Dinosaur == null) Dinosaur = gameObject.AddComponent<DinosaurAttack>();
            Dinosaur?.ResetVisit();
            presentation.SetBanana(nextStyle == 5);
            dinosaurPresentation.SetDinosaur(ashWorld, ashWorld ? nextStyle - 6 : 0, id + pass * 67, null, this);
            // The driver hitboxes are off while a dinosaur drives.
            damageAnchor.gameObject.SetActive(!ashWorld);
            damageAnchor.localPosition = nextStyle == 5
                ? ForestVehiclePresentation.MonkeyHead - Vector3.up * .34f : new Vector3(-.48f, 1.22f, .34f);
            // Destroy only takes effect at the end of the frame, so the old model is deactivated
            // first to hide it at once.
            if (person != null) { person.SetActive(false); Destroy(person); }
            if (ashWorld) { person = null; return; }
            var prefab = Resources.Load<GameObject>(
                nextStyle == 5 ? "Monkeys/Seated"
                : nextStyle == 4 ? "Cavemen/Seated"
                : "Combat/Driver" + nextStyle);
            if (prefab == null) return;
            person = Object.Instantiate(prefab, transform);
            person.name = "Highway driver " + nextStyle;
            if (monkeyWorld) person.transform.localPosition = nextStyle == 5
                ? ForestVehiclePresentation.MonkeySeat : new Vector3(-.48f, .64f, .34f);
            person.SetActive(true);
        }

        public bool Damage(int amount, out bool explosion, out Vector3 center, NetworkPlayer shooter = null) {
            explosion = false; center = transform.position + Vector3.up;
            // A dead driver or an inactive car returns false and nothing changes. The center is
            // one unit above the car.
            if (Health <= 0 || !owner.Cars[id].Active) return false;
            Health = Mathf.Max(0, Health - amount);
            // Reaching zero reports an explosion and removes the car. A surviving dinosaur driver
            // is provoked by a known shooter.
            if (Health == 0) { explosion = true; owner.DestroyCar(id); }
            else if (Style >= 6 && shooter != null) Dinosaur.Provoke(shooter);
            return true;
        }
    }
}
