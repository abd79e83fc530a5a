// A plain stand-in for the game Kerbal Space Program, which is not rebuilt here: parts, vessels,
// part modules and the game's globals, on the UnityEngine stand-in. It holds only the members that
// src/ and example/ call; the game's loading, flight scene and player are example/'s part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace KSP
{
	public enum StartState { Editor, Flying }
	public enum KSPActionGroup { None }
	public enum ScreenMessageStyle { UPPER_LEFT }
	public class KSPActionParam { }

	public class KSPField : Attribute { public bool guiActive, guiActiveEditor, isPersistant; public string guiName; }
	public class UI_FloatRange : Attribute { public float minValue, maxValue, stepIncrement; }
	public class KSPEvent : Attribute { public string name, guiName; public bool active, guiActive; }
	public class KSPAction : KSPEvent
	{
		public KSPAction(string name, KSPActionGroup actionGroup) { this.name = name; }
	}

	/// <summary>A button of the part's menu ([KSPEvent]) or an action of the player's action groups ([KSPAction]).</summary>
	public class BaseEvent
	{
		public bool guiActive;
		public string guiName;
		internal Action invoke;
		public void Invoke() => invoke();
	}

	public class PartModule : MonoBehaviour
	{
		public Dictionary<string, BaseEvent> Events = new Dictionary<string, BaseEvent>(), Actions = new Dictionary<string, BaseEvent>();
		public PartModule()
		{
			foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				foreach (KSPEvent a in m.GetCustomAttributes(typeof(KSPEvent), true))
					(a is KSPAction ? Actions : Events)[a.name] = new BaseEvent
					{
						guiActive = a.guiActive,
						guiName = a.guiName,
						invoke = () => m.Invoke(this, m.GetParameters().Length > 0 ? new object[] { new KSPActionParam() } : null),
					};
		}
		public Part part => GetComponent<Part>();
		public Vessel vessel => part.vessel;
		public virtual void OnStart(StartState state) { }
		public virtual void OnUpdate() { }
		public virtual void OnFixedUpdate() { }
	}

	public class Part : MonoBehaviour
	{
		public enum PhysicalSignificance { FULL, NONE }
		public enum DragModel { DEFAULT, NONE }
		public Vessel vessel;
		public float mass, bodyLiftMultiplier = 1;
		public double temperature, maxTemp;
		public PhysicalSignificance physicalSignificance;
		public DragModel dragModel;
		public Vector3 CoMOffset;
		public Dictionary<string, double> Resources = new Dictionary<string, double>();
		bool activated;
		public Rigidbody rb => GetComponent<Rigidbody>();
		public Transform partTransform => transform;
		List<PartModule> Modules => gameObject.components.OfType<PartModule>().ToList();

		void Start() => Modules.ForEach(m => m.OnStart(HighLogic.LoadedSceneIsEditor ? StartState.Editor : StartState.Flying));
		void Update()
		{
			if (activated) Modules.ForEach(m => m.OnUpdate());
		}
		void FixedUpdate()
		{
			if (activated) Modules.ForEach(m => m.OnFixedUpdate());
			// The game's heat rule.
			if (temperature > maxTemp) explode();
		}
		public void AddForce(Vector3 force) => rb.force += force;
		public void Unpack() { }
		public void force_activate() => activated = true;
		public void explode()
		{
			if (!this || Sim.dying.Contains(gameObject)) return;
			GameEvents.onPartDie.Fire(this);
			vessel?.Parts.Remove(this);
			Destroy(gameObject);
		}
		/// <summary>
		/// breakForce is ignored and only this part moves to the new vessel; in the game a
		/// decoupled part takes its child parts with it.
		/// </summary>
		public void decouple(float breakForce = 0)
		{
			var v = gameObject.AddComponent<Vessel>();
			v.mainBody = vessel.mainBody;
			v.Parts.Add(this);
			vessel.Parts.Remove(this);
			vessel = v;
		}
		public Transform FindModelTransform(string name) => Model(transform).FirstOrDefault(t => t.gameObject.name == name);
		public T[] FindModelComponents<T>() => Model(transform).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
		static IEnumerable<Transform> Model(Transform t) => t.children.SelectMany(c => Model(c).Prepend(c));
		/// <summary>
		/// No flow rules: it drains every part of the vessel that holds the resource, in list
		/// order, and returns less than asked when they run short.
		/// </summary>
		public float RequestResource(string name, float amount)
		{
			double got = 0;
			foreach (var p in vessel.Parts)
				if (p.Resources.TryGetValue(name, out var have))
				{
					var take = Math.Min(have, amount - got);
					p.Resources[name] = have - take;
					got += take;
				}
			return (float)got;
		}
		public static Part FromGO(GameObject go) => go.GetComponentInParent<Part>();
	}

	public interface ITargetable { Vessel GetVessel(); }

	/// <summary>Sits on its root part's object, so that its transform is the root part's.</summary>
	public class Vessel : MonoBehaviour, ITargetable
	{
		public enum Situations { FLYING }
		public List<Part> Parts = new List<Part>();
		public CelestialBody mainBody;
		public Situations situation;
		public Vector3 srf_velocity => GetSrfVelocity();
		/// <summary>
		/// The root part's rigidbody velocity; in the game srf_velocity is taken relative to the
		/// body's rotating surface.
		/// </summary>
		public Vector3 GetSrfVelocity() => GetComponent<Part>().rb.velocity;
		public Transform GetTransform() => transform;
		public void ChangeWorldVelocity(Vector3 velocity) => Parts.ForEach(p => p.rb.velocity += velocity);
		public Vessel GetVessel() => this;
	}

	public class CelestialBody { public double atmospherePressureSeaLevel; }

	public class FlightGlobals
	{
		public static FlightGlobals fetch = new FlightGlobals();
		public static CelestialBody currentMainBody;
		public ITargetable VesselTarget;
		public static List<Vessel> Vessels => Sim.Components<Vessel>();
		// The stand-in has no altitude and no gravity.
		public static double getStaticPressure(Vector3 position) => currentMainBody.atmospherePressureSeaLevel;
		public static Vector3 getGeeForceAtPosition(Vector3 position) => Vector3.zero;
	}

	public class EventData<T>
	{
		public delegate void OnEvent(T data);
		readonly List<OnEvent> handlers = new List<OnEvent>();
		public void Add(OnEvent handler) => handlers.Add(handler);
		public void Remove(OnEvent handler) => handlers.Remove(handler);
		public void Fire(T data) => handlers.ToList().ForEach(h => h(data));
	}
	public static class GameEvents { public static EventData<Part> onPartDie = new EventData<Part>(); }

	public class GameDatabase
	{
		public static GameDatabase Instance = new GameDatabase();
		/// <summary>What the game's loading put in, by url.</summary>
		public Dictionary<string, UnityEngine.Object> Loaded = new Dictionary<string, UnityEngine.Object>();
		public GameObject GetModel(string url) => Get(url) as GameObject;
		public Texture2D GetTexture(string url, bool asNormalMap) => Get(url) as Texture2D;
		UnityEngine.Object Get(string url) => Loaded.TryGetValue(url, out var o) ? o : null;
	}

	public static class ScreenMessages
	{
		/// <summary>
		/// Prints to the console; duration and style are ignored.
		/// </summary>
		public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) => Console.WriteLine("Screen: " + message);
	}
	public static class HighLogic { public static bool LoadedSceneIsEditor; }
	public class KSPParticleEmitter : MonoBehaviour { public bool emit; }
	public class DestructibleBuilding : MonoBehaviour
	{
		public bool IsIntact = true;
		public void Demolish() => IsIntact = false;
	}
	// The stand-in never moves its origin.
	public static class FloatingOrigin { public static Vector3 Offset, OffsetNonKrakensbane; }
	public static class Krakensbane { public static Vector3 GetFrameVelocity() => Vector3.zero; }

	public static class Extensions
	{
		public static bool IsZero(this Vector3 v) => v.x == 0 && v.y == 0 && v.z == 0;
		public static T GetComponentUpwards<T>(this GameObject go) where T : class => go.GetComponentInParent<T>();
	}
}
