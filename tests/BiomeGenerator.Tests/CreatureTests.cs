using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class CreatureTests
{
    [Fact]
    public void CreaturesSpawnOnlyInDomesThatAllowThemAndWildOnesLeaveWhenTheBiomeChanges()
    {
        World.Start();
        // Creatures that earlier domes here left behind fill the game's quota (2 a kind a zone) and sit where this dome grows.
        foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && Mathf.Abs(c.transform.position.x) < 100f && Mathf.Abs(c.transform.position.z + 400f) < 100f).ToList())
            ZNetScene.instance.Destroy(c.gameObject);
        // Snapshot of existing characters, so the cleanup removes only what this test added.
        var before = new HashSet<Character>(Character.GetAllCharacters());
        GameObject boar = ZNetScene.instance.GetPrefab("Boar");
        ShieldGeneratorBiomeChanger dome = World.Build(0f, -400f);
        GameObject spawner = new GameObject("test_spawner"), area = new GameObject("test_spawnarea");
        try
        {
            // Boars live in Meadows, not on this Mistlands ground; the game seeks points 40 m from the player,
            // outside this 30 m dome, so a boar inside comes from the dome's own search. The dome is let grow to
            // its full radius first: the cleanup removes only what is inside the dome when the biome changes.
            World.Activate(dome, Heightmap.Biome.Meadows);
            World.Stand(0f, -400f);
            // Waits at most 15 s (30 × 0.5 s) for the first spawn inside.
            for (int i = 0; i < 30 && !Inside(dome).Any(); i++) World.Seconds(0.5f);
            Assert.Contains(Inside(dome), c => Utils.GetPrefabName(c.gameObject) == "Boar");

            // About 7 m from the centre, well inside the 30 m dome; as a tamed creature it must
            // survive the biome change.
            Character tame = Object.Instantiate(boar, dome.DomeCenter + new Vector3(5f, 0f, 5f), Quaternion.identity).GetComponent<Character>();
            tame.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
            dome.SetCreatures(false);
            // Counted now so it matches the number the biome change reports as removed.
            int wild = Inside(dome).Count(c => !c.IsTamed()); // with creatures off nothing spawns inside any more
            Player.m_localPlayer.AddKnownBiome(Heightmap.Biome.BlackForest);
            string log = World.Capture(() => { dome.ApplyBiome(Heightmap.Biome.BlackForest); World.Seconds(1f); });
            Assert.Contains(Loc.Format("bg_msg_034", wild), log);
            Assert.Equal(new[] { tame }, Inside(dome));

            // Standing near the edge, a quarter of the game's candidate points fall inside the Black Forest dome.
            World.Stand(25f, -400f);
            World.Seconds(8f);
            Assert.Equal(new[] { tame }, Inside(dome));

            // 10 m from the centre, inside the dome.
            spawner.transform.position = area.transform.position = dome.DomeCenter + new Vector3(-10f, 0f, 0f);
            spawner.AddComponent<CreatureSpawner>().m_creaturePrefab = boar;
            area.AddComponent<SpawnArea>().m_prefabs.Add(boar);
            // Both spawn paths refuse inside a dome with creatures off: Spawn gives null and
            // SpawnOne false.
            Assert.Null(spawner.GetComponent<CreatureSpawner>().Spawn());
            Assert.False(area.GetComponent<SpawnArea>().SpawnOne());
            Assert.Equal(new[] { tame }, Inside(dome));
        }
        finally
        {
            Object.Destroy(spawner);
            Object.Destroy(area);
            foreach (Character c in Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList()) ZNetScene.instance.Destroy(c.gameObject);
            World.Remove(dome);
        }
    }

    /// <summary>
    /// The null check drops characters destroyed since the list was built, as destroyed Unity
    /// objects compare equal to null.
    /// </summary>
    private static List<Character> Inside(ShieldGeneratorBiomeChanger dome) =>
        Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && dome.ContainsXZ(c.transform.position)).ToList();
}
