/*
 * Tests how domes change snow. Torch materials are swapped for snowless copies and the original
 * instances come back. Pieces gather snow in fixed steps under a DeepNorth dome. Paint made inside
 * a Mountain dome is stored in the terrain ZDO and restored on removal. Native snow is hidden
 * under a Meadows dome on northern ground. The snowdrift setting removes dome snow. Green reads
 * the paint mask's green channel and Cultivate paints around a point, so each test compares Green
 * before and after a dome acts.
 */
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class SnowTests
{
    /// <summary>
    /// Reads the green channel of the heightmap paint mask at the point; the tests expect 1 after a
    /// full-strength cultivate and 0 where a dome has cleared it.
    /// </summary>
    private static float Green(Vector3 point) => Heightmap.FindHeightmap(point).GetPaintMask(point).g;

    /// <summary>
    /// Paints a 3 m radius of Cultivate; the default strength of 1 yields a green of 1, while 0.5
    /// leaves a partial value.
    /// </summary>
    private static void Cultivate(Vector3 point, float strength = 1f) => TerrainComp.FindTerrainCompiler(point).DoOperation(point, Vector3.zero,
        new TerrainOp.Settings { m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = 3f, m_paintStrength = strength });

    [Fact]
    public void ObjectsInASnowlessDomeOnMountainGroundGetDryMaterialsAndTheirOwnBack()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        // Creates the torch straight from a new ZDO 10 m east of the dome's center, bypassing
        // piece placement.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(-290f, 35f, 300f), "piece_groundtorch_mist".GetStableHashCode());
        GameObject torch = ZNetScene.instance.CreateObject(zdo);
        Renderer renderer = torch.transform.Find("model").GetComponent<Renderer>();
        // The torch's own material is kept by reference, so the end of the test can check by
        // identity that the same instance came back.
        Material own = renderer.sharedMaterial;
        try
        {
            World.Activate(dome, Heightmap.Biome.Meadows);
            Material dry = renderer.sharedMaterial;
            Assert.NotSame(own, dry);
            // The dry material has _AddSnow 0 and _SnowLevel 0 while the torch's own material
            // still has _AddSnow 1, so the dome swapped in another material rather than editing
            // the shared one.
            Assert.Equal(0, dry.GetInteger("_AddSnow"));
            Assert.Equal(0f, dry.GetFloat("_SnowLevel"));
            Assert.Equal(1, own.GetInteger("_AddSnow"));
            // Calling Remove again in finally does no harm: once the dome is destroyed, the Unity
            // null check in World.Remove skips the destroy and only waits one second.
            World.Remove(dome);
            World.Seconds(1f);
            Assert.Same(own, renderer.sharedMaterial);
        }
        finally
        {
            ZNetScene.instance.Destroy(torch);
            World.Remove(dome);
        }
    }

    [Fact]
    public void PiecesInADeepNorthDomeGatherSnowEverySecond()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        WearNTear piece = Game.PlacePiece("piece_groundtorch_mist", new Vector3(-295f, 0f, 305f)).GetComponent<WearNTear>();
        try
        {
            World.Activate(dome, Heightmap.Biome.DeepNorth, 3f);
            // With WearNTear disabled, the game's own snow step stops, so any buildup must come
            // from the plug-in.
            piece.enabled = false; // the game's own snow step; the plug-in's manager runs regardless
            float before = piece.m_snowBuildup;
            World.Seconds(3f);
            // Converts the gain into steps of 0.08 each. Three seconds give 2 to 3 steps depending
            // on when the first tick falls; a gain of 0.24 is 3 steps. The next assertion demands
            // a whole number of steps.
            float steps = (piece.m_snowBuildup - before) / 0.08f;
            Assert.InRange(steps, 1.99f, 3.01f);
            Assert.Equal(Mathf.Round(steps), steps, 2);
            Assert.True(piece.m_snow.activeSelf);
        }
        finally
        {
            ZNetScene.instance.Destroy(piece.gameObject);
            World.Remove(dome);
        }
    }

    [Fact]
    public void SnowPaintInAMountainDomeIsKeptInTheZdoAndAppliedOnRebuild()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        Vector3 point = new Vector3(-290f, 0f, 290f);
        try
        {
            // Outside a dome, cultivating paints full green; under a Mountain dome the same paint
            // reads 0, its data is kept under biomegen_native_snow_v1, and it is back to 1 a
            // second after the dome is removed.
            Cultivate(point);
            World.Frames(2);
            Assert.Equal(1f, Green(point));
            World.Activate(dome, Heightmap.Biome.Mountain);
            Cultivate(point);
            World.Frames(2);
            ZDO terrain = TerrainComp.FindTerrainCompiler(point).GetComponent<ZNetView>().GetZDO();
            Assert.NotNull(terrain.GetByteArray("biomegen_native_snow_v1", null));
            Assert.Equal(0f, Green(point));
            World.Remove(dome);
            World.Seconds(1f);
            Assert.Equal(1f, Green(point));
        }
        finally
        {
            World.Remove(dome);
        }
    }

    [Fact]
    public void NativeSnowIsHiddenInANonNorthDomeOnNorthGround()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(400f, 1300f);
        Vector3 point = new Vector3(410f, 0f, 1290f);
        try
        {
            // Half strength leaves a partial green above 0.1, which the Meadows dome must hide
            // completely.
            Cultivate(point, 0.5f);
            World.Frames(2);
            Assert.True(Green(point) > 0.1f);
            World.Activate(dome, Heightmap.Biome.Meadows);
            Assert.Equal(0f, Green(point));
        }
        finally
        {
            World.Remove(dome);
        }
    }

    [Fact]
    public void SnowdriftsSettingOffTurnsDomeSnowOff()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-300f, 300f);
        Vector3 point = new Vector3(-310f, 0f, 305f);
        try
        {
            World.Activate(dome, Heightmap.Biome.DeepNorth);
            // The DeepNorth dome both paints snow at a point about 11 m from its center and
            // creates the biomegen_snow_layer object.
            Assert.True(Green(point) > 0.2f);
            Assert.NotNull(GameObject.Find("biomegen_snow_layer"));
            // Turning the setting off must clear the paint and the layer within a second; finally
            // sets it back to true so later tests start with snow enabled.
            BiomeSnowdrifts.SnowEnabled.Value = false;
            World.Seconds(1f);
            Assert.Equal(0f, Green(point));
            Assert.Null(GameObject.Find("biomegen_snow_layer"));
        }
        finally
        {
            BiomeSnowdrifts.SnowEnabled.Value = true;
            World.Remove(dome);
        }
    }
}
