/*
 * Runs the example's scene end to end against a Cabinet.Site. Each test starts the site on a free
 * loopback port, sends every UnityWebRequest to it through UNITY_WEB_HOST and keeps PlayerPrefs in
 * a file of its own. It then drives Host instances with typed commands and compares the text they
 * show. Camera writes a QR picture that WebCamTexture reads through UNITY_WEBCAM_IMAGE, so a
 * scanner click decodes it. Hosts made in one test share the static engine lists and the static
 * cookie store, so Dispose destroys their canvases and runs a frame before the next test begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cabinet;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZXing;
using ZXing.QrCode;

// The engine stand-in's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job of shared/jobs.md, each through the example's scene against the cabinet stand-in.
public class JobTests : IDisposable
{
	private const string Info = "tBtnLogout: kassa1 (выход)\ngoName: Сырная лавка на Садовой\ngoBallanceTitle: Баланс\ngoBallanceValue: 15400.50\ngoLimitTitle: Лимит\ngoLimitValue: 50000.00\n";
	private const string LoginPanel = "goLogin: []\ngoPasswd: []\n";
	/// <summary>
	/// A fresh temporary folder for each test instance holds the prefs file and the camera picture.
	/// </summary>
	private readonly string dir = Directory.CreateTempSubdirectory().FullName;
	private readonly string prefs;
	private readonly string data = Path.Combine(AppContext.BaseDirectory, "cabinet.json");
	private readonly List<Host> hosts = new List<Host>();
	private readonly int port;
	private Site site;

	public JobTests()
	{
		// Port 0 makes the system pick a free port, and the listener stops at once so that the
		// Site can bind it.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		site = new Site(port, data);
		// Both variables are read at each request and at each PlayerPrefs call, so setting them
		// here redirects every Host this test makes.
		Environment.SetEnvironmentVariable("UNITY_WEB_HOST", "127.0.0.1:" + port);
		prefs = Path.Combine(dir, "prefs.json");
		Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS", prefs);
	}

	public void Dispose()
	{
		// Destroy only queues each canvas; the Frame call then drops their MainControls and
		// coroutines from the static engine lists, which would otherwise keep running in later
		// tests.
		hosts.ForEach(h => UnityEngine.Object.Destroy(h.canvas));
		Engine.Frame();
		site.Dispose();
	}

	private Host Scene()
	{
		Host host = new Host();
		hosts.Add(host);
		// The empty command runs the first frames, in which the scene's Awake and Start run.
		host.Command("");
		return host;
	}

	/// <summary>
	/// Fills the login fields without clicking, so each test chooses when btnLogin_click runs.
	/// </summary>
	private Host LoggedIn(string password = "qwerty")
	{
		Host host = Scene();
		host.Command("type goLogin kassa1");
		host.Command("type goPasswd " + password);
		return host;
	}

	// The camera's picture: a QR code of text, written as a grey TGA file.
	private void Camera(string text)
	{
		ZXing.Common.BitMatrix m = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 120, 120);
		// An uncompressed greyscale TGA: an 18-byte header with image type 3 at byte 2, width and
		// height as 16-bit values at bytes 12 and 14 and 8 bits per pixel at byte 16, then one
		// byte per pixel.
		byte[] tga = new byte[18 + m.Width * m.Height];
		tga[2] = 3;
		BitConverter.GetBytes((short)m.Width).CopyTo(tga, 12);
		BitConverter.GetBytes((short)m.Height).CopyTo(tga, 14);
		tga[16] = 8;
		// Pixel i is module (i % width, i / width); a set module is black (0) and the rest are
		// white (255).
		for(int i = 0; i < m.Width * m.Height; i++) { tga[18 + i] = m[i % m.Width, i / m.Width] ? (byte)0 : (byte)255; }
		string path = Path.Combine(dir, "camera.tga");
		File.WriteAllBytes(path, tga);
		Environment.SetEnvironmentVariable("UNITY_WEBCAM_IMAGE", path);
	}

	// Opens the scanner on the camera's picture; fails, and does not hang, when the click never returns.
	private string Scanner(Host host)
	{
		// Command caps only its frame loop at five seconds, not the handler that runs before it,
		// so the 20-second wait bounds the whole call.
		Task<string> click = Task.Run(() => host.Command("btnQRScanner_click"));
		Assert.True(click.Wait(20000));
		return click.Result;
	}

	private string Spend(Host host, string code)
	{
		Camera("syreza:" + code);
		Scanner(host);
		return host.Command("btnQRApply_click");
	}

	[Fact]
	public void Start_LogsInWithTheSavedLoginOrShowsTheLoginPanel()
	{
		Assert.Equal(LoginPanel, Scene().Command(""));
		LoggedIn().Command("btnLogin_click");
		string saved = File.ReadAllText(prefs);
		Assert.DoesNotContain("qwerty", saved);
		Assert.Equal(Info, Scene().Command(""));

		// A saved login encrypted under a different password does not log in, and the scene falls
		// back to the login panel.
		File.WriteAllText(prefs, "{\"cashier\":\"" + AES.Encrypt("{\"login\":\"kassa1\",\"passwd\":\"qwerty\"}", "another password") + "\"}");
		Assert.Equal(LoginPanel, Scene().Command(""));
	}

	[Fact]
	public void LogIn_ShowsTheCabinetOrTheReason()
	{
		Assert.Equal("goMessage: Не правильный Логин или Пароль\n" + LoginPanel, LoggedIn("wrong").Command("btnLogin_click"));
		// A refused login leaves no prefs file behind.
		Assert.False(File.Exists(prefs));
		Assert.Equal(Info, LoggedIn().Command("btnLogin_click"));

		// With the listener closed, the request fails as a network error.
		site.Dispose();
		Assert.Equal("goMessage: Ошибка передачи\n" + LoginPanel, LoggedIn().Command("btnLogin_click"));
	}

	[Fact]
	public void Refresh_ShowsTheInfoPanelOrTheLoginPanelWhenTheSessionIsLost()
	{
		Host host = LoggedIn();
		host.Command("btnLogin_click");
		host.Command("btnQRList_list");
		Assert.Equal(Info, host.Command("btnClose_click"));

		host.Command("btnQRList_list");
		site.Dispose();
		// A new Site starts with no sessions, so the old cookie is unknown and the refresh lands
		// on the login form.
		site = new Site(port, data);
		Assert.Equal("goMessage: Не правильный Логин или Пароль\n" + LoginPanel, host.Command("btnClose_click"));
	}

	[Fact]
	public void Scan_OpensACodeOfTheCabinetOnly()
	{
		Host host = LoggedIn();
		host.Command("btnLogin_click");
		Camera("https://example.org/");
		Assert.Equal("tQRMessage: Это не QR код SyreZa\n", Scanner(host));
		Camera("syreza:A7K2M9");
		Assert.Equal("tQRApply: Покупатель:  Иванов Иван  Сумма:  1250.00\n", host.Command("btnRepeatScanning_click"));
		Camera("syreza:ZZZZZZ");
		Assert.Equal("tQRMessage: QR код ZZZZZZ не найден\n", host.Command("btnRepeatScanning_click"));
	}

	[Fact]
	public void Spend_SpendsTheScannedCodeOnce()
	{
		Host first = LoggedIn();
		first.Command("btnLogin_click");
		Camera("syreza:C9X4T6");
		Scanner(first);

		// A second scene spends the code that the first has scanned; the first then gets the
		// site's refusal, and a second apply finds no scanned code.
		Assert.Equal("tQRSuccess: QR код  C9X4T6  на сумму  3100.00  погашен\n", Spend(Scene(), "C9X4T6"));
		Assert.Equal("tQRMessage: QR код уже погашен\n", first.Command("btnQRApply_click"));
		Assert.Equal("tQRMessage: QR код не отсканирован\n", first.Command("btnQRApply_click"));
	}

	[Fact]
	public void View_ShowsTheSpentCode()
	{
		Host host = LoggedIn();
		host.Command("btnLogin_click");
		Spend(host, "B3Q8W1");
		string today = DateTime.Now.ToString("yyyy-MM-dd");
		// The spend time is stamped with DateTime.Now, so only today's date is fixed and the time
		// is matched as any two-digit pair.
		Assert.Matches("^tID: Свойства QR кода\ntDate: 2026-12-05\ntUser: Петрова Анна\ntSaller: Сырная лавка\ntCashier: Сырная лавка на Садовой\ntSum: 480.50\ntFinished: " + today + " \\d\\d:\\d\\d\n$", host.Command("btnQRView_click"));
	}

	[Fact]
	public void List_ShowsARowACodeThatOpensItsView()
	{
		Host host = LoggedIn();
		host.Command("btnLogin_click");
		Spend(host, "A7K2M9");
		Spend(host, "C9X4T6");
		string list = host.Command("btnQRList_list");
		Assert.Matches("^Code: A7K2M9\nDate: [-0-9: ]+\nBuyer: Иванов Иван\nSum: 1250.00\nCode: C9X4T6\nDate: [-0-9: ]+\nBuyer: Сидоров Олег\nSum: 3100.00\n$", list);
		Assert.Equal(216, host.objects["Content"].transform.GetChild(1).GetChild(1).GetComponent<RectTransform>().sizeDelta.x, 0.01);
		// The first row holds A7K2M9, so clicking it opens that code's view.
		Assert.Contains("tUser: Иванов Иван\n", host.Command("item 0"));
	}

	[Fact]
	public void Close_GoesBackAndQuitsFromTheInfoPanel()
	{
		bool quit = false;
		Action quitting = () => quit = true;
		Application.quitting += quitting;
		Host host = LoggedIn();
		host.Command("btnLogin_click");
		Spend(host, "A7K2M9");
		Assert.Equal(Info, host.Command("btnClose_click"));
		host.Command("btnQRView_click");
		Assert.StartsWith("Code: A7K2M9\n", host.Command("btnClose_click"));
		Assert.Equal(Info, host.Command("btnClose_click"));
		Assert.False(quit);
		host.Command("btnClose_click");
		// Unsubscribed before asserting, so the static event does not keep this test's handler.
		Application.quitting -= quitting;
		Assert.True(quit);
	}

	[Fact]
	public void LogOut_ForgetsTheLoginAndTheSession()
	{
		Host host = LoggedIn();
		host.Command("btnLogin_click");
		Assert.Equal(LoginPanel, host.Command("btnLogout_click"));
		// Logout deletes the key, while the prefs file stays and holds an empty object.
		Assert.Equal("{}", File.ReadAllText(prefs));
		Assert.Equal("goMessage: Не правильный Логин или Пароль\n" + LoginPanel, host.Command("btnQRList_list"));
	}

	[Fact]
	public void Loading_TurnsTheCircleAndColoursTheLabelOnlyWhileShown()
	{
		Host host = Scene();
		Transform circle = host.objects["goCircle"].transform;
		Text label = host.objects["goLabel"].GetComponent<Text>();
		HashSet<Color32> colours = new HashSet<Color32>();
		host.objects["goPanelLoading"].SetActive(true);
		for(int i = 0; i < 50; i++)
		{
			Engine.Frame();
			colours.Add(label.color);
		}
		Assert.Equal(240, circle.rotation.eulerAngles.z, 0.01);
		Assert.Equal(2, colours.Count);
		for(int i = 0; i < 100; i++)
		{
			Engine.Frame();
			colours.Add(label.color);
		}
		Assert.Equal(3, colours.Count);

		host.objects["goPanelLoading"].SetActive(false);
		float z = circle.rotation.eulerAngles.z;
		Engine.Frame();
		// With the panel inactive, Frame skips FixedUpdate, so the circle keeps its angle.
		Assert.Equal(z, circle.rotation.eulerAngles.z);
	}
}
