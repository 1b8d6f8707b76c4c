/*
 * Checks that an active Mistlands dome empties both the world's "ParticleMist" system and the
 * zone's ground mist emitter inside its radius, while mist outside the dome remains. It also
 * checks that the location placed for the dome has its Mister disabled and no particles, and that
 * the world mist comes back once the dome is switched off. Within counts particles by ground
 * distance through one shared buffer, and LocationEmitter finds the placed location's emitter.
 */
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class MistTests
{
    /// <summary>
    /// One buffer is reused by every Within call; GetParticles copies at most its 4096 slots, so
    /// only that many particles are counted.
    /// </summary>
    private static readonly ParticleSystem.Particle[] Buffer = new ParticleSystem.Particle[4096];

    /// <summary>The particles of the system that stand within the radius of the center, across the ground.</summary>
    private static int Within(ParticleSystem system, Vector3 center, float radius)
    {
        int count = 0, n = system.GetParticles(Buffer);
        for (int i = 0; i < n; i++)
        {
            // Only x and z enter the test, so height is ignored, and squared lengths are compared
            // to avoid a square root: an offset of (3, 50, 4) gives 9 + 16 = 25, which is counted
            // for a radius of 6 (36).
            Vector3 d = Buffer[i].position - center;
            if (d.x * d.x + d.z * d.z < radius * radius) count++;
        }
        return count;
    }

    private static MistEmitter LocationEmitter(ShieldGeneratorBiomeChanger dome)
    {
        // Picks, from the objects that LocationTests.Placed returns for this dome, the one whose
        // prefab hash is that of "LocationProxy".
        ZDO proxy = LocationTests.Placed(dome).Find(z => z.GetPrefab() == "LocationProxy".GetStableHashCode());
        // Passing true also finds an emitter on an inactive child.
        return ZNetScene.instance.FindInstance(proxy.m_uid).GetComponentInChildren<MistEmitter>(true);
    }

    [Fact]
    public void MistlandsDomeClearsTheWorldsMistUntilSwitchedOffAndItsLocationBringsNone()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(0f, -400f); // Mistlands ground, zone (0, -6)
        ParticleSystem mist = GameObject.Find("ParticleMist").GetComponent<ParticleSystem>();
        ParticleSystem ground = GameObject.Find("Zone (0, -6)").GetComponentInChildren<MistEmitter>().GetComponent<ParticleSystem>();
        Vector3 center = dome.transform.position;
        try
        {
            // Three seconds let the world mist fill in, and the assertion that follows proves
            // there was mist for the dome to clear.
            World.Seconds(3f);
            Assert.True(Within(mist, center, 20f) > 0);
            LandscapeTests.Grow(dome, Heightmap.Biome.Mistlands);
            float radius = dome.DomeRadius;
            // Puts the player 8 m inside the dome's edge, so the checks run from within the dome.
            World.Stand(center.x + radius - 8f, center.z);
            World.Seconds(6f);
            // The world mist count leaves out a 3 m band inside the edge, while the ground mist
            // below must be clear to within 0.1 m of it.
            Assert.Equal(0, Within(mist, center, radius - 3f));
            Assert.True(mist.particleCount > 0); // outside the dome the mist stays
            Assert.Equal(0, Within(ground, center, radius - 0.1f));
            Assert.True(ground.particleCount > 0);
            MistEmitter location = LocationEmitter(dome);
            Assert.False(location.GetComponent<Mister>().enabled);
            Assert.Equal(0, location.GetComponent<ParticleSystem>().particleCount);

            dome.SetEnabled(false);
            // Waits until DomeActive is false, then allows two seconds for mist to drift back
            // inside the old radius.
            LandscapeTests.Until(() => !dome.DomeActive);
            World.Seconds(2f);
            Assert.True(Within(mist, center, radius - 3f) > 0);
        }
        finally
        {
            LandscapeTests.Finish(dome);
        }
    }
}
