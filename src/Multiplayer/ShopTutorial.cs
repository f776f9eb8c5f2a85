/*
 * Runs a server-driven lesson with three steps: serve a tutorial customer, buy a tomato and a
 * water bottle in the warehouse, then return to the store; every machine shows the progress. The
 * server changes Phase, Served and Purchased through CustomerServed, WarehousePurchase and Finish
 * (Update calls Finish). It then pushes those three bytes to each remote client over the
 * "world.tutorial" named message, and clients overwrite their copies in Receive. Each machine
 * draws its own objective box in OnGUI and a guide line toward the next item in LateUpdate. Both
 * read the synced state and the warehouse bounds held by the attached TutorialDestinationGlow.
 */
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering;
using Devolution.CarMechanic;
using Devolution.Player;

namespace Devolution.Multiplayer
{
    /// <summary>A short hosted lesson for players new to the order/warehouse loop.</summary>
    public sealed class ShopTutorial : MonoBehaviour
    {
        /// <summary>
        /// The order matters: Active and LearningComplete compare against these values, and Receive
        /// rejects any byte above Complete.
        /// </summary>
        public enum Step : byte { ServeCustomer, Warehouse, ReturnToStore, Complete }
        public Step Phase { get; private set; }
        /// <summary>
        /// Number of the tutorial order's two items already delivered, 0 to 2; it is recomputed
        /// from the order rather than counted, so serving the same order again can't overshoot.
        /// </summary>
        public byte Served { get; private set; }
        /// <summary>
        /// Bit flags: 1 once a tomato is bought, 2 once water is bought, so 3 means both; OR-ing
        /// makes repeat purchases harmless.
        /// </summary>
        public byte Purchased { get; private set; }
        /// <summary>
        /// Index into world.Items of the item the guide line points at, or -1 when nothing is
        /// guided; it is reset at the start of every LateUpdate.
        /// </summary>
        public int GuideItemId { get; private set; } = -1;
        public bool InsideWarehouse
        {
            get
            {
                // Tests only the local player, in X and Z, against the glow's warehouse bounds; it
                // stays false until the glow has found a warehouse.
                return glow != null && NetworkPlayer.Local != null &&
                    glow.Contains(NetworkPlayer.Local.transform.position);
            }
        }
        public bool Active { get { return Phase != Step.Complete; } }
        /// <summary>
        /// True in both ReturnToStore and Complete, because the enum order places those last.
        /// </summary>
        public bool LearningComplete { get { return Phase >= Step.ReturnToStore; } }
        public string Objective
        {
            get
            {
                switch (Phase)
                {
                    case Step.ServeCustomer: return "Serve the customer food or products";
                    case Step.Warehouse: return InsideWarehouse ? "Buy a tomato and water" : "Go to the Warehouse to restock items.";
                    case Step.ReturnToStore: return "Objective: Go back to the store";
                    default: return string.Empty;
                }
            }
        }

        private WorldSync world;
        private NetworkManager manager;
        private bool registered;
        private float nextSync;
        /// <summary>
        /// Client id of the last warehouse buyer, or ulong.MaxValue until someone buys; while that
        /// player stays connected, only they can finish the ReturnToStore step.
        /// </summary>
        private ulong restockingPlayer = ulong.MaxValue;
        private LineRenderer guide;
        private GUIStyle label, hintStyle;
        private TutorialDestinationGlow glow;

        private void Awake()
        {
            world = GetComponent<WorldSync>();
            manager = GetComponent<NetworkManager>();
            glow = gameObject.AddComponent<TutorialDestinationGlow>();
            // Both start events register because a host raises both; the registered flag keeps it
            // to a single registration.
            manager.OnServerStarted += Register;
            manager.OnClientStarted += Register;
            // A client that joins mid-lesson gets the current state at once instead of waiting for
            // the next one-second broadcast.
            manager.OnClientConnectedCallback += SendTo;
        }
        private void Register()
        {
            if (registered) return;
            registered = true;
            manager.CustomMessagingManager.RegisterNamedMessageHandler("world.tutorial", Receive);
        }

        public void CustomerServed(CarMechanic.CustomerOrder order)
        {
            if (!manager.IsServer || Phase != Step.ServeCustomer || !order.IsTutorialCustomer) return;
            // For example, an order carrying only its first item gives Served 1 and stays in
            // ServeCustomer; both items give 2 and advance.
            Served = (byte)((order.HasFirstItem ? 1 : 0) + (order.HasSecondItem ? 1 : 0));
            if (Served == 2) Phase = Step.Warehouse;
            Broadcast();
        }

