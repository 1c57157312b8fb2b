using Unity.FPS.Game;
using UnityEngine;
using Xunit;

/// <summary>J36: CombatFxPool (with its CombatFxTicker) and the SFX sources handed back by SfxReturnMarker.</summary>
public class CombatFxTests : EngineFixture
{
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
        var weapon = new GameObject("Weapon").AddComponent<WeaponController>();
        weapon.transform.position = new Vector3(1f, 2f, 3f);
        weapon.MuzzleFlashPrefab = Prefab("MuzzleFlash");
        weapon.ShootSfx = AudioClip.Create("shot", 22050, 1, 44100, false);   // 0.5 s
        weapon.DelayBetweenShots = 0.1f;

        Assert.True(weapon.HandleShootInputs(true, false, false));
        var flash = Object.FindFirstObjectByType<PooledCombatFx>();
        var sfx = Object.FindFirstObjectByType<AudioSource>();
        Assert.Equal(new Vector3(1f, 2f, 3f), flash.transform.position);
        Assert.True(sfx.isPlaying);

        EngineLoop.RunSeconds(0.7f);            // the clip (+0.1 s) is over, the flash (2 s) is not
        Assert.False(sfx.gameObject.activeSelf);
        Assert.True(flash.gameObject.activeSelf);
        EngineLoop.RunSeconds(1.4f);
        Assert.False(flash.gameObject.activeSelf);

        weapon.transform.position = new Vector3(5f, 0f, 0f);
        Assert.True(weapon.HandleShootInputs(true, false, false));
        Assert.Same(flash, Object.FindFirstObjectByType<PooledCombatFx>());
        Assert.Same(sfx, Object.FindFirstObjectByType<AudioSource>());
        Assert.Equal(new Vector3(5f, 0f, 0f), flash.transform.position);
        Assert.Single(Object.FindObjectsByType<PooledCombatFx>(FindObjectsInactive.Include, FindObjectsSortMode.None));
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
        Assert.Equal(delay > 0f, go != null);
        EngineLoop.RunSeconds(delay);
        Assert.True(go == null);
    }
}
