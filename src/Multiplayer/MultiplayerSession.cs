/*
 * Turns the scene named SampleScene into a host-or-join multiplayer game. Once per load, it hides
 * the scene's own first-person controller, records that controller's pose as the spawn origin, and
 * builds a menu camera, a UnityTransport, a NetworkManager and a WorldSync on one new object. The
 * title screen calls StartOnline, which signs in to Unity Services, creates or joins a relay
 * session, waits for the local NetworkPlayer and then enters the game. Every way out of a game
 * ends in CloseAndReload, which tears everything down and reloads the scene. The static nextStatus
 * carries the exit message across that reload. OnGUI draws, in priority order, an account notice,
 * the title screen, the in-game HUD or the session menu.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Devolution.Player;

namespace Devolution.Multiplayer
{
    /// <summary>
    /// The negative order makes this component's callbacks run before those of scripts left at the
    /// default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class MultiplayerSession : MonoBehaviour
    {
        /// <summary>
        /// Used by connection approval, the relay session size, the roster layout and the help
        /// text, so changing it changes all of them together.
        /// </summary>
        public const int MaxPlayers = 5;
        /// <summary>
        /// Static so it outlives the Destroy and scene reload in CloseAndReload. That method writes
        /// the exit message here, and the next Bootstrap copies it into Status and clears it.
        /// </summary>
        static string nextStatus = "";
        /// <summary>
        /// Filled by FetchAccountNotices. While it is non-empty, OnGUI shows only the full-screen
        /// notice and InputBlocked is true.
        /// </summary>
        static string accountNotice = "";
        /// <summary>
        /// The notification date that gets written to PlayerPrefs when the player presses Continue,
        /// so the same notices are not fetched again.
        /// </summary>
        static string accountNoticeDate = "";
        static readonly Color Accent = new(.78f,.78f,.78f), BodyText = new(.84f,.84f,.84f), SecondaryButton = new(.28f,.28f,.28f);
        public static MultiplayerSession Instance { get; private set; }
        /// <summary>
        /// With no Instance, this is false. Because &amp;&amp; binds tighter than ||, the null
        /// check on World only guards the ShowDayEnd test. The other conditions are read directly.
        /// </summary>
        public static bool InputBlocked => Instance != null && (!Instance.InGame || Instance.MenuOpen || Instance.Busy || Instance.World != null && Instance.World.Day.ShowDayEnd || accountNotice.Length > 0);
        /// <summary>
        /// True when no session object exists, or when the manager is listening as a server. A
        /// client, or a manager that has not started, gets false.
        /// </summary>
        public static bool WorldAuthority => Instance == null || (Instance.Manager != null && Instance.Manager.IsServer && Instance.Manager.IsListening);
        public NetworkManager Manager { get; private set; }
        public WorldSync World { get; private set; }
        public bool MenuOpen { get; private set; } = true;
        public bool InGame { get; private set; }
        public bool Busy { get; private set; }
        public bool Online { get; private set; }
        public string JoinCode { get; private set; } = "";
        public string Status { get; private set; } = "";
        public bool AdminModeSelected { get; set; }
        /// <summary>
        /// Only the in-game host whose world has UnlimitedCash counts as admin. This hides Help and
        /// Settings and moves the Leave button up.
        /// </summary>
        public bool IsLocalAdmin => InGame && Manager.IsHost && World.UnlimitedCash;
        /// <summary>
        /// This is the pose captured from the scene's controller in Bootstrap. It is also the
        /// origin of the SpawnAt grid.
        /// </summary>
        public Vector3 StoreSpawnPosition => spawnPosition;
        public Quaternion StoreSpawnRotation => spawnRotation;
        /// <summary>
        /// Bound to the title-screen name field. It is cleaned and persisted by SaveName when a
        /// connection starts.
        /// </summary>
        public string PlayerName = "Player";
        /// <summary>
        /// Raw join-code text typed on the title screen. StartOnline normalizes it before use.
        /// </summary>
        public string CodeInput = "";
        /// <summary>
        /// Non-null from a successful create or join until CloseAndReload deletes or leaves the
        /// session and clears it.
        /// </summary>
        ISession session;
        Camera menuCamera;
        UnityTransport transport;
        Vector3 spawnPosition;
        Quaternion spawnRotation;
        /// <summary>
        /// leaving makes CloseAndReload run at most once and silences the disconnect and session
        /// callbacks. cancelling is set by the Cancel button or the 45-second timeout, and
        /// StartOnline checks it between its awaits.
        /// </summary>
        bool leaving, cancelling;
        /// <summary>
        /// connectionStarted marks the start of a connection attempt, measured in unscaled time,
        /// for the timeout in Update. noticeUntil is when the transient notice stops showing.
        /// </summary>
        float connectionStarted, noticeUntil;
        /// <summary>
        /// connectionFailure holds the host's disconnect reason captured while joining. StartOnline
        /// prefers it over FriendlyError when reporting the failure.
        /// </summary>
        string notice = "", connectionFailure = "";
        Vector2 noticeScroll;
        GUIStyle title, subtitle, body, small, field, button, codeStyle, cashStyle, crewName;
        Texture2D crewPortrait;
        enum SessionPage { Session, Help, Settings }
        SessionPage sessionPage;
        int helpTopic;
        Vector2 helpScroll;
        GUIStyle helpTitle, helpHeading, helpBody, helpTab, helpScrollTrack, helpScrollThumb;
        Texture2D helpButtonOutline, helpButtonHover, helpButtonPressed;
        GUIStyle sessionHeading, sessionCode, sessionName, sessionMeta, sessionButton, sessionSmallButton;
        /// <summary>
        /// Until this unscaled time, the copy button reads "Copied!". It is set three seconds ahead
        /// on each copy.
        /// </summary>
        float codeCopiedUntil;
        enum TitlePage { Home, Host, Join, Settings }
        TitlePage titlePage;
        /// <summary>
        /// Set whenever the menu or page changes. The next title or session draw then drops
        /// keyboard focus, so a text field or button does not stay focused across screens.
        /// </summary>
        bool clearTitleFocus;
        CarMechanic.HighwayTraffic titleTraffic;
        GUIStyle wordmark, credit, titleButton, formButton, titleLabel, titleField, titleStatus, volumeTrack, volumeThumb;
        Texture2D outlineTexture, hoverTexture, pressedTexture, titleShade, volumeTrackTexture, volumeThumbTexture;
        /// <summary>
        /// The tab names line up by index with HelpEntries.
        /// </summary>
        static readonly string[] HelpTopics = { "Controls", "Shop & money", "Survival", "Multiplayer" };
        /// <summary>
        /// Each inner array alternates a heading and its body text. DrawHelp and HelpEntryHeight
        /// read the items two at a time, so every array needs an even length.
        /// </summary>
        static readonly string[][] HelpEntries = {
            new[] {
                "WASD","Move.", "Mouse","Look and aim.", "Shift","Run.", "Ctrl / C","Crouch.",
                "E - Interact","Pick up, buy, stock, serve, or use roulette.",
                "1-6 / Mouse wheel","Select an inventory slot.", "Q - Drop","Drop the selected item.",
                "Left click","Shoot, or punch with empty hands.", "F - Punch","Punch (requires an empty slot).",
                "B - Dance","Press again, move, or crouch to stop.", "Esc - Menu","The world keeps moving while it is open.",
            },
            new[] {
                "Your goal","Run the shop with your crew. Sell customers what they ask for, restock, and keep enough money to pay the quota at the end of the day. A quota is the amount you owe.",
                "Serve an order","Read the customer's request. Find the matching product, look at it and press E to pick it up. Select its inventory slot, stand near the customer, look at them and press E to hand it over. Repeat for the rest of the order.",
                "Restock the shop","Go to the warehouse. Look at a product and check the displayed price before pressing E to buy it. Buying spends your crew's money. Carry it back, select it, look at a store shelf and press E to stock it.",
                "Inventory and shelves","You can carry six items. If your inventory is full, put something on a shelf or drop it with Q. A full shelf cannot take more items. Get closer and aim at the item or shelf if no prompt appears.",
                "Money and the clock","The green money counter is the whole crew's shared wallet. Purchases and quota payments spend it; sales add to it. The day counter shows your progress. Day one runs from 8 AM to 1 PM and lasts 3 minutes 7.5 seconds in real time. Later days run from 8 AM to 3 PM and last 4 minutes 22.5 seconds in real time. The clock advances at the same rate every day; tutorial time does not count.",
                "Closing time","The collector arrives when the day ends. The host chooses whether to pay using shared cash. Keep enough money for the amount shown. Paying lets the crew progress through the worlds; the final day leads to the ending.",
            },
            new[] {
                "Watch the road","Moving vehicles can hit you and knock you down. Check both directions before crossing. When you are down, wait for the recovery before moving again.",
                "Customers can lose patience","Bring the requested products promptly. Watch the customer's request and patience display. Later worlds bring different customers and threats, including thieves and attacking creatures.",
                "Health and weapons","Getting shot or attacked can hurt or knock you down. Aim with the mouse and fire with the left mouse button when a gun is selected. Shots can hurt teammates too. F punches nearby players and needs an empty slot.",
                "Roulette is optional","At the table, hold an item, look at the green tray and press E to stake it. Look at a color option and press E to start the spin. You can pick items back up before a spin starts; they are locked during the spin.",
                "What a roulette spin costs","The items on the tray are used up when the spin settles, whether you win or lose. A winning color pays cash into the shared wallet. Losing pays nothing. Save the stock and money you need for customers and the quota.",
            },
            new[] {
                "Host and crew",$"The host starts the game and keeps the session running. Up to {MaxPlayers} players can play together. Everyone shares the shop, money, customers and day progress; each player has their own inventory.",
                "Invite a friend","Open the escape menu and return to the session page. Click Copy code and send that code to your friend. They choose Join game on the title screen and enter it. Both players need the same game version.",
                "Read the session page","Join code is your invitation code. Your crew lists connected players and marks the host and you. Open spot means another friend can join. Local test sessions do not have an online invitation code.",
                "Help and Settings","Help explains the controls and game. Settings changes your own volume, mouse sensitivity and display. A lower sensitivity makes the camera turn more slowly; a higher one turns it faster.",
                "Back to game","Closes the menu and gives control back to your character. Opening any menu does not pause the world, so find a safe place before reading or changing settings.",
                "Leave or end a game","Leave game disconnects you. If you are the host, End game for everyone closes the session for the entire crew. At closing time, the host also makes the quota decision.",
            },
        };
        /// <summary>
        /// The order matters. Indexes 0 to 2 map to TitlePage values 1 to 3 (Host, Join, Settings),
        /// and index 3 quits.
        /// </summary>
        static readonly string[] TitleActions = { "Host game", "Join game", "Settings", "Quit" };

        /// <summary>
        /// Runs before any scene loads in play mode. It clears Instance and nextStatus, so no
        /// object or message from an earlier play session is seen as current.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; nextStatus = ""; }

        /// <summary>
        /// Removing the handler before adding it keeps a repeated call from subscribing SceneLoaded
        /// twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            Bootstrap();
        }

        /// <summary>
        /// Each scene load, including the reload done by CloseAndReload, tries Bootstrap again.
        /// That is how a fresh session object appears after leaving a game.
        /// </summary>
        static void SceneLoaded(Scene scene, LoadSceneMode mode) { Bootstrap(); }

        static void Bootstrap()
        {
            // The first check allows one session object at a time. The second limits it to the one
            // scene by name.
            if (Instance != null || SceneManager.GetActiveScene().name != "SampleScene") return;
            // The scene's own controller is the one without a NetworkPlayer. Spawned network
            // players carry that component and are skipped.
            var local = UnityEngine.Object.FindObjectsByType<DevolutionFirstPersonController>()
                .FirstOrDefault(p => p.GetComponent<NetworkPlayer>() == null);
            if (local == null) return;
            // The player prefab must be in Resources. Without it, the scene stays in its offline
            // state and an error is logged.
            var prefab = Resources.Load<GameObject>("Multiplayer/NetworkPlayer");
            if (prefab == null)
            {
                Debug.LogError("Multiplayer player prefab missing. Run Tools/Devolution/Multiplayer/Prepare Multiplayer.");
                return;
            }
            // Everything Bootstrap creates hangs off this object, so destroying it in
            // CloseAndReload removes the camera, transport, manager and WorldSync together.
            var go = new GameObject("Devolution Multiplayer");
            var session = go.AddComponent<MultiplayerSession>();
            session.spawnPosition = local.transform.position;
            session.spawnRotation = local.transform.rotation;
            // Passing true also finds a camera on an inactive child.
            var source = local.GetComponentInChildren<Camera>(true);
            var cloneObject = new GameObject("Menu Camera");
            cloneObject.transform.SetParent(go.transform);
            session.menuCamera = cloneObject.AddComponent<Camera>();
            // CopyFrom copies the Camera settings but not the URP additional camera data, so the
            // post-processing, volume mask, shadow and antialiasing fields are copied by hand
            // below.
            session.menuCamera.CopyFrom(source);
            var sourceData = source.GetUniversalAdditionalCameraData();
            var cloneData = session.menuCamera.GetUniversalAdditionalCameraData();
            cloneData.renderPostProcessing = sourceData.renderPostProcessing;
            cloneData.volumeLayerMask = sourceData.volumeLayerMask;
            cloneData.renderShadows = sourceData.renderShadows;
            cloneData.antialiasing = sourceData.antialiasing;
            session.menuCamera.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            session.menuCamera.enabled = true;
            // The scene's controller is turned off, so the menu camera is the only view until
            // EnterGame switches to the networked player.
            local.gameObject.SetActive(false);
            session.transport = go.AddComponent<UnityTransport>();
            session.Manager = go.AddComponent<NetworkManager>();
            // Scene management is off, so each peer loads the scene itself. Connection approval is
            // on, so Approve sees every join request. ForceSamePrefabs requires matching prefab
            // lists on both sides.
            session.Manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = session.transport,
                PlayerPrefab = prefab,
                TickRate = 30,
                EnableSceneManagement = false,
                ConnectionApproval = true,
                ProtocolVersion = 1,
                ClientConnectionBufferTimeout = 15,
                ForceSamePrefabs = true,
            };
            // The prefab is registered explicitly, since it is loaded at runtime rather than
            // listed in a prefab list asset.
            session.Manager.AddNetworkPrefab(prefab);
            session.World = go.AddComponent<WorldSync>();
            // Must run after menuCamera is assigned, because it sets that camera's lens values.
            session.InitializeTitleScreen();
            // Each peer sends its WorldSync content signature as connection data. Approve on the
            // host compares it byte-for-byte after UTF-8 decoding.
            session.Manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(session.World.ContentSignature);
            session.Manager.ConnectionApprovalCallback = session.Approve;
            session.Manager.OnClientDisconnectCallback += session.Disconnected;
            session.Manager.OnTransportFailure += session.TransportFailed;
            // Shows the message left by the previous CloseAndReload, for example "You left the
            // game.", on the new title screen.
            session.Status = nextStatus;
            nextStatus = "";
            session.PlayerName = PlayerPrefs.GetString("multiplayer.name", "Player");
            // Lets the game keep running and stay connected while the window is unfocused. The cap
            // holds rendering to 60 frames per second.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            // MenuOpen already starts as true, so this mainly applies the cursor state from
            // InputBlocked.
            session.SetMenu(true);
        }

        void Awake() { Instance = this; }

        /// <summary>
        /// Answers each join request at once; Pending is false, so the response is used as
        /// returned.
        /// </summary>
        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            string signature = Encoding.UTF8.GetString(request.Payload);
            // Approval needs a matching content signature and fewer than MaxPlayers clients
            // already connected.
            response.Approved = signature == World.ContentSignature
                && Manager.ConnectedClientsIds.Count < MaxPlayers;
            // The reason is picked by signature first. A mismatched build joining a full game is
            // therefore told about versions, not about the game being full.
            response.Reason = signature != World.ContentSignature
                ? "Different game versions. All players need the same build."
                : $"This game is full ({MaxPlayers} players).";
            response.CreatePlayerObject = response.Approved;
            if (!response.Approved)
                Debug.LogWarning("Multiplayer join rejected: " + response.Reason + " Host content=" + World.ContentSignature + "; guest content=" + signature + ".");
            // Picks the first spawn slot with no player within 1.2 m of it. If all five slots are
            // taken, the loop stops at 5 and the Min clamps to slot 4, so the newcomer shares that
            // spot.
            int slot = 0;
            while (slot < MaxPlayers && NetworkPlayer.Players.Values.Any(p => Vector3.Distance(p.transform.position, SpawnAt(slot)) < 1.2f)) slot++;
            response.Position = SpawnAt(Mathf.Min(slot, MaxPlayers - 1));
            response.Rotation = spawnRotation;
            response.Pending = false;
        }

        /// <summary>
        /// Lays slots out two per row, 1.6 m apart, stepping back 1.6 m per row in the spawn
        /// rotation's frame. For example, slot 3 gives (1.6, 0, -1.6) and slot 4 gives (0, 0, -3.2)
        /// before rotation.
        /// </summary>
        Vector3 SpawnAt(int slot)
        {
            return spawnPosition + spawnRotation * new Vector3(slot % 2 * 1.6f, 0f, -(slot / 2) * 1.6f);
        }

        /// <summary>
        /// Keeps only letters, digits, spaces, underscores and hyphens, takes the first 16 of
        /// those, then trims. Null, empty or all-space input becomes "Player". For example, "
        /// Ann!!" keeps "  Ann" and returns "Ann".
        /// </summary>
        public static string CleanName(string value)
        {
            string cleaned = new((value ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-').Take(16).ToArray());
            return string.IsNullOrWhiteSpace(cleaned) ? "Player" : cleaned.Trim();
        }

        /// <summary>
        /// The cleaned name is written back to the field, so the title screen shows what will
        /// actually be used.
        /// </summary>
        void SaveName()
        {
            PlayerName = CleanName(PlayerName);
            PlayerPrefs.SetString("multiplayer.name", PlayerName);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns without effect while busy, in game or leaving, so repeated button clicks cannot
        /// start a second attempt.
        /// </summary>
        public async Task StartOnline(bool host)
        {
            if (Busy || InGame || leaving) return;
            // Drops every non-alphanumeric character and uppercases the rest. For example, "ab-c
            // d" becomes "ABCD", which passes the 4 to 12 length check for joining.
            CodeInput = new string(CodeInput.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (!host && (CodeInput.Length < 4 || CodeInput.Length > 12))
            {
                Status = "Enter the join code your host shared.";
                return;
            }
            // Without a linked cloud project id, Unity Services can't be used, so the attempt
            // stops before any state changes.
            if (string.IsNullOrEmpty(Application.cloudProjectId))
            {
                Status = "Online play needs a linked Unity Cloud project. Open Project Settings → Services in Unity.";
                return;
            }
            // Admin mode is only passed on when hosting. A joining player always configures it as
            // off.
            World.ConfigureAdminMode(host && AdminModeSelected);
            // The start time feeds the 45-second timeout in Update. connectionFailure is cleared
            // so a reason from an earlier attempt can't leak into this one.
            Busy = true; Online = true; cancelling = false; connectionStarted = Time.unscaledTime; connectionFailure = ""; SaveName();
            Status = host ? "Creating your private game…" : "Joining your friend’s game…";
            try
            {
                // Service initialization and anonymous sign-in are skipped when already done, so a
                // second attempt in the same run reuses them.
                if (UnityServices.State != ServicesInitializationState.Initialized) await UnityServices.InitializeAsync();
                if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
                await FetchAccountNotices();
                // If cancelled during sign-in, no session is created, and the check below sends
                // the cancel message. There is no StartHost or StartClient call here; the relay
                // network option hands starting the network to the session, and WaitForPlayer
                // polls for the result.
                if (!cancelling)
                    session = host
                        ? await MultiplayerService.Instance.CreateSessionAsync(new SessionOptions
                        {
                            MaxPlayers = MaxPlayers, IsPrivate = true, Name = PlayerName + "’s game"
                        }.WithRelayNetwork())
                        : await MultiplayerService.Instance.JoinSessionByCodeAsync(CodeInput);
                // Cancel can arrive while creating or joining. Checking here tears the new session
                // down instead of entering the game.
                if (cancelling) { await CloseAndReload("Connection cancelled."); return; }
                JoinCode = session.Code;
                // These handlers are attached only after a session exists. CloseAndReload detaches
                // them before it deletes or leaves.
                session.Deleted += SessionEnded;
                session.RemovedFromSession += SessionEnded;
                session.SessionHostChanged += HostChanged;
                // A TimeoutException from here lands in the catch block.
                await WaitForPlayer();
                if (cancelling) { await CloseAndReload("Connection cancelled."); return; }
                EnterGame();
            }
            catch (Exception error)
            {
                Debug.LogWarning("Multiplayer connection failed: " + error.Message);
                // Message priority: cancelled, then the host's disconnect reason captured by
                // Disconnected, then FriendlyError. For example, a plain 20-second timeout with no
                // reason yields the generic "Couldn't connect" text.
                await CloseAndReload(cancelling ? "Connection cancelled." : !string.IsNullOrWhiteSpace(connectionFailure) ? connectionFailure : FriendlyError(error));
            }
            finally { Busy = false; }
        }

        /// <summary>
        /// Fetches notices only when the account's latest notification date differs from the one
        /// stored when the player last pressed Continue. A failed fetch is logged and the
        /// connection goes on.
        /// </summary>
        static async Task FetchAccountNotices()
        {
            string latest = AuthenticationService.Instance.LastNotificationDate;
            if (string.IsNullOrEmpty(latest) || latest == PlayerPrefs.GetString("multiplayer.notices.read", "")) return;
            try
            {
                var notices = await AuthenticationService.Instance.GetNotificationsAsync();
                // All notices are shown as one text block, each with its case id, separated by
                // blank lines.
                accountNotice = string.Join("\n\n", notices.Select(n => n.Message + "\nCase: " + n.CaseId));
                accountNoticeDate = latest;
            }
            catch (Exception error) { Debug.LogWarning("Could not retrieve account notifications: " + error.Message); }
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 real seconds until the local NetworkPlayer exists. It
        /// also stops early if this object is destroyed or the attempt is cancelled.
        /// </summary>
        async Task WaitForPlayer()
        {
            float until = Time.realtimeSinceStartup + 20f;
            while (this != null && !cancelling && NetworkPlayer.Local == null && Time.realtimeSinceStartup < until)
                await Task.Delay(100);
            // Only a timeout throws. Cancelling returns quietly so StartOnline can report the
            // cancel itself.
            if (!cancelling && NetworkPlayer.Local == null)
                throw new TimeoutException("Could not connect to the host.");
        }

        /// <summary>
        /// Only acts when not Online. Online connections enter through StartOnline after
        /// WaitForPlayer, so the two routes do not both call EnterGame.
        /// </summary>
        public void PlayerReady()
        {
            if (!Online) EnterGame();
        }

        /// <summary>
        /// Requires NetworkPlayer.Local to be set. InGame is set before SetMenu, so the session
        /// menu, not the title screen, is what shows first.
        /// </summary>
        void EnterGame()
        {
            Busy = false;
            Status = "";
            InGame = true;
            SetMenu(true);
            NetworkPlayer.Local.EnableLocalView();
            if (menuCamera != null) menuCamera.enabled = false;
        }

        void Update()
        {
            if (leaving) return;
            // Esc is ignored on the title screen and while busy. In game, from Help or Settings it
            // goes back to the session page first; otherwise it toggles the menu.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && InGame && !Busy)
            {
                if (MenuOpen && sessionPage != SessionPage.Session) NavigateSession(SessionPage.Session);
                else SetMenu(!MenuOpen);
            }
            // After 45 seconds, online attempts are only flagged and shut down, and StartOnline's
            // own awaits then clean up. Attempts that are not Online have no such loop, so they
            // close directly.
            if (Busy && Time.unscaledTime - connectionStarted > 45f && !cancelling)
            {
                cancelling = true;
                Status = "Connection timed out. Cleaning up…";
                if (Manager.IsListening) Manager.Shutdown();
                if (!Online) _ = CloseAndReload("Could not reach the host. Check the address and try again.");
            }
            // Reapplied every frame so cursor lock follows InputBlocked, including state changed
            // elsewhere such as the day-end screen.
            Cursor.lockState = InputBlocked ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = InputBlocked;
        }

        /// <summary>
        /// Closing the menu, or any call before the game starts, resets the session menu to its
        /// main page.
        /// </summary>
        public void SetMenu(bool open)
        {
            if (open != MenuOpen) clearTitleFocus = true;
            if (!open || !InGame) NavigateSession(SessionPage.Session);
            MenuOpen = open;
            // The cursor is updated at once rather than waiting for the next Update, so the click
            // that closed the menu doesn't leave the cursor free for a frame.
            Cursor.lockState = InputBlocked ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = InputBlocked;
        }

        /// <summary>
        /// The notice shows for four seconds of unscaled time, on the HUD or in the session menu
        /// footer.
        /// </summary>
        public void ShowNotice(string message) { notice = message; noticeUntil = Time.unscaledTime + 4f; }

        /// <summary>
        /// Ignored while busy, because failures during connecting are reported by StartOnline, and
        /// ignored while already leaving.
        /// </summary>
        void SessionEnded()
        {
            if (!leaving && !Busy) _ = CloseAndReload("The host ended the game. You can host or join another game.");
        }

        /// <summary>
        /// Any host change is treated as the game ending. No host migration is tried.
        /// </summary>
        void HostChanged(string id) { SessionEnded(); }

        void TransportFailed()
        {
            if (!leaving) _ = CloseAndReload("The connection failed. Check your internet connection and try again.");
        }

        /// <summary>
        /// On the host, another client leaving only shows a notice. Only the local peer's own
        /// disconnect ends the game.
        /// </summary>
        void Disconnected(ulong id)
        {
            if (leaving) return;
            if (Manager.IsServer && id != Manager.LocalClientId)
            {
                ShowNotice("A player left the game.");
                return;
            }
            string reason = Manager.DisconnectReason;
            // While an online join is still running, the reason is only stored. StartOnline's
            // catch shows it after WaitForPlayer fails.
            if (Busy && Online)
            {
                connectionFailure = reason;
                if (!string.IsNullOrWhiteSpace(reason))
                    Debug.LogWarning("Multiplayer join disconnected: " + reason);
                return;
            }
            _ = CloseAndReload(string.IsNullOrWhiteSpace(reason)
                ? "Disconnected from the host. You can join again with the same code if the game is still running."
                : reason);
        }

        /// <summary>
        /// The message differs by role. CloseAndReload deletes the session for a host and leaves it
        /// for a client.
        /// </summary>
        public Task Leave() { return CloseAndReload(Manager.IsHost ? "Your game has ended." : "You left the game."); }

        async Task CloseAndReload(string message)
        {
            // Only the first call runs. Later failure callbacks during teardown return here or see
            // leaving set.
            if (leaving) return;
            leaving = true; Busy = true; SetMenu(true);
            Status = "Leaving game…";
            if (session != null)
            {
                // Handlers are detached before the session is deleted or left, so the resulting
                // Deleted or RemovedFromSession event does not call back in.
                session.Deleted -= SessionEnded;
                session.RemovedFromSession -= SessionEnded;
                session.SessionHostChanged -= HostChanged;
                try
                {
                    var cleanup = session.IsHost ? session.AsHost().DeleteAsync() : session.LeaveAsync();
                    // The cleanup call gets five seconds at most. A slow or failed service call
                    // doesn't stop the reload; a fault is only logged.
                    await Task.WhenAny(cleanup, Task.Delay(5000));
                    if (cleanup.IsFaulted) Debug.LogWarning("Session cleanup: " + cleanup.Exception?.GetBaseException().Message);
                }
                catch (Exception error) { Debug.LogWarning("Session cleanup: " + error.Message); }
                session = null;
            }
            if (Manager != null)
            {
                // Shuts down netcode and yields until the shutdown completes, so the reloaded
                // scene doesn't meet a manager that is still shutting down.
                Manager.Shutdown();
                while (Manager != null && Manager.ShutdownInProgress) await Task.Yield();
            }
            // If the object was destroyed or play mode ended during the awaits, nothing else is
            // touched.
            if (this == null || !Application.isPlaying) return;
            nextStatus = message;
            string scene = SceneManager.GetActiveScene().name;
            // Instance is cleared before Destroy, so the Bootstrap run by the reload's sceneLoaded
            // event can create a new session object.
            Instance = null;
            Destroy(gameObject);
            await Task.Yield();
            SceneManager.LoadSceneAsync(scene);
        }

        /// <summary>
        /// Matches keywords in the lowercased full exception text, type name included, and the
        /// first match wins. For example, anything mentioning "full" reports a full game even if it
        /// also mentions a version.
        /// </summary>
        static string FriendlyError(Exception e)
        {
            string text = e.ToString().ToLowerInvariant();
            if (text.Contains("full")) return $"That game is full. A maximum of {MaxPlayers} players can join.";
            if (text.Contains("notfound") || text.Contains("not found") || text.Contains("invalidjoincode")) return "That code wasn’t found. Check it with your host, or ask them to start a new game.";
            if (text.Contains("forbidden") || text.Contains("disabled") || text.Contains("not enabled")) return "Online services aren’t available for this project yet. Check Relay and Lobby in the Unity Dashboard.";
            if (text.Contains("version") || text.Contains("config")) return "All players need the same game build. Update and try again.";
            return "Couldn’t connect. Check your internet and join code, then try again.";
        }

        /// <summary>
        /// Only textures built with new Texture2D need Destroy. The GUIStyle objects are left to
        /// the garbage collector.
        /// </summary>
        void OnDestroy() { DisposeHelpStyles(); DisposeTitleScreen(); if (Instance == this) Instance = null; }

        /// <summary>
        /// Built lazily inside OnGUI, because GUI.skin can only be read during OnGUI. The null
        /// check on title stands for the whole set.
        /// </summary>
        void EnsureStyles()
        {
            if (title != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 38, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            subtitle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = Accent } };
            body = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, normal = { textColor = BodyText } };
            small = new GUIStyle(body) { fontSize = 12 };
            field = new GUIStyle(GUI.skin.textField) { fontSize = 19, padding = new RectOffset(12, 12, 10, 10) };
            button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold, padding = new RectOffset(12, 12, 10, 10) };
            MakeFlat(field, Color.black);
            MakeFlat(button, Color.white);
            codeStyle = new GUIStyle(title) { fontSize = 28, alignment = TextAnchor.MiddleLeft };
            cashStyle = new GUIStyle
            {
                font = GUI.skin.font, fontSize = 30, alignment = TextAnchor.LowerRight,
                padding = new RectOffset(20, 20, 20, 20), normal = { textColor = new Color(.2f, .85f, .3f) }
            };
        }

        /// <summary>
        /// Every state uses the plain white texture, so GUI.backgroundColor alone decides the
        /// color. contentColor then tints the fixed text color.
        /// </summary>
        static void MakeFlat(GUIStyle style, Color textColor)
        {
            style.border = new RectOffset();
            style.normal.background = style.hover.background = style.active.background = style.focused.background = Texture2D.whiteTexture;
            style.onNormal.background = style.onHover.background = style.onActive.background = style.onFocused.background = Texture2D.whiteTexture;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = textColor;
            style.onNormal.textColor = style.onHover.textColor = style.onActive.textColor = style.onFocused.textColor = textColor;
        }

        /// <summary>
        /// GUI.color tints the white texture to the wanted color, and the old color is restored so
        /// later controls are not tinted.
        /// </summary>
        static void Fill(Rect rect, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Primary buttons draw white with black text; others draw grey with white text. Both
        /// colors are restored afterwards.
        /// </summary>
        bool ActionButton(Rect rect, string text, bool primary = false)
        {
            var oldBackground = GUI.backgroundColor;
            var oldText = GUI.contentColor;
            GUI.backgroundColor = primary ? Color.white : SecondaryButton;
            GUI.contentColor = primary ? Color.black : Color.white;
            bool pressed = GUI.Button(rect, text, button);
            GUI.backgroundColor = oldBackground;
            GUI.contentColor = oldText;
            return pressed;
        }

        /// <summary>
        /// Draws one card per player, ordered by client id, along the top of the HUD.
        /// </summary>
        void DrawCrew(float width)
        {
            if (crewPortrait == null) crewPortrait = Resources.Load<Texture2D>("Multiplayer/PlayerPortrait");
            if (crewName == null) crewName = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            // Cards shrink to fit MaxPlayers across the screen. For example, with a width of 1000,
            // (1000 - 72) / 5 = 185.6, which is under the 230 cap.
            float cardWidth = Mathf.Min(230f, (width - 40f - 32f) / MaxPlayers);
            int slot = 0;
            foreach (var player in NetworkPlayer.Players.Values.OrderBy(p => p.OwnerClientId))
            {
                var card = new Rect(20f + (slot++) * (cardWidth + 8f), 20f, cardWidth, 64f);
                Fill(card, new Color(.08f, .08f, .08f, .9f));
                var image = new Rect(card.x + 6, card.y + 6, 52, 52);
                // A player's live portrait is used once it has rendered a frame. Until then the
                // shared Resources picture is shown.
                Texture portrait = player.Portrait != null && player.Portrait.RenderedFrames > 0
                    ? player.Portrait.Texture : crewPortrait;
                if (portrait != null)
                    GUI.DrawTexture(image, portrait, ScaleMode.ScaleToFit, true);
                string name = player.DisplayName.Value.ToString();
                // An empty network name falls back to the local PlayerName for your own card and
                // to "Player" for others.
                if (string.IsNullOrEmpty(name)) name = player.IsOwner ? PlayerName : "Player";
                var label = new Rect(card.x + 68, card.y, cardWidth - 76, card.height);
                // The font is reset to 17 on each card, then scaled down in proportion if the name
                // overflows. For example, a 200-unit-wide name in a 109.6-unit label gives
                // floor(17 × 109.6 / 200) = 9, which is also the minimum.
                crewName.fontSize = 17;
                float needed = crewName.CalcSize(new GUIContent(name)).x;
                if (needed > label.width)
                    crewName.fontSize = Mathf.Max(9, Mathf.FloorToInt(17f * label.width / needed));
                GUI.Label(label, name, crewName);
            }
        }

        void OnGUI()
        {
            EnsureStyles();
            // Scales everything so a 1000 × 760 layout fits the screen. width and height are then
            // in those scaled units.
            float scale = Mathf.Min(Screen.width / 1000f, Screen.height / 760f);
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            float width = Screen.width / scale, height = Screen.height / scale;
            // An account notice takes over the whole screen and hides every other UI until the
            // player presses Continue.
            if (accountNotice.Length > 0)
            {
                Fill(new Rect(0, 0, width, height), new Color(.04f, .04f, .04f, .98f));
                GUI.Label(new Rect(width / 2 - 260, 80, 520, 60), "Account notification", codeStyle);
                float noticeHeight = body.CalcHeight(new GUIContent(accountNotice), 480);
                noticeScroll = GUI.BeginScrollView(new Rect(width / 2 - 260, 160, 520, height - 290), noticeScroll, new Rect(0, 0, 480, noticeHeight));
                GUI.Label(new Rect(0, 0, 480, noticeHeight), accountNotice, body);
                GUI.EndScrollView();
                if (ActionButton(new Rect(width / 2 - 260, height - 100, 520, 48), "Continue", true))
                {
                    PlayerPrefs.SetString("multiplayer.notices.read", accountNoticeDate);
                    // SetMenu with the current value changes nothing else. It just reapplies the
                    // cursor now that InputBlocked no longer counts the notice.
                    PlayerPrefs.Save(); accountNotice = ""; SetMenu(MenuOpen);
                }
                GUI.matrix = oldMatrix;
                return;
            }
            // The title screen sets its own scale, so the matrix is restored before calling it.
            if (!InGame)
            {
                GUI.matrix = oldMatrix;
                DrawTitleScreen();
                return;
            }
            // While the day-end screen is up, this method draws nothing.
            if (InGame && World.Day.ShowDayEnd)
            {
                GUI.matrix = oldMatrix;
                return;
            }
            if (InGame && !MenuOpen && !Busy)
            {
                // The cash label fills the screen rect and uses lower-right alignment and padding
                // to sit in the corner. The invariant culture keeps the number format the same on
                // every locale.
                GUI.Label(new Rect(0, 0, width, height),
                    World.UnlimitedCash ? "$ Unlimited" : "$" + World.SharedCash.ToString(System.Globalization.CultureInfo.InvariantCulture), cashStyle);
                DrawCrew(width);
                // The transient notice sits lower while the tutorial is active.
                if (Time.unscaledTime < noticeUntil)
                    GUI.Label(new Rect(width / 2 - 260, World.Tutorial.Active ? 170 : 90, 520, 55), notice, body);
                GUI.matrix = oldMatrix;
                return;
            }
            GUI.matrix = oldMatrix;
            DrawSessionMenu();
        }

        /// <summary>
        /// Leaving Settings writes the volume and sensitivity prefs to disk. The local admin is
        /// always held on the main session page.
        /// </summary>
        void NavigateSession(SessionPage page)
        {
            if (sessionPage == SessionPage.Settings) PlayerPrefs.Save();
            sessionPage = IsLocalAdmin ? SessionPage.Session : page;
            clearTitleFocus = true;
            helpScroll = Vector2.zero;
        }

        /// <summary>
        /// Built from the session styles, so EnsureSessionStyles must already have run.
        /// DrawSessionPage is only reached from DrawSessionMenu, which does that first.
        /// </summary>
        void EnsureHelpStyles()
        {
            if (helpTitle != null) return;
            helpTitle = new GUIStyle(sessionName) { font = GUI.skin.font, fontSize = 36 };
            helpHeading = new GUIStyle(sessionHeading) { font = GUI.skin.font, fontSize = 22, wordWrap = true };
            helpBody = new GUIStyle(sessionMeta) { font = GUI.skin.font, fontSize = 22, wordWrap = true };
            helpButtonOutline = RoundedRectangle(new Color(.045f, .065f, .095f), 8f, 3f);
            helpButtonHover = RoundedRectangle(new Color(.16f, .19f, .23f), 8f, 3f);
            helpButtonPressed = RoundedRectangle(new Color(.24f, .28f, .32f), 8f, 3f);
            helpTab = new GUIStyle(sessionSmallButton) { font = GUI.skin.font, fontSize = 20,
                border = new RectOffset(12, 12, 12, 12), padding = new RectOffset(10, 10, 8, 8) };
            helpTab.normal.background = helpButtonOutline;
            helpTab.hover.background = helpTab.focused.background = helpButtonHover;
            helpTab.active.background = helpButtonPressed;
            helpScrollTrack = new GUIStyle(volumeTrack) { fixedWidth = 52f, fixedHeight = 0 };
            helpScrollThumb = new GUIStyle(volumeThumb);
        }

        /// <summary>
        /// These three textures come from RoundedRectangle, so they are destroyed here with the
        /// object.
        /// </summary>
        void DisposeHelpStyles()
        {
            if (helpButtonOutline != null) Destroy(helpButtonOutline);
            if (helpButtonHover != null) Destroy(helpButtonHover);
            if (helpButtonPressed != null) Destroy(helpButtonPressed);
        }

        /// <summary>
        /// Draws the shared backdrop and title for both Help and Settings, then hands off to the
        /// matching page.
        /// </summary>
        void DrawSessionPage(float x, float top, float width)
        {
            EnsureHelpStyles();
            Fill(new Rect(x - 24, top + 140, width + 48, 786), new Color(.025f, .045f, .075f, .88f));
            GUI.Label(new Rect(x, top + 164, width, 48), sessionPage == SessionPage.Help ? "Help" : "Settings", helpTitle);
            Fill(new Rect(x, top + 224, width, 1), new Color(1, 1, 1, .25f));
            if (sessionPage == SessionPage.Help) { DrawHelp(x, top, width); return; }
            DrawPlayerSettings(x, top, width);
        }

        /// <summary>
        /// The topic tabs split the width evenly, less three 8-unit gaps. For example, a width of
        /// 700 gives (700 - 24) / 4 = 169 per tab.
        /// </summary>
        void DrawHelp(float x, float top, float width)
        {
            for (int i = 0; i < HelpTopics.Length; i++)
            {
                float tabWidth = (width - 24f) / HelpTopics.Length;
                if (GUI.Button(new Rect(x + i * (tabWidth + 8f), top + 246, tabWidth, 72), HelpTopics[i], helpTab))
                {
                    helpTopic = i; helpScroll = Vector2.zero; GUI.FocusControl(null);
                }
            }
            var entries = HelpEntries[helpTopic];
            // The total content height is summed first, so the scroll range is known before
            // drawing.
            float textWidth = width - 72f, contentHeight = 0f;
            for (int i = 0; i < entries.Length; i += 2)
                contentHeight += HelpEntryHeight(entries[i], entries[i + 1], textWidth);
            // The viewport is 456 units tall. Clamping matters because switching to a shorter
            // topic could otherwise leave the view scrolled past its end.
            float maximum = Mathf.Max(0f, contentHeight - 456f);
            helpScroll.y = Mathf.Clamp(helpScroll.y, 0f, maximum);
            // The built-in scrollbars are hidden with GUIStyle.none. Scrolling uses the mouse
            // wheel inside the view and the custom slider below.
            helpScroll = GUI.BeginScrollView(new Rect(x, top + 342, textWidth, 456f), helpScroll,
                new Rect(0, 0, textWidth, contentHeight), GUIStyle.none, GUIStyle.none);
            float y = 0f;
            for (int i = 0; i < entries.Length; i += 2)
            {
                float titleHeight = helpHeading.CalcHeight(new GUIContent(entries[i]), textWidth);
                float bodyHeight = helpBody.CalcHeight(new GUIContent(entries[i + 1]), textWidth);
                GUI.Label(new Rect(0, y, textWidth, titleHeight), entries[i], helpHeading);
                GUI.Label(new Rect(0, y + titleHeight + 6, textWidth, bodyHeight), entries[i + 1], helpBody);
                // Uses the same HelpEntryHeight that sized the content, so drawn positions and the
                // scroll range stay in step.
                y += HelpEntryHeight(entries[i], entries[i + 1], textWidth);
            }
            GUI.EndScrollView();
            // The slider appears only when content exceeds the viewport. It drives the same
            // helpScroll.y the view uses.
            if (maximum > 0f)
                helpScroll.y = GUI.VerticalSlider(new Rect(x + width - 52, top + 342, 52, 456), helpScroll.y,
                    0f, maximum, helpScrollTrack, helpScrollThumb);
            GUI.Label(new Rect(x, top + 806, width, 28), "Scroll inside this panel for more. Choose a topic above.", sessionMeta);
        }

        /// <summary>
        /// Heading height plus body height plus 30. DrawHelp places the body 6 units under the
        /// heading, leaving a 24-unit gap before the next entry.
        /// </summary>
        float HelpEntryHeight(string heading, string text, float width)
        {
            return helpHeading.CalcHeight(new GUIContent(heading), width) +
                   helpBody.CalcHeight(new GUIContent(text), width) + 30f;
        }

        /// <summary>
        /// Changes apply at once. Volume is set in PlayerPrefs right away, but the prefs are
        /// written to disk only when NavigateSession leaves this page.
        /// </summary>
        void DrawPlayerSettings(float x, float top, float width)
        {
            GUI.Label(new Rect(x, top + 250, width, 64), "Changes apply immediately to your game and are saved when you leave Settings.", helpBody);
            GUI.Label(new Rect(x, top + 344, width, 36), "Master volume  " + Mathf.RoundToInt(AudioListener.volume * 100f) + "%", helpHeading);
            float newVolume = GUI.HorizontalSlider(new Rect(x, top + 394, width, 52), AudioListener.volume, 0f, 1f, volumeTrack, volumeThumb);
            // The Approximately check keeps the slider from writing PlayerPrefs every frame when
            // nothing moved.
            if (!Mathf.Approximately(newVolume, AudioListener.volume)) { AudioListener.volume = newVolume; PlayerPrefs.SetFloat("settings.volume", newVolume); }
            GUI.Label(new Rect(x, top + 482, width, 36), "Mouse sensitivity  " + DevolutionFirstPersonController.SensitivityMultiplier.ToString("0.00") + "x", helpHeading);
            float newSensitivity = GUI.HorizontalSlider(new Rect(x, top + 532, width, 52), DevolutionFirstPersonController.SensitivityMultiplier,
                DevolutionFirstPersonController.MinimumSensitivity, DevolutionFirstPersonController.MaximumSensitivity, volumeTrack, volumeThumb);
            if (!Mathf.Approximately(newSensitivity, DevolutionFirstPersonController.SensitivityMultiplier)) DevolutionFirstPersonController.SetSensitivity(newSensitivity, true);
            GUI.Label(new Rect(x, top + 597, width, 56), "Lower = slower turning. Higher = faster turning.\n1.00x is the original speed.", helpBody);
            if (GUI.Button(new Rect(x, top + 682, 260, 62), "Reset sensitivity", helpTab)) DevolutionFirstPersonController.SetSensitivity(1f, true);
            // The label shows the current mode, and clicking toggles it.
            if (GUI.Button(new Rect(x + 280, top + 682, width - 280, 62), Screen.fullScreen ? "Display: fullscreen" : "Display: windowed", helpTab)) Screen.fullScreen = !Screen.fullScreen;
        }

        /// <summary>
        /// Session styles derive from the title styles, so those are built first even when the
        /// title screen was never drawn.
        /// </summary>
        void EnsureSessionStyles()
        {
            EnsureTitleStyles();
            if (sessionHeading != null) return;
            sessionHeading = new GUIStyle(titleLabel) { fontSize = 20, fontStyle = FontStyle.Bold };
            sessionCode = new GUIStyle(titleLabel) { fontSize = 48, fontStyle = FontStyle.Bold, wordWrap = false };
            sessionName = new GUIStyle(titleLabel) { fontSize = 26, fontStyle = FontStyle.Bold, wordWrap = false };
            sessionMeta = new GUIStyle(titleLabel) { fontSize = 19, normal = { textColor = new Color(.78f, .83f, .88f) } };
            sessionButton = new GUIStyle(titleButton) { fontSize = 26 };
            sessionSmallButton = new GUIStyle(titleButton) { fontSize = 22 };
        }

        /// <summary>
        /// Lays out a 1600 × 1000 design. For example, 1920 × 1080 gives a scale of min(1.2, 1.08)
        /// = 1.08, a height of 1000 and top = 0. At 1600 × 1200, the scale is 1, the height is 1200
        /// and top = 100 centers the layout.
        /// </summary>
        internal void DrawSessionMenu()
        {
            EnsureSessionStyles();
            if (clearTitleFocus) { GUI.FocusControl(null); clearTitleFocus = false; }
            var old = GUI.matrix; bool enabled = GUI.enabled;
            float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 1000f);
            float width = Screen.width / scale, height = Screen.height / scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            float top = (height - 1000f) * 0.5f;
            Fill(new Rect(0, 0, width, height), new Color(.025f, .045f, .075f, .64f));
            GUI.DrawTexture(new Rect(0, 0, Mathf.Max(1000f, width * .7f), height), titleShade);
            DrawWordmark(new Rect(62, top + 116, 548, 126));
            // While busy, every control is disabled. The original GUI.enabled is restored at the
            // end.
            GUI.enabled = !Busy;
            GUI.SetNextControlName("Session resume");
            if (GUI.Button(TitleControl(top, 394), "Back to game", titleButton)) SetMenu(false);
            if (!IsLocalAdmin)
            {
                if (GUI.Button(TitleControl(top, 510), "Help", titleButton)) NavigateSession(SessionPage.Help);
                if (GUI.Button(TitleControl(top, 626), "Settings", titleButton)) NavigateSession(SessionPage.Settings);
            }
            GUI.SetNextControlName("Session leave");
            // The admin layout has no Help or Settings buttons, so Leave moves up into the Help
            // slot. The returned Task is not awaited.
            if (GUI.Button(TitleControl(top, IsLocalAdmin ? 510f : 742f), Manager.IsHost ? "End game for everyone" : "Leave game", sessionButton)) Leave();
            GUI.Label(new Rect(112, top + (IsLocalAdmin ? 616f : 848f), 420, 48), "The session ends when the host leaves.", sessionMeta);
            if (IsLocalAdmin) DrawSessionAdmin(top);
            if (!IsLocalAdmin && sessionPage != SessionPage.Session)
            {
                DrawSessionPage(720, top, 700);
            }
            else
            {
                string world = World.Maps != null ? World.Maps.WorldName + " world" : "In game";
                GUI.Label(new Rect(720, top + 164, 700, 30), "YOUR SESSION  /  " + world.ToUpperInvariant(), sessionHeading);
                Fill(new Rect(720, top + 212, 700, 1), new Color(1, 1, 1, .25f));
                GUI.Label(new Rect(720, top + 248, 700, 30), "JOIN CODE", sessionMeta);
                // Only online sessions have a code. Local sessions show a label and a disabled
                // copy button.
                bool joinable = !string.IsNullOrWhiteSpace(JoinCode);
                GUI.Label(new Rect(720, top + 292, 390, 66), joinable ? JoinCode : "Local session", joinable ? sessionCode : sessionName);
                GUI.enabled = !Busy && joinable;
                if (GUI.Button(new Rect(1170, top + 284, 250, 72), Time.unscaledTime < codeCopiedUntil ? "Copied!" : "Copy code", sessionButton))
                { GUIUtility.systemCopyBuffer = JoinCode; codeCopiedUntil = Time.unscaledTime + 3f; }
                GUI.enabled = true;
                GUI.Label(new Rect(720, top + 375, 700, 32), joinable ? "Share this code to bring your friends along." : "Invite codes are available in online games.", sessionMeta);
                GUI.Label(new Rect(720, top + 460, 700, 30), $"YOUR CREW  /  {NetworkPlayer.Players.Count} OF {MaxPlayers}", sessionHeading);
                DrawSessionRoster(720, top + 516, 700);
            }
            GUI.enabled = true;
            // While busy, the connection status always shows. Otherwise a fresh notice wins over
            // Status, and with neither, a default hint shows.
            string footer = Busy ? Status : Time.unscaledTime < noticeUntil ? notice : Status;
            GUI.Label(new Rect(112, top + 937, 950, 54), string.IsNullOrEmpty(footer) ? "The world keeps moving while this menu is open." : footer, sessionMeta);
            var escapePrompt = new Rect(1170, top + 937, 250, 30);
            if (!Busy) GUI.Label(escapePrompt, sessionPage == SessionPage.Session ? "ESC  /  BACK TO GAME" : "ESC  /  BACK TO MENU", sessionHeading);
            GUI.enabled = enabled; GUI.matrix = old;
        }

        /// <summary>
        /// Both accessors build the session styles on demand before returning them, so callers
        /// outside OnGUI setup still get non-null styles.
        /// </summary>
        internal GUIStyle QuotaLabelStyle { get { EnsureSessionStyles(); return titleLabel; } }
        internal GUIStyle QuotaButtonStyle { get { EnsureSessionStyles(); return sessionButton; } }

        /// <summary>
        /// Lists connected players ordered by client id, then fills the remaining rows up to
        /// MaxPlayers with "Open spot".
        /// </summary>
        void DrawSessionRoster(float x, float y, float width)
        {
            if (crewPortrait == null) crewPortrait = Resources.Load<Texture2D>("Multiplayer/PlayerPortrait");
            // Rows are at most 88 units tall, fitting MaxPlayers into 400 units. With 5 players,
            // that is 80 per row.
            float rosterRow = Mathf.Min(88f, 400f / MaxPlayers);
            int slot = 0;
            foreach (var player in NetworkPlayer.Players.Values.OrderBy(p => p.OwnerClientId))
            {
                float rowY = y + (slot++) * rosterRow;
                Texture portrait = player.Portrait != null && player.Portrait.RenderedFrames > 0
                    ? player.Portrait.Texture : crewPortrait;
                if (portrait != null)
                    GUI.DrawTexture(new Rect(x, rowY, 64, 64), portrait, ScaleMode.ScaleToFit, true);
                string name = player.DisplayName.Value.ToString();
                if (string.IsNullOrEmpty(name)) name = player.IsOwner ? PlayerName : "Player";
                GUI.Label(new Rect(x + 84, rowY, width - 84, 36), name, sessionName);
                // Client id 0 is netcode's server id, so that player is labelled host.
                string role = player.OwnerClientId == 0 ? "Host" : "Crew member";
                GUI.Label(new Rect(x + 84, rowY + 38, width - 84, 26), role + (player.IsOwner ? "  /  You" : ""), sessionMeta);
                Fill(new Rect(x, rowY + rosterRow - 6, width, 1), new Color(1f, 1f, 1f, .12f));
            }
            // If more players than MaxPlayers are listed, slot already exceeds the limit and no
            // open spots are drawn.
            for (; slot < MaxPlayers; slot++)
            {
                float rowY = y + slot * rosterRow;
                GUI.Label(new Rect(x + 84, rowY + 18, width - 84, 32), "Open spot", sessionMeta);
                Fill(new Rect(x, rowY + rosterRow - 6, width, 1), new Color(1f, 1f, 1f, .12f));
            }
        }

        /// <summary>
        /// Admin tools for the host: teleport to named places, switch worlds, and end the day
        /// early.
        /// </summary>
        void DrawSessionAdmin(float top)
        {
            GUI.Label(new Rect(112, top + 674, 420, 30), "ADMIN MODE  /  UNLIMITED MONEY", sessionHeading);
            var self = NetworkPlayer.Local;
            // Teleporting needs a local player who isn't knocked down. While disabled, the button
            // can't be clicked, so self is never null inside the click.
            GUI.enabled = !Busy && !World.Day.ShowDayEnd && self != null && !self.KnockedDown.Value;
            for (int i = 0; i < AdminTravel.LocationNames.Length; i++)
                if (GUI.Button(new Rect(112 + i * 220, top + 712, 200, 62), AdminTravel.LocationNames[i], sessionSmallButton))
                    self.AdminTeleportRpc(i);
            if (World.Maps != null)
            {
                // World switching is blocked while any player is knocked down. The current world's
                // button and worlds the map controller doesn't report are also disabled.
                var targetSelectable = !Busy && !World.Day.ShowDayEnd && self != null
                    && !NetworkPlayer.Players.Values.Any(player => player.KnockedDown.Value);
                for (int i = 0; i < WorldMapController.WorldCount; i++)
                {
                    GUI.enabled = targetSelectable && World.Maps.HasWorld(i) && i != World.CurrentMap;
                    if (GUI.Button(new Rect(112 + i * 145, top + 784, 135, 62), WorldMapController.NameOf(i), sessionSmallButton))
                        self.AdminSwitchWorldRpc(i);
                }
            }
            // Finishing the day needs an open day, and traffic must be enabled when a map
            // controller exists.
            GUI.enabled = !Busy && World.Day.IsOpen && (World.Maps == null || World.Maps.TrafficEnabled);
            if (GUI.Button(new Rect(112, top + 856, 420, 62), "Finish Day", sessionSmallButton)) World.Day.FinishDay();
            GUI.enabled = !Busy;
        }

        // ---- Pre-connection menu screen ---------------------------------

        public bool TitleTrafficPreview => !InGame && Manager != null && !Manager.IsListening;

        /// <summary>
        /// Finds the highway traffic used as the title backdrop and restores the saved master
        /// volume, 1 by default.
        /// </summary>
        void InitializeTitleScreen()
        {
            titleTraffic = FindAnyObjectByType<CarMechanic.HighwayTraffic>();
            menuCamera.fieldOfView = 60f;
            menuCamera.nearClipPlane = .1f;
            menuCamera.farClipPlane = 650f;
            AudioListener.volume = PlayerPrefs.GetFloat("settings.volume", 1f);
        }

        /// <summary>
        /// The traffic simulates here at the fixed step only on the title preview, while not
        /// connected and not busy. Once netcode is listening, this loop stops.
        /// </summary>
        void FixedUpdate()
        {
            if (TitleTrafficPreview && !Busy && titleTraffic != null)
                titleTraffic.Simulate(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Each frame on the title screen, the camera is placed relative to the road: half a unit
        /// left of its minimum x, 4.2 up and 105 behind its center z, pitched 4° down.
        /// </summary>
        void LateUpdate()
        {
            if (InGame || menuCamera == null || titleTraffic == null) return;
            var bounds = titleTraffic.RoadBounds;
            menuCamera.transform.SetPositionAndRotation(
                new Vector3(bounds.min.x - .5f, 4.2f, bounds.center.z - 105f),
                Quaternion.Euler(4f, 0f, 0f));
            // The projection is rebuilt every frame so aspect changes are picked up. Setting m02
            // shifts the image sideways without turning the camera.
            var projection = Matrix4x4.Perspective(menuCamera.fieldOfView, menuCamera.aspect,
                menuCamera.nearClipPlane, menuCamera.farClipPlane);
            projection.m02 = -.16f;
            menuCamera.projectionMatrix = projection;
            // Esc on a title subpage returns to Home, but not while busy.
            if (!Busy && titlePage != TitlePage.Home && Keyboard.current != null
                && Keyboard.current.escapeKey.wasPressedThisFrame)
                NavigateTitle(TitlePage.Home);
        }

        /// <summary>
        /// The null check on wordmark stands for all title styles and textures built below.
        /// </summary>
        void EnsureTitleStyles()
        {
            if (wordmark != null) return;
            wordmark = new GUIStyle(GUI.skin.label)
            {
                fontSize = 92, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(), normal = { textColor = Color.white }
            };
            credit = new GUIStyle(wordmark) { fontSize = 34 };
            outlineTexture = RoundedRectangle(new Color(0, 0, 0, .04f), 24f);
            hoverTexture = RoundedRectangle(new Color(1, 1, 1, .17f), 24f);
            pressedTexture = RoundedRectangle(new Color(1, 1, 1, .30f), 24f);
            titleButton = new GUIStyle(GUI.skin.button)
            {
                fontSize = 36, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(28, 28, 28, 28), padding = new RectOffset(16, 16, 4, 4)
            };
            titleButton.normal.background = outlineTexture;
            titleButton.normal.textColor = Color.white;
            titleButton.hover.background = hoverTexture;
            titleButton.hover.textColor = Color.white;
            titleButton.focused.background = hoverTexture;
            titleButton.focused.textColor = Color.white;
            titleButton.active.background = pressedTexture;
            titleButton.active.textColor = Color.white;
            // formButton refers to the same GUIStyle object as titleButton, not a copy, so a
            // change to either affects both.
            formButton = titleButton;
            volumeTrackTexture = RoundedRectangle(new Color(0, 0, 0, .04f), 14f, 4f);
            volumeThumbTexture = RoundedRectangle(Color.white, 6f, 6f);
            volumeTrack = new GUIStyle { fixedHeight = 52f, border = new RectOffset(18, 18, 18, 18), padding = new RectOffset(10, 10, 10, 10) };
            volumeThumb = new GUIStyle { fixedWidth = 32f, fixedHeight = 32f, border = new RectOffset(10, 10, 10, 10) };
            SetSliderBackground(volumeTrack, volumeTrackTexture);
            SetSliderBackground(volumeThumb, volumeThumbTexture);
            titleLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 23, wordWrap = true, normal = { textColor = Color.white }, padding = new RectOffset()
            };
            titleStatus = new GUIStyle(titleLabel) { fontSize = 19 };
            // The text field has no background of its own. TitleTextField draws the titleButton
            // frame behind it.
            titleField = new GUIStyle
            {
                font = titleButton.font, fontSize = titleButton.fontSize, fontStyle = titleButton.fontStyle,
                alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, padding = new RectOffset(),
                border = new RectOffset(), normal = { textColor = Color.white },
                focused = { textColor = Color.white }, hover = { textColor = Color.white }, active = { textColor = Color.white }
            };
            // A 256 × 1 gradient stretched across the left side of the screen to darken the area
            // behind the menu.
            titleShade = new Texture2D(256, 1, TextureFormat.RGBA32, false)
            {
                name = "Title readability gradient", wrapMode = TextureWrapMode.Clamp
            };
            for (int i = 0; i < 256; i++)
            {
                // Alpha holds at 0.64 for the first 35% of the width, then eases to 0. For
                // example, pixel 89 (about 0.35) is still 0.64, while pixel 255 is 0.
                float alpha = .64f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.35f, 1f, i / 255f)));
                titleShade.SetPixel(i, 0, new Color(.025f, .045f, .075f, alpha));
            }
            // Apply with makeNoLongerReadable set to true uploads the pixels and drops the
            // CPU-side copy.
            titleShade.Apply(false, true);
        }

        /// <summary>
        /// All eight states share one texture, so the slider looks the same hovered, pressed or
        /// focused.
        /// </summary>
        static void SetSliderBackground(GUIStyle style, Texture2D texture)
        {
            foreach (var state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused })
                state.background = texture;
        }

        /// <summary>
        /// Draws a 128-pixel rounded box using a signed distance: negative inside, positive
        /// outside, inset 2 pixels from the texture edge. Pixels within stroke of the edge are
        /// white; deeper pixels take the fill color. Edges blend over ±0.75 pixels.
        /// </summary>
        static Texture2D RoundedRectangle(Color fill, float radius, float stroke = 6f)
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Title rounded rectangle", wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // For example, with radius 24 the straight sides reach 62 - 24 = 38 pixels
                    // from the center. The center pixel gets q = (-38, -38) and a distance of -38
                    // - 24 = -62, which is fully covered and filled.
                    var q = new Vector2(Mathf.Abs(x - (size - 1) * .5f), Mathf.Abs(y - (size - 1) * .5f)) - Vector2.one * (size * .5f - 2f - radius);
                    float distance = new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0) - radius;
                    float coverage = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.75f, .75f, distance));
                    // With a stroke of 6, a pixel at distance -1 maps to 1 and becomes white
                    // outline, while one at -62 keeps the fill.
                    float border = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-stroke - .75f, -stroke + .75f, distance));
                    var c = Color.Lerp(Color.white, fill, border);
                    c.a *= coverage;
                    texture.SetPixel(x, y, c);
                }
            }
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// The title layout uses the same 1600 × 1000 reference scale as the session menu. The
        /// shade covers at least 780 units or 55% of the width.
        /// </summary>
        void DrawTitleScreen()
        {
            EnsureTitleStyles();
            if (clearTitleFocus) { GUI.FocusControl(null); clearTitleFocus = false; }
            var old = GUI.matrix;
            float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 1000f);
            float width = Screen.width / scale, height = Screen.height / scale;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            GUI.DrawTexture(new Rect(0, 0, Mathf.Max(780f, width * .55f), height), titleShade);
            float top = (height - 1000f) * .5f;
            DrawWordmark(new Rect(62, top + 116, 548, 126));
            GUI.Label(new Rect(90, top + 270, 490, 55), "Larkin & Pike", credit);
            GUI.enabled = !Busy;
            if (titlePage == TitlePage.Home)
            {
                for (int i = 0; i < TitleActions.Length; i++)
                {
                    GUI.SetNextControlName("Title " + TitleActions[i]);
                    // Home buttons are spaced 136 units apart, starting 394 units from the layout
                    // top.
                    if (GUI.Button(TitleControl(top, 394 + i * 136), TitleActions[i], titleButton))
                    {
                        if (i < 3) NavigateTitle((TitlePage)(i + 1));
                        else QuitFromTitle();
                    }
                }
            }
            else if (titlePage == TitlePage.Settings)
            {
                DrawTitleSettings(top);
            }
            else
            {
                DrawTitleConnection(top);
            }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(Status))
            {
                // The font size starts at 19 each frame and shrinks, no lower than 14, until the
                // status fits two lines in 460 by 50 units.
                titleStatus.fontSize = 19;
                var status = new GUIContent(Status);
                while (titleStatus.fontSize > 14 && titleStatus.CalcHeight(status, 460) > 50) titleStatus.fontSize--;
                GUI.Label(new Rect(112, top + 950, 460, 50), Status, titleStatus);
            }
            // Drawn after GUI.enabled is set back to true, so Cancel stays clickable while the
            // other controls are disabled. It is hidden once a cancel or leave is under way.
            if (Busy && !leaving && !cancelling && GUI.Button(TitleControl(top, 854), "Cancel", formButton))
            {
                cancelling = true;
                Status = "Cancelling connection…";
                // Online attempts are only flagged and shut down, and StartOnline finishes the
                // cleanup. Other attempts are closed here directly.
                if (Manager.IsListening) Manager.Shutdown();
                if (!Online) _ = CloseAndReload("Connection cancelled.");
            }
            GUI.matrix = old;
        }

        /// <summary>
        /// Every left-column control shares this 420 × 88 rect at x = 112. Callers pass only its
        /// vertical offset.
        /// </summary>
        static Rect TitleControl(float top, float y) { return new Rect(112, top + y, 420, 88); }

        /// <summary>
        /// Leaving the title Settings page writes prefs to disk. Status is cleared so an old
        /// message doesn't follow onto the next page.
        /// </summary>
        void NavigateTitle(TitlePage page)
        {
            if (titlePage == TitlePage.Settings) PlayerPrefs.Save();
            titlePage = page; Status = ""; clearTitleFocus = true;
        }

        /// <summary>
        /// Measures each letter separately, then lays "Devolution" along an arc. t runs from about
        /// -1 at the left to 1 at the right of the word's center.
        /// </summary>
        void DrawWordmark(Rect rect)
        {
            float width = 0f;
            foreach (char c in "Devolution") width += wordmark.CalcSize(new GUIContent(c.ToString())).x;
            float x = rect.center.x - width * .5f;
            foreach (char c in "Devolution")
            {
                string letter = c.ToString();
                float letterWidth = wordmark.CalcSize(new GUIContent(letter)).x;
                float t = (x + letterWidth * .5f - rect.center.x) / (width * .5f);
                // The letter is lowered by 21·t² and rotated t·10° around its own center. For
                // example, an end letter with t ≈ 0.9 drops about 17 units and tilts about 9°.
                var letterRect = new Rect(x, rect.y + 21f * t * t, letterWidth + 2, rect.height);
                var oldMatrix = GUI.matrix;
                var pivot = new Vector3(letterRect.center.x, letterRect.center.y);
                // Composed onto the current matrix, so the outer screen scale still applies, and
                // restored after each letter.
                GUI.matrix = oldMatrix * Matrix4x4.Translate(pivot) *
                    Matrix4x4.Rotate(Quaternion.Euler(0, 0, t * 10f)) * Matrix4x4.Translate(-pivot);
                GUI.Label(letterRect, letter, wordmark);
                GUI.matrix = oldMatrix;
                x += letterWidth;
            }
        }

        void DrawTitleConnection(float top)
        {
            bool host = titlePage == TitlePage.Host;
            GUI.Label(new Rect(112, top + 383, 440, 48), host ? "Host game" : "Join game", credit);
            GUI.Label(new Rect(112, top + 450, 420, 32), "Your name", titleLabel);
            // The 16-character limit matches what CleanName keeps.
            PlayerName = TitleTextField(TitleControl(top, 489), PlayerName, 16, "Title player name");
            if (host)
            {
                // The Task is discarded. Errors are handled inside StartOnline, which reports them
                // through Status.
                if (GUI.Button(TitleControl(top, 605), "Create game", formButton)) _ = StartOnline(true);
                if (GUI.Button(TitleControl(top, 730), AdminModeSelected ? "Admin mode: on" : "Admin mode: off", formButton)) AdminModeSelected = !AdminModeSelected;
            }
            else
            {
                GUI.Label(new Rect(112, top + 597, 420, 32), "Join code", titleLabel);
                // The 12-character limit matches the upper bound StartOnline checks for join
                // codes.
                CodeInput = TitleTextField(TitleControl(top, 635), CodeInput, 12, "Title join code");
                if (GUI.Button(TitleControl(top, 743), "Join game", formButton)) _ = StartOnline(false);
            }
            if (!Busy && GUI.Button(TitleControl(top, 854), "Back", formButton)) NavigateTitle(TitlePage.Home);
        }

        /// <summary>
        /// Draws the titleButton frame around a smaller text field. A click on the frame's padding
        /// still focuses the field.
        /// </summary>
        string TitleTextField(Rect rect, string value, int maximum, string controlName)
        {
            float textHeight = Mathf.Ceil(titleField.CalcSize(new GUIContent("Ag")).y);
            // The text area is inset 20 units on each side and centered vertically on the height
            // of "Ag".
            var textRect = new Rect(rect.x + 20f, rect.center.y - textHeight * .5f, rect.width - 40f, textHeight);
            // Such clicks are consumed, so no other control also reacts to them.
            if (GUI.enabled && Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition)
                && !textRect.Contains(Event.current.mousePosition))
            {
                GUI.FocusControl(controlName);
                Event.current.Use();
            }
            // The frame is drawn only on repaint, with hover and focus states taken from the mouse
            // and the focused control name.
            if (Event.current.type == EventType.Repaint)
                titleButton.Draw(rect, GUIContent.none, rect.Contains(Event.current.mousePosition), false,
                    false, GUI.GetNameOfFocusedControl() == controlName);
            // The name must be set right before TextField so it attaches to that control, which
            // the focus calls above rely on.
            GUI.SetNextControlName(controlName);
            return GUI.TextField(textRect, value, maximum, titleField);
        }

        /// <summary>
        /// The volume slider here writes the same PlayerPrefs key as the in-game Settings page.
        /// </summary>
        void DrawTitleSettings(float top)
        {
            GUI.Label(new Rect(112, top + 383, 420, 48), "Settings", credit);
            GUI.Label(new Rect(112, top + 481, 420, 36), "Master volume  " + Mathf.RoundToInt(AudioListener.volume * 100f) + "%", titleLabel);
            float newVolume = GUI.HorizontalSlider(new Rect(112, top + 534, 340, 52), AudioListener.volume, 0f, 1f, volumeTrack, volumeThumb);
            if (!Mathf.Approximately(newVolume, AudioListener.volume))
            {
                AudioListener.volume = newVolume;
                PlayerPrefs.SetFloat("settings.volume", newVolume);
            }
            if (GUI.Button(TitleControl(top, 618), Screen.fullScreen ? "Display: fullscreen" : "Display: windowed", formButton))
                Screen.fullScreen = !Screen.fullScreen;
            if (GUI.Button(TitleControl(top, 854), "Back", formButton)) NavigateTitle(TitlePage.Home);
        }

        /// <summary>
        /// Application.Quit has no effect in the editor.
        /// </summary>
        static void QuitFromTitle() { Application.Quit(); }
        /// <summary>
        /// Destroys the textures built in EnsureTitleStyles. The GUIStyle objects need no explicit
        /// cleanup.
        /// </summary>
        void DisposeTitleScreen()
        {
            if (outlineTexture != null) Destroy(outlineTexture);
            if (hoverTexture != null) Destroy(hoverTexture);
            if (pressedTexture != null) Destroy(pressedTexture);
            if (titleShade != null) Destroy(titleShade);
            if (volumeTrackTexture != null) Destroy(volumeTrackTexture);
            if (volumeThumbTexture != null) Destroy(volumeThumbTexture);
        }
    }
}