        public void WarehousePurchase(NetworkPlayer player, ProductKind kind)
        {
            if (!manager.IsServer || Phase != Step.Warehouse) return;
            // Any other product kind leaves the state untouched and sends nothing.
            if (kind == ProductKind.Tomato) Purchased |= 1;
            else if (kind == ProductKind.WaterBottle) Purchased |= 2; else return;
            restockingPlayer = player.OwnerClientId;
            if (Purchased == 3) Phase = Step.ReturnToStore;
            Broadcast();
        }

        public void Finish()
        {
            if (!manager.IsServer || !Active) return;
            Phase = Step.Complete;
            // Ending on the car-mechanic map during open hours also opens the shop through the
            // world's button, when one exists.
            if (world.CurrentMap == CityDefinition.CarMechanicMap && world.Day.IsOpen) world.Button?.OpenShop();
            Broadcast();
        }

        private void Update()
        {
            if (!manager.IsListening) return;
            if (manager.IsServer && MultiplayerSession.Instance.InGame)
            {
                // Leaving the car-mechanic map ends the lesson outright.
                if (world.CurrentMap != CityDefinition.CarMechanicMap) Finish();
                if (Phase == Step.ReturnToStore)
                {
                    // If the buyer has disconnected, any player reaching the shelves completes the
                    // step.
                    bool restockingPlayerExists = NetworkPlayer.Players.ContainsKey(restockingPlayer);
                    foreach (NetworkPlayer player in NetworkPlayer.Players.Values)
                    {
                        if (restockingPlayerExists && player.OwnerClientId != restockingPlayer) continue;
                        if (world.Shelves.ContainsPlayer(player.transform.position)) { Finish(); break; }
                    }
                }
                // Rebroadcasts once per unscaled second, so a client that missed a change catches
                // up.
                if (Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 1f; Broadcast(); }
            }
        }

        private void LateUpdate()
        {
            GuideItemId = -1;
            NetworkPlayer local = NetworkPlayer.Local;
            // The line is hidden first so that every early return below leaves no stale line
            // behind.
            if (guide != null) guide.enabled = false;
            if (MultiplayerSession.InputBlocked || local == null || local.KnockedDown.Value) return;
            bool shopping = Phase == Step.Warehouse && InsideWarehouse;
            // Guiding runs only while serving, or while inside the warehouse during the Warehouse
            // step.
            if (Phase != Step.ServeCustomer && !shopping) return;
            CarMechanic.CustomerOrder current = world.Button?.GetVehicle(0)?.Order;
            if (!shopping && current == null) return;
            // When shopping, it targets whichever purchase is still missing; when serving, it
            // targets the item the order still lacks.
            ProductKind currentKind = shopping
                ? ((Purchased & 1) == 0 ? ProductKind.Tomato : ProductKind.WaterBottle)
                : (!current.HasFirstItem ? ProductKind.Tomato : ProductKind.WaterBottle);
            bool trayPending = false;
            // An item of the target kind that has an owner is already being carried by a player.
            if (!shopping)
                foreach (var item in world.Items)
                    if (!item.Consumed && item.Object.Kind == currentKind && item.Owner != ulong.MaxValue) { trayPending = true; break; }
            // If the carried match is the tomato and the order still lacks its second item, it
            // guides to water instead; any other carried match stops guiding.
            if (trayPending && currentKind == ProductKind.Tomato && !current.HasSecondItem)
                currentKind = ProductKind.WaterBottle; // A two-product order may already carry the first item.
            else if (trayPending)
                return;                                  // Do not guide the player to a duplicate.
            float distance = float.MaxValue;
            foreach (var item in world.Items)
            {
                if (!item.Consumed && item.Object.Kind == currentKind && item.Object.gameObject.activeInHierarchy &&
                    item.Owner == ulong.MaxValue && (!shopping || !item.Paid && item.Object.RequiresPurchase))
                {
                    // The score is squared distance plus 10000 for unpaid items, so a paid item
                    // within 100 m beats any unpaid one; for example, paid at 50 m scores 2500,
                    // while unpaid at 10 m scores 10100.
                    float score = (item.Paid ? 0f : 10000f) + (item.Object.transform.position - local.EyePosition).sqrMagnitude;
                    if (score < distance) { distance = score; GuideItemId = world.IdOf(item.Object); }
                }
            }
            if (GuideItemId < 0 || local.ViewCamera == null) return;
            // Created lazily once, as a child of this object, and reused on every later frame.
            if (guide == null)
            {
                GameObject pointer = new GameObject("Tutorial item guide");
                pointer.transform.SetParent(transform);
                guide = pointer.AddComponent<LineRenderer>();
                guide.sharedMaterial = Resources
                    .Load<Material>("Tutorial/GuideLine");
                guide.useWorldSpace = true; guide.positionCount = 2;
                guide.startWidth = 0.016f; guide.endWidth = 0.055f;
                guide.numCapVertices = 8;
                guide.shadowCastingMode = ShadowCastingMode.Off;
                guide.receiveShadows = false;
            }
            WorldSync.Item target = world.Items[GuideItemId];
            // Aims at the first collider's bounds centre when there is one, otherwise at the
            // item's pivot.
            Vector3 end = target.Colliders.Length > 0 ? target.Colliders[0].bounds.center : target.Object.transform.position;
            Transform camera = local.ViewCamera.transform;
            Vector3 start = local.transform.position + Vector3.up * 0.75f;
            // Depth of the start point along the camera's forward axis.
            float along = Vector3.Dot(start - camera.position, camera.forward);
            // Pulls the start back so its depth becomes -0.2, just behind the camera, which makes
            // the line appear to leave the viewer; for example, along 1.5 moves it back 1.7, and a
            // depth already below -0.2 stays put.
            guide.SetPosition(0, start - camera.forward * Mathf.Max(0f, along + 0.2f));
            guide.SetPosition(1, end);
            guide.enabled = true;
        }

