/*
 * Runs the store day on the server and mirrors it to clients through the named message
 * "world.day". On the server, Update opens the day once the session is in game, closes it when the
 * clock passes StartedAt plus the day length, and moves a paid day on after the payment cutscene.
 * PayQuota, EndGame and FinishDay make the other moves. Each change, each second and each new
 * connection sends the full state, and clients overwrite theirs with it. Times come from the
 * network server clock, which can be frozen while exploring.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Devolution.Multiplayer
{
    // The store day and its network-synchronized countdown. `Open` advances 1.6 game minutes
    // per real second: 8:00 AM at the start and 9:00 PM after 262.5 seconds.
    [DefaultExecutionOrder(-200)]
    public sealed class ShopDay : MonoBehaviour
    {
        public enum DayPhase : byte { Waiting, Open, QuotaDue, Paid, Failed }
        public const int OpeningMinute = 480;     // 8:00 AM
        public const int ClosingMinute = 900;     // 9:00 PM
        public const double ClockSpeedMultiplier = 1.6;
        /// <summary>
        /// Day 1 runs 187.5 seconds, which at 1.6 is 300 minutes, so it closes at 780 (1:00 PM)
        /// instead of 900.
        /// </summary>
        public const int FirstDayClosingMinute = 780;
        public const double FirstDayDurationSeconds = 187.5, StandardDurationSeconds = 262.5;
        public const int FirstDayQuota = 50;
        /// <summary>
        /// Length and closing time follow DayNumber, while quota and displayed day follow the
        /// world's map index, and the two are counted separately.
        /// </summary>
        public double DurationSeconds => DayNumber == 1 ? FirstDayDurationSeconds : StandardDurationSeconds;
        public int CurrentClosingMinute => DayNumber == 1 ? FirstDayClosingMinute : ClosingMinute;
        public int DisplayDayNumber => (world != null ? world.CurrentMap : 0) + 1;
        public int DayNumber { get; private set; } = 1;
        /// <summary>
        /// Map 2 needs 70, map 1 needs 60, and any other index needs 50.
        /// </summary>
        public static int QuotaForWorld(int map) => map == 2 ? 70 : map == 1 ? 60 : FirstDayQuota;
        public int Quota => QuotaForWorld(world != null ? world.CurrentMap : 0);
        public bool IsFinalQuota => world != null && world.CurrentMap == 2;
        public DayPhase Phase { get; private set; }
        public double StartedAt { get; private set; }
        public int ClosingCash { get; private set; }
        public double CollectorStartedAt { get; private set; }
        public double DecisionAt { get; private set; }
        public float CollectorElapsed => (float)Math.Max(0, Clock - CollectorStartedAt);
        public float DecisionElapsed => (float)Math.Max(0, Clock - DecisionAt);
        public bool CollectorReady => Phase == DayPhase.QuotaDue && CollectorElapsed >= QuotaCollectorCutscene.ArrivalEnd;
        public bool CanAffordQuota => world.UnlimitedCash || world.SharedCash >= Quota;

        private Unity.Netcode.NetworkManager manager;
        private WorldSync world;
        private bool registered;
        private float nextSync;

        private void Awake()
        {
            manager = GetComponent<Unity.Netcode.NetworkManager>();
            world = GetComponent<WorldSync>();
            manager.OnServerStarted += Register;
            manager.OnClientStarted += Register;
            manager.OnClientConnectedCallback += SendTo;
        }

        /// <summary>
        /// Runs on both server start and client start, so the flag keeps the handler from being
        /// registered twice.
        /// </summary>
        private void Register()
        {
            if (registered) return;
            registered = true;
            manager.CustomMessagingManager.RegisterNamedMessageHandler("world.day", Receive);
        }

        private void Update()
        {
            // Only the listening server advances the day; clients hold whatever Receive last gave
            // them.
            if (!manager.IsServer || !manager.IsListening || MultiplayerSession.Instance == null || !MultiplayerSession.Instance.InGame) return;
            if (Phase == DayPhase.Waiting) OpenDay();
            // While the tutorial is active the day clock does not run.
            if (Phase == DayPhase.Open && world.Tutorial.Active) StartedAt = Clock;
            // A frozen clock never closes the day.
            if (pausedClock < 0 && Phase == DayPhase.Open && !IsOpen) CloseDay();
            if (Phase == DayPhase.Paid && !IsFinalQuota && DecisionElapsed >= QuotaCollectorCutscene.PaymentEnd) StartNextDay();
            if (Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 1f; Broadcast(); }
        }

        private void CloseDay()
        {
            ClosingCash = world.SharedCash;
            Phase = DayPhase.QuotaDue;
            CollectorStartedAt = Clock;
            // Clearing DecisionAt marks that no decision has been made yet for this day.
            DecisionAt = 0;
            world.Button?.CloseShop();
            Broadcast();
        }

        public bool FinishDay()
        {
            var session = MultiplayerSession.Instance;
            if (!manager.IsServer || !manager.IsListening || session == null || !session.IsLocalAdmin
                || session.Busy || pausedClock >= 0 || !IsOpen) return false;
            if (world.Tutorial.Active) world.Tutorial.Finish();
            // Close exactly as if the clock had run out, by rewinding the start one full day.
            StartedAt = Clock - DurationSeconds;
            CloseDay();
            session.SetMenu(false);
            return true;
        }

        private void OpenDay()
        {
            StartedAt = Clock;
            Phase = DayPhase.Open;
            ClosingCash = 0;
            world.Button?.OpenShop();
            Broadcast();
        }

        public bool PayQuota()
        {
            if (!manager.IsServer || !manager.IsListening || !CollectorReady) return false;
            // If the shared cash cannot cover the quota, the phase stays QuotaDue.
            if (!world.TrySpendCash(Quota)) return false;
            Phase = DayPhase.Paid;
            DecisionAt = Clock;
            Broadcast();
            return true;
        }

        public bool EndGame()
        {
            if (!manager.IsServer || !manager.IsListening || !CollectorReady) return false;
            Phase = DayPhase.Failed;
            DecisionAt = Clock;
            Broadcast();
            return true;
        }

        public bool StartNextDay()
        {
            if (!manager.IsServer || !manager.IsListening || IsFinalQuota
                || Phase != DayPhase.Paid || DecisionElapsed < QuotaCollectorCutscene.PaymentEnd) return false;
            // A failed map change leaves the day Paid, and Update tries again on later frames.
            if (world.CurrentMap < 2 && !world.TravelToMap(world.CurrentMap + 1)) return false;
            DayNumber++;
            OpenDay();
            return true;
        }

        private void Broadcast()
        {
            foreach (ulong id in manager.ConnectedClientsIds) SendTo(id);
        }

        private void SendTo(ulong id)
        {
            // The host's own client is skipped because it reads these fields directly.
            if (!manager.IsServer || id == Unity.Netcode.NetworkManager.ServerClientId) return;
            // The seven values take 41 bytes (int 4, byte 1, double 8, int 4, three doubles 24),
            // within the 48 reserved; their order must match the reads in Receive.
            using (var writer = new FastBufferWriter(48, Allocator.Temp))
            {
                writer.WriteValueSafe(DayNumber);
                writer.WriteValueSafe((byte)Phase);
                writer.WriteValueSafe(StartedAt);
                writer.WriteValueSafe(ClosingCash);
                writer.WriteValueSafe(CollectorStartedAt);
                writer.WriteValueSafe(DecisionAt);
                writer.WriteValueSafe(pausedClock);
                manager.CustomMessagingManager.SendNamedMessage("world.day", id, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private void Receive(ulong sender, FastBufferReader reader)
        {
            if (manager.IsServer || sender != Unity.Netcode.NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out int day); reader.ReadValueSafe(out byte phase);
            reader.ReadValueSafe(out double start); reader.ReadValueSafe(out int cash);
            reader.ReadValueSafe(out double due); reader.ReadValueSafe(out double decided);
            reader.ReadValueSafe(out double frozen);
            // A message with a day below 1 or an unknown phase is dropped whole, and the old state
            // stays.
            if (day < 1 || phase > (byte)DayPhase.Failed) return;
            CollectorStartedAt = due; DecisionAt = decided; pausedClock = frozen;
            DayNumber = day; Phase = (DayPhase)phase; StartedAt = start; ClosingCash = cash;
        }

        /// <summary>
        /// Reads zero when not listening.
        /// </summary>
        private double ServerClock => manager != null && manager.IsListening ? manager.ServerTime.Time : 0;
        // While exploring, the clock holds; on return the start shifts so no time appears to have passed.
        private double pausedClock = -1;
        private double Clock => pausedClock >= 0 ? pausedClock : ServerClock;
        public double ElapsedSeconds => Math.Max(0, Clock - StartedAt);
        public bool ShowDayEnd => Phase >= DayPhase.QuotaDue;
        public bool IsOpen => Phase == DayPhase.Open && Clock < StartedAt + DurationSeconds;

        /// <summary>
        /// When open, shows the opening time plus the elapsed seconds times 1.6, floored and capped
        /// at the day length: 100 seconds gives 480 + 160 = 640, or 10:40 AM.
        /// </summary>
        public int MinuteOfDay => Phase == DayPhase.Waiting ? OpeningMinute
            : Phase == DayPhase.Open ? OpeningMinute + (int)Math.Floor(Math.Clamp(ElapsedSeconds, 0, DurationSeconds) * ClockSpeedMultiplier)
            : CurrentClosingMinute;
        public string ClockText => FormatTime(MinuteOfDay);

        /// <summary>
        /// The hour maps to 1 to 12 through (h + 11) % 12 + 1: 780 gives "01:00 PM", 0 gives "12:00
        /// AM" and 720 gives "12:00 PM".
        /// </summary>
        public static string FormatTime(int minute) =>
            $"{(minute / 60 + 11) % 12 + 1:00}:{minute % 60:00} {(minute < 720 ? "AM" : "PM")}";

        internal void SetExploring(bool exploring)
        {
            if (exploring && pausedClock < 0) pausedClock = ServerClock;
            else if (!exploring && pausedClock >= 0)
            {
                // Shifts the start by the paused span: frozen at 100 and resumed at 130 moves
                // StartedAt 30 seconds later. Repeating the same flag does nothing.
                StartedAt += ServerClock - pausedClock;
                pausedClock = -1;
            }
        }

        private void OnDestroy()
        {
            if (manager == null) return;
            manager.OnServerStarted -= Register;
            manager.OnClientStarted -= Register;
            manager.OnClientConnectedCallback -= SendTo;
            // Unregisters only if this component registered the handler.
            if (registered && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler("world.day");
        }
    }
}
