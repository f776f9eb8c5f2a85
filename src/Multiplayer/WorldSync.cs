/*
 * Replicates the host's world state to clients over named custom messages: pickup items in chunks
 * of eight, highway cars in groups of six, customer arrival vehicles, shared cash, roulette rounds
 * and the current map. On the host, Update resolves the roulette and sends traffic, arrival and
 * item data on timers, while player requests change Item records and then resend the affected item
 * chunks reliably. Clients accept messages only from the server id, skip stale ones by sequence
 * number, and draw items, cars and vehicles from timestamped snapshots sampled 0.1 s behind server
 * time. Items are identified by their index in an array sorted by scene path, and weapon copies
 * are appended in the same order on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Devolution.CarMechanic;
using Devolution.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace Devolution.Multiplayer;
/// <summary>
/// Synchronizes items, cash, roulette, map, traffic and customer arrivals from the host to every connected client.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class WorldSync:MonoBehaviour
{
    /// <summary>
    /// Unscaled time after which the host rebroadcasts the roulette state even when nothing
    /// changed; TickRoulette moves it forward by RestingItemSendInterval each time.
    /// </summary>
    private float nextRoulette;
    /// <summary>
    /// Owner value meaning that no player holds the item; it is compared against Item.Owner
    /// throughout and also written into item messages.
    /// </summary>
    public const ulong Nobody=ulong.MaxValue;
    /// <summary>
    /// 0.05 s between item sends while any dynamic item is awake, which is 20 sends per second; the
    /// resting interval of 0.2 s gives 5 per second.
    /// </summary>
    private const float MovingItemSendInterval=0.05f;
    private const float RestingItemSendInterval=0.2f;
    /// <summary>
    /// Clients render this many seconds behind server time, so a newer snapshot is usually already
    /// buffered to interpolate toward.
    /// </summary>
    private const double WorldInterpolationDelay=0.1;
    /// <summary>
    /// Cap on how far past its newest snapshot an object is projected from velocity, so a late
    /// packet shifts it by at most 0.1 s of motion.
    /// </summary>
    private const double WorldExtrapolationLimit=0.1;
    /// <summary>
    /// Per-object buffer length; once a seventh snapshot is added, the oldest is removed.
    /// </summary>
    private const int MaxWorldSnapshots=6;
    /// <summary>
    /// Incremented by each host map change and written into map and arrival messages; clients
    /// ignore arrival messages whose revision differs from their own.
    /// </summary>
    private int mapRevision;
    private NetworkManager manager;
    private AudioSource customerPaymentAudio;
    private float nextTraffic;
    private float nextItems;
    /// <summary>
    /// One counter shared by item, traffic and arrival batches; it is incremented once per batch,
    /// and every message of that batch carries the same value.
    /// </summary>
    private uint sequence;
    /// <summary>
    /// Sequence of the last arrival message whose button-level fields (activated flag and current
    /// slot) were applied.
    /// </summary>
    private uint arrivalSequence;
    /// <summary>
    /// False until the first arrival message after a reset; RenderCustomer draws nothing while it
    /// is false.
    /// </summary>
    private bool arrivalReceived;
    /// <summary>
    /// Keeps Register from adding handlers twice when both the server-started and client-started
    /// events fire on the same instance.
    /// </summary>
    private bool registered;
    /// <summary>
    /// Binds each world.* message name to its receive handler on the manager's
    /// CustomMessagingManager. Awake subscribes this method to both OnServerStarted and
    /// OnClientStarted, and the flag turns the second call into a no-op.
    /// </summary>
    private void Register()
    {
        if(registered)
            return;
        registered=true;
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.items",ReceiveItems);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.weapon-copy",ReceiveWeaponCopy);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.traffic",ReceiveTraffic);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.arrival",ReceiveArrival);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.cash",ReceiveCash);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.cash-reward",ReceiveCashReward);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.customer-payment",ReceiveCustomerPayment);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.roulette",ReceiveRoulette);
        manager.CustomMessagingManager.RegisterNamedMessageHandler("world.map",ReceiveMap);
    }
    /// <summary>
    /// Runs only on the listening host and rejects non-positive amounts. Unless cash is unlimited,
    /// it also rejects any amount that would overflow int, updates the balance and broadcasts it.
    /// In every accepted case it shows the reward locally and sends world.cash-reward so each
    /// client shows it too. With unlimited cash the balance is left as it is, but the reward is
    /// still shown.
    /// </summary>
    public bool TryAddCash(int amount,Vector3? rewardPosition=null)
    {
        if(!manager.IsListening||!manager.IsServer||amount<=0)
            return false;
        if(!UnlimitedCash)
        {
            // The subtraction form tests for overflow without overflowing: with SharedCash at
            // 2,147,483,000, the headroom is 647, so an amount of 1,000 is refused.
            if(amount>int.MaxValue-SharedCash)
                return false;
            SharedCash+=amount;
            BroadcastCash();
        }
        Combat.ShotPresentation.ShowCash(amount,rewardPosition);
        // The buffer holds an int, a bool and three floats. The Vector3 is written even without a
        // position, as the zero default, so the reader always consumes the same layout.
        using var writer=new FastBufferWriter(sizeof(int)+1+3*sizeof(float),Allocator.Temp);
        writer.WriteValueSafe(amount);writer.WriteValueSafe(rewardPosition.HasValue);writer.WriteValueSafe(rewardPosition.GetValueOrDefault());
        Broadcast("world.cash-reward",writer,NetworkDelivery.ReliableSequenced);return true;
    }

    /// <summary>
    /// Clients only, and only from the server. It reads the same int, bool and Vector3 layout that
    /// TryAddCash wrote, and passes the position on only when the flag was set.
    /// </summary>
    private void ReceiveCashReward(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId)
            return;
        reader.ReadValueSafe(out int amount);reader.ReadValueSafe(out bool hasPosition);reader.ReadValueSafe(out Vector3 position);
        Combat.ShotPresentation.ShowCash(amount,hasPosition?position:null);
    }

    /// <summary>
    /// Host-only. Unlimited cash approves every positive spend without touching the balance.
    /// Otherwise the amount must not exceed SharedCash, so the balance cannot go negative, and each
    /// successful spend is broadcast.
    /// </summary>
    public bool TrySpendCash(int amount)
    {
        if(!manager.IsListening||!manager.IsServer||amount<=0)
            return false;
        if(UnlimitedCash)
            return true;
        if(amount>SharedCash)
            return false;
        SharedCash-=amount;
        BroadcastCash();
        return true;
    }
    /// <summary>
    /// Plays the payment sound on the host and sends a one-byte message so each client plays it
    /// too. ReceiveCustomerPayment never reads the byte.
    /// </summary>
    internal void NotifyCustomerPayment()
    {
        if(!manager.IsListening||!manager.IsServer)
            return;
        PlayCustomerPayment();
        using var writer=new FastBufferWriter(1,Allocator.Temp);
        byte payment=1;
        writer.WriteValueSafe(payment);
        Broadcast("world.customer-payment",writer,NetworkDelivery.ReliableSequenced);
    }

    private void ReceiveCustomerPayment(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId)
            return;
        PlayCustomerPayment();
    }
    /// <summary>
    /// Creates a non-spatial AudioSource on first use, taking its clip from the
    /// QuotaCollector/Assets resource. If the resource or its payment clip is missing, the method
    /// returns without sound and tries the load again on the next call.
    /// </summary>
    private void PlayCustomerPayment()
    {
        if(customerPaymentAudio==null)
        {
            var assets=Resources.Load<QuotaCollectorAssets>("QuotaCollector/Assets");
            if(assets==null||assets.payment==null)
                return;
            customerPaymentAudio=gameObject.AddComponent<AudioSource>();
            customerPaymentAudio.playOnAwake=false;
            customerPaymentAudio.spatialBlend=0;
            customerPaymentAudio.clip=assets.payment;
        }
        // PlayOneShot at 0.65 volume lets payments that follow each other closely overlap instead
        // of cutting each other off.
        customerPaymentAudio.PlayOneShot(customerPaymentAudio.clip,0.65f);
    }
    /// <summary>
    /// Sends the balance and the unlimited flag to every client; ReceiveCash reads both in this
    /// order.
    /// </summary>
    private void BroadcastCash()
    {
        using var writer=new FastBufferWriter(sizeof(int)+sizeof(bool),Allocator.Temp);
        writer.WriteValueSafe(SharedCash);writer.WriteValueSafe(UnlimitedCash);
        Broadcast("world.cash",writer,NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Sends the same payload as BroadcastCash to a single client and does nothing for the server's
    /// own id.
    /// </summary>
    private void SendCashTo(ulong clientId)
    {
        if(!manager.IsServer||clientId==NetworkManager.ServerClientId)
            return;
        using var writer=new FastBufferWriter(sizeof(int)+sizeof(bool),Allocator.Temp);
        writer.WriteValueSafe(SharedCash);writer.WriteValueSafe(UnlimitedCash);
        manager.CustomMessagingManager.SendNamedMessage("world.cash",clientId,writer,NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Called through OnClientConnectedCallback. Map, cash and roulette are sent first. For remote
    /// clients, every existing weapon copy is then recreated in index order, so item ids line up
    /// before any item chunk arrives. Finally, only chunks containing at least one item that
    /// differs from its scene-start state are sent, because untouched items already match the
    /// client's own copy of the scene.
    /// </summary>
    private void SendStateTo(ulong clientId)
    {
        if(manager.IsServer&&clientId!=manager.LocalClientId)
            SendMap(clientId);
        SendCashTo(clientId);
        if(manager.IsServer&&clientId!=manager.LocalClientId)
            SendRoulette(clientId);
        if(!manager.IsServer||clientId==NetworkManager.ServerClientId)
            return;
        // Copies must be sent in ascending id order, because ReceiveWeaponCopy accepts a copy only
        // when its id equals the client's current Items.Length.
        for(int id=0;id<Items.Length;id++)
            if(Items[id].WeaponSource>=0)
                SendWeaponCopy(id,clientId);
        // Ceiling division by eight: 17 items give (17+7)/8 = 3 chunks starting at 0, 8 and 16,
        // and the last chunk holds one item.
        int chunkCount=(Items.Length+7)/8;
        var chunks=new List<int>();
        for(int chunk=0;chunk<chunkCount;chunk++)
        {
            int startId=chunk*8,count=Mathf.Min(8,Items.Length-startId);
            bool moved=false;
            for(int id=startId;id<startId+count;id++)
            {
                // shouldBePaid is the Paid value the item had at scene start; any other value
                // means it was bought.
                Item item=Items[id];bool shouldBePaid=!item.Object.RequiresPurchase;
                // An item counts as changed if it is a copy, held, loose, consumed, bought, in a
                // slot or on the tray, more than 0.001 units or 0.01 degrees away from its
                // recorded pose, or rescaled.
                if(item.WeaponSource>=0||item.Owner!=Nobody||item.Dynamic||item.Consumed||item.Paid!=shouldBePaid||item.InventorySlot!=-1||item.RouletteSlot>=0||Vector3.Distance(item.Object.transform.position,item.Position)>0.001f||Quaternion.Angle(item.Object.transform.rotation,item.Rotation)>0.01f||item.Object.transform.localScale!=item.OriginalScale)
                {
                    moved=true;break;
                }
            }
            if(moved)
                chunks.Add(startId);
        }
        // Sent reliably to this client only; because a recipient is given, the LastSentSleeping
        // flags kept for broadcasts are not changed.
        SendItemChunks(chunks,true,clientId);
    }
    public static WorldSync Instance{get;private set;}
    /// <summary>
    /// The stake for a spin: the summed BuyPrice of every unconsumed item that occupies a tray
    /// slot.
    /// </summary>
    public int RouletteValue => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(Items,i=>i.RouletteSlot>=0&&!i.Consumed),i=>i.Object.BuyPrice);
    public RouletteState RouletteState{get;private set;}
    public RouletteTable Roulette{get;private set;}
    /// <summary>
    /// Tray items cannot be picked up while the wheel spins; TryPickUp checks this.
    /// </summary>
    public bool RouletteLocked(Item item)=>item.RouletteSlot>=0&&RouletteState.Spinning;

    /// <summary>
    /// The host's entry point for roulette use. The request must name the current round and the
    /// same action the table finds from the player's aim, so a request made for an older round
    /// fails. Action -1 moves the selected inventory item to the lowest free tray slot. Actions 0
    /// to 2 start a spin that bets the whole tray value on that action. The pocket is drawn now;
    /// TickRoulette settles the result later.
    /// </summary>
    public bool TryRoulette(NetworkPlayer player,int action,int round)
    {
        if(!manager.IsServer||!Day.IsOpen||player.KnockedDown.Value||Roulette==null||round!=RouletteState.Round||!Roulette.FindTarget(player,out int targetAction)||targetAction!=action)
            return false;
        if(RouletteState.Spinning)
        {
            player.NoticeRpc(new FixedString128Bytes("Items are locked until the spin finishes."));
            return false;
        }
        if(action==-1)
        {
            Item item=InventoryItem(player.OwnerClientId,player.SelectedInventorySlot.Value);
            if(item==null)
                return false;
            if(!RouletteTable.Accepts(item.Object.Kind))
            {
                player.NoticeRpc(new FixedString128Bytes("Place any item with value on the green tray."));
                return false;
            }
            // Finds the lowest index from 0 to Capacity-1 that no unconsumed item occupies;
            // DefaultIfEmpty turns a full tray into -1.
            int slot=System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0,RouletteTable.Capacity),n=>!System.Linq.Enumerable.Any(Items,i=>!i.Consumed&&i.RouletteSlot==n)),-1).First();
            if(slot<0)
            {
                player.NoticeRpc(new FixedString128Bytes("The roulette tray is full."));
                return false;
            }
            // The hand model is cleared before the item leaves the inventory, as in the other
            // paths that take an item out of a hand.
            player.Pickup.SetNetworkHeldItem(null);
            AssignInventory(item,Nobody,-1);item.Dynamic=false;item.ShelfSlot=-1;item.RouletteSlot=slot;dynamicItems.Remove(item);
            Roulette.Place(item,slot);ApplyItemPhysics(item);RefreshInventoryPresentation();
            // id/8*8 rounds down to the start of the item's chunk: id 19 gives 16. Only that chunk
            // is resent, together with the roulette state.
            SendItemChunks([IdOf(item.Object)/8*8],true);SendRoulette();return true;
        }
        if(action<0||action>2)
            return false;
        int stake=RouletteValue;
        if(stake<=0)
        {
            player.NoticeRpc(new FixedString128Bytes("Place your items on the green tray before spinning."));
            return false;
        }
        // The largest possible payout is computed in long so the product cannot overflow. A spin
        // whose win would push cash past int.MaxValue is refused, which matches the limit
        // TryAddCash applies when paying out.
        if(!UnlimitedCash&&SharedCash+(long)stake*RouletteTable.Multiplier(action)>int.MaxValue)
            return false;
        int pocket=UnityEngine.Random.Range(0,RouletteTable.PocketCount);
        // Raising Round makes requests aimed at the previous round fail. StartedAt is server time,
        // and TickRoulette settles the spin once SpinSeconds of server time have passed.
        RouletteState=new RouletteState {Spinning=true,Round=RouletteState.Round+1,StartedAt=manager.ServerTime.Time,Pocket=pocket,Bet=action,Stake=stake};
        SendRoulette();
        return true;
    }

    /// <summary>
    /// Called by the host every frame. When the spin time is up, the payout is stake ×
    /// Multiplier(bet) if the pocket's colour equals the bet, otherwise 0; a stake of 120 with a
    /// multiplier of 2 would pay 240. If the bet lost or the cash was credited, every tray item is
    /// consumed. If TryAddCash refuses, the payout is set to 0, Refunded is set, and the items stay
    /// on the tray.
    /// </summary>
    private void TickRoulette()
    {
        RouletteState state=RouletteState;
        if(state.Spinning&&manager.ServerTime.Time>=state.StartedAt+RouletteTable.SpinSeconds)
        {
            state.Spinning=false;
            state.Payout=RouletteTable.ColorFor(state.Pocket)==state.Bet?state.Stake*RouletteTable.Multiplier(state.Bet):0;
            var trayItems=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Items,i=>i.RouletteSlot>=0&&!i.Consumed));
            // Short-circuit: on a loss TryAddCash is never called, and the items are consumed
            // straight away.
            if(state.Payout<=0||TryAddCash(state.Payout,Roulette.Wheel.position+Vector3.up*0.4f))
            {
                foreach(Item item in trayItems)
                {
                    item.RouletteSlot=-1;item.Consumed=true;item.Dynamic=false;dynamicItems.Remove(item);ApplyItemPhysics(item);
                }
            }
            else
            {
                state.Payout=0;state.Refunded=true;
            }
            RouletteState=state;
            // The chunks of the tray items are resent reliably whether the items were consumed or
            // kept.
            SendItemChunks(System.Linq.Enumerable.Select(trayItems,item=>IdOf(item.Object)/8*8),true);
            SendRoulette();
        }
        // Besides the change-driven sends, the state is rebroadcast every 0.2 s of unscaled time.
        if(Time.unscaledTime>=nextRoulette)
        {
            nextRoulette=Time.unscaledTime+RestingItemSendInterval;
            SendRoulette();
        }
    }
    /// <summary>
    /// Host-only. With a recipient (a newly connected client) it sends to that client, otherwise it
    /// broadcasts. Both use ReliableSequenced delivery.
    /// </summary>
    private void SendRoulette(ulong? recipient=null)
    {
        if(!manager.IsServer)
            return;
        using var writer=new FastBufferWriter(64,Allocator.Temp);
        writer.WriteValueSafe(RouletteState);
        if(recipient.HasValue)
            manager.CustomMessagingManager.SendNamedMessage("world.roulette",recipient.Value,writer,NetworkDelivery.ReliableSequenced);
        else
            Broadcast("world.roulette",writer,NetworkDelivery.ReliableSequenced);
    }
    /// <summary>
    /// The client replaces its whole roulette state with the host's and does no ordering check of
    /// its own.
    /// </summary>
    private void ReceiveRoulette(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId)
            return;
        reader.ReadValueSafe(out RouletteState state);
        RouletteState=state;
    }
    public HighwayTraffic Traffic{get;private set;}
    public WorldMapController Maps{get;private set;}
    /// <summary>
    /// Falls back to map 0 when the scene has no WorldMapController.
    /// </summary>
    public int CurrentMap=>Maps?Maps.Current:0;
    public CarMechanicArrivalVehicle Arrival=>Button?Button.CurrentVehicle:null;
    public CarMechanicArrivalButton Button{get;private set;}
    public ShopDay Day{get;private set;}
    public ShopTutorial Tutorial{get;private set;}
    public StoreShelves Shelves{get;private set;}
    public bool UnlimitedCash{get;private set;}
    public string ContentSignature{get;private set;}
    public int ReceivedPackets{get;private set;}
    /// <summary>
    /// Host and clients both start from StartingCash; clients then take the value from world.cash
    /// messages.
    /// </summary>
    public int SharedCash{get;private set;}=ProductEconomy.StartingCash;
    /// <summary>
    /// The index in this array is the network id used in every item message. Weapon copies only
    /// ever append to it, so existing ids never shift.
    /// </summary>
    public Item[] Items{get;private set;}=Array.Empty<Item>();
    public int DynamicItemCount=>dynamicItems.Count;
    /// <summary>
    /// Returns null for a slot outside the inventory capacity or for an owner who has no inventory
    /// array yet.
    /// </summary>
    public Item InventoryItem(ulong owner,int slot)
    {
        return slot<0||slot>=PlayerPickupController.InventoryCapacity||!inventories.TryGetValue(owner,out Item[] items)?null:items[slot];
    }

    /// <summary>
    /// First removes the item from its previous owner's array, but only if that entry still refers
    /// to this same item, so a slot already reused by another item is not wiped. It then records
    /// the new owner and slot. Items given to Nobody or an out-of-range slot keep those field
    /// values but go into no array, and an owner's array is created the first time it is needed.
    /// </summary>
    private void AssignInventory(Item item,ulong owner,int slot)
    {
        if(inventories.TryGetValue(item.Owner,out Item[] old)&&item.InventorySlot>=0&&item.InventorySlot<old.Length&&ReferenceEquals(old[item.InventorySlot],item))
            old[item.InventorySlot]=null;
        item.Owner=owner;item.InventorySlot=slot;
        if(owner==Nobody||slot<0||slot>=PlayerPickupController.InventoryCapacity)
            return;
        if(!inventories.TryGetValue(owner,out Item[] items))
            inventories[owner]=items=new Item[PlayerPickupController.InventoryCapacity];
        items[slot]=item;
    }
    /// <summary>
    /// Only changes the flag before networking starts. After that, the host keeps its value and
    /// clients take theirs from cash messages.
    /// </summary>
    public void ConfigureAdminMode(bool enabled)
    {
        if(manager.IsListening)
            return;
        UnlimitedCash=enabled;
    }
    /// <summary>
    /// One array per client id, InventoryCapacity long and indexed by slot, with null for an empty
    /// slot.
    /// </summary>
    private readonly Dictionary<ulong,Item[]> inventories=new Dictionary<ulong,Item[]>();
    /// <summary>
    /// Loose physics items in the world. The host checks them for motion, and clients interpolate
    /// them from snapshots.
    /// </summary>
    private readonly HashSet<Item> dynamicItems=new HashSet<Item>();
    /// <summary>
    /// Scratch set of chunk starts, cleared and refilled on each SendItems call.
    /// </summary>
    private readonly HashSet<int> movingChunks=new HashSet<int>();
    /// <summary>
    /// Reverse lookup from pickup to array index; IdOf reads it, and CreateWeaponCopy adds entries.
    /// </summary>
    private readonly Dictionary<PickupItem,int> ids=new Dictionary<PickupItem,int>();
    /// <summary>
    /// Indexed by HighwayTraffic car id with room for 60 cars; ReceiveTraffic only checks ids
    /// against Traffic.Cars.Length, so the car count has to stay within 60.
    /// </summary>
    private readonly bool[] carReceived=new bool[60];
    private readonly uint[] carSequences=new uint[60];
    private readonly List<TimedSnapshot<TrafficState>>[] carSnapshots=new List<TimedSnapshot<TrafficState>>[60];
    /// <summary>
    /// Per arrival vehicle slot: the last sequence applied to that slot and its snapshot buffer.
    /// </summary>
    private readonly uint[] customerSequences=new uint[CarMechanicArrivalButton.VehicleCount];
    private readonly List<TimedSnapshot<ArrivalState>>[] customerSnapshots=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0,CarMechanicArrivalButton.VehicleCount),_=>new List<TimedSnapshot<ArrivalState>>()));
    /// <summary>
    /// Sorting pickups by path with ordinal comparison gives the host and every client the same
    /// index for each scene pickup, which is why duplicate paths stop start-up. Each Item records
    /// its starting pose, its scale, a Paid flag that is true for free items, and which colliders
    /// begin enabled; every body starts kinematic. The companion components are then added, and the
    /// manager events are hooked.
    /// </summary>
    private void Awake()
    {
        Instance=this;
        manager=GetComponent<NetworkManager>();
        Traffic=FindAnyObjectByType<HighwayTraffic>();
        Maps=FindAnyObjectByType<WorldMapController>();
        Button=FindAnyObjectByType<CarMechanicArrivalButton>();
        for(int i=0;i<carSnapshots.Length;i++)
            carSnapshots[i]=new List<TimedSnapshot<TrafficState>>();
        // Only named scene roots can be addressed across identically built host and client scenes.
        // Every original scene/prefab pickup must have a root name unique within the scene.
        PickupItem[] scenePickups=FindObjectsByType<PickupItem>().OrderBy(x=>PathOf(x.transform),StringComparer.Ordinal).ToArray();
        // Two pickups with the same path would make the index order ambiguous between machines, so
        // this throws instead of continuing.
        if(scenePickups.Select(x=>PathOf(x.transform)).Distinct(StringComparer.Ordinal).Count()!=scenePickups.Length)
            throw new InvalidOperationException("Multiplayer item paths must be unique. Give scene roots containing pickup items distinct names.");
        Items=scenePickups.Select(x=>new Item
        {
            Object=x,
            Body=x.GetComponent<Rigidbody>(),
            Colliders=x.GetComponentsInChildren<Collider>(true),
            Position=x.transform.position,
            Rotation=x.transform.rotation,
            Paid=!x.RequiresPurchase,
            OriginalScale=x.transform.localScale
        }).ToArray();
        for(int i=0;i<Items.Length;i++)
        {
            Item item=Items[i];
            ids[item.Object]=i;
            // Records which colliders start enabled, so ApplyItemPhysics can later re-enable
            // exactly those and no others.
            item.OriginalColliders=item.Colliders.Select(c=>c.enabled).ToArray();
            if(item.Body!=null)
            {
                item.OriginalInterpolation=item.Body.interpolation;
                // Every pickup starts kinematic; ApplyItemPhysics later makes only loose items on
                // the host non-kinematic.
                item.Body.isKinematic=true;
            }
        }
        // The signature combines the ordered pickup paths, a fixed tag and the BuildIdentity text;
        // if that resource is missing, ?. gives null and the concatenation appends nothing.
        ContentSignature=Hash128.Compute(string.Join("|",scenePickups.Select(x=>PathOf(x.transform)))+"|"+"devolution-coop-17-infinite-armory"+"|"+Resources.Load<TextAsset>("Multiplayer/BuildIdentity")?.text).ToString();
        Shelves=new StoreShelves(this);
        Roulette=FindAnyObjectByType<RouletteTable>();
        Tutorial=gameObject.AddComponent<ShopTutorial>();
        gameObject.AddComponent<WarehouseStockVisibility>();
        if(!RenderingRegression.Skip("prices"))gameObject.AddComponent<WarehousePriceTags>();
        Day=gameObject.AddComponent<ShopDay>();
        gameObject.AddComponent<DayStartAnnouncement>().enabled=!RenderingRegression.Skip("day");
        gameObject.AddComponent<QuotaCollectorCutscene>();
        manager.OnServerStarted+=Register;
        manager.OnClientStarted+=Register;
        // SendStateTo runs for each connected client id and does nothing for the host's own id.
        manager.OnClientConnectedCallback+=SendStateTo;
    }
    /// <summary>
    /// Builds a recursive name path in which each non-root segment gets ":" and its sibling index,
    /// so "Shop" with a child "Box" at index 2 gives "Shop/Box:2". Roots get no index, so two roots
    /// with the same name yield equal paths, which Awake rejects.
    /// </summary>
    internal static string PathOf(Transform t)=>t.parent==null?t.name:PathOf(t.parent)+"/"+t.name+":"+t.GetSiblingIndex();
    /// <summary>
    /// -1 stands for a null pickup or one that is not registered, such as an object not present at
    /// Awake.
    /// </summary>
    public int IdOf(PickupItem item)=>item!=null&&ids.TryGetValue(item,out int id)?id:-1;
    /// <summary>
    /// Clears the singleton only if it still points here, and detaches the Register and SendStateTo
    /// subscriptions made in Awake.
    /// </summary>
    private void OnDestroy()
    {
        if(Instance==this)Instance=null;
        if(manager==null)
            return;
        if(registered&&manager.CustomMessagingManager!=null)
        {
            manager.CustomMessagingManager.UnregisterNamedMessageHandler("world.customer-payment");
            manager.CustomMessagingManager.UnregisterNamedMessageHandler("world.cash-reward");
        }
        manager.OnServerStarted-=Register;
        manager.OnClientStarted-=Register;
        manager.OnClientConnectedCallback-=SendStateTo;
    }
    /// <summary>
    /// Map switching from the menu works only in unlimited-cash mode while the session menu is
    /// open.
    /// </summary>
    public bool SwitchMap(int world)=>UnlimitedCash&&MultiplayerSession.Instance.MenuOpen&&TravelToMap(world);

    /// <summary>
    /// Host-only. It refuses an unknown or unchanged world, and any move while a player is knocked
    /// down. mapRevision is increased before anything is sent, so arrival messages from the old map
    /// no longer match on clients. It then sends the map to each remote client, gives players crew
    /// slots 0, 1, 2 and so on in client-id order, and sends fresh arrival data.
    /// </summary>
    internal bool TravelToMap(int world)
    {
        if(!manager.IsServer||Maps==null||!Maps.HasWorld(world)||world==CurrentMap||System.Linq.Enumerable.Any(NetworkPlayer.Players.Values,player=>player.KnockedDown.Value))
            return false;
        mapRevision++;
        Maps.Apply(world,Button);
        ResetCustomerSnapshots();
        foreach(ulong client in manager.ConnectedClientsIds)
            if(client!=manager.LocalClientId)
                SendMap(client);
        int crewSlot=0;
        foreach(NetworkPlayer player in System.Linq.Enumerable.OrderBy(NetworkPlayer.Players.Values,player=>player.OwnerClientId))
            player.TravelWithCrew(crewSlot++);
        SendArrival();
        return true;
    }
    /// <summary>
    /// Carries the world index and revision; ReceiveMap compares the revision with its own.
    /// </summary>
    private void SendMap(ulong client)
    {
        using var writer=new FastBufferWriter(sizeof(int)*2,Allocator.Temp);
        writer.WriteValueSafe(CurrentMap);writer.WriteValueSafe(mapRevision);
        manager.CustomMessagingManager.SendNamedMessage("world.map",client,writer,NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Ignores revisions older than the local one. It applies the map again when the world or the
    /// revision differs, clearing customer snapshots; with a local revision of 3, a message with
    /// revision 2 is ignored, while revision 4 for the same world is applied again.
    /// </summary>
    private void ReceiveMap(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId||Maps==null)
            return;
        reader.ReadValueSafe(out int world);reader.ReadValueSafe(out int revision);
        if(!Maps.HasWorld(world)||revision<mapRevision)
            return;
        if(world!=CurrentMap||revision!=mapRevision)
        {
            Maps.Apply(world,Button);
            ResetCustomerSnapshots();
        }
        mapRevision=revision;
    }
    /// <summary>
    /// Also clears arrivalReceived, so vehicles are not drawn until the next arrival message from
    /// the new map.
    /// </summary>
    private void ResetCustomerSnapshots()
    {
        arrivalReceived=false;
        foreach(List<TimedSnapshot<ArrivalState>> snapshots in customerSnapshots)
            snapshots.Clear();
    }

    /// <summary>
    /// A negative amount leaves the balance unchanged while the unlimited flag is still updated.
    /// </summary>
    private void ReceiveCash(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId)
            return;
        reader.ReadValueSafe(out int amount);reader.ReadValueSafe(out bool enabled);
        UnlimitedCash=enabled;
        if(amount>=0)
            SharedCash=amount;
    }
    /// <summary>
    /// Does nothing until networking is running. The host settles the roulette, sends traffic and
    /// arrival data every 0.05 s, and sends items on an interval that adapts to motion. Clients
    /// only render, all of them at the same delayed time.
    /// </summary>
    private void Update()
    {
        if(!manager.IsListening)
            return;
        if(manager.IsServer)
        {
            TickRoulette();
            if(Time.unscaledTime>=nextTraffic)
            {
                nextTraffic=Time.unscaledTime+0.05f;
                SendTraffic();
                SendArrival();
            }
            bool moving=false;
            foreach(Item item in dynamicItems)
            {
                if(IsMoving(item))
                {
                    moving=true;
                    break;
                }
            }
            // The second condition moves a resting send forward when something starts to move: at
            // t=10.00 with nextItems=10.18, 10.18 > 10.05 holds, so items go out now and again at
            // 10.05.
            if(Time.unscaledTime>=nextItems||(moving&&nextItems>Time.unscaledTime+MovingItemSendInterval))
            {
                nextItems=Time.unscaledTime+(moving?MovingItemSendInterval:RestingItemSendInterval);
                // Regular sends are unreliable; SendItemChunks switches a chunk to reliable when
                // one of its items just fell asleep.
                SendItems(false);
            }
            return;
        }
        double renderTime=manager.ServerTime.Time-WorldInterpolationDelay;
        RenderItems(renderTime);
        RenderTraffic(renderTime);
        RenderArrival(renderTime);
    }
    /// <summary>
    /// Only loose, unheld items with a body that physics reports awake count as moving.
    /// </summary>
    private static bool IsMoving(Item item)=>item.Owner==Nobody&&item.Dynamic&&item.Body!=null&&!item.Body.IsSleeping();

    /// <summary>
    /// Clients only. It skips items with no data yet, held or fixed items, and sleeping ones, which
    /// ReceiveItems already placed exactly. Between two snapshots it blends position and rotation.
    /// Past the newest it projects the last velocities for up to 0.1 s. Otherwise it holds the
    /// first pose.
    /// </summary>
    private void RenderItems(double renderTime)
    {
        foreach(Item item in dynamicItems)
        {
            if(!item.Received||item.Owner!=Nobody||!item.Dynamic||item.Sleeping||item.Snapshots.Count==0)
                continue;
            SampleSnapshots(item.Snapshots,renderTime,out var from,out var to,out float amount,out float extrapolation);
            Vector3 position;Quaternion rotation;
            if(amount>0)
            {
                position=Vector3.Lerp(from.Position,to.Position,amount);
                rotation=Quaternion.Slerp(from.Rotation,to.Rotation,amount);
            }
            else if(extrapolation>0)
            {
                position=from.Position+from.LinearVelocity*extrapolation;
                rotation=IntegrateRotation(from.Rotation,from.AngularVelocity,extrapolation);
            }
            else
            {
                position=from.Position;rotation=from.Rotation;
            }
            item.Object.transform.SetPositionAndRotation(position,rotation);
        }
    }
    /// <summary>
    /// Works like item rendering, but extrapolation uses the velocity rebuilt from forward × speed,
    /// and rotation holds still while extrapolating. The braking flag switches to the newer
    /// snapshot only once amount reaches 1. A change of braking goes through ApplyNetworkCar;
    /// otherwise only the speed is written.
    /// </summary>
    private void RenderTraffic(double renderTime)
    {
        if(Traffic==null)
            return;
        foreach(HighwayTraffic.Car car in Traffic.Cars)
        {
            List<TimedSnapshot<TrafficState>> snapshots=carSnapshots[car.Id];
            if(!carReceived[car.Id]||!car.Active||snapshots.Count==0)
                continue;
            SampleSnapshots(snapshots,renderTime,out var from,out var to,out float amount,out float extrapolation);
            Vector3 position=amount>0?Vector3.Lerp(from.Position,to.Position,amount):from.Position+from.LinearVelocity*extrapolation;
            Quaternion rotation=amount>0?Quaternion.Slerp(from.Rotation,to.Rotation,amount):from.Rotation;
            car.Transform.SetPositionAndRotation(position,rotation);
            float speed=amount>0?Mathf.Lerp(from.Speed,to.Speed,amount):from.Speed;
            bool braking=amount>=1?to.Braking:from.Braking;
            if(car.Braking!=braking)
                Traffic.ApplyNetworkCar(car.Id,true,speed,braking);
            else
                car.Speed=speed;
            // The dinosaur pose is blended only while both snapshots share the same non-zero
            // phase; across a phase change the earlier snapshot's state is applied unchanged.
            var dinosaur=from.Dinosaur;
            if(from.Dinosaur.DinosaurPhase==to.Dinosaur.DinosaurPhase&&dinosaur.DinosaurPhase!=0&&amount>0)
            {
                dinosaur.DinosaurPosition=Vector3.Lerp(from.Dinosaur.DinosaurPosition,to.Dinosaur.DinosaurPosition,amount);
                dinosaur.DinosaurRotation=Quaternion.Slerp(from.Dinosaur.DinosaurRotation,to.Dinosaur.DinosaurRotation,amount);
            }
            car.Occupant.Dinosaur?.ApplyNetwork(dinosaur);
        }
    }
    /// <summary>
    /// Renders every vehicle slot; RenderCustomer skips slots with no data.
    /// </summary>
    private void RenderArrival(double renderTime)
    {
        for(int slot=0;slot<CarMechanicArrivalButton.VehicleCount;slot++)
            RenderCustomer(slot,renderTime);
    }

    /// <summary>
    /// Blends pose, speed, distance and HeadTime between snapshots. Past the newest one, an
    /// arriving or departing vehicle moves forward along its rotation: a speed of 4 over 0.05 s
    /// moves it 0.2 units and adds 0.2 to Distance. Otherwise only a positive HeadTime advances.
    /// </summary>
    private void RenderCustomer(int slot,double renderTime)
    {
        CarMechanicArrivalVehicle vehicle=Button?Button.GetVehicle(slot):null;
        List<TimedSnapshot<ArrivalState>> snapshots=customerSnapshots[slot];
        if(!arrivalReceived||vehicle==null||snapshots.Count==0)
            return;
        SampleSnapshots(snapshots,renderTime,out var from,out var to,out float amount,out float extrapolation);
        var state=from;
        if(amount>0)
        {
            // Pose and journey values glide, but behavior and browse timing take effect when the sampled interval completes.
            state.Position=Vector3.Lerp(from.Position,to.Position,amount);
            state.Rotation=Quaternion.Slerp(from.Rotation,to.Rotation,amount);
            state.Speed=Mathf.Lerp(from.Speed,to.Speed,amount);
            state.Distance=Mathf.Lerp(from.Distance,to.Distance,amount);
            state.HeadTime=Mathf.Lerp(from.HeadTime,to.HeadTime,amount);
            // The monkey is blended only within the same visit and while both phases are non-zero,
            // so it is never drawn sliding between separate visits.
            if(from.VisitIndex==to.VisitIndex&&from.MonkeyPhase!=0&&to.MonkeyPhase!=0)
            {
                state.MonkeyPosition=Vector3.Lerp(from.MonkeyPosition,to.MonkeyPosition,amount);
                state.MonkeyRotation=Quaternion.Slerp(from.MonkeyRotation,to.MonkeyRotation,amount);
            }
            if(from.VisitIndex==to.VisitIndex&&from.DinosaurPhase==to.DinosaurPhase&&to.DinosaurPhase!=0)
            {
                state.DinosaurPosition=Vector3.Lerp(from.DinosaurPosition,to.DinosaurPosition,amount);
                state.DinosaurRotation=Quaternion.Slerp(from.DinosaurRotation,to.DinosaurRotation,amount);
            }
            // Raider poses blend whenever both snapshots have a raid in progress, regardless of
            // visit index.
            if(from.RaidPhase!=0&&to.RaidPhase!=0)
            {
                state.RaiderPosition=Vector3.Lerp(from.RaiderPosition,to.RaiderPosition,amount);
                state.RaiderRotation=Quaternion.Slerp(from.RaiderRotation,to.RaiderRotation,amount);
            }
            // Discrete flags take the newer values only once the interval is complete; before
            // that, the earlier snapshot's flags stay in place.
            if(amount>=1)
            {
                state.Active=to.Active;state.Arriving=to.Arriving;state.Yielding=to.Yielding;state.Indicator=to.Indicator;state.Brake=to.Brake;
            }
        }
        else if(extrapolation>0)
        {
            if(state.Arriving||state.Departing)
            {
                state.Position+=state.Rotation*Vector3.forward*state.Speed*extrapolation;
                state.Distance+=state.Speed*extrapolation;
            }
            else if(state.HeadTime>0)
                state.HeadTime+=extrapolation;
        }
        vehicle.ApplyNetworkState(state,1f);
    }
    /// <summary>
    /// Expects a non-empty list, as its callers check. It removes every snapshot whose successor is
    /// already at or before renderTime. With snapshots at 1.00 and 1.05 and renderTime 1.02, amount
    /// = 0.02/0.05 = 0.4. With a single snapshot at 1.00 and renderTime 1.30, extrapolation =
    /// min(0.30, 0.1) = 0.1. Before the first snapshot, both are 0 and from and to equal it.
    /// </summary>
    private static void SampleSnapshots<T>(List<TimedSnapshot<T>> snapshots,double renderTime,out T from,out T to,out float amount,out float extrapolation)
    {
        while(snapshots.Count>1&&snapshots[1].Time<=renderTime)snapshots.RemoveAt(0);
        TimedSnapshot<T> first=snapshots[0];
        to=from=first.State;amount=extrapolation=0;
        if(snapshots.Count>1&&renderTime>=first.Time)
        {
            // Equal timestamps would divide by zero, so the span is at least 0.0001 s.
            TimedSnapshot<T> second=snapshots[1];double span=Math.Max(0.0001,second.Time-first.Time);
            amount=Mathf.Clamp01((float)((renderTime-first.Time)/span));to=second.State;
        }
        else if(renderTime>first.Time)
            extrapolation=(float)Math.Min(renderTime-first.Time,WorldExtrapolationLimit);
    }
    /// <summary>
    /// Rotates by |ω|·t radians about ω's axis, applied in world space by multiplying on the left:
    /// ω=(0,π,0) over 0.1 s turns 18° about y. Below 0.0001 rad it returns the input rather than
    /// normalise a near-zero vector.
    /// </summary>
    private static Quaternion IntegrateRotation(Quaternion rotation,Vector3 angularVelocity,float seconds)
    {
        float angle=angularVelocity.magnitude*seconds;
        if(angle<0.0001f)
            return rotation;
        return Quaternion.AngleAxis(angle*Mathf.Rad2Deg,angularVelocity.normalized)*rotation;
    }
    /// <summary>
    /// For each inventory, it shows only the item in a standing holder's selected slot and hides
    /// the rest. It then sets the player's hand model to that item, or to none while knocked down.
    /// Inventories whose player is not in NetworkPlayer.Players still get visibility updates but no
    /// hand update.
    /// </summary>
    private void UpdateHeldPresentation()
    {
        foreach(var entry in inventories)
        {
            NetworkPlayer.Players.TryGetValue(entry.Key,out NetworkPlayer player);
            foreach(Item item in entry.Value)
            {
                if(item==null)
                    continue;
                bool visible=ShouldShowItem(item);
                if(item.Object.gameObject.activeSelf!=visible)
                    item.Object.gameObject.SetActive(visible);
            }
            if(player!=null)
                player.Pickup.SetNetworkHeldItem(player.KnockedDown.Value?null:InventoryItem(entry.Key,SelectedSlotFor(player))?.Object);
        }
    }
    private static int SelectedSlotFor(NetworkPlayer player) => player.SelectedInventorySlot.Value;
    /// <summary>
    /// Consumed items are hidden and loose items shown. A held item shows only if its holder is
    /// known, not knocked down, and has that item's slot selected.
    /// </summary>
    private bool ShouldShowItem(Item item)
    {
        if(item.Consumed)
            return false;
        if(item.Owner==Nobody)
            return true;
        return NetworkPlayer.Players.TryGetValue(item.Owner,out NetworkPlayer holder)&&!holder.KnockedDown.Value&&item.InventorySlot==SelectedSlotFor(holder);
    }
    /// <summary>
    /// Does nothing before networking starts.
    /// </summary>
    public void RefreshInventoryPresentation()
    {
        if(!manager.IsListening)
            return;
        UpdateHeldPresentation();
    }
    /// <summary>
    /// An item is for sale while it is registered, unpaid and has a positive BuyPrice.
    /// </summary>
    public bool IsForSale(PickupItem pickup)
    {
        int id=IdOf(pickup);
        return id>=0&&!Items[id].Paid&&pickup.BuyPrice>0;
    }
    /// <summary>
    /// Clones the source pickup under the same parent as a paid item whose WeaponSource points back
    /// to it, and appends it at the next index. Host and clients call this in the same order, so
    /// they agree on the new id. Renderers that were force-hidden on the source are re-enabled on
    /// the clone. The copy starts inactive until ApplyItemPhysics or the presentation code shows
    /// it.
    /// </summary>
    private Item CreateWeaponCopy(int sourceId)
    {
        Item source=Items[sourceId];
        PickupItem copy=UnityEngine.Object.Instantiate(source.Object,source.Object.transform.parent);
        copy.name=$"{source.Object.name} - purchased {Items.Length}";
        copy.Configure(source.Object.Kind,false);
        foreach(Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            renderer.forceRenderingOff=false;
        Item item=new Item
        {
            Object=copy,
            Body=copy.GetComponent<Rigidbody>(),
            Colliders=copy.GetComponentsInChildren<Collider>(true),
            OriginalColliders=(bool[])source.OriginalColliders.Clone(),
            OriginalInterpolation=source.OriginalInterpolation,
            OriginalScale=source.OriginalScale,
            Position=copy.transform.position,
            Rotation=copy.transform.rotation,
            Paid=true,
            WeaponSource=sourceId
        };
        int index=Items.Length;
        Item[] items=Items;
        // Array.Resize creates a new array, and assigning it back to Items makes every reader see
        // the longer list.
        Array.Resize(ref items,index+1);
        items[index]=item;
        Items=items;
        ids.Add(copy,index);
        copy.gameObject.SetActive(false);
        return item;
    }

    /// <summary>
    /// The payload is the copy's id and its source id; the receiver treats the id as the array
    /// length it expects before appending.
    /// </summary>
    private void SendWeaponCopy(int id,ulong? recipient=null)
    {
        using var writer=new FastBufferWriter(sizeof(int)*2,Allocator.Temp);
        writer.WriteValueSafe(id);writer.WriteValueSafe(Items[id].WeaponSource);
        if(recipient.HasValue)
            manager.CustomMessagingManager.SendNamedMessage("world.weapon-copy",recipient.Value,writer,NetworkDelivery.ReliableSequenced);
        else
            Broadcast("world.weapon-copy",writer,NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// A copy is created only if the id equals the local Items.Length, so copies are appended
    /// strictly in order, and only if the source is an original purchasable weapon. A client with
    /// 120 items ignores a copy announced with id 121.
    /// </summary>
    private void ReceiveWeaponCopy(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId)
            return;
        reader.ReadValueSafe(out int count);reader.ReadValueSafe(out int source);
        if(count!=Items.Length||source<0||source>=Items.Length)
            return;
        Item sourceItem=Items[source];if(sourceItem.WeaponSource>=0||!sourceItem.Object.RequiresPurchase||!Combat.WeaponCombat.IsWeapon(sourceItem.Object.Kind))
            return;
        CreateWeaponCopy(source);
    }
    /// <summary>
    /// The host checks, in order: day open, valid id, player standing, item not consumed or locked,
    /// unheld, within 3.5 units with line of sight, a free slot, then payment. Buying a weapon
    /// hands the player a new copy while the original stays unpaid on display; other items simply
    /// become paid.
    /// </summary>
    public bool TryPickUp(NetworkPlayer player,int id)
    {
        if(Day!=null&&!Day.IsOpen)return false;
        if(!manager.IsServer||id<0||id>=Items.Length||player.KnockedDown.Value)
            return false;
        Item item=Items[id];
        if(item.Consumed||RouletteLocked(item))
            return false;
        // The host checks ownership before authorizing pickup, so duplicate requests receive a clear refusal.
        if(item.Owner!=Nobody)
        {
            player.NoticeRpc(new FixedString128Bytes("Someone already picked that up."));
            return false;
        }
        if(!CanReach(player,item.Colliders,3.5f))
            return false;
        bool[] used=new bool[PlayerPickupController.InventoryCapacity];
        for(int i=0;i<used.Length;i++)used[i]=InventoryItem(player.OwnerClientId,i)!=null;
        int selected=player.SelectedInventorySlot.Value;
        // Uses the selected slot if it is empty, otherwise the first empty one: with slots 0 and 2
        // filled and 2 selected, the item goes to slot 1.
        int slot=selected>=0&&selected<used.Length&&!used[selected]?selected:Array.FindIndex(used,used=>!used);
        if(slot<0)
        {
            player.NoticeRpc(new FixedString128Bytes("Your inventory is full. Shelve with E or drop with Q first."));
            return false;
        }
        // Computed before Paid changes, so the tutorial hook at the end still sees that this
        // pickup was a purchase.
        bool purchaseEligible=!item.Paid&&item.Object.RequiresPurchase;
        // Items priced at zero skip payment and keep their Paid value.
        if(!item.Paid&&item.Object.BuyPrice>0)
        {
            int cost=item.Object.BuyPrice;
            if(!TrySpendCash(cost))
            {
                player.NoticeRpc(new FixedString128Bytes($"You need ${cost} to buy {item.Object.DisplayName}."));
                return false;
            }
            if(purchaseEligible&&Combat.WeaponCombat.IsWeapon(item.Object.Kind))
            {
                // The player carries away a purchased copy; the merchandise stays for sale.
                item=CreateWeaponCopy(id);id=IdOf(item.Object);SendWeaponCopy(id);
            }
            else
                item.Paid=true;
        }
        // Taking an item off a shelf or the tray clears both slots, and an item taken from the
        // tray gets its original scale back.
        item.ShelfSlot=-1;if(item.RouletteSlot>=0)item.Object.transform.localScale=item.OriginalScale;item.RouletteSlot=-1;
        AssignInventory(item,player.OwnerClientId,slot);
        dynamicItems.Remove(item);
        GetComponent<WarehouseStockVisibility>().ShowPurchasedItem(item.Object);
        ApplyItemPhysics(item);
        UpdateHeldPresentation();
        // Only the picked item's chunk is resent, reliably.
        SendItemChunks([id/8*8],true);
        if(purchaseEligible)Tutorial.WarehousePurchase(player,item.Object.Kind);
        return true;
    }
    /// <summary>
    /// Host-only and only while the day is open. The selected item goes to the shelf slot that
    /// Shelves resolves from the player's aim, and a full side is refused with a notice. The item
    /// becomes a fixed, non-dynamic occupant, and its chunk is resent reliably.
    /// </summary>
    public bool TryShelve(NetworkPlayer player)
    {
        if(!manager.IsServer||!Day.IsOpen||player.KnockedDown.Value)
            return false;
        Item item=InventoryItem(player.OwnerClientId,player.SelectedInventorySlot.Value);
        if(item==null)
            return false;
        if(!Shelves.FindTarget(player,out int slot,out bool sideFull))
            return false;
        if(sideFull)
        {
            player.NoticeRpc(new FixedString128Bytes("This side of the shelf is full. Try another shelf or the other side."));
            return false;
        }
        // Retract the hand view first, then place the item as a fixed shelf occupant.
        player.Pickup.SetNetworkHeldItem(null);
        AssignInventory(item,Nobody,-1);item.Dynamic=false;dynamicItems.Remove(item);
        Shelves.Place(item,slot);ApplyItemPhysics(item);
        RefreshInventoryPresentation();
        SendItemChunks([IdOf(item.Object)/8*8],true);
        return true;
    }
    /// <summary>
    /// For each enabled collider whose nearest point is within the distance of the eye, it casts
    /// toward the collider's centre while ignoring the player's own hierarchy. The target is
    /// reachable only if the first remaining hit is one of its own colliders, so a wall or another
    /// object in between blocks it.
    /// </summary>
    private static bool CanReach(NetworkPlayer player,Collider[] colliders,float distance)
    {
        // Fixed occupants move under scripts; match the client's immediate shelf inspection.
        Physics.SyncTransforms();
        foreach(Collider collider in colliders)
        {
            if(!collider.enabled)
                continue;
            Vector3 aim=collider.bounds.center-player.EyePosition;
            if(Vector3.Distance(collider.ClosestPoint(player.EyePosition),player.EyePosition)>distance)
                continue;
            // FirstOrDefault on RaycastHit returns a default hit with a null collider when nothing
            // was hit, and the check below treats that as unreachable.
            RaycastHit hit=System.Linq.Enumerable.Where(Physics.RaycastAll(player.EyePosition,aim.normalized,aim.magnitude+0.1f,Effects.TrafficCrashPresentation.GameplayMask,QueryTriggerInteraction.Ignore),h=>!h.transform.IsChildOf(player.transform)).OrderBy(h=>h.distance).FirstOrDefault();
            if(hit.collider!=null&&Array.IndexOf(colliders,hit.collider)>=0)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Drops only the selected item, resends its chunk, and sets the next item send 0.05 s ahead so
    /// clients soon receive the thrown motion.
    /// </summary>
    public void DropSelectedFor(NetworkPlayer player)
    {
        if(!manager.IsServer)
            return;
        int selected=player.SelectedInventorySlot.Value;
        Item item=InventoryItem(player.OwnerClientId,selected);
        if(item==null)
            return;
        int id=IdOf(item.Object);
        DropItem(player,item,Vector3.zero);
        RefreshInventoryPresentation();
        SendItemChunks([id/8*8],true);
        nextItems=Time.unscaledTime+MovingItemSendInterval;
    }

    /// <summary>
    /// Drops everything the player owns, spreading the items sideways in growing steps along the
    /// player's right: item 0 at -0.16, 1 at +0.16, 2 at -0.32, 3 at +0.32.
    /// </summary>
    public void DropFor(NetworkPlayer player)
    {
        if(!manager.IsServer)
            return;
        int placed=0;
        var chunks=new List<int>();
        foreach(Item item in Items)
        {
            if(item.Owner!=player.OwnerClientId)
                continue;
            chunks.Add(IdOf(item.Object)/8*8);
            Vector3 scatter=player.transform.right*((placed%2==0?-1:1)*0.16f*(1+placed/2));
            DropItem(player,item,scatter);
            placed++;
        }
        RefreshInventoryPresentation();
        SendItemChunks(chunks,true);
        nextItems=Time.unscaledTime+MovingItemSendInterval;
    }
    /// <summary>
    /// Turns a held item into a loose dynamic one placed ahead of the player. It stops short of
    /// obstacles and gets a small throw plus random spin.
    /// </summary>
    private void DropItem(NetworkPlayer player,Item item,Vector3 scatter)
    {
        // Retract the shared held model before the object retains ownership, otherwise clients can briefly
        // interpolate toward their pre-drop network hand pose while the world item is teleported to the drop.
        player.Pickup.SetNetworkHeldItem(null);
        AssignInventory(item,Nobody,-1);
        item.Dynamic=true;
        dynamicItems.Add(item);
        item.Object.gameObject.SetActive(true);
        Vector3 aim=player.LookDirection;
        // Clamps the vertical aim at -0.15 before normalising, so the throw never points steeply
        // downward.
        aim.y=Mathf.Max(-0.15f,aim.y);
        Vector3 from=player.transform.position+Vector3.up*1.15f+scatter;
        float distance=1.1f;
        // Stop short of anything in the way other than the player and the item itself.
        foreach(RaycastHit hit in Physics.SphereCastAll(from,0.18f,aim.normalized,distance,Effects.TrafficCrashPresentation.GameplayMask,QueryTriggerInteraction.Ignore))
            if(!hit.transform.IsChildOf(player.transform)&&Array.IndexOf(item.Colliders,hit.collider)<0)
                distance=Mathf.Min(distance,Mathf.Max(0,hit.distance-0.05f));
        // Placement distance starts at 1.1 and shrinks to the nearest sphere-cast hit minus 0.05,
        // but not below 0: a wall hit at 0.6 puts the item 0.55 out.
        item.Object.transform.position=from+aim.normalized*distance;
        ApplyItemPhysics(item);
        if(item.Body!=null)
        {
            // A throw of 1.4 along the player's facing plus 0.35 upward, with random spin of
            // magnitude up to 1.5 rad/s.
            item.Body.linearVelocity=player.transform.forward*1.4f+Vector3.up*0.35f;
            item.Body.angularVelocity=UnityEngine.Random.insideUnitSphere*1.5f;
        }
    }
    /// <summary>
    /// Host-only. The button must be within 4.2 units with line of sight. Arrival data is sent
    /// right away instead of waiting for the next timer.
    /// </summary>
    public bool TryArrival(NetworkPlayer player)
    {
        if(!manager.IsServer||Button==null||player.KnockedDown.Value||!CanReach(player,Button.GetComponentsInChildren<Collider>(),4.2f))
            return false;
        Button.ActivateOnHost();
        SendArrival();
        return true;
    }
    /// <summary>
    /// Host-only while the day is open. The held item is consumed, its display name is passed to
    /// the current order, and the tutorial is told. The item's chunk and the arrival state are then
    /// resent.
    /// </summary>
    public bool TryGiveCustomer(NetworkPlayer player)
    {
        if(Day!=null&&!Day.IsOpen)return false;
        if(!manager.IsServer||player.KnockedDown.Value||Arrival==null||Arrival.Order==null||!Arrival.Order.CanInteract(player.EyePosition,player.LookDirection,player.transform))
            return false;
        int slot=player.SelectedInventorySlot.Value;
        Item item=InventoryItem(player.OwnerClientId,slot);
        if(item==null)
        {
            player.NoticeRpc(new FixedString128Bytes("Pick up an item, then press E to give it to the customer."));
            return false;
        }
        string delivered=item.Object.DisplayName;
        int itemId=IdOf(item.Object);
        player.Pickup.SetNetworkHeldItem(null);
        AssignInventory(item,Nobody,-1);
        item.Consumed=true;item.Dynamic=false;dynamicItems.Remove(item);
        ApplyItemPhysics(item);
        UpdateHeldPresentation();
        Arrival.Order.Receive(delivered);
        Tutorial.CustomerServed(Arrival.Order);
        SendItemChunks([itemId/8*8],true);
        SendArrival();
        return true;
    }
    /// <summary>
    /// Stock counts as available when it is unconsumed, unheld, off the tray, paid, active, of the
    /// requested kind, and inside the given bounds.
    /// </summary>
    public bool IsAvailableShopStock(int id,ProductKind kind,Bounds interior)
    {
        if(id<0||id>=Items.Length)return false;
        Item item=Items[id];
        return !item.Consumed&&item.Owner==Nobody&&item.RouletteSlot<0&&item.Paid&&item.Object.gameObject.activeInHierarchy&&item.Object.Kind==kind&&interior.Contains(item.Object.transform.position);
    }
    /// <summary>
    /// The host consumes a piece of available stock during open hours and resends its chunk
    /// reliably.
    /// </summary>
    internal bool TryStealShopStock(int id,ProductKind kind,Bounds interior)
    {
        if(!manager.IsServer||!Day.IsOpen||!IsAvailableShopStock(id,kind,interior))return false;
        Item item=Items[id];item.Consumed=true;item.Dynamic=false;dynamicItems.Remove(item);ApplyItemPhysics(item);SendItemChunks([id/8*8],true);
        return true;
    }

    /// <summary>
    /// Derives physics and visibility from the item's state. Colliders are on only for unheld,
    /// unconsumed items, and then only those that started enabled. On the host, loose items keep
    /// their original interpolation and use gravity. Every other case, and every client, is
    /// kinematic without interpolation.
    /// </summary>
    private void ApplyItemPhysics(Item item)
    {
        // Physically held props must pass through players and not drop on the local player's own hand.
        item.Object.gameObject.SetActive(ShouldShowItem(item));
        bool collidable=item.Owner==Nobody&&!item.Consumed;
        for(int i=0;i<item.Colliders.Length;i++)
            item.Colliders[i].enabled=collidable&&item.OriginalColliders[i];
        if(item.Body==null)
            return;
        // Clients render dynamic props from replicated snapshots rather than local simulation.
        item.Body.interpolation=manager.IsServer&&item.Dynamic?item.OriginalInterpolation:RigidbodyInterpolation.None;
        item.Body.isKinematic=!manager.IsServer||!collidable||!item.Dynamic;
        item.Body.useGravity=collidable&&item.Dynamic;
    }
    /// <summary>
    /// Sends the same writer to each connected client except the server id. It does nothing off the
    /// server or once the messaging manager is gone.
    /// </summary>
    private void Broadcast(string name,FastBufferWriter writer,NetworkDelivery delivery)
    {
        // Guard against the active session object being destroyed while
        // replicated state is already queued by a coroutine/reducer.
        if(!manager.IsServer||manager.CustomMessagingManager==null)
            return;
        foreach(ulong clientId in manager.ConnectedClientsIds)
            if(clientId!=NetworkManager.ServerClientId)
                manager.CustomMessagingManager.SendNamedMessage(name,clientId,writer,delivery);
    }
    /// <summary>
    /// Collects the chunks of loose items that are moving or whose last broadcast reported them
    /// awake. An item that has just stopped therefore gets one final sleeping sample, and after
    /// that its chunk is no longer sent.
    /// </summary>
    private void SendItems(bool reliable)
    {
        movingChunks.Clear();
        foreach(Item item in dynamicItems)
            if(reliable||IsMoving(item)||!item.LastSentSleeping)
                movingChunks.Add(IdOf(item.Object)/8*8);
        SendItemChunks(movingChunks,reliable);
    }
    /// <summary>
    /// Removes duplicate and out-of-range chunk starts, then stamps every chunk with one sequence
    /// and one server time. Each chunk is a header followed by item records, in the exact order
    /// ReceiveItems reads them. A chunk is sent reliably when requested or when one of its dynamic
    /// items just fell asleep, so that resting pose is not lost.
    /// </summary>
    private void SendItemChunks(IEnumerable<int> chunkStarts,bool reliable,ulong? recipient=null)
    {
        int[] starts=chunkStarts.Distinct().Where(start=>start>=0&&start<Items.Length).ToArray();
        if(starts.Length==0)
            return;
        uint sequence=++this.sequence;
        double time=manager.ServerTime.Time;
        foreach(int start in starts)
        {
            // 1024 bytes covers the largest chunk: a 20-byte header plus eight 89-byte item
            // records is 732 bytes.
            using var writer=new FastBufferWriter(1024,Allocator.Temp);
            int count=Mathf.Min(8,Items.Length-start);
            bool fellAsleep=false;
            writer.WriteValueSafe(sequence);writer.WriteValueSafe(time);writer.WriteValueSafe(start);writer.WriteValueSafe(count);
            for(int id=start;id<start+count;id++)
            {
                Item item=Items[id];
                bool sleeping=!IsMoving(item);
                Vector3 linear=sleeping||item.Body==null?Vector3.zero:item.Body.linearVelocity;
                Vector3 angular=sleeping||item.Body==null?Vector3.zero:item.Body.angularVelocity;
                fellAsleep|=item.Dynamic&&!item.LastSentSleeping&&sleeping;
                // Only broadcasts update LastSentSleeping, so sending to one new client does not
                // affect what the next broadcast considers already reported.
                if(!recipient.HasValue)
                    item.LastSentSleeping=sleeping;
                writer.WriteValueSafe(item.Owner);writer.WriteValueSafe(item.Dynamic);writer.WriteValueSafe(sleeping);
                writer.WriteValueSafe(item.Consumed);writer.WriteValueSafe(item.Paid);
                writer.WriteValueSafe(item.InventorySlot);writer.WriteValueSafe(item.RouletteSlot);writer.WriteValueSafe(item.ShelfSlot);writer.WriteValueSafe(item.Object.transform.localScale);
                writer.WriteValueSafe(item.Object.transform.position);writer.WriteValueSafe(item.Object.transform.rotation);
                writer.WriteValueSafe(linear);writer.WriteValueSafe(angular);
            }
            NetworkDelivery delivery=reliable||fellAsleep?NetworkDelivery.ReliableSequenced:NetworkDelivery.UnreliableSequenced;
            if(recipient.HasValue)
                manager.CustomMessagingManager.SendNamedMessage("world.items",recipient.Value,writer,delivery);
            else
                Broadcast("world.items",writer,delivery);
        }
    }

    /// <summary>
    /// Clients only. A malformed header drops the whole message. Each record is read in full before
    /// the stale check, so the reader stays aligned for the records after it. A record whose
    /// sequence is not newer than the item's last one is skipped.
    /// </summary>
    private void ReceiveItems(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId)
            return;
        reader.ReadValueSafe(out uint sequence);reader.ReadValueSafe(out double time);reader.ReadValueSafe(out int start);reader.ReadValueSafe(out int count);
        if(start<0||count<0||count>8||start+count>Items.Length)
            return;
        for(int id=start;id<start+count;id++)
        {
            reader.ReadValueSafe(out ulong owner);reader.ReadValueSafe(out bool dynamic);reader.ReadValueSafe(out bool sleeping);reader.ReadValueSafe(out bool consumed);reader.ReadValueSafe(out bool paid);
            reader.ReadValueSafe(out int inventorySlot);reader.ReadValueSafe(out int rouletteSlot);reader.ReadValueSafe(out int shelfSlot);
            reader.ReadValueSafe(out Vector3 localScale);
            reader.ReadValueSafe(out Vector3 position);reader.ReadValueSafe(out Quaternion rotation);reader.ReadValueSafe(out Vector3 linear);reader.ReadValueSafe(out Vector3 angular);
            Item item=Items[id];
            if(item.Received&&sequence<=item.Sequence)
                continue;
            bool ownershipChanged=item.Owner!=owner,wokeOnClient=item.Sleeping&&!sleeping;
            // A grip/drop transition introduces a new motion interval; old samples must not move the object.
            if(!item.Received||ownershipChanged||wokeOnClient||!dynamic||sleeping||Vector3.Distance(item.Object.transform.position,position)>3f)
                item.Object.transform.SetPositionAndRotation(position,rotation);
            if(ownershipChanged||wokeOnClient||!dynamic||sleeping)
                item.Snapshots.Clear();
            // Sleeping Rigidbodies receive no FixedUpdate; exact snapshots avoid frozen or frozen-then-jumping props.
            if(owner==Nobody&&dynamic&&!sleeping)
            {
                item.Snapshots.Add(new TimedSnapshot<MotionState> {Time=time,State=new MotionState{Position=position,Rotation=rotation,LinearVelocity=linear,AngularVelocity=angular}});
                if(item.Snapshots.Count>MaxWorldSnapshots)
                    item.Snapshots.RemoveAt(0);
            }
            item.Sequence=sequence;item.Received=true;item.Dynamic=dynamic;item.Sleeping=sleeping;
            // The host's owner and slot values rebuild the client's inventory arrays through the
            // same helper the host uses.
            AssignInventory(item,owner,inventorySlot);
            // Keeps the client's dynamicItems equal to the set RenderItems should move: loose,
            // unheld and not consumed.
            if(dynamic&&owner==Nobody&&!consumed)
                dynamicItems.Add(item);
            else
                dynamicItems.Remove(item);
            item.Consumed=consumed;
            item.Paid=paid;item.ShelfSlot=shelfSlot;item.RouletteSlot=rouletteSlot;item.Object.transform.localScale=localScale;
            // Purchased items are passed to WarehouseStockVisibility, as the host does on pickup.
            if(paid)GetComponent<WarehouseStockVisibility>().ShowPurchasedItem(item.Object);
            item.Position=position;item.Rotation=rotation;
            ApplyItemPhysics(item);
        }
        ReceivedPackets++;
        UpdateHeldPresentation();
    }

    /// <summary>
    /// Skipped unless at least one client besides the host is connected. Cars go out in groups of
    /// six, and a record carries the dinosaur state only when the driver is outside, so record
    /// sizes vary.
    /// </summary>
    private void SendTraffic()
    {
        if(Traffic==null||manager.ConnectedClientsIds.Count<2)
            return;
        uint sequence=++this.sequence;
        double time=manager.ServerTime.Time;
        for(int start=0;start<Traffic.Cars.Length;start+=6)
        {
            using var writer=new FastBufferWriter(1024,Allocator.Temp);
            int count=Mathf.Min(6,Traffic.Cars.Length-start);
            writer.WriteValueSafe(sequence);writer.WriteValueSafe(time);writer.WriteValueSafe(start);writer.WriteValueSafe(count);
            for(int id=start;id<start+count;id++)
            {
                var car=Traffic.Cars[id];
                writer.WriteValueSafe(car.Active);
                writer.WriteValueSafe(car.Transform.position);
                writer.WriteValueSafe(car.Transform.rotation);
                writer.WriteValueSafe(car.Speed);writer.WriteValueSafe(car.Braking);
                writer.WriteValueSafe(car.Occupant.Health);writer.WriteValueSafe(car.Pass);
                bool driverOutside=car.Occupant.DriverOutside;writer.WriteValueSafe(driverOutside);
                if(driverOutside)
                {
                    writer.WriteValueSafe(car.Occupant.Dinosaur.CaptureNetwork());
                }
            }
            Broadcast("world.traffic",writer,NetworkDelivery.UnreliableSequenced);
        }
    }
    /// <summary>
    /// Clients only. All fields, including the optional dinosaur state, are read before the stale
    /// check, so later cars stay aligned. A car jumps straight to the received pose on first data,
    /// when its active flag changes, or when it is more than 10 units off.
    /// </summary>
    private void ReceiveTraffic(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId||Traffic==null)
            return;
        reader.ReadValueSafe(out uint sequence);reader.ReadValueSafe(out double time);reader.ReadValueSafe(out int start);reader.ReadValueSafe(out int count);
        if(start<0||count<0||count>6||start+count>Traffic.Cars.Length)
            return;
        for(int id=start;id<start+count;id++)
        {
            reader.ReadValueSafe(out bool active);reader.ReadValueSafe(out Vector3 position);reader.ReadValueSafe(out Quaternion rotation);
            reader.ReadValueSafe(out float speed);
            reader.ReadValueSafe(out bool braking);reader.ReadValueSafe(out int health);reader.ReadValueSafe(out int pass);
            reader.ReadValueSafe(out bool driverOutside);DinosaurAttackState dinosaur=default;
            if(driverOutside)
                reader.ReadValueSafe(out dinosaur);
            if(carReceived[id]&&sequence<=carSequences[id])
                continue;
            var car=Traffic.Cars[id];
            bool activeChanged=carReceived[id]&&car.Active!=active;
            bool resetInterpolation=!carReceived[id]||activeChanged||Vector3.Distance(car.Transform.position,position)>10f;
            if(resetInterpolation)
                car.Transform.SetPositionAndRotation(position,rotation);
            if(resetInterpolation||!active)
                carSnapshots[id].Clear();
            if(active)
            {
                // The linear velocity is rebuilt as forward × speed; RenderTraffic uses it to
                // extrapolate.
                carSnapshots[id].Add(new TimedSnapshot<TrafficState>{Time=time,State=new TrafficState{Position=position,Rotation=rotation,LinearVelocity=rotation*Vector3.forward*speed,Speed=speed,Braking=braking,Dinosaur=dinosaur}});
                if(carSnapshots[id].Count>MaxWorldSnapshots)carSnapshots[id].RemoveAt(0);
            }
            carReceived[id]=true;carSequences[id]=sequence;
            car.Pass=pass;car.Occupant.Apply(health,pass);
            Traffic.ApplyNetworkCar(id,active,speed,braking);
            // When the driver is inside, the default attack state is applied.
            car.Occupant.Dinosaur?.ApplyNetwork(dinosaur);
        }
        ReceivedPackets++;
    }
    // Split the arrival states so that each named message stays within 1060 bytes.
    private void SendArrival()
    {
        // Skipped when no vehicle is current, no button exists, or no remote client is connected.
        // perMessage is 1060 divided by the state size, at least 1: a 300-byte state gives 3
        // vehicles per message. Every part repeats the 29-byte header (revision, sequence, time,
        // activated, slot, start, count), which fits in the 40 bytes reserved.
        if(Arrival==null||Button==null||manager.ConnectedClientsIds.Count<2)
            return;
        int stateSize=FastBufferWriter.GetWriteSize<ArrivalState>();
        int perMessage=Mathf.Max(1,1060/stateSize);
        uint sequence=++this.sequence;
        for(int start=0;start<CarMechanicArrivalButton.VehicleCount;start+=perMessage)
        {
            int count=Mathf.Min(perMessage,CarMechanicArrivalButton.VehicleCount-start);
            using var writer=new FastBufferWriter(40+count*stateSize,Allocator.Temp);
            writer.WriteValueSafe(mapRevision);
            writer.WriteValueSafe(sequence);
            writer.WriteValueSafe(manager.ServerTime.Time);
            writer.WriteValueSafe(Button.HasActivated);
            writer.WriteValueSafe(Button.CurrentSlot);writer.WriteValueSafe(start);writer.WriteValueSafe(count);
            for(int slot=start;slot<start+count;slot++)
            {
                writer.WriteValueSafe(Button.GetVehicle(slot).CaptureNetworkState());
            }
            Broadcast("world.arrival",writer,NetworkDelivery.UnreliableSequenced);
        }
    }

    /// <summary>
    /// Clients only. Messages from a different map revision are ignored. The button fields repeat
    /// in every part, so they are applied only when the sequence is newer. Each vehicle slot has
    /// its own stale check by sequence.
    /// </summary>
    private void ReceiveArrival(ulong sender,FastBufferReader reader)
    {
        if(manager.IsServer||sender!=NetworkManager.ServerClientId||Arrival==null)
            return;
        reader.ReadValueSafe(out int revision);
        if(revision!=mapRevision)
            return;
        reader.ReadValueSafe(out uint sequence);reader.ReadValueSafe(out double time);reader.ReadValueSafe(out bool activated);
        reader.ReadValueSafe(out int identity);reader.ReadValueSafe(out int start);reader.ReadValueSafe(out int count);
        // A part with no vehicles, more than four vehicles, or a range past VehicleCount is
        // dropped before any state is read.
        if(start<0||count<1||count>4||start+count>CarMechanicArrivalButton.VehicleCount)
            return;
        if(!arrivalReceived||sequence>arrivalSequence)
        {
            Button.SetNetworkActivated(activated);
            Button.SetNetworkSlot(identity);
            arrivalSequence=sequence;
        }
        for(int slot=start;slot<start+count;slot++)
        {
            reader.ReadValueSafe(out ArrivalState state);
            if(customerSnapshots[slot].Count>0&&sequence<=customerSequences[slot])
                continue;
            customerSequences[slot]=sequence;
            CarMechanicArrivalVehicle vehicle=Button.GetVehicle(slot);
            List<TimedSnapshot<ArrivalState>> snapshots=customerSnapshots[slot];
            // A change in the active flag or the visit index means a new trip, and old snapshots
            // must not blend into it.
            bool restart=snapshots.Count>0&&(snapshots[snapshots.Count-1].State.Active!=state.Active||snapshots[snapshots.Count-1].State.VisitIndex!=state.VisitIndex);
            // A vehicle more than 10 units from the received position is treated as a break and
            // snapped.
            bool hardLocalState=snapshots.Count==0||restart||Vector3.Distance(vehicle.transform.position,state.Position)>10f;
            // Active and identity transitions are discrete; retain them only at the sampled time they belong to.
            if(hardLocalState)snapshots.Clear();
            snapshots.Add(new TimedSnapshot<ArrivalState>{Time=time,State=state});
            if(snapshots.Count>MaxWorldSnapshots)snapshots.RemoveAt(0);
            // After a discontinuity, snap straight to the freshly received authoritative state.
            if(hardLocalState)vehicle.ApplyNetworkState(state,1f);
        }
        arrivalReceived=true;
        ReceivedPackets++;
    }
    /// <summary>
    /// The replicated record for one pickup. The host's copy is authoritative, and clients
    /// overwrite theirs from item messages.
    /// </summary>
    public sealed class Item
    {
        public PickupItem Object;
        public Rigidbody Body;
        public Collider[] Colliders;
        public bool[] OriginalColliders;
        public ulong Owner=Nobody;
        /// <summary>
        /// Sleeping starts true on clients, and Received stays false until the first item message
        /// arrives.
        /// </summary>
        public bool Dynamic,Received,Sleeping=true,Consumed,Paid;
        /// <summary>
        /// On the host, records whether the last broadcast reported the item asleep; SendItems and
        /// SendItemChunks use it to detect an item falling asleep.
        /// </summary>
        public bool LastSentSleeping=true;
        public Vector3 OriginalScale;
        /// <summary>
        /// -1 in any of these fields means no source, inventory slot, shelf slot or tray slot.
        /// </summary>
        public int WeaponSource=-1,InventorySlot=-1,ShelfSlot=-1,RouletteSlot=-1;
        /// <summary>
        /// On the host this is the scene-start pose that SendStateTo compares against; on clients
        /// it is the last received pose.
        /// </summary>
        public Vector3 Position;
        public Quaternion Rotation;
        public readonly List<TimedSnapshot<MotionState>> Snapshots=new List<TimedSnapshot<MotionState>>();
        public RigidbodyInterpolation OriginalInterpolation;
        /// <summary>
        /// Last item-message sequence applied on a client; records with an equal or lower sequence
        /// are ignored.
        /// </summary>
        public uint Sequence;
    }
    /// <summary>
    /// One timed sample of a loose item: pose plus linear and angular velocity, used for blending
    /// and extrapolation.
    /// </summary>
    public struct MotionState { public Vector3 Position;public Quaternion Rotation;public Vector3 LinearVelocity,AngularVelocity; }
    public struct TimedSnapshot<T> { public double Time;public T State; }
    /// <summary>
    /// One timed sample of a car: pose, velocity rebuilt from speed, braking, and the dinosaur
    /// state.
    /// </summary>
    private struct TrafficState { public Vector3 Position;public Quaternion Rotation;public Vector3 LinearVelocity;public float Speed;public bool Braking;public DinosaurAttackState Dinosaur; }
}
