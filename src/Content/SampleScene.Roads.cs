using Devolution.CarMechanic;
using UnityEngine;
using Section = Devolution.CarMechanic.CarMechanicArrivalVehicle.RouteSection;

namespace Devolution.Content
{
    // The road beside the store and the customers' drive-through: five lanes along z east of the store (lane 0, the
    // nearest, runs toward -z), and a loop from lane 0 round the back of the store to the window at its open front.
    internal static partial class SampleScene
    {
        internal const float FirstLaneX = 14f;
        // The customer car parks at the window heading +x, its driver's side toward the store.
        internal static readonly Vector3 StopPosition = new(-3.5f, 0, -6.5f);
        internal static readonly Quaternion ParkedRotation = Quaternion.Euler(0, 90, 0);

        // From lane 0 north of the store, right along its back, left down its west side, left again to the window.
        internal static Section[] CustomerArrival() => new[]
        {
            Straight(new Vector3(FirstLaneX, 0, 60), new Vector3(FirstLaneX, 0, 14), 10),
            Turn(new Vector3(FirstLaneX, 0, 14), new Vector3(10, 0, 10), -Vector3.forward, -Vector3.right, 5, signalRight: true),
            Straight(new Vector3(10, 0, 10), new Vector3(-7, 0, 10), 6),
            Turn(new Vector3(-7, 0, 10), new Vector3(-11, 0, 6), -Vector3.right, -Vector3.forward, 5, signalLeft: true),
            Straight(new Vector3(-11, 0, 6), new Vector3(-11, 0, -2), 6),
            Turn(new Vector3(-11, 0, -2), new Vector3(-6.5f, 0, -6.5f), -Vector3.forward, Vector3.right, 4, signalLeft: true),
            Straight(new Vector3(-6.5f, 0, -6.5f), StopPosition, 4),
        };

        // On past the store front, then right into lane 0, merging with the traffic there.
        internal static Section[] CustomerDeparture()
        {
            var merge = Turn(new Vector3(8, 0, -6.5f), new Vector3(FirstLaneX, 0, -12.5f), Vector3.right, -Vector3.forward, 6, signalRight: true);
            merge.highwayMerge = true;
            return new[]
            {
                Straight(StopPosition, new Vector3(8, 0, -6.5f), 6),
                merge,
                Straight(new Vector3(FirstLaneX, 0, -12.5f), new Vector3(FirstLaneX, 0, -90), 12),
            };
        }

        static Section Straight(Vector3 start, Vector3 end, float speedLimit) =>
            new() { start = start, controlA = Vector3.Lerp(start, end, 1 / 3f), controlB = Vector3.Lerp(start, end, 2 / 3f), end = end, speedLimit = speedLimit };

        // A quarter turn that leaves start along one heading and reaches end along the other.
        static Section Turn(Vector3 start, Vector3 end, Vector3 from, Vector3 to, float speedLimit, bool signalRight = false, bool signalLeft = false)
        {
            float reach = Vector3.Distance(start, end) * .39f;
            return new() { start = start, controlA = start + from * reach, controlB = end - to * reach, end = end, speedLimit = speedLimit, signalRight = signalRight, signalLeft = signalLeft };
        }

        static void Highway()
        {
            // The car's template waits under an inactive holder, so only its copies drive.
            var templates = new GameObject("Templates");
            templates.SetActive(false);
            var car = Car("Highway car");
            car.transform.SetParent(templates.transform, false);
            var road = new GameObject("Highway");
            road.AddComponent<HighwayTraffic>().Set("firstLaneX", FirstLaneX).Set("roadCenterZ", 0f).Set("roadLength", 600f).Set("carPrefab", car);
        }

        // The scheduler and its car: the scene car is slot 0, copied into the other seven slots beside it.
        static void Customers()
        {
            var cars = new GameObject("Customer vehicles").transform;
            var car = Car("Customer vehicle 1");
            car.transform.SetParent(cars, false);
            car.transform.SetPositionAndRotation(StopPosition, ParkedRotation);
            var brakeLights = car.transform.Find("Brake lights").GetComponentsInChildren<Renderer>();
            car.AddComponent<CarMechanicArrivalVehicle>().Set("stopPosition", StopPosition)
                .Set("parkedRotation", ParkedRotation).Set("route", CustomerArrival()).Set("departureRoute", CustomerDeparture())
                .Set("brakeLights", brakeLights).Set("carRenderer", car.transform.Find("Normal Car").GetComponent<Renderer>());
            new GameObject("Customer arrivals").AddComponent<CarMechanicArrivalButton>().Set("vehicleAtKiosk", car);
        }

        // A car: one solid box on the root, the body under "Normal Car" and two lamps under "Brake lights".
        static GameObject Car(string name)
        {
            var size = new Vector3(2, 1.5f, 4.4f);
            var car = new GameObject(name);
            var hull = car.AddComponent<BoxCollider>();
            hull.size = size;
            hull.center = new Vector3(0, size.y / 2, 0);
            Box("Normal Car", car.transform, hull.center, size, false);
            var lights = new GameObject("Brake lights").transform;
            lights.SetParent(car.transform, false);
            for (int side = -1; side <= 1; side += 2)
                Box("Brake light", lights, new Vector3(side * .7f, .9f, -2.2f), new Vector3(.3f, .15f, .05f), false);
            return car;
        }
    }
}
