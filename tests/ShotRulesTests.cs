using Unity.FPS.Game;
using UnityEngine;
using Xunit;

/// <summary>Rules the shot (J26) and skin (J34) jobs rest on: ShotSpread and WeaponSkinCatalog.NormalizeLoadout.</summary>
public class ShotRulesTests : EngineFixture
{
    [Fact]
    public void SpreadIsReproduciblePerShotAndPelletAndStaysInsideTheCone()
    {
        Vector3 forward = new Vector3(0f, 0f, 3f);
        Assert.Equal(Vector3.forward, ShotSpread.Direction(forward, 0f, 7u, 2));

        Vector3 first = ShotSpread.Direction(forward, 10f, 7u, 0);
        for (int pellet = 0; pellet < 8; pellet++)
        {
            Vector3 dir = ShotSpread.Direction(forward, 10f, 7u, pellet);
            // Client and server compute the same pellet independently.
            Assert.Equal(dir, ShotSpread.Direction(forward, 10f, 7u, pellet));
            Assert.InRange(dir.magnitude, 0.999f, 1.001f);
            Assert.InRange(Vector3.Angle(Vector3.forward, dir), 0f, 10.01f);
            if (pellet > 0)
                Assert.NotEqual(first, dir);
        }
        Assert.NotEqual(first, ShotSpread.Direction(forward, 10f, 8u, 0));
    }

    [Theory]
    [InlineData("neon|shadow|neon|neon", "neon|factory|neon")]   // unknown id replaced, extra slot dropped
    [InlineData("neon", "neon|factory|factory")]                 // missing slots filled
    public void LoadoutIsNormalisedToThreeKnownSkins(string loadout, string expected)
    {
        Scenes.Register();   // the host's Resources hold the project's skin catalog
        Assert.Equal(expected, WeaponSkinCatalog.NormalizeLoadout(loadout));
    }
}
