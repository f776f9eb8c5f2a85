/*
 * Drives one roulette table: it finds what a player is aiming at, lays staked items out on its
 * tray, and animates the wheel, ball, click sound and labels. Update only reads WorldSync's
 * RouletteState (round, start time, pocket, bet, stake, payout) and plays it back against the
 * network server clock. Because of this, the animation follows shared values rather than any local
 * outcome. Static helpers fix the layout: 35 pockets, with pocket 0 green and paying 35x, and the
 * others red or black paying 2x.
 */
using System.Linq;
using Devolution.Effects;
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Player
{
public sealed class RouletteTable : MonoBehaviour
{
    /// <summary>
    /// Capacity matches the six tray spots Place lays out in two columns of three.
    /// </summary>
    public const int PocketCount = 35, Capacity = 6;
    public const double SpinSeconds = 7;
    public Transform Wheel, Ball;
    public TextMesh ValueLabel, ResultLabel;
    public Transform Tray;
    AudioSource audioSource;
    AudioClip tick;
    int previousTick = -1;
    /// <summary>
    /// True for positions beyond x -2.15 inside either of two z bands.
    /// </summary>
    public static bool ReplacesShelf(Vector3 p) => p.x < -2.15f && ((p.z > 1.05f && p.z < 2.3f) || (p.z > 4.39f && p.z < 5.62f));
    /// <summary>
    /// Kinds missing from both price tables cost zero and are refused, while weapons qualify
    /// through their buy price.
    /// </summary>
    public static bool Accepts(ProductKind kind) => ProductEconomy.BuyPrice(kind) > 0;
    /// <summary>
    /// Colors are 0 red, 1 black and 2 green. Pocket 0 is green, pocket 7 red and pocket 12 black.
    /// </summary>
    public static int ColorFor(int pocket) => pocket == 0 ? 2 : pocket % 2 == 1 ? 0 : 1;
    public static int Multiplier(int color) => color == 2 ? PocketCount : 2;
    public static string ColorName(int color) => color == 1 ? "BLACK" : color == 0 ? "RED" : "GREEN";
    public static Color ColorTint(int color) => color == 1 ? new Color(.035f, .04f, .05f) : color == 0 ? new Color(.85f, .07f, .12f) : new Color(.04f, .64f, .26f);
    void Start()
    {
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.spatialBlend = 1f; audioSource.minDistance = 1f; audioSource.maxDistance = 12f;
        audioSource.rolloffMode = AudioRolloffMode.Linear; audioSource.playOnAwake = false;
        // Builds a 0.05 s click in code: 1200 samples at 24 kHz of a sine that decays by a factor
        // of e every 160 samples.
        var samples = new float[1200];
        for (int i = 0; i < samples.Length; i++) samples[i] = Mathf.Sin(i * .41f) * Mathf.Exp(-i / 160f) * .25f;
        tick = AudioClip.Create("Roulette ball click", samples.Length, 1, 24000, false);
        tick.SetData(samples, 0);
    }
    /// <summary>
    /// Takes the nearest hit within 3.25 m that isn't part of the player. A RouletteTarget under
    /// this table yields its Action. An item lying in a tray slot yields -1, but only if the player
    /// holds something in the selected inventory slot. Otherwise action stays int.MinValue and the
    /// result is false.
    /// </summary>
    public bool FindTarget(NetworkPlayer player, out int action)
    {
        action = int.MinValue;
        if (player == null || !gameObject.activeInHierarchy) return false;
        // Flushes pending transform changes so the raycast sees objects moved this frame, such as
        // items laid out by Place.
        Physics.SyncTransforms();
        var hit = Physics.RaycastAll(player.EyePosition, player.LookDirection, 3.25f, TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore)
            .Where(h => !h.transform.IsChildOf(player.transform)).OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider == null) return false;
        var target = hit.collider.GetComponentInParent<RouletteTarget>();
        if (target != null && target.transform.IsChildOf(transform)) { action = target.Action; return true; }
        var sync = WorldSync.Instance;
        int id = sync.IdOf(hit.collider.GetComponentInParent<PickupItem>());
        // A negative RouletteSlot means the item isn't on a tray.
        int slot = id < 0 ? -1 : sync.Items[id].RouletteSlot;
        if (slot < 0 || sync.InventoryItem(player.OwnerClientId, player.SelectedInventorySlot.Value) == null) return false;
        action = -1; return true;
    }
    public void Place(WorldSync.Item item, int slot)
    {
        var pickup = item.Object.transform;
        item.Object.gameObject.SetActive(true);
        pickup.localScale = item.OriginalScale;
        pickup.rotation = transform.rotation * Quaternion.Euler(0, 25, 0);
        var bounds = StoreShelves.VisualBounds(item.Object);
        // Shrinks but never enlarges, so the item fits a 0.48 footprint and 0.38 height. For
        // example, bounds 0.96 wide and 0.2 tall give min(1, 0.5, 1.9) = 0.5.
        float scale = Mathf.Min(1f, .48f / Mathf.Max(bounds.size.x, bounds.size.z), .38f / bounds.size.y);
        pickup.localScale *= scale; bounds = StoreShelves.VisualBounds(item.Object);
        // Slot 0 lands at (-0.275, -0.43), slot 3 at (0.275, 0) and slot 5 at (0.275, 0.43) in
        // tray space.
        Vector3 target = Tray.TransformPoint(new Vector3(((slot % 2) - .5f) * .55f, .02f, ((slot / 2) - 1) * .43f));
        // Moves the bottom centre of the rescaled bounds onto the spot, so the item rests on the
        // tray.
        pickup.position += target - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        // The physics body is moved too, so it matches the new pose.
        if (item.Body != null) { item.Body.position = pickup.position; item.Body.rotation = pickup.rotation; }
    }
    void Update()
    {
        var sync = WorldSync.Instance;
        if (sync == null || Wheel == null || Ball == null) return;
        var state = sync.RouletteState;
        // Runs from 0 to 1 over SpinSeconds of server time since StartedAt. Round 0 means no spin
        // yet and keeps everything at rest.
        float progress = state.Round == 0 ? 0 : Mathf.Clamp01((float)((Unity.Netcode.NetworkManager.Singleton.ServerTime.Time - state.StartedAt) / SpinSeconds));
        // Cubic ease-out: progress 0.5 gives 0.875, so most of the motion happens early.
        float eased = 1f - Mathf.Pow(1f - progress, 3);
        float wheelAngle = state.Round == 0 ? 0 : (360f * 3 + 24) * eased;
        // Each pocket spans 360/35 ≈ 10.285714 degrees. The wheel ends at 1104° (24° mod 360) and
        // the ball at pocketAngle, so pocket 7 (96°) stops 72° past the wheel's zero.
        float pocketAngle = 24f + state.Pocket * 10.285714f;
        float ballAngle = state.Round == 0 ? 0 : (-360f * 6 + pocketAngle) * eased;
        Wheel.localRotation = Quaternion.Euler(0, wheelAngle, 0);
        // A ball starts at the rim and slowly settles into its numbered channel.
        float orbit = Mathf.Lerp(.69f, .54f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.58f, 1f, progress)));
        float t = ballAngle * Mathf.Deg2Rad;
        // Height drops from 0.055 to 0.03 across the spin.
        Ball.localPosition = Wheel.localPosition + new Vector3(Mathf.Sin(t) * orbit, Mathf.Lerp(.055f, .03f, Mathf.SmoothStep(0, 1, progress)), Mathf.Cos(t) * orbit);
        // Counts the pocket boundaries the ball has passed relative to the wheel, so each change
        // means one crossing.
        int tickStep = Mathf.FloorToInt((ballAngle - wheelAngle) / 10.285714f);
        if (state.Spinning && tickStep != previousTick && audioSource != null) audioSource.PlayOneShot(tick, .6f);
        // Updated every frame, even at rest, so a click sounds only for a new crossing.
        previousTick = tickStep;
        // Shows the locked stake during a spin, otherwise the current value of the items on the
        // tray.
        ValueLabel.text = state.Spinning ? $"ITEMS  ${state.Stake}" : $"ITEMS  ${sync.RouletteValue}";
        // The result stays up only while the tray is empty after a round; placing new items brings
        // the prompt back.
        if (state.Spinning) { ResultLabel.text = $"{ColorName(state.Bet)}  /  SPINNING\nITEMS LOCKED"; ResultLabel.color = new Color(1, .8f, .36f); }
        else if (state.Round > 0 && sync.RouletteValue == 0) { ResultLabel.text = $"{state.Pocket}  {ColorName(ColorFor(state.Pocket))}\n" + (state.Payout > 0 ? $"WON  +${state.Payout}" : "LOST"); ResultLabel.color = state.Payout > 0 ? new Color(.38f, 1, .58f) : new Color(1, .52f, .42f); }
        else { ResultLabel.text = state.Refunded ? "WALLET FULL / ITEMS RETURNED" : "PLACE ITEMS\nTHEN CHOOSE A COLOR"; ResultLabel.color = new Color(.83f, .88f, .83f); }
        // Both labels face the client's own camera.
        var cam = Camera.main;
        // The ValueLabel's rotation is shared, so both labels stay parallel.
        if (cam != null) { var faceCamera = Quaternion.LookRotation(ValueLabel.transform.position - cam.transform.position); ValueLabel.transform.rotation = faceCamera; ResultLabel.transform.rotation = faceCamera; }
    }
    /// <summary>
    /// A clip made with AudioClip.Create isn't freed with the GameObject, so it is destroyed here.
    /// </summary>
    void OnDestroy() { if (tick != null) Destroy(tick); }
}

public sealed class RouletteTarget : MonoBehaviour
{
    /// <summary>
    /// Returned by FindTarget when this object, placed under the table, is the nearest hit.
    /// </summary>
    public int Action = -1;
}
}
