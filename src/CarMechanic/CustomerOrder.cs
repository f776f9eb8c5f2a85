/*
 * Tracks one vehicle customer's order at the shop window. It picks up to three products for a
 * visit, records which ones have been handed over, runs a patience deadline, pays out when the
 * order is complete, and draws a speech bubble with a patience dial. ConfigureForVisit must run
 * first: it chooses the items and clears all progress. On the world authority, Update starts the
 * deadline once the vehicle has stopped and marks the customer out of patience when it passes,
 * while Receive checks each handed item. Apply overwrites the whole state from outside, and OnGUI
 * only reads the state. All deadlines are stored on the Clock timeline.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Devolution.Multiplayer;
using Devolution.Player;
using Devolution.Effects;

namespace Devolution.CarMechanic
{
    [DisallowMultipleComponent]
    public sealed class CustomerOrder : MonoBehaviour
    {
        public ProductKind FirstItem { get; private set; } = ProductKind.RoastedChicken;
        public ProductKind SecondItem { get; private set; } = ProductKind.Peanut;
        /// <summary>
        /// Stays at MinimumPayout until ConfigureForVisit or Apply recomputes it from the chosen
        /// items.
        /// </summary>
        public int Payout { get; private set; } = MinimumPayout;
        public const string WrongItemText = "I did not want that.";
        public const string OutOfPatienceText = "Frick you.";
        public const double PatienceDuration = 60d;
        public const double CavemanPatienceDuration = 50d;
        public const double DinosaurPatienceDuration = 40d;
        /// <summary>
        /// True only for visit 0 on the car mechanic map while the tutorial is at its ServeCustomer
        /// phase. Such a customer never starts a patience deadline, and the dial is drawn in its
        /// paused form.
        /// </summary>
        public bool IsTutorialCustomer => vehicle != null && vehicle.VisitIndex == 0 && WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.CarMechanicMap && WorldSync.Instance.Tutorial != null && WorldSync.Instance.Tutorial.Phase == ShopTutorial.Step.ServeCustomer;
        public bool IsCaveman => WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.ForestMap && vehicle != null && !vehicle.IsMonkey;
        /// <summary>
        /// The dinosaur check comes before the map check, so a dinosaur on the forest map gets 40
        /// seconds, not 50.
        /// </summary>
        public double VisitPatienceDuration => vehicle != null && vehicle.IsDinosaur ? DinosaurPatienceDuration : WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.ForestMap ? CavemanPatienceDuration : PatienceDuration;
        public ProductKind ThirdItem { get; private set; }
        /// <summary>
        /// The first slot is always counted, so this ranges from 1 to 3.
        /// </summary>
        public int ItemCount => 1 + (SecondItem != ProductKind.None ? 1 : 0) + (ThirdItem != ProductKind.None ? 1 : 0);
        public bool HasFirstItem { get; private set; }
        public bool HasSecondItem { get; private set; }
        public bool HasThirdItem { get; private set; }
        /// <summary>
        /// True only when a chicken slot has actually been served, not merely ordered.
        /// </summary>
        public bool HasChicken => FirstItem == ProductKind.RoastedChicken && HasFirstItem || SecondItem == ProductKind.RoastedChicken && HasSecondItem || ThirdItem == ProductKind.RoastedChicken && HasThirdItem;
        public bool HasPeanut => FirstItem == ProductKind.Peanut && HasFirstItem || SecondItem == ProductKind.Peanut && HasSecondItem || ThirdItem == ProductKind.Peanut && HasThirdItem;
        public double WrongUntil { get; private set; }
        public bool Complete => HasFirstItem && (SecondItem == ProductKind.None || HasSecondItem) && (ThirdItem == ProductKind.None || HasThirdItem);
        public double PatienceEndsAt { get; private set; }
        public double FarewellUntil { get; private set; }
        public bool OutOfPatience { get; private set; }
        /// <summary>
        /// The fraction of patience already used. With 60 seconds and 15 left it is 1 - 15/60 =
        /// 0.75. It is 0 while no deadline is set, and it reads the current VisitPatienceDuration
        /// rather than the value used when the deadline was set.
        /// </summary>
        public float PatienceProgress => PatienceEndsAt <= 0d ? 0f : Mathf.Clamp01((float)(1d - (PatienceEndsAt - Clock) / VisitPatienceDuration));
        /// <summary>
        /// Accepts items only while the day is open (or there is no WorldSync), the vehicle is at
        /// the window and the order is still open. An unset deadline (0) counts as still waiting.
        /// </summary>
        public bool Waiting => (WorldSync.Instance == null || WorldSync.Instance.Day.IsOpen) && vehicle != null && vehicle.IsAtWindow && !Complete && !OutOfPatience && (PatienceEndsAt <= 0d || Clock < PatienceEndsAt);

        /// <summary>
        /// Out of patience takes priority over the wrong-item line, which takes priority over the
        /// item list.
        /// </summary>
        public string Speech => OutOfPatience
            ? OutOfPatienceText
            : Clock < WrongUntil
                ? WrongItemText
                : BuildOrderText();
        /// <summary>
        /// While the network manager is listening, server time is used so every peer compares
        /// replicated deadlines against the same timeline. Otherwise local game time is used.
        /// </summary>
        double Clock => MultiplayerSession.Instance != null && MultiplayerSession.Instance.Manager.IsListening
            ? MultiplayerSession.Instance.Manager.ServerTime.Time
            : Time.timeAsDouble;
        /// <summary>
        /// Random per instance. SelectProducts mixes it with the visit index, so each visit gets a
        /// different order but the same seed and index always give the same one.
        /// </summary>
        int orderSeed;
        CarMechanicArrivalVehicle vehicle;
        GUIStyle bubbleStyle;
        /// <summary>
        /// Caches the last drawn ring step. -1 forces the first redraw, and -2 marks the paused
        /// look.
        /// </summary>
        int ringStep = -1;
        Texture2D patienceRing;
        Color32[] ringPixels;
        float[] ringAngles, ringCoverage;
        /// <summary>
        /// Shared by all instances and created on first draw, so OnDestroy leaves them alone.
        /// </summary>
        static Texture2D checkBadge, crossBadge;

        void Awake()
        {
            vehicle = GetComponent<CarMechanicArrivalVehicle>();
            orderSeed = Guid.NewGuid().GetHashCode();
        }

        /// <summary>
        /// The random pick always runs first. A dinosaur then replaces it with its own catalog,
        /// even on visit 0. Otherwise visit 0 becomes the fixed tomato and water bottle order, and
        /// visit 1 on the mechanic map forces three items. Served flags, the wrong-item timer and
        /// patience are all cleared afterwards.
        /// </summary>
        internal void ConfigureForVisit(int visitIndex)
        {
            bool fullBossOrder = visitIndex == 1 && WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.CarMechanicMap;
            SelectProducts(visitIndex, orderSeed, out var first, out var second, out var third, fullBossOrder);
            if (vehicle != null && vehicle.IsDinosaur) DinosaurCatalog.SelectProducts(vehicle.DinosaurSpecies, visitIndex, orderSeed, out first, out second, out third);
            else if (visitIndex == 0)
            {
                first = ProductKind.Tomato;
                second = ProductKind.WaterBottle;
                third = ProductKind.None;
            }
            FirstItem = first;
            SecondItem = second;
            ThirdItem = third;
            Payout = PayoutFor(first, second, third);
            HasFirstItem = HasSecondItem = HasThirdItem = false;
            WrongUntil = 0d;
            ResetPatience();
        }

        /// <summary>
        /// Clearing the deadline to 0 is what lets StartPatience set it again.
        /// </summary>
        internal void ResetPatience()
        {
            PatienceEndsAt = FarewellUntil = 0d;
            OutOfPatience = false;
        }

        internal void StartPatience()
        {
            // Sets the deadline at most once per visit, because a nonzero PatienceEndsAt blocks
            // re-entry. It does so only on the authority, only after the vehicle has stopped on
            // arrival, and never for the tutorial customer.
            if (IsTutorialCustomer || !MultiplayerSession.WorldAuthority || Complete || OutOfPatience || PatienceEndsAt > 0d || vehicle == null || !vehicle.IsStoppedOnArrival) return;
            PatienceEndsAt = Clock + VisitPatienceDuration;
        }

        void Update()
        {
            // Runs on the authority each frame while the vehicle is arriving or at the window and
            // the order is still open. It does nothing while the day is closed.
            if (IsTutorialCustomer || !MultiplayerSession.WorldAuthority || (WorldSync.Instance != null && !WorldSync.Instance.Day.IsOpen) || vehicle == null || ((!vehicle.IsArriving && !vehicle.IsAtWindow) || Complete || OutOfPatience)) return;
            StartPatience();
            // Keeps waiting until a deadline exists and has been reached.
            if (PatienceEndsAt <= 0d || Clock < PatienceEndsAt) return;
            // Clearing WrongUntil lets Speech show only the out-of-patience line. That line stays
            // visible to OnGUI for FarewellDuration (3 s) after the deadline.
            OutOfPatience = true;
            WrongUntil = 0d;
            FarewellUntil = Clock + FarewellDuration;
            // The vehicle gets a chance to run a patience action first, and departs directly only
            // if it does not start one.
            if (!vehicle.TryBeginPatienceAction()) vehicle.BeginDeparture();
        }

        /// <summary>
        /// Unlike Receive, this marks every slot holding the kind and does not check authority,
        /// Waiting or payment. ProductKind.None is ignored, so empty slots are never marked.
        /// </summary>
        internal void TakeWithoutPaying(ProductKind kind)
        {
            if (kind == ProductKind.None) return;
            if (kind == FirstItem) HasFirstItem = true;
            if (kind == SecondItem) HasSecondItem = true;
            if (kind == ThirdItem) HasThirdItem = true;
        }

        /// <summary>
        /// The driver must be within 3.5 units and no more than about 49 degrees off the look
        /// direction (a dot product of 0.65). Any non-trigger gameplay hit along the line that is
        /// not part of this vehicle or the given player blocks the interaction.
        /// </summary>
        public bool CanInteract(Vector3 eye, Vector3 look, Transform player)
        {
            if (!Waiting) return false;
            Vector3 toDriver = vehicle.DriverPosition - eye;
            if (toDriver.magnitude > 3.5f || Vector3.Dot(look.normalized, toDriver.normalized) < 0.65f) return false;
            foreach (RaycastHit hit in Physics.RaycastAll(eye, toDriver.normalized, toDriver.magnitude, TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(transform) && (player == null || !hit.transform.IsChildOf(player))) return false;
            return true;
        }

        /// <summary>
        /// A name that maps to no product shows the wrong-item line for 3 seconds. A known kind
        /// fills only the first matching unserved slot, so if a kind sits in two slots, each
        /// hand-over fills one of them, and a kind whose slots are all served counts as wrong.
        /// </summary>
        internal void Receive(string itemName)
        {
            if (!MultiplayerSession.WorldAuthority || !Waiting) return;
            ProductKind kind = ProductEconomy.KindFromDisplayName(itemName);
            if (kind == ProductKind.None)
            {
                WrongUntil = Clock + 3d;
                return;
            }
            if (kind == FirstItem && !HasFirstItem)
                HasFirstItem = true;
            else if (kind == SecondItem && !HasSecondItem)
                HasSecondItem = true;
            else if (kind == ThirdItem && !HasThirdItem)
                HasThirdItem = true;
            else
            {
                WrongUntil = Clock + 3d;
                return;
            }
            // A correct item immediately clears any wrong-item message still showing.
            WrongUntil = 0d;
            if (Complete)
            {
                // Cash appears a quarter unit above the driver. The payment notification fires
                // only if TryAddCash succeeds, but the vehicle departs either way.
                if (WorldSync.Instance != null && WorldSync.Instance.TryAddCash(Payout, vehicle.DriverPosition + Vector3.up * 0.25f))
                    WorldSync.Instance.NotifyCustomerPayment();
                vehicle.BeginDeparture();
            }
        }

        /// <summary>
        /// Overwrites every order field without an authority check. Payout is recomputed from the
        /// items rather than passed in, so it always matches PayoutFor.
        /// </summary>
        internal void Apply(ProductKind first, ProductKind second, ProductKind third, bool hasFirst, bool hasSecond, bool hasThird, double wrongUntil, double patienceEndsAt, double farewellUntil, bool outOfPatience)
        {
            FirstItem = first;
            SecondItem = second;
            ThirdItem = third;
            Payout = PayoutFor(first, second, third);
            HasFirstItem = hasFirst;
            HasSecondItem = hasSecond;
            HasThirdItem = hasThird;
            WrongUntil = wrongUntil;
            PatienceEndsAt = patienceEndsAt;
            FarewellUntil = farewellUntil;
            OutOfPatience = outOfPatience;
        }

        /// <summary>
        /// Lists only unserved slots, each as "1x" plus its label joined by " + ". A complete order
        /// shows "Thank you!" instead. The payout suffix is always appended.
        /// </summary>
        string BuildOrderText()
        {
            var parts = new List<string>(3);
            if (!HasFirstItem) parts.Add("1x " + OrderLabel(FirstItem));
            if (SecondItem != ProductKind.None && !HasSecondItem) parts.Add("1x " + OrderLabel(SecondItem));
            if (ThirdItem != ProductKind.None && !HasThirdItem) parts.Add("1x " + OrderLabel(ThirdItem));
            return $"{(Complete ? "Thank you!" : string.Join(" + ", parts))}  •  pays ${Payout}";
        }

        /// <summary>
        /// Deterministic for a given seed and visitIndex. Random.Next's upper bound is exclusive,
        /// so itemCount is 1 to 3. All three indices are drawn whatever itemCount is, so the draw
        /// sequence stays the same. Indices are kept distinct by drawing from a smaller range and
        /// stepping past taken ones. With 5 products, first 1 and a second draw of 1 give second 2.
        /// A third draw of 1 passes min 1 to become 2, then max 2 to become 3.
        /// </summary>
        public static void SelectProducts(int visitIndex, int seed, out ProductKind first, out ProductKind second, out ProductKind third, bool fullOrder = false)
        {
            var catalog = ProductEconomy.AllProducts;
            var random = new System.Random(seed + visitIndex * 397);
            int itemCount = fullOrder ? 3 : random.Next(1, 4);
            int firstIndex = random.Next(catalog.Count);
            int secondIndex = random.Next(catalog.Count - 1);
            if (secondIndex >= firstIndex) secondIndex++;
            first = catalog[firstIndex].Kind;
            second = itemCount > 1 ? catalog[secondIndex].Kind : ProductKind.None;
            int thirdIndex = random.Next(catalog.Count - 2);
            if (thirdIndex >= Mathf.Min(firstIndex, secondIndex)) thirdIndex++;
            if (thirdIndex >= Mathf.Max(firstIndex, secondIndex)) thirdIndex++;
            third = itemCount == 3 ? catalog[thirdIndex].Kind : ProductKind.None;
        }

        public const int MinimumPayout = 12;
        public const int MaximumPayout = 30;
        /// <summary>
        /// Seconds the out-of-patience line stays visible after the deadline.
        /// </summary>
        const double FarewellDuration = 3d;

        public static int PayoutFor(ProductKind first, ProductKind second = ProductKind.None, ProductKind third = ProductKind.None)
        {
            int items = 1 + (second != ProductKind.None ? 1 : 0) + (third != ProductKind.None ? 1 : 0);
            int retail = ProductEconomy.SellPrice(first) + ProductEconomy.SellPrice(second) + ProductEconomy.SellPrice(third);
            // The bands are: one item pays 12 to 15 over retail 2 to 10, two items pay 15 to 20
            // over retail 4 to 18, and three items pay 20 to 30 over retail 6 to 26.
            int floor = items == 1 ? MinimumPayout : items == 2 ? 15 : 20;
            int maximum = items == 1 ? 15 : items == 2 ? 20 : MaximumPayout;
            float retailCeiling = items == 1 ? 10 : items == 2 ? 18 : 26;
            // Retail price is mapped from items*2 up to retailCeiling onto the floor..maximum band for
            // that item count, and InverseLerp clamps outside it. Example: two items retailing 11
            // give t = (11-4)/(18-4) = 0.5, so the payout is 17.5, which rounds to 18.
            return Mathf.RoundToInt(Mathf.Lerp(floor, maximum, Mathf.InverseLerp(items * 2, retailCeiling, retail)));
        }

        /// <summary>
        /// Roasted chicken is shortened to "chicken", and every label is lowercased for the order
        /// line.
        /// </summary>
        static string OrderLabel(ProductKind kind) => (kind == ProductKind.RoastedChicken ? "chicken" : ProductEconomy.DisplayName(kind)).ToLowerInvariant();

        /// <summary>
        /// Draws only for the vehicle WorldSync treats as the current arrival, at the window,
        /// within 3.5 units of the camera, with a clear line of sight and on screen. The bubble
        /// shows while waiting, after completion, or during the farewell window.
        /// </summary>
        void OnGUI()
        {
            if (MultiplayerSession.InputBlocked || vehicle == null || !vehicle.IsAtWindow || (WorldSync.Instance != null && WorldSync.Instance.Arrival != vehicle)) return;
            bool farewell = OutOfPatience && Clock < FarewellUntil;
            if (!Waiting && !Complete && !farewell) return;
            NetworkPlayer player = NetworkPlayer.Local;
            Camera camera = player != null ? player.ViewCamera : Camera.main;
            if (camera == null || Vector3.Distance(camera.transform.position, vehicle.DriverPosition) > 3.5f) return;
            Vector3 toDriver = vehicle.DriverPosition - camera.transform.position;
            foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position, toDriver.normalized, toDriver.magnitude, TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(transform) && (player == null || !hit.transform.IsChildOf(player.transform))) return;
            Vector3 screen = camera.WorldToScreenPoint(vehicle.DriverPosition);
            // A z of 0 or less means the driver is behind the camera.
            if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height) return;
            bubbleStyle ??= new GUIStyle { font = GUI.skin.font, fontSize = 18, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(14, 14, 10, 10), normal = { background = Texture2D.whiteTexture, textColor = Color.black } };
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            // An identity matrix keeps the positions in raw screen pixels. The caller's matrix and
            // colour are restored at the end.
            GUI.matrix = Matrix4x4.Scale(Vector3.one);
            GUI.color = Color.white;
            float x = screen.x;
            // Screen y counts up from the bottom but GUI y counts down from the top, so it is
            // flipped here. The bubble's tail tip sits 28 px above the driver's point.
            float bottom = Screen.height - screen.y - 28;
            bool wrong = OutOfPatience || Clock < WrongUntil;
            // A 320 by 144 bubble, centred on the driver, ending 8 px above the tail tip.
            var bubble = new Rect(x - 160, bottom - 144 - 8, 320, 144);
            GUI.DrawTexture(bubble, Texture2D.whiteTexture);
            if (wrong) GUI.Label(bubble, Speech, bubbleStyle);
            else
            {
                // The width is split evenly per item, with icons capped at 136. For three items
                // each cell is about 106.7 and each icon about 82.7. For one item the cap gives
                // 136.
                float cell = 320f / ItemCount;
                float iconWidth = Mathf.Min(136f, cell - 24f);
                Rect Slot(int index) => new(bubble.x + cell * (index + 0.5f) - iconWidth / 2f, bubble.y + 8, iconWidth, 128);
                DrawProduct(Slot(0), FirstItem, HasFirstItem);
                if (SecondItem != ProductKind.None) DrawProduct(Slot(1), SecondItem, HasSecondItem);
                if (ThirdItem != ProductKind.None) DrawProduct(Slot(2), ThirdItem, HasThirdItem);
            }
            // Forms the tail triangle from eight one-pixel rows, each 2 px narrower than the last,
            // going from 16 wide down to 2.
            for (int step = 0; step < 8; step++) GUI.DrawTexture(new Rect(x - 8 + step, bottom - 8 + step, 16 - step * 2, 1), Texture2D.whiteTexture);
            bool tutorialReminder = IsTutorialCustomer && !Complete;
            if (tutorialReminder || PatienceEndsAt > 0d)
            {
                // During the farewell the ring is drawn full.
                UpdatePatienceRing(farewell ? 1f : PatienceProgress, tutorialReminder);
                var dial = new Rect(screen.x + 24, Screen.height - screen.y - 22, 44, 44);
                GUI.DrawTexture(dial, patienceRing);
                if (tutorialReminder)
                {
                    // These two bars form a pause symbol over the tutorial dial.
                    GUI.DrawTexture(new Rect(dial.x + 15, dial.y + 14, 5, 16), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(dial.x + 24, dial.y + 14, 5, 16), Texture2D.whiteTexture);
                }
            }
            // The prompt appears only while the order is open, the local player is up and holding
            // an item, and CanInteract passes.
            if (!Complete && player != null && !player.KnockedDown.Value && CanInteract(player.EyePosition, player.LookDirection, player.transform) && player.Pickup.IsHoldingItem) InteractionPrompt.Draw();
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// A missing icon is skipped, but the 32 px badge is still drawn at the slot's top-right
        /// corner.
        /// </summary>
        static void DrawProduct(Rect rect, ProductKind kind, bool served)
        {
            Texture2D icon = ProductEconomy.Icon(kind);
            if (icon != null) GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
            if (checkBadge == null) checkBadge = CreateBadge(true);
            if (crossBadge == null) crossBadge = CreateBadge(false);
            // Compact result: green check when served, red cross until served.
            GUI.DrawTexture(new Rect(rect.xMax - 32, rect.y, 32, 32), served ? checkBadge : crossBadge);
        }

        /// <summary>
        /// Builds a 64 by 64 distance-field badge from two line segments: a check from (12,32) to
        /// (26,18) to (54,48), or a cross along both diagonals. A pixel is full stroke colour
        /// within 4 px of a segment and fades to the dark background by 5 px. Apply with true
        /// releases the CPU-side pixel copy.
        /// </summary>
        static Texture2D CreateBadge(bool served)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = served ? "Served check" : "Unserved cross", filterMode = FilterMode.Bilinear };
            var pixels = new Color[64 * 64];
            var left = served ? new Vector2(12, 32) : new Vector2(16, 16);
            var bend = served ? new Vector2(26, 18) : new Vector2(48, 48);
            var firstEnd = served ? bend : new Vector2(48, 16);
            var secondStart = served ? new Vector2(54, 48) : new Vector2(16, 48);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                var point = new Vector2(x + .5f, y + .5f);
                float distance = Mathf.Min(SegmentDistance(point, left, bend), SegmentDistance(point, firstEnd, secondStart));
                pixels[y * 64 + x] = Color.Lerp(new Color(.06f, .08f, .07f, .95f), served ? new Color(.15f, 1f, .30f) : new Color(1f, .18f, .18f), Mathf.Clamp01(5f - distance));
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Projects the point onto the segment, clamps it to the ends, and returns the distance to
        /// that nearest point.
        /// </summary>
        static float SegmentDistance(Vector2 point, Vector2 start, Vector2 end) => Vector2.Distance(point, start + (end - start) * Mathf.Clamp01(Vector2.Dot(point - start, end - start) / (end - start).sqrMagnitude));

        /// <summary>
        /// On first use this builds a 128 by 128 texture and precomputes each pixel's angle and its
        /// coverage of a ring between radii 45 and 61, with 1 px soft edges. Angles start at +y and
        /// run toward +x, scaled to 0 to 1. Pixels below progress get the bright fill and the rest
        /// stay dark. When paused, the whole ring gets one pale colour.
        /// </summary>
        void UpdatePatienceRing(float progress, bool paused)
        {
            if (patienceRing == null)
            {
                patienceRing = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Customer patience", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                ringPixels = new Color32[128 * 128];
                ringAngles = new float[ringPixels.Length];
                ringCoverage = new float[ringPixels.Length];
                for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                {
                    int index = y * 128 + x;
                    float px = x + 0.5f - 64, py = y + 0.5f - 64, radius = Mathf.Sqrt(px * px + py * py);
                    ringCoverage[index] = Mathf.Clamp01(61 - radius) * Mathf.Clamp01(radius - 45);
                    ringAngles[index] = Mathf.Repeat(Mathf.Atan2(px, py) / (Mathf.PI * 2), 1);
                }
            }
            // Progress is quantised to 720 steps, so pixels are rewritten and uploaded only when
            // the ring visibly changes. -2 never matches a progress step or the initial -1.
            int step = paused ? -2 : Mathf.RoundToInt(progress * 720);
            if (step == ringStep) return;
            ringStep = step;
            for (int index = 0; index < ringPixels.Length; index++)
            {
                bool green = ringAngles[index] < progress;
                ringPixels[index] = new Color32(paused ? (byte)190 : green ? (byte)245 : (byte)38, paused ? (byte)220 : green ? (byte)42 : (byte)20, paused ? (byte)235 : green ? (byte)53 : (byte)24, (byte)(ringCoverage[index] * 255));
            }
            patienceRing.SetPixels32(ringPixels);
            patienceRing.Apply(false);
        }

        /// <summary>
        /// Only the per-instance ring is destroyed. The static badges are shared and are kept.
        /// </summary>
        void OnDestroy() { if (patienceRing != null) Destroy(patienceRing); }
    }
}
