/*
 * Tests dome weather by moving ZNet's private network time through reflection and reading EnvMan's
 * private environment override. One test checks that thunderstorm rain stays inside the dome, its
 * loop is silent inside and audible outside, and lightning flashes. Another checks that Ashlands
 * heat distortion is hidden only from a player inside. The last checks that each time slot rolls
 * one weighted environment. Tests that change the time restore it in finally.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class WeatherTests
{
    /// <summary>
    /// Calls EnvMan's non-public GetEnvironmentOverride on the live instance; the test expects the
    /// dome's environment name inside and null outside.
    /// </summary>
    private static string Override() => (string)typeof(EnvMan)
        .GetMethod("GetEnvironmentOverride", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(EnvMan.instance, null);

    /// <summary>
    /// Cached handle on ZNet's private network time, which is read and written as a double.
    /// </summary>
    private static readonly FieldInfo NetTime = typeof(ZNet).GetField("m_netTime", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>Moves the world's time on by the step until the dome's weather is a thunderstorm.</summary>
    private static void UntilThunder(ShieldGeneratorBiomeChanger dome, double step)
    {
        // The do-while advances at least once, so each call moves to a later step even when the
        // weather is already a thunderstorm.
        do NetTime.SetValue(ZNet.instance, (double)NetTime.GetValue(ZNet.instance) + step);
        while (DomeWeather.Select(dome).m_name != "ThunderStorm");
    }

    [Fact]
    public void ThunderstormDomeRainsOnlyInsideFlashesAndPlaysItsLoopOnlyToThoseOutside()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        object saved = NetTime.GetValue(ZNet.instance);
        try
        {
            World.Activate(dome, Heightmap.Biome.BlackForest, 1f);
            // Steps of 300 s move one weather slot at a time, the same slot length that
            // EnvironmentIsAWeightedRollPerSlot uses.
            UntilThunder(dome, 300.0);
            World.Seconds(1f);
            Assert.Equal("ThunderStorm", Override());
            GameObject volume = GameObject.Find("BiomeGenerator weather: ThunderStorm");
            int count = 0;
            var particles = new ParticleSystem.Particle[4096];
            foreach (ParticleSystem system in volume.GetComponentsInChildren<ParticleSystem>())
            {
                int n = system.GetParticles(particles);
                count += n;
                for (int i = 0; i < n; i++)
                {
                    Vector3 offset = particles[i].position - dome.DomeCenter; // clipped every 0.05 s; rain falls 18 m/s
                    // For a radius of 40, a particle may be at most 42 m from the center and no
                    // more than 12 m below it.
                    Assert.True(offset.magnitude <= dome.DomeRadius + 2f && offset.y >= -dome.DomeRadius * 0.25f - 2f, offset.ToString());
                }
            }
            Assert.True(count > 0);
            AudioSource loop = volume.GetComponent<AudioSource>();
            Assert.True(loop.isPlaying);
            Assert.Equal("Thunder_Loop", loop.clip.name);
            // Inside the dome the loop plays but at volume 0.
            Assert.Equal(0f, loop.volume);

            bool flashed = false; // a flash may start every 7 s of a thunderstorm
            // Tries up to 60 thunderstorm steps, 7 s apart, until the "Local lightning" light
            // shows a nonzero intensity.
            for (int slot = 0; slot < 60 && !flashed; slot++)
            {
                UntilThunder(dome, 7.0);
                World.Frames(1);
                Light lightning = GameObject.Find("Local lightning")?.GetComponent<Light>();
                flashed = lightning != null && lightning.intensity > 0f;
            }
            Assert.True(flashed);

            // 20 m outside the edge there is no override, and the loop must play at 0.8 × 0.7 =
            // 0.56 to 3 decimal places.
            World.Stand(-300f, 300f + dome.DomeRadius + 20f);
            Assert.Null(Override());
            loop = GameObject.Find("BiomeGenerator weather: ThunderStorm").GetComponent<AudioSource>();
            Assert.Equal(0.8f * 0.7f, loop.volume, 3);
        }
        finally
        {
            NetTime.SetValue(ZNet.instance, saved);
            World.Remove(dome);
        }
    }

    [Fact]
    public void AshlandsDomeHidesTheNativeHeatDistortionFromThePlayerInside()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(0f, -1300f);
        // Passing true finds the Ashlands heat renderer even while its object is inactive.
        Renderer heat = EnvMan.instance.GetEnv("Ashlands").m_envObject.GetComponentInChildren<Renderer>(true);
        try
        {
            World.Activate(dome, Heightmap.Biome.AshLands, 2f);
            // Inside the dome the heat object stays active and only its renderer is disabled; 20 m
            // outside, the renderer is on again.
            Assert.True(heat.gameObject.activeInHierarchy);
            Assert.False(heat.enabled);
            World.Stand(0f, -1300f + dome.DomeRadius + 20f);
            Assert.True(heat.gameObject.activeInHierarchy);
            Assert.True(heat.enabled);
        }
        finally
        {
            World.Remove(dome);
        }
    }

    [Fact]
    public void EnvironmentIsAWeightedRollPerSlot()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        object saved = NetTime.GetValue(ZNet.instance);
        try
        {
            Player.m_localPlayer.AddKnownBiome(Heightmap.Biome.Meadows);
            dome.ApplyBiome(Heightmap.Biome.Meadows);
            // 400 slots, each 300 s apart; reading again 0.5 s into a slot must give the same
            // name, so the roll is fixed per slot.
            int clear = 0, slots = 400;
            for (int slot = 0; slot < slots; slot++)
            {
                NetTime.SetValue(ZNet.instance, slot * 300.0);
                string name = DomeWeather.Select(dome).m_name;
                NetTime.SetValue(ZNet.instance, slot * 300.0 + 0.5);
                Assert.Equal(name, DomeWeather.Select(dome).m_name);
                if (name == "Clear") clear++;
            }
            // Weights of 3 for Clear and 1 for Rain predict a Clear share of 0.75, about 300 of
            // the 400 slots, and the range allows for spread around that.
            Assert.InRange(clear / (float)slots, 0.65f, 0.85f); // Meadows: Clear 3, Rain 1
        }
        finally
        {
            NetTime.SetValue(ZNet.instance, saved);
            World.Remove(dome);
        }
    }
}
