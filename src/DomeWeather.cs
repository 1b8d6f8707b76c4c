/*
 * Renders a local copy of a biome's weather inside each active dome near the local player, and
 * mutes the game's own weather particles and heat haze while the camera is inside a dome. Each
 * frame, Update handles camera entry and exit, drops volumes for domes that are inactive or
 * farther than radius plus 180, and picks an environment for each nearby dome. That choice comes
 * from a weighted roll that DomeWeatherSchedule holds steady over staggered 300-second slots. A
 * volume is cloned again when its environment, radius or day flag changes. Between rebuilds it
 * gets hand-emitted rain or snow, clipping to the dome sphere and timed lightning flashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BiomeGenerator;

internal static class DomeWeather
{
	/// <summary>
	/// One looping rain or snow system whose particles come only from Emit. Share splits the dome's
	/// total rate across all such systems. Accumulator carries fractional particles between frames,
	/// and Random is seeded from the dome and the system name so placement repeats.
	/// </summary>
	private sealed class Precipitation
	{
		internal ParticleSystem System;
		internal bool Rain;
		internal System.Random Random;
		internal ParticleSystemRenderer Renderer;
		internal float Accumulator;
		internal float Share;
	}

	/// <summary>
	/// Per-dome clone state. Radius, Day and Environment record what Build used so Update can
	/// detect when to rebuild. FlashSlot starts at long.MinValue so the first Flash call always
	/// rolls, and Particles is a scratch buffer shared by every system in Clip.
	/// </summary>
	private sealed class Volume
	{
		internal ShieldGeneratorBiomeChanger Dome;
		internal EnvSetup Environment;
		internal GameObject Root;
		internal Light Lightning;
		internal AudioSource Ambient;
		internal bool Day;
		internal float Radius;
		internal float NextClip;
		internal float FlashUntil;
		internal long FlashSlot = long.MinValue;
		internal readonly List<ParticleSystem> Systems = new();
		internal readonly List<Precipitation> Precipitation = new();
		internal ParticleSystem.Particle[] Particles = new ParticleSystem.Particle[1024];
	}

	private static readonly Dictionary<ShieldGeneratorBiomeChanger, Volume> Volumes = new();
	/// <summary>
	/// Scratch list of domes to drop, because Volumes cannot be changed while it is being
	/// enumerated.
	/// </summary>
	private static readonly List<ShieldGeneratorBiomeChanger> Remove = new();
	/// <summary>
	/// Reflected private EnvMan fields; if a lookup yields null, the ?. uses below skip the access.
	/// </summary>
	private static readonly FieldInfo CurrentParticles = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
	private static readonly FieldInfo CurrentEnvObject = AccessTools.Field(typeof(EnvMan), "m_currentEnvObject");
	/// <summary>
	/// Maps each native heat renderer hidden here to its enabled state beforehand, so leaving the
	/// dome can restore it exactly.
	/// </summary>
	private static readonly Dictionary<Renderer, bool> HiddenNativeHeat = new();
	private static readonly List<Renderer> HeatRenderers = new();
	private static readonly List<Renderer> HeatScan = new();
	private static bool WasInside;
	private static GameObject HeatSource;

	/// <summary>
	/// Weighted pick over the sector's environments. Total sums the clamped weights, and the roll
	/// is a scheduled value scaled by that total. For example, weights 1 and 3 give total 4, and a
	/// roll of 0.5 becomes 2. After subtracting 1 it is 1, after subtracting 3 it is -2, so the
	/// second entry wins. When every weight is zero or less, the first loop skips them all and the
	/// last loop returns the first non-null environment.
	/// </summary>
	internal static EnvSetup Select(ShieldGeneratorBiomeChanger dome)
	{
		if (EnvMan.instance == null || ZNet.instance == null)
		{
			return null;
		}
		List<EnvEntry> entries = EnvMan.instance.GetAvailableEnvironments(ShieldGeneratorBiomeChanger.GetSectorFor(dome.SelectedBiome));
		if (entries == null || entries.Count == 0)
		{
			return null;
		}
		float total = 0f;
		foreach (EnvEntry entry in entries)
		{
			if (entry.m_env != null)
			{
				total += Mathf.Max(0f, entry.m_weight);
			}
		}
		double roll = DomeWeatherSchedule.Roll(dome.DomeKey, (int)dome.SelectedBiome, ZNet.instance.GetTimeSeconds()) * total;
		foreach (EnvEntry entry in entries)
		{
			if (entry.m_env == null || entry.m_weight <= 0f)
			{
				continue;
			}
			roll -= entry.m_weight;
			if (roll <= 0.0)
			{
				return entry.m_env;
			}
		}
		foreach (EnvEntry entry in entries)
		{
			if (entry.m_env != null)
			{
				return entry.m_env;
			}
		}
		return null;
	}

	/// <summary>
	/// True only when the point lies in a dome that yields an environment.
	/// </summary>
	internal static bool TryGetEnvironment(Vector3 point, out EnvSetup environment)
	{
		ShieldGeneratorBiomeChanger dome = ShieldGeneratorBiomeChanger.FindDome(point);
		environment = dome != null ? Select(dome) : null;
		return environment != null;
	}

	/// <summary>
	/// False without a local player or when indoors. Otherwise it tests the camera position,
	/// falling back to the player position when there is no main camera.
	/// </summary>
	internal static bool CameraInside()
	{
		if (Player.m_localPlayer == null || Player.m_localPlayer.InInterior())
		{
			return false;
		}
		Camera camera = Utils.GetMainCamera();
		return ShieldGeneratorBiomeChanger.FindDome(camera != null ? camera.transform.position : Player.m_localPlayer.transform.position) != null;
	}

	internal static void Update()
	{
		if (Player.m_localPlayer == null || EnvMan.instance == null || ZNet.instance == null)
		{
			ClearVolumes();
			return;
		}
		bool inside = CameraInside();
		SuppressNativeHeat(inside);
		// On each entry or exit, every native environment particle system stops emitting, and on
		// entry it is also cleared so no native particles stay visible. EnvMan's current particle
		// set is then nulled and an instant switch is forced. While the camera is inside,
		// DomeCameraWeatherPatch vetoes any re-enable through SetParticleArrayEnabled.
		if (inside != WasInside)
		{
			foreach (EnvSetup environment in EnvMan.instance.m_environments)
			{
				if (environment.m_psystems == null)
				{
					continue;
				}
				foreach (GameObject root in environment.m_psystems)
				{
					if (root == null)
					{
						continue;
					}
					foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
					{
						var emission = system.emission;
						emission.enabled = false;
						if (inside)
						{
							system.Clear();
						}
					}
				}
			}
			CurrentParticles?.SetValue(EnvMan.instance, null);
			EnvMan.instance.ForceInstantEnvironmentSwitch();
			WasInside = inside;
		}
		// Volumes are dropped using the same 180-unit margin that gates creation below, so a dome
		// near the edge is not built and dropped in the same frame.
		Remove.Clear();
		foreach (KeyValuePair<ShieldGeneratorBiomeChanger, Volume> pair in Volumes)
		{
			ShieldGeneratorBiomeChanger dome = pair.Key;
			if (dome == null || !dome.DomeActive || Vector3.Distance(Player.m_localPlayer.transform.position, dome.DomeCenter) > dome.DomeRadius + 180f)
			{
				Remove.Add(dome);
			}
		}
		foreach (ShieldGeneratorBiomeChanger dome in Remove)
		{
			Destroy(Volumes[dome]);
			Volumes.Remove(dome);
		}
		foreach (ShieldGeneratorBiomeChanger dome in ShieldGeneratorBiomeChanger.All)
		{
			// Domes with a radius under 2 get no volume.
			if (dome == null || !dome.DomeActive || dome.DomeRadius < 2f || Vector3.Distance(Player.m_localPlayer.transform.position, dome.DomeCenter) > dome.DomeRadius + 180f)
			{
				continue;
			}
			EnvSetup environment = Select(dome);
			if (environment == null)
			{
				continue;
			}
			if (!Volumes.TryGetValue(dome, out Volume volume))
			{
				volume = new Volume { Dome = dome };
				Volumes.Add(dome, volume);
			}
			// A radius change of 3 units or less keeps the existing clones, which avoids
			// rebuilding on small drift. A day or night flip also rebuilds.
			if (volume.Root == null || volume.Environment != environment || Mathf.Abs(volume.Radius - dome.DomeRadius) > 3f || volume.Day != EnvMan.IsDay())
			{
				Build(volume, environment);
			}
			EmitPrecipitation(volume);
			Clip(volume);
			Flash(volume);
			if (volume.Ambient != null)
			{
				// The ambient loop plays at 70% from outside the dome and goes silent once the
				// player is inside it.
				bool playerInside = ShieldGeneratorBiomeChanger.FindDome(Player.m_localPlayer.transform.position) == dome;
				volume.Ambient.volume = playerInside ? 0f : environment.m_ambientVol * 0.7f;
			}
		}
	}

	/// <summary>
	/// Destroys the old clones, then copies each particle source under a new Root. The sources are
	/// the environment's particle roots plus its env object when that holds particle systems.
	/// Duplicates are skipped by instance ID, and a source nested under another source is skipped
	/// because cloning the parent already includes it.
	/// </summary>
	private static void Build(Volume volume, EnvSetup environment)
	{
		Destroy(volume);
		volume.Environment = environment;
		volume.Day = EnvMan.IsDay();
		volume.Radius = volume.Dome.DomeRadius;
		volume.Root = new GameObject("BiomeGenerator weather: " + environment.m_name);
		// Root stays inactive while clones are configured, so none of their systems start before
		// setup finishes.
		volume.Root.SetActive(false);
		volume.Root.transform.position = volume.Dome.DomeCenter;

		HashSet<int> cloned = new();
		List<GameObject> sources = new();
		if (environment.m_psystems != null)
		{
			sources.AddRange(environment.m_psystems);
		}
		if (environment.m_envObject != null && environment.m_envObject.GetComponentInChildren<ParticleSystem>(true) != null)
		{
			sources.Add(environment.m_envObject);
		}
		foreach (GameObject source in sources)
		{
			if (source == null || !cloned.Add(source.GetInstanceID()))
			{
				continue;
			}
			bool nested = false;
			foreach (GameObject other in sources)
			{
				if (other != null && other != source && source.transform.IsChildOf(other.transform))
				{
					nested = true;
					break;
				}
			}
			if (nested)
			{
				continue;
			}
			GameObject clone = UnityEngine.Object.Instantiate(source, volume.Root.transform, false);
			clone.SetActive(false);
			// Clones are stripped of scripts and have audio, lights and non-particle renderers
			// turned off, leaving only particle visuals.
			foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
			{
				UnityEngine.Object.DestroyImmediate(behaviour);
			}
			foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true))
			{
				audio.enabled = false;
			}
			foreach (Light light in clone.GetComponentsInChildren<Light>(true))
			{
				light.enabled = false;
			}
			foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
			{
				if (renderer is not ParticleSystemRenderer)
				{
					renderer.enabled = false;
				}
			}

			foreach (ParticleSystem system in clone.GetComponentsInChildren<ParticleSystem>(true))
			{
				system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
				// Systems whose renderer or materials cannot draw are left silent and untracked.
				if (!CanRender(system))
				{
					var stopped = system.emission;
					stopped.enabled = false;
					var clonedMain = system.main;
					clonedMain.playOnAwake = false;
					if (system.GetComponent<ParticleSystemRenderer>() is ParticleSystemRenderer inactive)
					{
						inactive.enabled = false;
					}
					continue;
				}
				var main = system.main;
				main.simulationSpace = ParticleSystemSimulationSpace.World;
				main.maxParticles = Mathf.Clamp(main.maxParticles, 16, 600);
				// The parent state controls activation; the particle system must only be bootstrapped once.
				main.playOnAwake = false;
				main.startDelay = 0f;
				main.simulationSpeed = 1f;
				main.scalingMode = ParticleSystemScalingMode.Shape;
				main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
				// Activates every object from the system up to Root, since a source hierarchy may
				// contain inactive objects.
				for (Transform transform = system.transform; transform != volume.Root.transform; transform = transform.parent)
				{
					transform.gameObject.SetActive(true);
				}
				volume.Systems.Add(system);
				// Non-looping systems stay tracked for clipping but are not repositioned, and the
				// Play loop after activation skips them.
				if (!main.loop)
				{
					continue;
				}
				// Rain and snow are detected from the lowercased source and system names together.
				string name = (source.name + " " + system.name).ToLowerInvariant();
				bool rain = name.Contains("rain");
				bool snow = name.Contains("snow") || name.Contains("blizzard");
				// Valheim's mistlands fog envelopes are enormous horizontal bands whose seamless
				// wrapping reads as a grid above the dome. Swamp mist remains: it is a local volume,
				// not a world-span envelope, so it does not share this defect.
				if (volume.Dome.SelectedBiome == Heightmap.Biome.Mistlands && !rain && !snow && (name.Contains("mist") || name.Contains("fog")))
				{
					var disabled = system.emission;
					disabled.enabled = false;
					ParticleSystemRenderer fogRenderer = system.GetComponent<ParticleSystemRenderer>();
					if (fogRenderer != null)
					{
						fogRenderer.enabled = false;
					}
					volume.Systems.Remove(system);
					continue;
				}
				// Precipitation is centred at 0.65 radius above the dome centre, other effects at
				// 0.25, with a box 1.35r wide and 0.35r tall. For r = 40 that is a 54 x 14 x 54
				// box, 26 units up for rain.
				system.transform.position = volume.Dome.DomeCenter + Vector3.up * volume.Radius * (rain | snow ? 0.65f : 0.25f);
				system.transform.rotation = Quaternion.identity;
				var shape = system.shape;
				shape.enabled = true;
				shape.shapeType = ParticleSystemShapeType.Box;
				shape.position = Vector3.zero;
				shape.scale = new Vector3(volume.Radius * 1.35f, volume.Radius * 0.35f, volume.Radius * 1.35f);
				var emission = system.emission;
				emission.enabled = true;
				// The emission rate scales by r squared over 2500, clamped to 0.12 to 2. A radius
				// of 50 gives 1, 20 gives 0.16, and 100 gives 4, which clamps to 2.
				emission.rateOverTimeMultiplier *= Mathf.Clamp(volume.Radius * volume.Radius / 2500f, 0.12f, 2f);
				if (volume.Dome.SelectedBiome == Heightmap.Biome.AshLands && IsHeat(system.GetComponent<ParticleSystemRenderer>()))
				{
					// Preserve heat-haze visibility with a bounded number of softer particles.
					emission.rateOverTimeMultiplier *= 0.15f;
					main.maxParticles = Mathf.Min(main.maxParticles, 24);
					if (main.startSize3D)
					{
						main.startSizeXMultiplier *= 0.45f;
						main.startSizeYMultiplier *= 0.45f;
						main.startSizeZMultiplier *= 0.45f;
					}
					else
					{
						main.startSizeMultiplier *= 0.45f;
					}
				}
				// Built-in emission, shape, speed, gravity, size and colour curves are turned off,
				// so only Emit adds particles and DomePrecipitationVelocity moves them. Lifetime
				// is (1.3r + 5) divided by 18 for rain or 2 for snow, so r = 40 gives about 3.2 s
				// or 28.5 s.
				if (rain || snow)
				{
					shape.enabled = false;
					emission.enabled = false;
					main.startSpeed = 0f;
					main.gravityModifier = 0f;
					var size = system.sizeOverLifetime;
					size.enabled = false;
					var color = system.colorOverLifetime;
					color.enabled = false;
					main.startLifetime = (volume.Radius * 1.3f + 5f) / (rain ? 18f : 2f);
					var force = system.forceOverLifetime;
					force.enabled = false;
					var limit = system.limitVelocityOverLifetime;
					limit.enabled = false;
					var motion = system.velocityOverLifetime;
					motion.enabled = false;
					motion.space = ParticleSystemSimulationSpace.World;
					var velocity = DomePrecipitationVelocity.Create(rain);
					motion.x = velocity.Item1;
					motion.y = velocity.Item2;
					motion.z = velocity.Item3;
					motion.enabled = true;
					var collision = system.collision;
					collision.enabled = true;
					collision.type = ParticleSystemCollisionType.World;
					collision.mode = ParticleSystemCollisionMode.Collision3D;
					collision.collidesWith = LayerMask.GetMask("terrain", "static_solid", "piece");
					// A hit on terrain, static solids or pieces ends the particle outright, with
					// no bounce.
					collision.lifetimeLoss = 1f;
					collision.bounce = 0f;
					collision.sendCollisionMessages = false;
					// Seed is the dome key's low 32 bits XOR the stable hash of the system name.
					volume.Precipitation.Add(new Precipitation { System = system, Rain = rain, Renderer = system.GetComponent<ParticleSystemRenderer>(), Random = new System.Random((int)volume.Dome.DomeKey ^ system.name.GetStableHashCode()) });
				}
			}
			clone.SetActive(true);
		}

		// The ambient loop is 3D with linear rolloff from 0.25r to 2.5r and no doppler shift.
		if (environment.m_ambientLoop != null)
		{
			volume.Ambient = volume.Root.AddComponent<AudioSource>();
			volume.Ambient.clip = environment.m_ambientLoop;
			volume.Ambient.loop = true;
			volume.Ambient.playOnAwake = false;
			volume.Ambient.spatialBlend = 1f;
			volume.Ambient.rolloffMode = AudioRolloffMode.Linear;
			volume.Ambient.minDistance = volume.Radius * 0.25f;
			volume.Ambient.maxDistance = volume.Radius * 2.5f;
			volume.Ambient.dopplerLevel = 0f;
			volume.Ambient.volume = environment.m_ambientVol * 0.7f;
		}
		// Thunder environments get a dark point light at 0.6r above centre with range 2r, which
		// Flash drives.
		if (environment.m_name.ToLowerInvariant().Contains("thunder"))
		{
			GameObject lightningObject = new("Local lightning");
			lightningObject.transform.SetParent(volume.Root.transform, false);
			lightningObject.transform.localPosition = Vector3.up * volume.Radius * 0.6f;
			volume.Lightning = lightningObject.AddComponent<Light>();
			volume.Lightning.type = LightType.Point;
			volume.Lightning.range = volume.Radius * 2f;
			volume.Lightning.intensity = 0f;
		}
		volume.Root.SetActive(true);
		// playOnAwake was cleared above, so looping systems must be started explicitly once Root
		// is active.
		foreach (ParticleSystem system in volume.Systems)
		{
			if (system != null && system.gameObject.activeInHierarchy && system.main.loop)
			{
				system.Play(false);
			}
		}
		foreach (Precipitation emitter in volume.Precipitation)
		{
			// Each emitter's target is at least 16 particles, and its cap is double the target
			// plus 32. For example, two emitters and a population of 300 give a share of 0.5, a
			// target of 150 and a cap of 332. The shared buffer grows to the cap so Clip can read
			// every particle. Up to 512 particles are pre-placed with warm set.
			emitter.Share = 1f / Mathf.Max(1, volume.Precipitation.Count);
			int desired = Mathf.Max(16, Mathf.CeilToInt(DomePrecipitationLayout.Population(volume.Radius, emitter.Rain) * emitter.Share));
			ParticleSystem.MainModule main = emitter.System.main;
			main.maxParticles = desired * 2 + 32;
			if (volume.Particles.Length < main.maxParticles)
			{
				volume.Particles = new ParticleSystem.Particle[main.maxParticles];
			}
			Emit(volume, emitter, Mathf.Min(desired, 512), true);
		}
		if (volume.Ambient != null)
		{
			volume.Ambient.Play();
		}
	}

	/// <summary>
	/// Adds rate times share times the frame time, capped at 0.1 s, and emits the whole part up to
	/// 256 while keeping the fraction. For example, a rate of 100, a share of 0.5 and 16 ms give
	/// 0.8 per frame, so one particle about every 1.25 frames. It uses the live radius, not the
	/// built one.
	/// </summary>
	private static void EmitPrecipitation(Volume volume)
	{
		foreach (Precipitation emitter in volume.Precipitation)
		{
			if (emitter.System == null)
			{
				continue;
			}
			emitter.Accumulator += DomePrecipitationLayout.Rate(volume.Dome.DomeRadius, emitter.Rain) * emitter.Share * Mathf.Min(Time.deltaTime, 0.1f);
			int count = Mathf.Min(256, (int)emitter.Accumulator);
			emitter.Accumulator -= count;
			Emit(volume, emitter, count, false);
		}
	}

	private static bool UsableShader(Shader shader)
	{
		// Rejects missing or unsupported shaders and Unity's error shader.
		return shader != null && shader.isSupported && shader.name != "Hidden/InternalErrorShader";
	}

	/// <summary>
	/// Requires an enabled renderer with at least one material, and every material must have a
	/// usable shader.
	/// </summary>
	private static bool CanRender(ParticleSystem system)
	{
		ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
		if (renderer == null || !renderer.enabled)
		{
			return false;
		}
		Material[] materials = renderer.sharedMaterials;
		if (materials == null || materials.Length == 0)
		{
			return false;
		}
		foreach (Material material in materials)
		{
			if (material == null || !UsableShader(material.shader))
			{
				return false;
			}
		}
		return true;
	}

	private static void Emit(Volume volume, Precipitation emitter, int count, bool warm)
	{
		float radius = volume.Dome.DomeRadius;
		Vector3 center = volume.Dome.DomeCenter;
		if (emitter.Renderer != null)
		{
			// Bounds are fixed to a cube of side 2r + 4 around the centre, so visibility culling
			// covers the whole dome.
			emitter.Renderer.bounds = new Bounds(center, Vector3.one * (radius * 2f + 4f));
		}
		for (int i = 0; i < count; i++)
		{
			// Positions come from DomePrecipitationLayout, and shape placement is turned off so
			// those positions are used as given.
			var (x, y, z) = DomePrecipitationLayout.Sample(emitter.Random, radius, warm);
			var parameters = new ParticleSystem.EmitParams
			{
				position = center + new Vector3(x, y, z),
				velocity = Vector3.zero,
				applyShapeToPosition = false
			};
			emitter.System.Emit(parameters, 1);
		}
	}

	/// <summary>
	/// Runs at most every 0.05 s. Particles outside the sphere or more than 0.25r below the centre
	/// get a negative lifetime, which removes them, and a system is written back only if something
	/// changed. For r = 40, the cut is 10 units below the centre.
	/// </summary>
	private static void Clip(Volume volume)
	{
		if (Time.time < volume.NextClip)
		{
			return;
		}
		volume.NextClip = Time.time + 0.05f;
		Vector3 center = volume.Dome.DomeCenter;
		float radius = volume.Dome.DomeRadius;
		foreach (ParticleSystem system in volume.Systems)
		{
			if (system == null)
			{
				continue;
			}
			int count = system.GetParticles(volume.Particles);
			bool changed = false;
			for (int i = 0; i < count; i++)
			{
				Vector3 offset = volume.Particles[i].position - center;
				if (offset.sqrMagnitude > radius * radius || offset.y < -radius * 0.25f)
				{
					volume.Particles[i].remainingLifetime = -1f;
					changed = true;
				}
			}
			if (changed)
			{
				system.SetParticles(volume.Particles, count);
			}
		}
	}

	private static void Flash(Volume volume)
	{
		if (volume.Lightning == null)
		{
			return;
		}
		// Network time is split into 7-second slots. Each new slot seeds a Random from the slot
		// and the dome key, so the outcome depends only on those two values. There is an 18%
		// chance of a 0.12 s flash at intensity 8.
		long slot = (long)(ZNet.instance.GetTimeSeconds() / 7d);
		if (slot != volume.FlashSlot)
		{
			volume.FlashSlot = slot;
			if (new System.Random(unchecked((int)slot * 31 ^ (int)volume.Dome.DomeKey)).NextDouble() < 0.18)
			{
				volume.FlashUntil = Time.time + 0.12f;
			}
		}
		volume.Lightning.intensity = Time.time < volume.FlashUntil ? 8f : 0f;
	}

	private static void Destroy(Volume volume)
	{
		if (volume.Root != null)
		{
			// Root is deactivated before the deferred Destroy, so its clones stop showing at once.
			// Dome and Environment are kept for reuse.
			volume.Root.SetActive(false);
			UnityEngine.Object.Destroy(volume.Root);
		}
		volume.Root = null;
		volume.Lightning = null;
		volume.Ambient = null;
		volume.Systems.Clear();
		volume.Precipitation.Clear();
	}

	/// <summary>
	/// Also resets the inside flag and the schedule cache, so the next Update starts fresh.
	/// </summary>
	private static void ClearVolumes()
	{
		foreach (Volume volume in Volumes.Values)
		{
			Destroy(volume);
		}
		Volumes.Clear();
		WasInside = false;
		DomeWeatherSchedule.Clear();
	}

	/// <summary>
	/// Returns localized text. The particle count sums live particles over the tracked systems.
	/// </summary>
	internal static string Diagnostics(ShieldGeneratorBiomeChanger dome)
	{
		if (!Volumes.TryGetValue(dome, out Volume volume))
		{
			return Loc.Text("bg_msg_064");
		}
		int count = 0;
		foreach (ParticleSystem system in volume.Systems)
		{
			if (system != null)
			{
				count += system.particleCount;
			}
		}
		return Loc.Format("bg_msg_065", volume.Environment?.m_name, volume.Precipitation.Count, count, dome.DomeRadius);
	}

	internal static void Shutdown()
	{
		// Heat renderers are restored before the volumes are dropped.
		SuppressNativeHeat(false);
		ClearVolumes();
	}

	/// <summary>
	/// Heat means a renderer whose own name or any ancestor name contains heatdistort or
	/// heat_distort, or any material whose shader name contains distort.
	/// </summary>
	private static bool IsHeat(Renderer renderer)
	{
		if (renderer == null)
		{
			return false;
		}
		for (Transform transform = renderer.transform; transform != null; transform = transform.parent)
		{
			string path = transform.name.ToLowerInvariant();
			if (path.Contains("heatdistort") || path.Contains("heat_distort"))
			{
				return true;
			}
		}
		Material[] materials = renderer.sharedMaterials;
		for (int index = 0; index < materials.Length; index++)
		{
			Material material = materials[index];
			if (material != null && material.shader != null && material.shader.name.ToLowerInvariant().Contains("distort"))
			{
				return true;
			}
		}
		return false;
	}

	private static void SuppressNativeHeat(bool inside)
	{
		// Outside a dome, every hidden renderer still alive gets back its recorded state, and all
		// bookkeeping is reset.
		if (!inside)
		{
			foreach (var pair in HiddenNativeHeat)
			{
				if (pair.Key != null)
				{
					pair.Key.enabled = pair.Value;
				}
			}
			HiddenNativeHeat.Clear();
			HeatRenderers.Clear();
			HeatSource = null;
			return;
		}
		GameObject current = CurrentEnvObject?.GetValue(EnvMan.instance) as GameObject;
		if (current == null)
		{
			return;
		}
		// The env object is rescanned only when it changes. The original state is recorded once
		// per renderer, so later frames do not record the false value set here.
		if (HeatSource != current)
		{
			HeatSource = current;
			HeatRenderers.Clear();
			current.GetComponentsInChildren(true, HeatScan);
			foreach (Renderer renderer in HeatScan)
			{
				if (IsHeat(renderer))
				{
					HeatRenderers.Add(renderer);
				}
			}
		}
		foreach (Renderer renderer in HeatRenderers)
		{
			if (renderer != null)
			{
				if (!HiddenNativeHeat.ContainsKey(renderer))
				{
					HiddenNativeHeat[renderer] = renderer.enabled;
				}
				renderer.enabled = false;
			}
		}
	}
}

[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetParticleArrayEnabled))]
internal static class DomeCameraWeatherPatch
{
	/// <summary>
	/// Rewrites the argument so EnvMan cannot re-enable its particle set while the camera is inside
	/// a dome.
	/// </summary>
	private static void Prefix(ref bool enabled)
	{
		if (enabled && DomeWeather.CameraInside())
		{
			enabled = false;
		}
	}
}

/// <summary>
/// Caches one roll per dome and recomputes only when the biome or the time slot changes.
/// </summary>
internal static class DomeWeatherSchedule
{
	private static readonly Dictionary<long, (int Biome, long Slot, double Value)> Cache = new();

	internal static void Clear()
	{
		Cache.Clear();
	}

	internal static double Roll(long domeKey, int biome, double seconds)
	{
		// Folds the 64-bit key into a non-negative int. Hash modulo 300 offsets each dome's slot
		// boundaries so domes do not change weather together. For example, a hash of 1234 gives an
		// offset of 34, so slots turn at 266 s, 566 s and so on.
		int hash = unchecked((int)(domeKey ^ (domeKey >> 32))) & 0x7fffffff;
		long slot = (long)Math.Floor((seconds + (hash % 300)) / 300d);
		if (Cache.TryGetValue(domeKey, out var cached) && cached.Biome == biome && cached.Slot == slot)
		{
			return cached.Value;
		}
		// The seed mixes the hash, the slot and the biome, so the same inputs always give the same
		// value.
		double value = new System.Random(hash * 397 ^ unchecked((int)slot * 7919) ^ biome).NextDouble();
		Cache[domeKey] = (biome, slot, value);
		return value;
	}
}

/// <summary>
/// Per-frame work limiter. The counter and timer reset when the frame number changes.
/// </summary>
internal static class DomeWorkBudget
{
	private static int frame = -1;
	private static int steps;
	private static long start;

	internal static bool Take()
	{
		if (frame != Time.frameCount)
		{
			frame = Time.frameCount;
			start = Stopwatch.GetTimestamp();
			steps = 0;
		}
		// Allows up to 64 steps per frame. After the first step it also stops once 2 ms have
		// passed since that frame's first call, because Frequency times 0.002 is the tick count
		// for 2 ms.
		if (steps >= 64 || steps > 0 && Stopwatch.GetTimestamp() - start >= Stopwatch.Frequency * 0.002)
		{
			return false;
		}
		steps++;
		return true;
	}
}
