using System.Reflection;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class WeatherTests
{
    private static string Override() => (string)typeof(EnvMan)
        .GetMethod("GetEnvironmentOverride", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(EnvMan.instance, null);

    [Fact]
    public void DomeWeatherOverridesInsideAndRainsOnlyInsideTheDome()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        try
        {
            World.Activate(dome, Heightmap.Biome.Swamp);
            Assert.Equal("Rain", Override());
            GameObject volume = GameObject.Find("BiomeGenerator weather: Rain");
            Assert.NotNull(volume);
            int count = 0;
            var particles = new ParticleSystem.Particle[4096];
            foreach (ParticleSystem system in volume.GetComponentsInChildren<ParticleSystem>())
            {
                int n = system.GetParticles(particles);
                count += n;
                for (int i = 0; i < n; i++)
                {
                    Vector3 offset = particles[i].position - dome.DomeCenter; // clipped every 0.05 s; rain falls 18 m/s
                    Assert.True(offset.magnitude <= dome.DomeRadius + 2f && offset.y >= -dome.DomeRadius * 0.25f - 2f, offset.ToString());
                }
            }
            Assert.True(count > 0);

            World.Stand(-300f, 300f + dome.DomeRadius + 20f);
            Assert.Null(Override());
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
        FieldInfo time = typeof(ZNet).GetField("m_netTime", BindingFlags.NonPublic | BindingFlags.Instance);
        object saved = time.GetValue(ZNet.instance);
        try
        {
            Player.m_localPlayer.AddKnownBiome(Heightmap.Biome.Meadows);
            dome.ApplyBiome(Heightmap.Biome.Meadows);
            int clear = 0, slots = 400;
            for (int slot = 0; slot < slots; slot++)
            {
                time.SetValue(ZNet.instance, slot * 300.0);
                string name = DomeWeather.Select(dome).m_name;
                time.SetValue(ZNet.instance, slot * 300.0 + 0.5);
                Assert.Equal(name, DomeWeather.Select(dome).m_name);
                if (name == "Clear") clear++;
            }
            Assert.InRange(clear / (float)slots, 0.65f, 0.85f); // Meadows: Clear 3, Rain 1
        }
        finally
        {
            time.SetValue(ZNet.instance, saved);
            World.Remove(dome);
        }
    }
}
