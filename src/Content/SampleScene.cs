using System.Linq;
using Devolution.Player;
using UnityEngine;

namespace Devolution.Content
{
    /// <summary>
    /// The scene "SampleScene" in its plainest working form: ground, the drive-through store with its shelves and
    /// stock, a warehouse down the road with stock for sale, and the scene's own player standing at the store spawn,
    /// whose pose becomes every network player's spawn.
    /// </summary>
    internal static partial class SampleScene
    {
        internal static readonly Vector3 SpawnPosition = new(0, 0, -3);
        static readonly Quaternion FacingLeft = Quaternion.Euler(0, -90, 0), FacingRight = Quaternion.Euler(0, 90, 0), FacingStore = Quaternion.identity;

        internal static void Build()
        {
            Box("Ground", null, new Vector3(0, -.5f, 0), new Vector3(600, 1, 600));
            Store();
            WallClock();
            Roulette();
            Warehouse();
            Highway();
            Customers();
            Worlds();
            var player = PlayerRig.Build("Player", false);
            player.transform.SetPositionAndRotation(SpawnPosition, Quaternion.identity);
        }

        // The store spans x -6..6 and z -5..5 and faces the road at -z. Its front wall is open from x -4.2 to 1 (the
        // drive-through window and the way out) and has the employee door at x 3.
        static void Store()
        {
            var store = new GameObject("Drive Through Store").transform;
            Box("Interior_Floor_Walkable", store, new Vector3(0, -.05f, 0), new Vector3(12, .1f, 10));
            Box("Store_Wall_Back", store, new Vector3(0, 1.5f, 5.1f), new Vector3(12.4f, 3, .2f));
            Box("Store_Wall_Right", store, new Vector3(6.1f, 1.5f, 0), new Vector3(.2f, 3, 10));
            Box("Store_Wall_Left", store, new Vector3(-6.1f, 1.5f, 0), new Vector3(.2f, 3, 10));
            Box("Store_Wall_Front_Left", store, new Vector3(-5.2f, 1.5f, -5.1f), new Vector3(2, 3, .2f));
            Box("Store_Wall_Front_Middle", store, new Vector3(1.5f, 1.5f, -5.1f), new Vector3(1, 3, .2f));
            Box("Store_Wall_Front_Right", store, new Vector3(5.1f, 1.5f, -5.1f), new Vector3(2.2f, 3, .2f));
            Box("EmployeeDoor_Frame_Left", store, new Vector3(2.05f, 1.1f, -5.1f), new Vector3(.1f, 2.2f, .2f));
            Box("EmployeeDoor_Frame_Right", store, new Vector3(3.95f, 1.1f, -5.1f), new Vector3(.1f, 2.2f, .2f));
            Box("EmployeeDoor_Frame_Top", store, new Vector3(3, 2.6f, -5.1f), new Vector3(2, .8f, .2f));
            // A low ceiling over the left front corner, which only a crouching player fits under.
            Box("Store_LowCeiling", store, new Vector3(-4, 1.4f, -3), new Vector3(2, .2f, 2));
            Shelf(store, "Store_EmptyShelves_Wall", new Vector3(5.5f, 0, -2), 4);
            Shelf(store, "Store_EmptyShelves_CenterGondola", new Vector3(-1.5f, 0, 1.5f), 3);

            var stock = new GameObject("Interactive Product Stock").transform;
            // The wall shelf has one full tier; the gondola has stock on its +x side and room on both sides.
            for (int i = 0; i < 3; i++) Item(stock, ProductKind.Cereal, new Vector3(5.3f, .52f, -3.3f + i * 1.3f), FacingLeft, false);
            for (int i = 0; i < 2; i++) Item(stock, ProductKind.Milk, new Vector3(-1.3f, .52f, .5f + i), FacingRight, false);
            Item(stock, ProductKind.Soda, new Vector3(-1.3f, 1.22f, 1.5f), FacingRight, false);
            Item(stock, ProductKind.Apple, new Vector3(-1.3f, 1.22f, 2.5f), FacingRight, false);
        }

        // A warehouse 50 m in front of the store: a rack of stock for sale facing the road to the store, and beside it a
        // groceries rack with one of every other product a customer may order.
        static void Warehouse()
        {
            var map = new GameObject("Corrected City Map").transform;
            Box("WH_Floor", map, new Vector3(-6.5f, -.05f, -52), new Vector3(27, .1f, 8));
            Box("WH_Wall_Back", map, new Vector3(-6.5f, 2, -56), new Vector3(27, 4, .2f));
            Box("WH_Rack", map, new Vector3(0, .45f, -50.5f), new Vector3(6, .9f, 1));
            var kinds = new[] { ProductKind.Tomato, ProductKind.Tomato, ProductKind.WaterBottle, ProductKind.WaterBottle, ProductKind.Bread, ProductKind.Pistol, ProductKind.SMG };
            for (int i = 0; i < kinds.Length; i++) Item(map, kinds[i], new Vector3(-2.4f + i * .8f, .9f, -50.5f), FacingStore, true);
            Box("WH_Rack_Groceries", map, new Vector3(-11, .45f, -50.5f), new Vector3(13, .9f, 1));
            var groceries = ProductEconomy.AllProducts.Select(p => p.Kind).Except(kinds).ToArray();
            for (int i = 0; i < groceries.Length; i++) Item(map, groceries[i], new Vector3(-17.2f + i * .5f, .9f, -50.5f), FacingStore, true);
        }

        // A shelf unit along z: its renderer spans the whole unit; a back panel and two tier boards (tops at 0.52 and
        // 1.22) carry its colliders.
        static void Shelf(Transform store, string name, Vector3 floorCenter, float length)
        {
            var shelf = Box(name, store, floorCenter + Vector3.up, new Vector3(.8f, 2, length), false).transform;
            Box("Back", shelf, Vector3.zero, new Vector3(.05f, 2, length));
            Box("Board 1", shelf, new Vector3(0, -.5f, 0), new Vector3(.8f, .04f, length));
            Box("Board 2", shelf, new Vector3(0, .2f, 0), new Vector3(.8f, .04f, length));
        }

        // A product standing with its bottom at the given point: a 0.2 m box with a renderer, a collider and a body.
        static void Item(Transform parent, ProductKind kind, Vector3 bottom, Quaternion rotation, bool forSale)
        {
            var item = Box(ProductEconomy.DisplayName(kind), parent, bottom + Vector3.up * .1f, new Vector3(.2f, .2f, .2f));
            item.transform.rotation = rotation;
            item.AddComponent<Rigidbody>().isKinematic = true;
            item.AddComponent<PickupItem>().Configure(kind, forSale);
        }

        // A box with a renderer and, unless told otherwise, a collider of its size.
        static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, bool collider = true)
        {
            var box = new GameObject(name);
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.AddComponent<MeshFilter>().sharedMesh = PlayerRig.Shape(name, size, Vector3.zero);
            box.AddComponent<MeshRenderer>();
            if (collider) box.AddComponent<BoxCollider>().size = size;
            return box;
        }
    }
}
