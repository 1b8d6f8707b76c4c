using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class MistTests
{
    [Fact]
    public void MistlandsDomeClearsMistAndGivesEmittersNoPoint()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(300f, -300f);
        GameObject mist = new GameObject("test_mist");
        ParticleSystem particles = mist.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        particles.Stop();
        mist.AddComponent<ParticleMist>();
        MistEmitter emitter = mist.AddComponent<MistEmitter>();
        Vector3 inside = dome.transform.position + new Vector3(5f, 2f, 5f), outside = inside + new Vector3(60f, 0f, 0f);
        try
        {
            World.Activate(dome, Heightmap.Biome.Mistlands);
            foreach (Vector3 point in new[] { inside, outside })
                particles.Emit(new ParticleSystem.EmitParams { position = point, startLifetime = 100f }, 5);
            World.Frames(5);
            var left = new ParticleSystem.Particle[10];
            Assert.Equal(5, particles.GetParticles(left));
            Assert.All(left[..5], p => Assert.Equal(outside, p.position));
            Assert.False(emitter.GetRandomPoint(inside, 2f, out _));
            Assert.True(emitter.GetRandomPoint(outside, 2f, out _));
        }
        finally
        {
            Object.Destroy(mist);
            World.Remove(dome);
        }
    }
}
