/*
 * Keeps bot NetworkPlayers topped up on the server so that each team reaches PlayersPerTeam, and
 * adds or removes single bots for practice. While fill is on and the server is running, Update
 * calls Rebalance every three seconds. Rebalance counts spawned humans and bots per team, trims
 * surplus bots, recounts, then spawns the shortfall. Spawning goes through SpawnBot, which records
 * each bot in m_SpawnedBots, and most removals go through SafeDespawn. m_ShuttingDown, set on quit
 * or destroy, makes Update, Rebalance, SetFillEnabled and SafeDespawn return early.
 */
using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Arena crowd manager. When active, every team column is kept at
    /// <see cref="PlayersPerTeam"/> by spawning bot NetworkPlayers into empty
    /// human slots.
    /// </summary>
    public class ArenaBotManager : MonoBehaviour
    {
        /// <summary>
        /// Sizes the slot array in AddPracticeBot. Rebalance targets PlayersPerTeam instead, which
        /// is read from CustomMatchSettings and is not clamped to this value here.
        /// </summary>
        public const int MaxPlayersPerTeam = 3;

        /// <summary>
        /// Set by Awake or EnsureExists and cleared in OnDestroy, so it is null between destroy and
        /// the next creation.
        /// </summary>
        public static ArenaBotManager Instance { get; private set; }

        public int PlayersPerTeam { get { return CustomMatchSettings.TeamSize; } }
        public bool FillEnabled { get { return m_FillEnabled; } }
        /// <summary>Number of bots spawned by this manager.</summary>
        public int PracticeBotCount { get { return m_SpawnedBots.Count; } }

        private FishNet.Managing.NetworkManager m_NetworkManager;
        private FishNet.Object.NetworkObject m_PlayerPrefab;
        private bool m_FillEnabled;
        /// <summary>
        /// Guards against a nested Rebalance while a pass is running. It is reset in a finally
        /// block so that an exception cannot leave it stuck true.
        /// </summary>
        private bool m_Rebalancing;
        /// <summary>
        /// Time.time before which Update skips rebalancing.
        /// </summary>
        private float m_NextRebalance;
        private bool m_ShuttingDown;

        /// <summary>
        /// Holds only bots created by SpawnBot. Entries can become Unity-null after destruction, so
        /// every loop over the list checks for null.
        /// </summary>
        private readonly System.Collections.Generic.List<FishNet.Object.NetworkObject> m_SpawnedBots =
            new System.Collections.Generic.List<FishNet.Object.NetworkObject>();

        /// <summary>
        /// AddComponent runs Awake at once, which sets Instance. The assignment here yields the
        /// same object, which is then marked to survive scene loads.
        /// </summary>
        public static ArenaBotManager EnsureExists()
        {
            if (Instance != null)
                return Instance;

            var go = new GameObject("ArenaBotManager");
            Instance = go.AddComponent<ArenaBotManager>();
            DontDestroyOnLoad(go);
            return Instance;
        }

        void Awake()
        {
            // A second manager destroys itself, so the first one stays the singleton.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        void Start()
        {
            // This can be null this early; IsServer looks it up again whenever it is needed.
            m_NetworkManager = FishNet.InstanceFinder.NetworkManager;
        }

        void Update()
        {
            if (m_ShuttingDown)
                return;
            if (!m_FillEnabled || !IsServer())
                return;
            if (Time.time < m_NextRebalance)
                return;
            // Throttle example: with m_NextRebalance at 0, an Update at time 10 rebalances and
            // schedules the next pass for 13.
            m_NextRebalance = Time.time + 3f;
            Rebalance();
        }

        void OnApplicationQuit()
        {
            m_ShuttingDown = true;
            m_FillEnabled = false;
            // The list is cleared without despawning anything; SafeDespawn would return early
            // anyway now that m_ShuttingDown is set.
            m_SpawnedBots.Clear();
        }

        /// <summary>Server sets whether empty slots are auto-filled with bots.</summary>
        public void SetFillEnabled(bool enabled)
        {
            // The flag is stored even on a client or during shutdown, so Update picks it up once a
            // server starts.
            m_FillEnabled = enabled;
            if (!IsServer() || m_ShuttingDown)
                return;
            if (!enabled)
                DespawnAllBots();
            else
                Rebalance();
        }

        /// <summary>Stores the fill flag and applies it when running as server.</summary>
        public void RequestFill(bool enabled)
        {
            // On a client only the flag changes; on the server SetFillEnabled stores it again and
            // applies it.
            m_FillEnabled = enabled;
            if (IsServer())
                SetFillEnabled(enabled);
        }

        public bool CanControlFill { get { return IsServer(); } }

        /// <summary>Count humans, spawn/despawn bots so each team reaches PlayersPerTeam.</summary>
        public void Rebalance()
        {
            // The m_Rebalancing check makes a call that arrives during a pass a no-op, not a
            // queued call.
            if (m_ShuttingDown || !IsServer() || m_Rebalancing)
                return;

            if (!m_FillEnabled)
            {
                DespawnAllBots();
                return;
            }

            m_Rebalancing = true;
            try
            {
                CountRoster(out int redHumans, out int blueHumans, out int redBots, out int blueBots);

                // Example: team size 3 with 1 red human gives 2 desired red bots; with 4 red
                // humans Max clamps it to 0.
                int desiredRedBots = Mathf.Max(0, PlayersPerTeam - redHumans);
                int desiredBlueBots = Mathf.Max(0, PlayersPerTeam - blueHumans);

                // A zero or negative surplus makes TrimTeam return at once. Only bots tracked in
                // m_SpawnedBots can be trimmed.
                TrimTeam(ArenaTeam.Red, redBots - desiredRedBots);
                TrimTeam(ArenaTeam.Blue, blueBots - desiredBlueBots);

                // Recount after trims to know which slots are truly free
                CountRoster(out _, out _, out redBots, out blueBots);

                // The counters rise on every iteration even when SpawnBot bails out for a missing
                // prefab, so these loops always terminate.
                while (redBots < desiredRedBots)
                {
                    SpawnBot(ArenaTeam.Red, NetworkPlayer.FindFreeSpawnSlot(ArenaTeam.Red));
                    redBots++;
                }
                while (blueBots < desiredBlueBots)
                {
                    SpawnBot(ArenaTeam.Blue, NetworkPlayer.FindFreeSpawnSlot(ArenaTeam.Blue));
                    blueBots++;
                }
            }
            finally
            {
                m_Rebalancing = false;
            }
        }

        /// <summary>Call when players join/leave so fill stays correct.</summary>
        public void OnHumanRosterChanged()
        {
            // OnHumanRosterChanged is a no-op while fill is off, whereas calling Rebalance
            // directly with fill off despawns all bots.
            if (!m_FillEnabled || m_ShuttingDown)
                return;
            Rebalance();
        }

        bool IsServer()
        {
            if (m_NetworkManager == null)
                m_NetworkManager = FishNet.InstanceFinder.NetworkManager;
            // A missing NetworkManager counts as not being the server, which disables all server
            // paths.
            return m_NetworkManager != null && m_NetworkManager.IsServerStarted;
        }

        void CountRoster(out int redHumans, out int blueHumans, out int redBots, out int blueBots)
        {
            redHumans = blueHumans = redBots = blueBots = 0;
            // Inactive and unspawned players are skipped. Any team other than Red is counted as
            // Blue.
            var players = FindObjectsByType<NetworkPlayer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (p == null || !p.IsSpawned)
                    continue;
                bool red = p.Team == ArenaTeam.Red;
                if (p.IsBot)
                {
                    if (red) redBots++;
                    else blueBots++;
                }
                else
                {
                    if (red) redHumans++;
                    else blueHumans++;
                }
            }
        }

        /// <summary>Practice: server frees a specific bot column slot (teleport interrupt).</summary>
        public void RemoveBotInSlot(ArenaTeam team, int slot)
        {
            // Walks backwards so that RemoveAt does not skip entries. It removes every tracked bot
            // matching the team and slot, not only the first one.
            if (!IsServer())
                return;
            for (int i = m_SpawnedBots.Count - 1; i >= 0; i--)
            {
                var nob = m_SpawnedBots[i];
                var np = nob != null ? nob.GetComponent<NetworkPlayer>() : null;
                if (np == null || np.Team != team || np.SpawnSlot != slot)
                    continue;
                SafeDespawn(nob);
                m_SpawnedBots.RemoveAt(i);
            }
        }

        /// <summary>
        /// Removes the newest matching bots first because it iterates from the end. Null entries
        /// are pruned on the way but do not count against extras.
        /// </summary>
        void TrimTeam(ArenaTeam team, int extras)
        {
            if (extras <= 0)
                return;
            for (int i = m_SpawnedBots.Count - 1; i >= 0 && extras > 0; i--)
            {
                var nob = m_SpawnedBots[i];
                if (nob == null)
                {
                    m_SpawnedBots.RemoveAt(i);
                    continue;
                }
                var np = nob.GetComponent<NetworkPlayer>();
                if (np == null || np.Team != team)
                    continue;
                SafeDespawn(nob);
                m_SpawnedBots.RemoveAt(i);
                extras--;
            }
        }

        /// <summary>
        /// The list is cleared even off the server, where SafeDespawn does nothing, so the tracking
        /// is lost in that case.
        /// </summary>
        void DespawnAllBots()
        {
            for (int i = m_SpawnedBots.Count - 1; i >= 0; i--)
                SafeDespawn(m_SpawnedBots[i]);
            m_SpawnedBots.Clear();

            if (!IsServer())
                return;

            // Also catch any stray bots (e.g. from earlier sessions this run)
            var players = FindObjectsByType<NetworkPlayer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (p == null || !p.IsBot)
                    continue;
                SafeDespawn(p.NetworkObject);
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed so that the loops calling this keep going.
        /// </summary>
        void SafeDespawn(FishNet.Object.NetworkObject nob)
        {
            if (nob == null || m_ShuttingDown)
                return;
            if (!IsServer())
                return;
            if (!nob.IsSpawned)
                return;
            try
            {
                nob.Despawn();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("ArenaBotManager despawn skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Server-only: practice autofill. Spawns at most one bot into the first
        /// slot of the team that no human or spawned bot holds.
        /// </summary>
        public void AddPracticeBot(ArenaTeam team)
        {
            if (!PracticeSession.IsActive || !IsServer())
                return;

            // Only new top-ups stop; fill bots that already exist stay until they are removed.
            m_FillEnabled = false; // practice keeps bot count exact
            // Example: a red human in slot 0 and a tracked red bot in slot 1 lead to a spawn in
            // slot 2. If all three slots are held, nothing spawns. Slots outside 0..2 are ignored.
            bool[] slots = new bool[MaxPlayersPerTeam];
            foreach (var p in NetworkPlayer.ActivePlayers)
            {
                if (p != null && p.IsSpawned && !p.IsBot && p.Team == team &&
                    p.SpawnSlot >= 0 && p.SpawnSlot < slots.Length)
                    slots[p.SpawnSlot] = true;
            }

            // Mark slots held by bots we spawned ourselves
            for (int i = 0; i < m_SpawnedBots.Count; i++)
            {
                var nob = m_SpawnedBots[i];
                var np = nob != null ? nob.GetComponent<NetworkPlayer>() : null;
                if (np != null && np.Team == team && np.SpawnSlot >= 0 && np.SpawnSlot < slots.Length)
                    slots[np.SpawnSlot] = true;
            }

            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i])
                    continue;
                SpawnBot(team, i);
                return;
            }
        }

        /// <summary>Server-only: practice autofill. Removes one spawned bot.</summary>
        public void RemovePracticeBot()
        {
            if (!PracticeSession.IsActive || !IsServer())
                return;
            // Newest first. Null entries are removed and skipped until one live bot is despawned,
            // so at most one bot goes per call.
            for (int i = m_SpawnedBots.Count - 1; i >= 0; i--)
            {
                var nob = m_SpawnedBots[i];
                m_SpawnedBots.RemoveAt(i);
                if (nob != null)
                {
                    SafeDespawn(nob);
                    return;
                }
            }
        }

        /// <summary>Server-only: replace a human slot with a bot (immediate availability).</summary>
        public void ServerReplaceWithBot(ArenaTeam team, int slot)
        {
            if (!IsServer())
                return;
            // A negative slot asks NetworkPlayer for a free one. The new bot joins m_SpawnedBots,
            // so later trims can remove it.
            if (slot < 0)
                slot = NetworkPlayer.FindFreeSpawnSlot(team);
            SpawnBot(team, slot);
        }

        /// <summary>
        /// The order matters. PrepareBot sets team and slot before the network spawn, and
        /// FinishBotSetup runs only after Spawn and after the bot is tracked. A pooled instance is
        /// preferred over Instantiate, and the NetworkAnimator is disabled on the bot.
        /// </summary>
        void SpawnBot(ArenaTeam team, int slot)
        {
            var prefab = ResolvePlayerPrefab();
            if (prefab == null || m_NetworkManager == null)
            {
                Debug.LogWarning("ArenaBotManager: player prefab missing; cannot spawn bots.");
                return;
            }

            NetworkPlayer.GetTeamSpawnPoint(team, slot, out Vector3 pos, out Quaternion rot);

            NetworkObject nob = m_NetworkManager.GetPooledInstantiated(prefab, pos, rot, true);
            if (nob == null)
                nob = Instantiate(prefab, pos, rot);

            var np = nob.GetComponent<NetworkPlayer>();
            if (np != null)
                np.PrepareBot(team, slot);

            var anim = nob.GetComponent<FishNet.Component.Animating.NetworkAnimator>();
            if (anim != null)
                anim.enabled = false;

            nob.SetIsGlobal(true);
            m_NetworkManager.ServerManager.Spawn(nob);
            m_SpawnedBots.Add(nob);

            if (np != null)
                np.FinishBotSetup();
        }

        /// <summary>
        /// The result is cached after the first success. The lookup first reads PlayerSpawner's
        /// private _playerPrefab by reflection, then falls back to the registered prefab of any
        /// active human player's PrefabId, and returns null if neither is found.
        /// </summary>
        NetworkObject ResolvePlayerPrefab()
        {
            if (m_PlayerPrefab != null)
                return m_PlayerPrefab;

            var spawner = FindFirstObjectByType<FishNet.Component.Spawning.PlayerSpawner>();
            if (spawner != null)
            {
                var field = typeof(FishNet.Component.Spawning.PlayerSpawner)
                    .GetField("_playerPrefab", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                    m_PlayerPrefab = field.GetValue(spawner) as NetworkObject;
                if (m_PlayerPrefab != null)
                    return m_PlayerPrefab;
            }

            if (m_NetworkManager == null)
                m_NetworkManager = FishNet.InstanceFinder.NetworkManager;
            if (m_NetworkManager == null)
                return null;

            var existing = FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None);
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i] == null)
                    continue;
                var nob = existing[i].NetworkObject;
                if (nob == null || existing[i].IsBot)
                    continue;
                m_PlayerPrefab = m_NetworkManager.GetPrefab(nob.PrefabId, true);
                if (m_PlayerPrefab != null)
                    return m_PlayerPrefab;
            }

            return null;
        }

        void OnDestroy()
        {
            // Setting the flag here also stops SafeDespawn calls made by other objects during
            // teardown.
            m_ShuttingDown = true;
            if (Instance == this)
                Instance = null;
        }
    }
}
