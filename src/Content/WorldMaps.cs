using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Content
{
    // The three worlds the crew travels through, City, Forest and Dino: an empty scenery root each (only the City's
    // active at start), a warehouse anchor on each world's floor, facing the rack, and the customer routes, here
    // the same drive-through in every world.
    internal static partial class SampleScene
    {
        static void Worlds()
        {
            var root = new GameObject("World Maps");
            var maps = new GameObject[3];
            var warehouses = new Transform[3];
            for (int world = 0; world < 3; world++)
            {
                maps[world] = new GameObject(WorldMapController.NameOf(world) + " Map");
                maps[world].transform.SetParent(root.transform, false);
                warehouses[world] = new GameObject(WorldMapController.NameOf(world) + " Warehouse").transform;
                warehouses[world].SetParent(maps[world].transform, false);
                warehouses[world].SetLocalPositionAndRotation(new Vector3(0, 0, -48.8f), Quaternion.Euler(0, 180, 0));
                maps[world].SetActive(world == 0);
            }
            root.AddComponent<WorldMapController>().Set("cityMap", maps[0]).Set("forestMap", maps[1]).Set("dinoMap", maps[2])
                .Set("cityOnly", new GameObject[0]).Set("cityWarehouse", warehouses[0]).Set("forestWarehouse", warehouses[1]).Set("dinoWarehouse", warehouses[2])
                .Set("cityArrival", CustomerArrival()).Set("cityDeparture", CustomerDeparture()).Set("forestArrival", CustomerArrival())
                .Set("forestDeparture", CustomerDeparture()).Set("dinoArrival", CustomerArrival()).Set("dinoDeparture", CustomerDeparture());
        }
    }
}
