// A plain stand-in for the Unity engine (the host), not Unity itself: the members that src/ calls, run
// as Unity runs them, plus Engine.Frame, the one frame step that the host calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using StbImageSharp;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<GameObject> destroyed = new List<GameObject>();
		internal static int frames;

		// One frame: Awake, Start and FixedUpdate as Unity calls them, then the coroutines, then Destroy.
		// Returns how many coroutines are left.
		public static int Frame()
		{
			frames++;
			foreach(MonoBehaviour b in behaviours.ToList())
			{
				if(!b.awoken && b.gameObject.activeInHierarchy) { b.awoken = true; b.Message("Awake"); }
			}
			foreach(MonoBehaviour b in behaviours.Where(b => b.awoken && !b.started).ToList())
			{
				b.started = true;
				b.Message("Start");
			}
			// FixedUpdate runs once per frame here, while Unity runs it on a fixed timestep, zero
			// or several times per rendered frame.
			foreach(MonoBehaviour b in behaviours.Where(b => b.started && b.gameObject.activeInHierarchy).ToList()) { b.Message("FixedUpdate"); }
			foreach(Coroutine c in coroutines.ToList())
			{
				if(!(c.routine.Current is AsyncOperation op) || op.isDone) { c.Step(); }
			}
			foreach(GameObject go in destroyed)
			{
				go.transform.SetParent(null);
				behaviours.RemoveAll(b => b.gameObject.Under(go));
				coroutines.RemoveAll(c => c.owner.gameObject.Under(go));
			}
			destroyed.Clear();
			return coroutines.Count;
		}
	}

	public class Object
	{
		public virtual string name { get; set; }

		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			// The copy keeps the original's name, while Unity's Instantiate appends "(Clone)".
			GameObject copy = new GameObject{name = original.name};
			copy.active = original.active;
			copy.components.Clear();
			foreach(Component c in original.components)
			{
				copy.Add(c.Copy());
			}
			foreach(Transform t in original.transform.children.ToList()) { Instantiate(t.gameObject, copy.transform); }
			copy.transform.SetParent(parent);
			return copy;
		}

		// An object goes, with its children, at the end of the frame; a texture here holds no memory to free.
		// src/ destroys no single component.
		public static void Destroy(Object o)
		{
			if(o is GameObject go) { Engine.destroyed.Add(go); }
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool active = true;

		public GameObject()
		{
			// Every object gets a RectTransform here, while in Unity new GameObject() has a plain
			// Transform.
			AddComponent<RectTransform>();
		}

		public Transform transform { get { return GetComponent<Transform>(); } }
		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public void SetActive(bool value)
		{
			// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
			// scripts.
			active = value;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public T AddComponent<T>() where T : Component, new()
		{
			return Add(new T());
		}

		internal T Add<T>(T c) where T : Component
		{
			c.gameObject = this;
			components.Add(c);
			if(c is MonoBehaviour b) { Engine.behaviours.Add(b); }
			return c;
		}

		internal bool Under(GameObject go)
		{
			return this == go || (transform.parent != null && transform.parent.gameObject.Under(go));
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}

		internal virtual Component Copy()
		{
			return (Component)MemberwiseClone();
		}
	}

	public class MonoBehaviour : Component
	{
		internal bool awoken;
		internal bool started;

		internal void Message(string method)
		{
			GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
		}

		/// <summary>
		/// Returns nothing, where Unity's StartCoroutine returns a Coroutine.
		/// </summary>
		public void StartCoroutine(IEnumerator routine)
		{
			Coroutine c = new Coroutine{owner = this, routine = routine};
			if(c.Step()) { Engine.coroutines.Add(c); }
		}
	}

	public class Coroutine
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;

		internal bool Step()
		{
			if(routine.MoveNext()) { return true; }
			Engine.coroutines.Remove(this);
			return false;
		}
	}

	public class AsyncOperation
	{
		public volatile bool isDone;
	}

	public class Transform : Component, IEnumerable
	{
		internal List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		public Vector3 localPosition;
		private Vector3 euler;

		/// <summary>
		/// Built from the local angles alone, while Unity's rotation is in world space and combines
		/// the parents' rotations.
		/// </summary>
		public Quaternion rotation { get { return new Quaternion{eulerAngles = euler}; } }

		public Transform GetChild(int index)
		{
			return children[index];
		}

		/// <summary>
		/// Local values stay as they are, while Unity's SetParent by default adjusts them to keep
		/// the world position.
		/// </summary>
		public void SetParent(Transform p)
		{
			parent?.children.Remove(this);
			parent = p;
			p?.children.Add(this);
		}

		public void Rotate(float x, float y, float z)
		{
			// Adds angles axis by axis, while Unity composes rotations, so the results differ when
			// several axes turn.
			euler = new Vector3(Wrap(euler.x + x), Wrap(euler.y + y), Wrap(euler.z + z));
		}

		private static float Wrap(float a)
		{
			a %= 360;
			return a < 0 ? a + 360 : a;
		}

		public IEnumerator GetEnumerator()
		{
			return children.ToList().GetEnumerator();
		}

		internal override Component Copy()
		{
			Transform t = (Transform)base.Copy();
			t.children = new List<Transform>();
			t.parent = null;
			return t;
		}
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta;
	}

	public struct Vector2
	{
		public float x, y;
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x; this.y = y; this.z = z;
		}
	}

	public struct Quaternion
	{
		public Vector3 eulerAngles;
	}

	public struct Color32
	{
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a)
		{
			this.r = r; this.g = g; this.b = b; this.a = a;
		}
	}

	public static class Time
	{
		public static float fixedDeltaTime = 0.02f;
	}

	public static class Application
	{
		public static event Action quitting;

		public static void Quit()
		{
			// Only raises quitting, while Unity also ends the application.
			quitting?.Invoke();
		}
	}

	// Keeps its keys in the JSON file that UNITY_PLAYERPREFS names, so they outlive the process.
	public static class PlayerPrefs
	{
		private static string path { get { return Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS") ?? "playerprefs.json"; } }

		private static Dictionary<string, string> Load()
		{
			return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
		}

		private static void Change(Action<Dictionary<string, string>> change)
		{
			Dictionary<string, string> keys = Load();
			change(keys);
			File.WriteAllText(path, JsonSerializer.Serialize(keys));
		}

		public static bool HasKey(string key) { return Load().ContainsKey(key); }
		public static string GetString(string key) { return Load().GetValueOrDefault(key, ""); }
		public static void SetString(string key, string value) { Change(k => k[key] = value); }
		public static void DeleteKey(string key) { Change(k => k.Remove(key)); }
	}

	public static class JsonUtility
	{
		/// <summary>
		/// System.Text.Json also writes public properties, which Unity's JsonUtility skips, and
		/// ignores private fields marked SerializeField, which JsonUtility writes.
		/// </summary>
		private static readonly JsonSerializerOptions options = new JsonSerializerOptions{IncludeFields = true};

		public static string ToJson(object o) { return JsonSerializer.Serialize(o, o.GetType(), options); }
		public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
	}

	public class WWWForm
	{
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public void AddField(string name, string value)
		{
			fields.Add(new KeyValuePair<string, string>(name, value));
		}
	}

	public class Texture : Object
	{
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
	}

	public class Material
	{
		public Texture mainTexture;
	}

	// The phone's camera: each Play reads the picture that UNITY_WEBCAM_IMAGE names; none, or no camera
	// permission, gives no frames. As on a phone, it shows a 16 by 16 placeholder until the frame after Play.
	public class WebCamTexture : Texture
	{
		private Color32[] pixels = new Color32[0];
		private int played;
		public override int width { get { return Engine.frames > played ? base.width : 16; } }
		public override int height { get { return Engine.frames > played ? base.height : 16; } }

		/// <summary>
		/// The requested size is ignored, while Unity takes it as a hint for the camera's
		/// resolution.
		/// </summary>
		public WebCamTexture(int requestedWidth, int requestedHeight)
		{
		}

		public void Play()
		{
			played = Engine.frames;
			try
			{
				if(!Android.Permission.HasUserAuthorizedPermission(Android.Permission.Camera)) { throw new UnauthorizedAccessException(); }
				ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(Environment.GetEnvironmentVariable("UNITY_WEBCAM_IMAGE")), ColorComponents.RedGreenBlueAlpha);
				width = image.Width;
				height = image.Height;
				pixels = Enumerable.Range(0, image.Width * image.Height).Select(i => new Color32(image.Data[4 * i], image.Data[4 * i + 1], image.Data[4 * i + 2], image.Data[4 * i + 3])).ToArray();
			}
			catch(Exception)
			{
				width = height = 0;
				pixels = new Color32[0];
			}
		}

		/// <summary>
		/// Does nothing here, while Unity stops the camera.
		/// </summary>
		public void Stop()
		{
		}

		public Color32[] GetPixels32() { return Engine.frames > played ? pixels : new Color32[16 * 16]; }
	}

	public enum TextureFormat
	{
		ARGB32
	}

	public class Texture2D : Texture
	{
		private Color32[] pixels;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
		}

		public void SetPixels32(Color32[] colors)
		{
			if(colors.Length != width * height) { throw new ArgumentException("SetPixels32: " + colors.Length + " pixels for a " + width + " by " + height + " texture"); }
			pixels = colors;
		}
		public byte[] GetRawTextureData() { return pixels.SelectMany(p => new[] {p.a, p.r, p.g, p.b}).ToArray(); }
	}

	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header) { }
	}

	public class TooltipAttribute : Attribute
	{
		public TooltipAttribute(string tooltip) { }
	}

	public class SerializeField : Attribute
	{
	}
}

namespace UnityEngine.UI
{
	public class Text : Component
	{
		public string text = "";
		public Color32 color;
	}

	public class InputField : Component
	{
		public string text = "";
	}

	public class RawImage : Component
	{
		public Material material = new Material();
	}

	public class Button : Component
	{
		public ButtonClickedEvent onClick;

		// A struct, so that Instantiate's copy of a button keeps listeners of its own.
		public struct ButtonClickedEvent
		{
			private Action call;

			public void AddListener(Action listener) { call += listener; }
			public void Invoke() { call?.Invoke(); }
		}
	}
}

namespace UnityEngine.Android
{
	// Asking shows the dialog, which the user answers with Allow once the frame ends, as on a phone.
	public static class Permission
	{
		public const string Camera = "android.permission.CAMERA";
		private static readonly Dictionary<string, int> asked = new Dictionary<string, int>();

		public static bool HasUserAuthorizedPermission(string permission) { return asked.TryGetValue(permission, out int frame) && Engine.frames > frame; }
		public static void RequestUserPermission(string permission) { asked.TryAdd(permission, Engine.frames); }
	}
}

namespace UnityEngine.SceneManagement
{
	public class Scene
	{
	}
}
