/*
 * Reuses instances of weapon effect prefabs. Spawn finds or creates a per-prefab pool keyed by the
 * prefab's instance ID, then either takes a parked instance or instantiates and prepares a new
 * one. It places the instance, restarts its particles and trails, and records it as active.
 * Release either recycles an instance at once or queues it, and a ticker on the shared root object
 * calls Tick each frame to recycle queued entries that are due. A PooledCombatFx marker on each
 * instance holds its prefab ID, an in-pool flag and a generation counter. Spawn and Recycle both
 * bump the counter, so queued releases from an earlier lifetime are dropped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Reusable pool for short-lived combat effects spawned from weapons, keyed by prefab.
    /// </summary>
    public static class CombatFxPool
    {
        /// <summary>
        /// Per-prefab bookkeeping: parked instances wait on the stack, and live ones sit in Active
        /// in spawn order, so index 0 is the oldest.
        /// </summary>
        private class Pool
        {
            public readonly GameObject Prefab;
            public readonly Stack<GameObject> Inactive = new Stack<GameObject>(16);
            public readonly List<GameObject> Active = new List<GameObject>(16);
            /// <summary>
            /// Cap on live instances of one prefab; Spawn recycles the oldest ones to stay below
            /// it.
            /// </summary>
            public int MaxActive = kDefaultMaxActive;

            public Pool(GameObject prefab)
            {
                Prefab = prefab;
            }
        }

        /// <summary>
        /// A queued delayed release, valid only while the instance's marker still has the same
        /// Generation.
        /// </summary>
        private struct PendingRelease
        {
            public GameObject Instance;
            public int Generation;
            public float ReleaseAt;
        }

        private const int kDefaultMaxActive = 64;

        private static readonly Dictionary<int, Pool> s_Pools = new Dictionary<int, Pool>();
        private static readonly List<PendingRelease> s_Pending = new List<PendingRelease>(64);
        private static CombatFxTicker s_Ticker;
        private static Transform s_Root;

        /// <summary>
        /// Returns null for a null prefab; otherwise always returns an active, positioned instance.
        /// </summary>
        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            if (prefab == null)
                return null;

            EnsureTicker();

            var prefabId = prefab.GetInstanceID();
            if (!s_Pools.TryGetValue(prefabId, out var pool))
            {
                pool = new Pool(prefab);
                s_Pools[prefabId] = pool;
            }

            PurgeDestroyedActive(pool);
            int guard = 0;
            // Evicts the oldest live instances until there is room. Example: with MaxActive 64 and
            // 64 live, Active[0] is recycled, the count drops to 63 and the loop ends. The guard
            // caps the loop at MaxActive + 8 passes.
            while (pool.Active.Count >= pool.MaxActive && pool.Active.Count > 0 && guard < pool.MaxActive + 8)
            {
                int before = pool.Active.Count;
                Recycle(pool.Active[0], immediate: true);
                guard++;
                // If Recycle left the list unchanged, for example because the marker already said
                // it was in the pool, the entry is dropped by hand so the loop still makes
                // progress.
                if (pool.Active.Count >= before)
                    pool.Active.RemoveAt(0);
            }

            GameObject instance = null;
            // Skips parked instances that were destroyed while in the pool; Unity's equality
            // treats them as null.
            while (pool.Inactive.Count > 0 && instance == null)
            {
                instance = pool.Inactive.Pop();
            }

            if (instance == null)
            {
                // New instances get the marker and the effect preparation once; reused ones skip
                // this step.
                instance = Object.Instantiate(prefab);
                PrepareInstance(instance, prefabId);
            }

            var t = instance.transform;
            if (parent != null)
                t.SetParent(parent, worldPositionStays: false);
            else
                t.SetParent(null, worldPositionStays: false);

            // The pose is set in world space after parenting, so the parent argument affects the
            // hierarchy but not the placement.
            t.SetPositionAndRotation(position, rotation);

            var marker = instance.GetComponent<PooledCombatFx>();
            if (marker != null)
            {
                marker.IsInPool = false;
                // A new generation here invalidates any queued release made for this instance's
                // previous lifetime.
                marker.Generation++;
            }

            instance.SetActive(true);
            RestartPlayback(instance);

            if (!pool.Active.Contains(instance))
                pool.Active.Add(instance);

            return instance;
        }

        public static T Spawn<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent = null) where T : Component
        {
            if (prefab == null)
                return null;

            var go = Spawn(prefab.gameObject, position, rotation, parent);
            if (go == null)
                return null;

            return go.GetComponent<T>();
        }

        public static bool IsPooled(GameObject instance)
        {
            return instance != null && instance.GetComponent<PooledCombatFx>() != null;
        }

        /// <summary>
        /// Objects without a marker are not pool-owned and are destroyed, after the delay if one is
        /// given. Pooled objects are recycled now, or queued against their current generation on
        /// unscaled time, so a time scale of zero does not stall them.
        /// </summary>
        public static void Release(GameObject instance, float delaySeconds = 0f)
        {
            if (instance == null)
                return;

            var marker = instance.GetComponent<PooledCombatFx>();
            if (marker == null)
            {
                if (delaySeconds > 0f)
                    Object.Destroy(instance, delaySeconds);
                else
                    Object.Destroy(instance);
                return;
            }

            EnsureTicker();
            // Clears any earlier queued release, so only the latest delay applies.
            CancelPending(instance);

            if (delaySeconds <= 0f)
            {
                Recycle(instance, immediate: true);
                return;
            }

            s_Pending.Add(new PendingRelease
            {
                Instance = instance,
                Generation = marker.Generation,
                ReleaseAt = Time.unscaledTime + delaySeconds
            });
        }

        /// <summary>
        /// Copies the live instances first, because Recycle removes entries from the Active lists
        /// it would otherwise be looping over.
        /// </summary>
        public static void RecycleAllActive()
        {
            var snapshot = new List<GameObject>(32);
            foreach (var pool in s_Pools.Values)
            {
                for (int i = 0; i < pool.Active.Count; i++)
                {
                    if (pool.Active[i] != null)
                        snapshot.Add(pool.Active[i]);
                }
            }

            for (int i = 0; i < snapshot.Count; i++)
                Recycle(snapshot[i], immediate: true);
        }

        public static void CancelPending(GameObject instance)
        {
            for (int i = s_Pending.Count - 1; i >= 0; i--)
            {
                if (s_Pending[i].Instance == instance)
                    s_Pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt does not shift entries that are still to be
        /// visited. Entries are dropped when the instance is gone or its generation has moved on,
        /// and kept until ReleaseAt has passed.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            for (int i = s_Pending.Count - 1; i >= 0; i--)
            {
                var entry = s_Pending[i];
                if (entry.Instance == null)
                {
                    s_Pending.RemoveAt(i);
                    continue;
                }

                var marker = entry.Instance.GetComponent<PooledCombatFx>();
                if (marker == null || marker.Generation != entry.Generation)
                {
                    s_Pending.RemoveAt(i);
                    continue;
                }

                if (now < entry.ReleaseAt)
                    continue;

                s_Pending.RemoveAt(i);
                Recycle(entry.Instance, immediate: true);
            }
        }

        /// <summary>
        /// Returns at once when the instance is already parked, which stops it being pushed onto
        /// the stack twice.
        /// </summary>
        private static void Recycle(GameObject instance, bool immediate)
        {
            if (instance == null)
                return;

            var marker = instance.GetComponent<PooledCombatFx>();
            Pool pool = null;

            if (marker != null && marker.IsInPool)
                return;

            if (marker != null && s_Pools.TryGetValue(marker.PrefabId, out pool))
                pool.Active.Remove(instance);
            else
                RemoveFromAllActiveLists(instance);

            // Without a marker the object never belonged to a pool and is simply destroyed.
            if (marker == null)
            {
                Object.Destroy(instance);
                return;
            }

            CancelPending(instance);
            marker.IsInPool = true;
            marker.Generation++;

            instance.SetActive(false);
            var t = instance.transform;
            // Parking under the root, which persists across scene loads, keeps parked instances
            // alive when a scene unloads.
            t.SetParent(Root, worldPositionStays: false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;

            if (pool != null)
                pool.Inactive.Push(instance);
            else if (immediate)
                Object.Destroy(instance);
        }

        private static void PurgeDestroyedActive(Pool pool)
        {
            for (int i = pool.Active.Count - 1; i >= 0; i--)
            {
                if (pool.Active[i] == null)
                    pool.Active.RemoveAt(i);
            }
        }

        private static void RemoveFromAllActiveLists(GameObject instance)
        {
            if (instance == null)
                return;

            foreach (var pool in s_Pools.Values)
                pool.Active.Remove(instance);
        }

        /// <summary>
        /// Adds or reuses the marker and strips per-instance lighting so the effects rely on
        /// particles alone.
        /// </summary>
        private static void PrepareInstance(GameObject instance, int prefabId)
        {
            var marker = instance.GetComponent<PooledCombatFx>();
            if (marker == null)
                marker = instance.AddComponent<PooledCombatFx>();
            marker.PrefabId = prefabId;
            marker.Generation = 0;

            // Lights on pooled FX are switched off; the FX rely on particle emission / color instead.
            var lights = instance.GetComponentsInChildren<Light>(true);
            for (int l = 0; l < lights.Length; l++)
            {
                lights[l].shadows = LightShadows.None;
                lights[l].enabled = false;
            }

            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                // With no stop action, finishing particle systems neither destroy nor disable the
                // object, which would break reuse.
                main.stopAction = ParticleSystemStopAction.None;
                var lightsModule = systems[i].lights;
                if (lightsModule.enabled)
                    lightsModule.enabled = false;
            }
        }

        /// <summary>Replay one-shot FX after an activate/deactivate cycle.</summary>
        private static void RestartPlayback(GameObject instance)
        {
            // Clear before Play discards particles left over from the previous use, and the true
            // arguments include child systems.
            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i].Clear(true);
                systems[i].Play(true);
            }

            var trails = instance.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++)
            {
                // Clearing trails stops them from drawing a streak from the instance's previous
                // position.
                trails[i].Clear();
                trails[i].emitting = true;
            }
        }

        /// <summary>
        /// Created lazily and kept across scene loads. It parents the parked instances and also
        /// hosts the ticker.
        /// </summary>
        private static Transform Root
        {
            get
            {
                if (s_Root == null)
                {
                    var rootGo = new GameObject("CombatFxPool");
                    Object.DontDestroyOnLoad(rootGo);
                    s_Root = rootGo.transform;
                }

                return s_Root;
            }
        }

        /// <summary>
        /// Reuses a ticker already on the root object, for example after the static reference was
        /// lost, before adding a new one.
        /// </summary>
        private static void EnsureTicker()
        {
            if (s_Ticker != null)
                return;

            var host = Root.gameObject;
            s_Ticker = host.GetComponent<CombatFxTicker>();
            if (s_Ticker == null)
                s_Ticker = host.AddComponent<CombatFxTicker>();
        }
    }

    /// <summary>Marks a GameObject instance as owned by <see cref="CombatFxPool"/>.</summary>
    public sealed class PooledCombatFx : MonoBehaviour
    {
        /// <summary>
        /// PrefabId is the pool key, Generation counts spawns and recycles, and IsInPool is true
        /// while the instance is parked.
        /// </summary>
        public int PrefabId;
        public int Generation;
        internal bool IsInPool;
    }

    /// <summary>Pumps timed releases from <see cref="CombatFxPool"/>.</summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class CombatFxTicker : MonoBehaviour
    {
        /// <summary>
        /// The late execution order lets due releases run after default-order scripts have updated
        /// this frame.
        /// </summary>
        private void Update()
        {
            CombatFxPool.Tick();
        }
    }
}
