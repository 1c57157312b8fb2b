/*
 * Checks that combat effects go through CombatFxPool. A weapon shot takes a muzzle flash and a
 * sound, parks both when their time runs out and reuses them on the next shot. A delayed release
 * that falls due after a recycle does not end a later use, and a double release parks once. At 64
 * live instances the oldest is reused, and objects the pool never made are destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>J36: CombatFxPool (with its CombatFxTicker) and the SFX sources handed back by SfxReturnMarker.</summary>
public class CombatFxTests : EngineFixture
{
    /// <summary>
    /// The object is made while a PrefabScope is open, and the tests use it only as the template
    /// passed to CombatFxPool.Spawn.
    /// </summary>
    static GameObject Prefab(string name)
    {
        using (new PrefabScope())
        {
            return new GameObject(name);
        }
    }

    [Fact]
    public void WeaponShotTakesFlashAndSoundFromThePoolsAndGetsThemBack()
    {
        GameHost.Boot();
        GameHost.RunSeconds(0.1f);
        WeaponController blaster = PlayerWeaponsManager.FindLocalManager().GetActiveWeapon();
        Fire();
        // Single fails if the shot made no flash instance or more than one.
        GameObject flash = Pooled(blaster.MuzzleFlashPrefab.name).Single();
        AudioSource sfx = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(a => a.clip == blaster.ShootSfx);
        Assert.True(sfx.isPlaying);

        GameHost.RunSeconds(0.6f);              // the clip (0.5 s +0.1 s) is over, the flash (2 s) is not
        Assert.False(sfx.gameObject.activeSelf);
        Assert.True(flash.activeSelf);
        // 0.6 s plus 1.4 s reaches the flash's 2 s, so it is parked now.
        GameHost.RunSeconds(1.4f);
        Assert.False(flash.activeSelf);

        Fire();
        // There is still one instance after the second shot, so the parked flash was taken again
        // rather than a new one made.
        Assert.Same(flash, Pooled(blaster.MuzzleFlashPrefab.name).Single());
        Assert.True(flash.activeSelf && sfx.isPlaying);
    }

    static void Fire()
    {
        Mouse.current.leftButton.Press();
        GameHost.RunSeconds(0.05f);
        Mouse.current.leftButton.Release();
    }

    static IEnumerable<GameObject> Pooled(string prefab)
    {
        // Inactive objects are included so that parked instances are counted too.
        return Object.FindObjectsByType<PooledCombatFx>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(f => f.gameObject).Where(g => g.name.StartsWith(prefab));
    }

    [Fact]
    public void ReleaseQueuedForAnEarlierUseDoesNotEndTheNextUse()
    {
        GameObject prefab = Prefab("Impact");
        GameObject fx = CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);
        CombatFxPool.Release(fx, 1f);
        EngineLoop.RunSeconds(0.5f);
        CombatFxPool.RecycleAllActive();        // what a goal replay does when it starts
        Assert.False(fx.activeSelf);

        Assert.Same(fx, CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity));
        // The release made at 0 s with a 1 s delay falls due at 1 s. At 1.5 s the respawned
        // instance is still active, so that stale release was dropped.
        EngineLoop.RunSeconds(1f);
        Assert.True(fx.activeSelf);
    }

    [Fact]
    public void ReleasingTwiceParksTheInstanceOnce()
    {
        GameObject prefab = Prefab("Projectile");
        GameObject fx = CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);
        CombatFxPool.Release(fx);
        CombatFxPool.Release(fx);

        GameObject a = CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);
        GameObject b = CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);
        // Had the second Release queued the instance twice, both Spawns would return the same
        // object.
        Assert.NotSame(a, b);
        Assert.True(a.activeSelf && b.activeSelf);
    }

    [Fact]
    public void AtTheCapTheOldestActiveInstanceIsReused()
    {
        GameObject prefab = Prefab("Spark");
        GameObject first = CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);
        for (int i = 1; i < 64; i++)
            CombatFxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);

        Assert.Same(first, CombatFxPool.Spawn(prefab, Vector3.one, Quaternion.identity));
        Assert.Equal(Vector3.one, first.transform.position);
        // This search leaves out inactive objects, so 64 counts live instances: the 65th spawn
        // added none.
        Assert.Equal(64, Object.FindObjectsByType<PooledCombatFx>(FindObjectsSortMode.None).Length);
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(1f)]
    public void ReleasingAnObjectThePoolDoesNotOwnDestroysIt(float delay)
    {
        var go = new GameObject("PlacedProjectile");
        CombatFxPool.Release(go, delay);
        EngineLoop.Step();
        // With delay 0, one step destroys the object; with delay 1 it survives the step and is
        // gone once the second has passed.
        Assert.Equal(delay > 0f, go != null);
        EngineLoop.RunSeconds(delay);
        Assert.True(go == null);
    }
}
