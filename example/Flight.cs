// The game's part, which the stand-ins leave to the example: it loads placeholder models for the
// missing art, builds the parts as their configs say and sets up the flight scene. The tests reuse it.
using System.Linq;
using System.Reflection;
using KSP;
using UnityEngine;

public class Flight
{
	public Vessel Carrier, Target, Probe;
	public Part Pod, Battery, Klein, Ramiel, Torpedo, Station, Antenna, Tank, Beacon, Debris;
	public KleinField Field;
	public RamielField Beam;
	public ErosionTorpedo Launcher;
	public CorrosionWarhead Warhead;
	public DestructibleBuilding Hangar;

	/// <summary>A carrier at the origin, a station 300 m off on the same body, a probe on the Mun.</summary>
	public static Flight Build()
	{
		Sim.Reset();
		var blast = new GameObject("ErosionExplosion");
		blast.SetActive(false);
		Model(blast.transform, "Shell");
		Model(blast.transform, "Trigger", 0.5f);
		GameDatabase.Instance.Loaded["KFC/parts/ErosionTorpedo/ErosionExplosion"] = blast;
		var kerbin = FlightGlobals.currentMainBody = new CelestialBody { atmospherePressureSeaLevel = 101.325 };
		var f = new Flight();

		f.Pod = MakePart("Pod", 0, 0, 0, 2);
		f.Battery = MakePart("Battery", 0, 2, 0, 1);
		f.Battery.Resources["ElectricCharge"] = 4000;
		f.Klein = MakePart("Klein", 0, -4, 0, 2);
		f.Field = f.Klein.gameObject.AddComponent<KleinField>();
		Model(f.Klein.transform, "Field", 10);
		foreach (var name in new[] { "MS", "KF", "ES" }) Model(f.Klein.transform, name);
		Model(f.Klein.transform, "EsPE").AddComponent<KSPParticleEmitter>();
		f.Ramiel = MakePart("Ramiel", 0, 8, 0, 2);
		f.Beam = f.Ramiel.gameObject.AddComponent<RamielField>();
		Model(f.Ramiel.transform, "Rotator");
		Model(f.Ramiel.transform, "Core");
		Model(f.Ramiel.transform, "DSphere", 1);
		f.Torpedo = MakePart("Torpedo", 0, 0, 12, 1.5f);
		f.Launcher = f.Torpedo.gameObject.AddComponent<ErosionTorpedo>();
		f.Warhead = f.Torpedo.gameObject.AddComponent<CorrosionWarhead>();
		Model(f.Torpedo.transform, "Ignitor").AddComponent<KSPParticleEmitter>();
		Model(f.Torpedo.transform, "Trigger", 2);
		f.Carrier = MakeVessel(kerbin, f.Pod, f.Battery, f.Klein, MakePart("PlateA", 3, -4, 0, 1), MakePart("PlateB", -3, -4, 0, 1), f.Ramiel, f.Torpedo);

		// Seen from the Ramiel part, the antenna hides the station, and the station hides the tank.
		f.Station = MakePart("Station", 300, 0, 0, 10, 50000);
		f.Antenna = MakePart("Antenna", 297, 0, 0, 0.5f);
		f.Tank = MakePart("Tank", 303, 0, 0, 5, 50000);
		f.Beacon = MakePart("Beacon", 300, 0, 150, 1, 50000);
		f.Target = MakeVessel(kerbin, f.Station, f.Antenna, f.Tank, f.Beacon);
		var hangar = new GameObject("Hangar");
		hangar.transform.position = new Vector3(300, 0, 30);
		hangar.AddComponent<SphereCollider>().radius = 10;
		f.Hangar = hangar.AddComponent<DestructibleBuilding>();
		// Drifts inside the Klein field's reach, out of the Ramiel part's sight behind the pod.
		f.Debris = MakePart("Debris", 0, -13, 0, 1);
		MakeVessel(kerbin, f.Debris);
		f.Probe = MakeVessel(new CelestialBody(), MakePart("Probe", 0, 0, 1e6f, 1));
		return f;
	}

	/// <summary>Staging activates the field parts; the torpedo activates itself.</summary>
	public void Stage()
	{
		Klein.force_activate();
		Ramiel.force_activate();
	}

	/// <summary>The part's menu: its shown buttons and fields.</summary>
	public static string Menu(PartModule m)
	{
		var fields = m.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			.Where(x => x.GetCustomAttribute<KSPField>()?.guiActive == true)
			.Select(x => $"{x.GetCustomAttribute<KSPField>().guiName}: {x.GetValue(m)}");
		return string.Join("  ", m.Events.Values.Where(e => e.guiActive).Select(e => $"[{e.guiName}]").Concat(fields));
	}

	static GameObject Model(Transform parent, string name, float trigger = 0)
	{
		var g = new GameObject(name);
		g.transform.parent = parent;
		if (trigger > 0)
		{
			var c = g.AddComponent<SphereCollider>();
			c.radius = trigger;
			c.isTrigger = true;
		}
		return g;
	}

	static Part MakePart(string name, float x, float y, float z, float mass, double maxTemp = 2000)
	{
		var g = new GameObject(name);
		g.transform.position = new Vector3(x, y, z);
		var p = g.AddComponent<Part>();
		p.mass = mass;
		p.maxTemp = maxTemp;
		p.temperature = 300;
		g.AddComponent<Rigidbody>().mass = mass;
		g.AddComponent<SphereCollider>().radius = 1;
		return p;
	}

	static Vessel MakeVessel(CelestialBody body, params Part[] parts)
	{
		var v = parts[0].gameObject.AddComponent<Vessel>();
		v.mainBody = body;
		foreach (var p in parts)
		{
			p.vessel = v;
			v.Parts.Add(p);
		}
		return v;
	}
}
