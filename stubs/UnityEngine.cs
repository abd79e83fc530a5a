// A plain stand-in for the Unity engine, which is not rebuilt here: game objects with sphere
// colliders and rigidbodies, and a frame loop (Sim) in the player loop's order. It holds only the
// members that src/ and example/ call, so that the plug-in's code runs without Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public static implicit operator bool(Object o) => o != null && !o.destroyed;
		internal Object Copy() => (Object)MemberwiseClone();
		/// <summary>
		/// Only GameObject originals are handled: any other Object gives a NullReferenceException
		/// here, where Unity clones it. The clone gets no parent.
		/// </summary>
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			var clone = (original as GameObject).Clone(null);
			clone.transform.position = position;
			clone.transform.rotation = rotation;
			return clone as T;
		}
		// As in Unity, the object goes at the end of the frame, and its transform with it.
		public static void Destroy(Object o) => Sim.dying.Add(o);
		internal static void DestroyNow(Object o)
		{
			o.destroyed = true;
			if (o is Component c) c.gameObject.components.Remove(c);
			if (o is GameObject g)
			{
				GameObject.scene.Remove(g);
				g.components.ForEach(x => x.destroyed = true);
				g.transform.children.ToList().ForEach(t => DestroyNow(t.gameObject));
			}
		}
		public static T FindObjectOfType<T>() => Sim.Components<T>().FirstOrDefault();
	}

	public class GameObject : Object
	{
		internal static List<GameObject> scene = new List<GameObject>();
		internal List<Component> components = new List<Component>();
		bool activeSelf = true;
		public string name;
		public Transform transform;
		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
			scene.Add(this);
		}
		public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
		public void SetActive(bool value) => activeSelf = value;
		/// <summary>
		/// No Awake or OnEnable is sent, unlike Unity, which calls Awake at once; Start follows at
		/// the next frame of Sim.Run.
		/// </summary>
		public T AddComponent<T>() where T : Component, new()
		{
			var c = new T { gameObject = this };
			components.Add(c);
			return c;
		}
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public T GetComponentInParent<T>() where T : class => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
		internal GameObject Clone(Transform parent)
		{
			var g = new GameObject(name) { activeSelf = activeSelf };
			var t = g.transform;
			t.parent = parent;
			t.localPosition = transform.localPosition;
			t.localRotation = transform.localRotation;
			t.localScale = transform.localScale;
			// Components after the Transform are copied member by member, so list and dictionary
			// fields are shared with the original, and a copied started flag means the clone never
			// gets Start; Unity copies serialized fields and starts every clone.
			foreach (var c in components.Skip(1))
			{
				var k = (Component)c.Copy();
				k.gameObject = g;
				g.components.Add(k);
			}
			transform.children.ForEach(x => x.gameObject.Clone(t));
			return g;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
		/// <summary>
		/// A destroyed component's transform throws NullReferenceException; Unity throws
		/// MissingReferenceException.
		/// </summary>
		public Transform transform => destroyed ? throw new NullReferenceException() : gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
	}
	public class Behaviour : Component { public bool enabled = true; }
	public class MonoBehaviour : Behaviour { internal bool started; }

	public class Transform : Component
	{
		Transform p;
		internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		public Transform parent
		{
			get => p;
			set { p?.children.Remove(this); p = value; p?.children.Add(this); }
		}
		public Vector3 position
		{
			get => p ? p.TransformPoint(localPosition) : localPosition;
			set => localPosition = p ? p.InverseTransformVector(value - p.position) : value;
		}
		public Quaternion rotation
		{
			get => p ? p.rotation * localRotation : localRotation;
			set => localRotation = p ? Quaternion.Inverse(p.rotation) * value : value;
		}
		public Vector3 lossyScale => p ? Vector3.Scale(p.lossyScale, localScale) : localScale;
		public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
		public Vector3 up => rotation * Vector3.up;
		public Vector3 forward => rotation * Vector3.forward;
		public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
		public Vector3 TransformPoint(Vector3 v) => position + rotation * Vector3.Scale(lossyScale, v);
		public Vector3 InverseTransformVector(Vector3 v)
		{
			var s = lossyScale;
			return Vector3.Scale(Quaternion.Inverse(rotation) * v, new Vector3(1 / s.x, 1 / s.y, 1 / s.z));
		}
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => default;
		public static Vector3 one => new Vector3(1, 1, 1);
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public float magnitude => (float)Math.Sqrt(Dot(this, this));
		public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
		public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
		public static float Magnitude(Vector3 v) => v.magnitude;
		internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator *(float d, Vector3 a) => a * d;
		public static Vector3 operator /(Vector3 a, float d) => a * (1 / d);
		public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
	}

	public struct Quaternion
	{
		N.Quaternion q;
		Quaternion(N.Quaternion q) { this.q = q; }
		public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
		public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
		public static Vector3 operator *(Quaternion a, Vector3 v)
		{
			var r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), a.q);
			return new Vector3(r.X, r.Y, r.Z);
		}
		internal static Quaternion Inverse(Quaternion a) => new Quaternion(N.Quaternion.Inverse(a.q));
		public static Quaternion FromToRotation(Vector3 from, Vector3 to)
		{
			from = from.normalized;
			to = to.normalized;
			var axis = new Vector3(from.y * to.z - from.z * to.y, from.z * to.x - from.x * to.z, from.x * to.y - from.y * to.x);
			float s = axis.magnitude;
			// Directions that agree, or are opposite or zero, give no axis: the identity, never NaN.
			if (s < 1e-6f) return identity;
			return new Quaternion(N.Quaternion.CreateFromAxisAngle(new N.Vector3(axis.x, axis.y, axis.z) / s, (float)Math.Atan2(s, Vector3.Dot(from, to))));
		}
		public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion(N.Quaternion.Slerp(a.q, b.q, Math.Max(0, Math.Min(1, t))));
		public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
		{
			float angle = (float)(2 * Math.Acos(Math.Min(1, Math.Abs(N.Quaternion.Dot(from.q, to.q)))) * 180 / Math.PI);
			return angle == 0 ? to : new Quaternion(N.Quaternion.Slerp(from.q, to.q, Math.Min(1, maxDegreesDelta / angle)));
		}
		public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
	}

	public static class Mathf
	{
		internal const float Deg2Rad = (float)Math.PI / 180;
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Pow(float f, float p) => (float)Math.Pow(f, p);
	}
	public static class Random
	{
		/// <summary>
		/// A fixed seed, renewed by Sim.Reset, so every run draws the same numbers; Unity seeds
		/// differently each run.
		/// </summary>
		internal static System.Random r = new System.Random(0);
		public static float Range(float min, float max) => min + (float)r.NextDouble() * (max - min);
		public static Quaternion rotation => Quaternion.Euler(Range(0, 360), Range(0, 360), Range(0, 360));
	}
	/// <summary>
	/// deltaTime never changes and Update runs once per physics step; in Unity deltaTime varies and
	/// Update follows rendered frames.
	/// </summary>
	public static class Time { public static float time, deltaTime = 0.02f, fixedDeltaTime = 0.02f; }
	public static class Debug { public static void Log(object message) => Console.WriteLine(message); }

	public class Rigidbody : Component
	{
		public Vector3 velocity;
		public float mass = 1;
		public bool useGravity = true, isKinematic;
		internal Vector3 force;
	}
	public class Collider : Component
	{
		public bool isTrigger;
		internal Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
	}
	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
		internal float worldRadius
		{
			get { var s = transform.lossyScale; return radius * Math.Max(s.x, Math.Max(s.y, s.z)); }
		}
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
	}
	public struct RaycastHit { public Collider collider; public Rigidbody rigidbody; public Vector3 point; }
	public static class Physics
	{
		// The nearest sphere the ray enters; one that holds the ray's origin is not hit. Everything
		// is on layer 0, which every mask in src/ lets through.
		public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
		{
			hit = default;
			foreach (var c in Sim.Components<SphereCollider>())
			{
				var o = ray.origin - c.transform.position;
				float r = c.worldRadius, b = Vector3.Dot(o, ray.direction), k = Vector3.Dot(o, o) - r * r;
				float t = -b - (float)Math.Sqrt(b * b - k);
				if (k > 0 && t >= 0 && t <= maxDistance)
				{
					maxDistance = t;
					hit = new RaycastHit { collider = c, rigidbody = c.attachedRigidbody, point = ray.origin + ray.direction * t };
				}
			}
			return hit.collider;
		}
	}

	public struct Color { public float r, g, b, a; public static Color red => new Color { r = 1, a = 1 }; }
	public class Texture2D : Object { }
	/// <summary>
	/// Any name gives a new shader; Unity returns null for a shader it cannot find.
	/// </summary>
	public class Shader : Object { public static Shader Find(string name) => new Shader(); }
	public class Material : Object
	{
		public Texture2D mainTexture;
		public Material(Shader shader) { }
		public void SetColor(string name, Color color) { }
	}
	public class Renderer : Behaviour
	{
		public Material material;
		public Rendering.ShadowCastingMode shadowCastingMode;
		public bool receiveShadows;
	}
	public class LineRenderer : Renderer
	{
		public float startWidth, endWidth;
		public bool useWorldSpace;
		Vector3[] positions = new Vector3[0];
		public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
		public void SetPosition(int index, Vector3 position) => positions[index] = position;
	}

	/// <summary>The stand-in's own frame loop: frames of 0.02 s in the player loop's order.</summary>
	public static class Sim
	{
		static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
		internal static List<Object> dying = new List<Object>();

		/// <summary>Begins again from an empty scene, at time 0, with the game's globals cleared.</summary>
		public static void Reset()
		{
			GameObject.scene.Clear();
			touching.Clear();
			dying.Clear();
			Time.time = 0;
			Random.r = new System.Random(0);
			KSP.FlightGlobals.fetch = new KSP.FlightGlobals();
			KSP.GameEvents.onPartDie = new KSP.EventData<KSP.Part>();
			KSP.HighLogic.LoadedSceneIsEditor = false;
		}

		public static void Run(float seconds)
		{
			for (int n = (int)Math.Round(seconds / Time.deltaTime); n > 0; n--)
			{
				foreach (var b in Components<MonoBehaviour>().Where(b => !b.started))
				{
					b.started = true;
					Send(b, "Start");
				}
				Components<MonoBehaviour>().ForEach(b => Send(b, "FixedUpdate"));
				foreach (var rb in Components<Rigidbody>())
				{
					// Only applied forces move a body: useGravity is ignored, and there is no drag
					// and no collision between solid colliders, which Unity's physics provides.
					if (!rb.isKinematic)
					{
						rb.velocity += rb.force / rb.mass * Time.fixedDeltaTime;
						rb.transform.position += rb.velocity * Time.fixedDeltaTime;
					}
					rb.force = Vector3.zero;
				}
				Triggers();
				Components<MonoBehaviour>().ForEach(b => Send(b, "Update"));
				dying.ToList().ForEach(Object.DestroyNow);
				dying.Clear();
				Time.time += Time.deltaTime;
			}
		}

		internal static List<T> Components<T>() => GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToList();

		// Handlers destroy and switch off objects mid-frame, so every receiver is checked again here.
		static void Send(MonoBehaviour b, string message, params object[] args)
		{
			if (b && b.started && b.enabled && b.gameObject.activeInHierarchy)
				b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, args);
		}

		/// <summary>
		/// Only OnTriggerStay and OnTriggerExit are sent; Unity also sends OnTriggerEnter on the
		/// first frame two colliders overlap.
		/// </summary>
		static void Triggers()
		{
			var cs = Components<SphereCollider>();
			var now = new HashSet<(Collider, Collider)>();
			for (int i = 0; i < cs.Count; i++)
				for (int j = i + 1; j < cs.Count; j++)
				{
					SphereCollider a = cs[i], b = cs[j];
					Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
					if (a && b && (a.isTrigger || b.isTrigger) && (ra || rb) && ra != rb
						&& Vector3.Distance(a.transform.position, b.transform.position) < a.worldRadius + b.worldRadius)
					{
						now.Add((a, b));
						Message(a, b, "OnTriggerStay");
						Message(b, a, "OnTriggerStay");
					}
				}
			foreach (var (a, b) in touching.Except(now))
			{
				Message(a, b, "OnTriggerExit");
				Message(b, a, "OnTriggerExit");
			}
			touching = now;
		}

		// To the collider's own object and to the object of the rigidbody that it is attached to.
		static void Message(Collider c, Collider other, string message)
		{
			var rb = c.attachedRigidbody;
			foreach (var g in new[] { c.gameObject, rb ? rb.gameObject : c.gameObject }.Distinct())
				g.components.OfType<MonoBehaviour>().ToList().ForEach(b => Send(b, message, other));
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On }
}
