// The start: does Unity's part for the two scripts. It builds in code the objects that their fields name
// and the children that they look up, sets the fields as a scene load does, runs the frames and takes
// typed commands: a MainControl button handler's name, `type OBJECT TEXT` or `item N`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class Host
{
	public readonly GameObject canvas = new GameObject{name = "Canvas"};
	public readonly MainControl main;
	/// <summary>
	/// Every object that Add makes, by name; a repeated name keeps the last, so Code, Date, Buyer
	/// and Sum map to the goQRItem template's children, not the header's.
	/// </summary>
	public readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
	/// <summary>
	/// Parent of the list rows; `item N` clicks the button on child N, counting from 0.
	/// </summary>
	private readonly Transform content;

	public Host()
	{
		canvas.GetComponent<RectTransform>().sizeDelta = new Vector2{x = 720, y = 1280};
		// Registering the script with Engine means its Awake and Start run in the first frame,
		// which the first Command call gives.
		main = canvas.AddComponent<MainControl>();

		GameObject loading = Add("goPanelLoading", canvas.transform);
		panelLoadingControl spinner = loading.AddComponent<panelLoadingControl>();
		// The spinner's fields are set here, since the reflection loop at the end fills only
		// MainControl's.
		Set(spinner, "goCircle", Add("goCircle", loading.transform));
		Set(spinner, "goLabel", Add("goLabel", loading.transform, "Загрузка..."));

		Transform login = Add("goPanelLogin", canvas.transform).transform;
		Add("goMessage", login, "");
		Add("goLogin", login).AddComponent<InputField>();
		Add("goPasswd", login).AddComponent<InputField>();

		Transform info = Add("goPanelInfo", canvas.transform).transform;
		Add("tBtnLogout", Add("goBtnLogout", info).transform, "");
		foreach(string name in new[] {"goName", "goBallanceTitle", "goBallanceValue", "goLimitTitle", "goLimitValue"}) { Add(name, info, ""); }

		Transform scanner = Add("goPanelQRScanner", canvas.transform).transform;
		Add("goViewer", scanner).AddComponent<RawImage>();
		foreach(string name in new[] {"goQRMessage", "goQRApply", "goQRSuccess"})
		{
			Transform panel = Add(name, scanner).transform;
			Add(name + " icon", panel);
			// The text child drops the two-letter prefix: goQRMessage gets tQRMessage.
			Add("t" + name.Substring(2), panel, "");
		}

		Transform grid = Add("Grid", Add("goPanelQRView", canvas.transform).transform).transform;
		string[] view = {"tID", "", "", "", "tDate", "", "", "tUser", "", "", "tSaller", "", "", "tCashier", "", "", "tSum", "", "", "tFinished"};
		// Blank entries become text-less objects named by index, such as Cell 1, which Show never
		// prints; named ones get an empty Text.
		for(int i = 0; i < view.Length; i++) { Add(view[i] == "" ? "Cell " + i : view[i], grid, view[i] == "" ? null : ""); }

		Transform list = Add("goPanelQRList", canvas.transform).transform;
		Transform header = Add("Header", list).transform;
		string[] columns = {"Code", "Date", "Buyer", "Sum"};
		foreach(string name in columns) { Add(name, header); }
		content = Add("Content", Add("Viewport", Add("Scroll", list).transform).transform).transform;

		// With no parent, the row template stays off the canvas, so Show never walks it.
		GameObject item = Add("goQRItem", null);
		item.AddComponent<Button>();
		Add("Background", item.transform);
		foreach(string name in columns) { Add(name, item.transform, ""); }

		// Must follow every Add: each non-public GameObject field of MainControl takes the object
		// of the same name, and a field with no such object throws KeyNotFoundException.
		foreach(FieldInfo f in typeof(MainControl).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(GameObject))) { f.SetValue(main, objects[f.Name]); }
	}

	// An object under parent, with a Text when text is not null.
	private GameObject Add(string name, Transform parent, string text = null)
	{
		GameObject go = new GameObject{name = name};
		go.transform.SetParent(parent);
		if(text != null) { go.AddComponent<Text>().text = text; }
		objects[name] = go;
		return go;
	}

	private static void Set(object script, string field, GameObject value)
	{
		script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(script, value);
	}

	// Runs the command, then frames until no coroutine is left or five seconds pass; returns what shows.
	public string Command(string line)
	{
		// At most three parts, so typed text keeps its spaces; an empty line gives one empty word
		// and only runs frames.
		string[] words = line.Split(' ', 3);
		if(words[0] == "type") { objects[words[1]].GetComponent<InputField>().text = words.Length > 2 ? words[2] : ""; }
		else if(words[0] == "item") { content.GetChild(int.Parse(words[1])).GetComponent<Button>().onClick.Invoke(); }
		else if(words[0] != "")
		{
			// Only public instance methods that MainControl itself declares count; one that takes
			// parameters makes Invoke throw.
			MethodInfo handler = typeof(MainControl).GetMethod(words[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
			if(handler == null) { return "unknown command: " + line + "\n"; }
			handler.Invoke(main, null);
		}
		Stopwatch time = Stopwatch.StartNew();
		// Frame returns the number of coroutines left, so this loop stops once the scripts are
		// idle or after five seconds.
		while(Engine.Frame() > 0 && time.ElapsedMilliseconds < 5000) { Thread.Sleep(1); }
		StringBuilder shown = new StringBuilder();
		Show(canvas.transform, shown);
		return shown.ToString();
	}

	private static void Show(Transform t, StringBuilder shown)
	{
		// An inactive object hides its whole subtree.
		if(!t.gameObject.activeSelf) { return; }
		Text text = t.GetComponent<Text>();
		// Empty texts are skipped and line breaks become spaces, so a line break between a and b
		// prints as "a b".
		if(text != null && text.text != "") { shown.Append(t.name + ": " + text.text.Replace('\n', ' ').Trim() + "\n"); }
		InputField input = t.GetComponent<InputField>();
		if(input != null) { shown.Append(t.name + ": [" + input.text + "]\n"); }
		foreach(Transform child in t) { Show(child, shown); }
	}

	public static void Main()
	{
		bool quit = false;
		Application.quitting += () => quit = true;
		Host host = new Host();
		string line = "";
		while(!quit && line != null)
		{
			// A handler's exception arrives wrapped in TargetInvocationException, so the catch
			// prints the inner message.
			try { Console.WriteLine(host.Command(line)); }
			catch(Exception e) { Console.WriteLine((e.InnerException ?? e).Message + "\n"); }
			line = Console.ReadLine();
		}
	}
}