        private void OnGUI()
        {
            if (!Active || MultiplayerSession.InputBlocked || NetworkPlayer.Local == null) return;
            if (label == null) label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 19, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            if (hintStyle == null) hintStyle = new GUIStyle(label) { fontSize = 14, fontStyle = FontStyle.Normal };
            // Fits a 1100 by 760 reference layout to the screen; for example, 1920x1080 gives
            // min(1.745, 1.421) = 1.421.
            float scale = Mathf.Min(Screen.width / 1100f, Screen.height / 760f);
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color; int oldDepth = GUI.depth;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f)); GUI.depth = -10;
            // Width in scaled units, capped at 800 with a 16-unit margin each side; at 1920 wide,
            // 1351 - 32 still leaves the 800 cap in force.
            float width = Mathf.Min(800f, Screen.width / scale - 32f);
            bool shopping = Phase == Step.Warehouse && InsideWarehouse;
            Rect box = new Rect((Screen.width / scale - width) * 0.5f, 94f, width, shopping ? 68f : 44f);
            GUI.color = new Color(0.04f, 0.04f, 0.04f, 0.88f);
            GUI.DrawTexture(box, Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(box.x + 10, box.y + 4, box.width - 20, 34), Objective, label);
            if (shopping) GUI.Label(new Rect(box.x, box.y + 37, box.width, 24), (Purchased & 1) == 0 ? "Follow the guide to the tomato   E to buy" : "Now follow the guide to the water   E to buy", hintStyle);
            // Restores the saved GUI state so later OnGUI handlers draw unaffected.
            GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
        }

        private void Broadcast() { foreach (ulong clientId in manager.ConnectedClientsIds) SendTo(clientId); }
        private void SendTo(ulong id)
        {
            // The host already holds the state, so only remote clients are sent to.
            if (!manager.IsServer || id == NetworkManager.ServerClientId) return;
            // Sends three bytes in fixed order (Phase, Served, Purchased), and Receive must read
            // them in that same order.
            using (FastBufferWriter writer = new FastBufferWriter(3, Allocator.Temp))
            { writer.WriteValueSafe((byte)Phase); writer.WriteValueSafe(Served); writer.WriteValueSafe(Purchased); manager.CustomMessagingManager.SendNamedMessage("world.tutorial", id, writer, NetworkDelivery.ReliableFragmentedSequenced); }
        }
        private void Receive(ulong sender, FastBufferReader reader)
        {
            // Accepted only on a pure client, and only from the server.
            if (manager.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out byte phase); reader.ReadValueSafe(out byte served); reader.ReadValueSafe(out byte purchased);
            // Any out-of-range value drops the whole message and keeps the previous state.
            if (phase > (byte)Step.Complete || served > 2 || purchased > 3) return;
            Phase = (Step)phase; Served = served; Purchased = purchased;
        }
        private void OnDestroy()
        {
            if (manager == null) return; manager.OnServerStarted -= Register; manager.OnClientStarted -= Register; manager.OnClientConnectedCallback -= SendTo;
            // Unregisters only when Register actually added the handler.
            if (registered && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler("world.tutorial");
        }
    }
}
