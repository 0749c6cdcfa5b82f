/*
 * Runs a cashier client for a web cabinet: it signs in with a login form, reads account details,
 * scans QR codes with the device camera, redeems them and lists past codes. All server data comes
 * from HTML pages fetched with UnityWebRequest and cut apart with regular expressions. Each
 * request runs as a coroutine that shows the loading panel, sends the request, then opens exactly
 * one result panel through an init method. The coroutines share the single uwr field and the
 * idQR/idQRview fields, so a scan leads to a check, an apply and then a view. Credentials are kept
 * AES-encrypted in PlayerPrefs so Start can sign in again automatically.
 */
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Android;
using System;
using ZXing;

public class MainControl : MonoBehaviour
{
	/// <summary>
	/// The login form is posted here; the two URLs below serve logout and every cabinet page, with
	/// a code path or a query string appended for specific codes.
	/// </summary>
	private string urlLogin = "https://syreza.example/cabinet/";
	private string urlLogout = "https://syreza.example/cabinet/qr/?logout";
	private string urlCabinet = "https://syreza.example/cabinet/qr/";

	/// <summary>
	/// Current credentials, filled by loadLogin or saveLogin and reused for automatic sign-in and
	/// the logout button caption.
	/// </summary>
	private string login = "";
	private string passwd = "";

	[Header("Панель Loading")]
	[Tooltip("Панель")]
	[SerializeField] protected GameObject goPanelLoading;

	[Header("Панель Login")]
	[Tooltip("Панель")]
	[SerializeField] protected GameObject goPanelLogin;
	[Tooltip("Сообщение")]
	[SerializeField] protected GameObject goMessage;
		/// <summary>
		/// Component references like this one are cached in Awake from the GameObject field above
		/// them and are null if that object lacks the component.
		/// </summary>
		private Text tMessage;
	[Tooltip("Поле Логин")]
	[SerializeField] protected GameObject goLogin;
		private InputField ifLogin;
	[Tooltip("Поле Пароль")]
	[SerializeField] protected GameObject goPasswd;
		private InputField ifPasswd;

	[Tooltip("Кнопка Logout")]
	[SerializeField] protected GameObject goBtnLogout;
		private Text tBtnLogout;

	[Header("Панель Info")]
	[Tooltip("Панель")]
	[SerializeField] protected GameObject goPanelInfo;
	[Tooltip("Название")]
	[SerializeField] protected GameObject goName;
		private Text tName;
	[Tooltip("Баланс Заголовок")]
	[SerializeField] protected GameObject goBallanceTitle;
		private Text tBallanceTitle;
	[Tooltip("Баланс Значение")]
	[SerializeField] protected GameObject goBallanceValue;
		private Text tBallanceValue;
	[Tooltip("Лимит Заголовок")]
	[SerializeField] protected GameObject goLimitTitle;
		private Text tLimitTitle;
	[Tooltip("Лимит Значение")]
	[SerializeField] protected GameObject goLimitValue;
		private Text tLimitValue;

	[Header("Панель QRScanner")]
	[Tooltip("Панель")]
	[SerializeField] protected GameObject goPanelQRScanner;
	[Tooltip("Просмотр камеры")]
	[SerializeField] protected GameObject goViewer;
		private RawImage riViewer;
	[Tooltip("Сообщение о неудаче")]
	[SerializeField] protected GameObject goQRMessage;
		private Text tQRMessage;
	[Tooltip("Сообщение о проверки")]
	[SerializeField] protected GameObject goQRApply;
		private Text tQRApply;
	[Tooltip("Сообщение о применении")]
	[SerializeField] protected GameObject goQRSuccess;
		private Text tQRSuccess;

	[Header("Панель QRView")]
	[Tooltip("Панель")]
	[SerializeField] protected GameObject goPanelQRView;
		/// <summary>
		/// These seven labels are not serialized; Awake finds them by child index inside the first
		/// child of goPanelQRView.
		/// </summary>
		private Text tID;
		private Text tDate;
		private Text tUser;
		private Text tSaller;
		private Text tCashier;
		private Text tSum;
		private Text tFinished;

	[Header("Панель QRList")]
	[Tooltip("Панель")]
	[SerializeField] protected GameObject goPanelQRList;
	/// <summary>
	/// Template row that initPanelQRList clones once per listed code.
	/// </summary>
	[SerializeField] protected GameObject goQRItem;

	/// <summary>
	/// Id of the scanned code waiting to be redeemed; requestCabinetQRcode sets it and
	/// requestCabinetQRApply consumes it.
	/// </summary>
	private string idQR;
	/// <summary>
	/// Id of the code the view panel should show, set after a successful redeem or a click on a
	/// list row.
	/// </summary>
	private string idQRview;

	/// <summary>
	/// Key for AES.Encrypt and AES.Decrypt of the stored credentials under the "cashier"
	/// PlayerPrefs key.
	/// </summary>
	private const string psw = "ENCRYPTION_PASSWORD_PLACEHOLDER";

	/// <summary>
	/// Shared by every request coroutine and by logout, so it only refers to the most recently
	/// started request.
	/// </summary>
	private UnityWebRequest uwr;
	private WebCamTexture webcamTexture;
	
	/// <summary>
	/// Returns true and fills login and passwd when an encrypted record exists and decrypts; a
	/// decryption exception returns false and leaves both fields unchanged.
	/// </summary>
	private bool loadLogin()
	{
		if(PlayerPrefs.HasKey("cashier"))
		{
			string settings = PlayerPrefs.GetString("cashier");
			try { settings = AES.Decrypt(settings, psw); }
			catch { return false; }
			SaveData data = JsonUtility.FromJson<SaveData>(settings);
			login = data.login;
			passwd = data.passwd;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Updates the in-memory credentials and stores them as JSON, encrypted with psw, so the next
	/// Start can sign in without the form.
	/// </summary>
	private void saveLogin(string login, string passwd)
	{
		this.login = login;
		this.passwd = passwd;
		string settings = JsonUtility.ToJson(new SaveData(){login=login, passwd=passwd});
		settings = AES.Encrypt(settings, psw);
		PlayerPrefs.SetString("cashier", settings);
	}

	private void resetLogin()
	{
		login = "";
		passwd = "";
		PlayerPrefs.DeleteKey("cashier");
	}

	/// <summary>
	/// Posts the login form with the fixed agree and submit fields the server form expects. The
	/// final URI path decides the outcome: /cabinet/qr/ is treated as signed in, anything else as
	/// wrong credentials. Credentials are saved only after the account block has been parsed.
	/// </summary>
	IEnumerator requestLogin(string login, string passwd)
	{
		closeAllPanels();
		goPanelLoading.SetActive(true);

		WWWForm form = new WWWForm();
		form.AddField("login", login);
		form.AddField("password", passwd);
		form.AddField("agree", "on");
		form.AddField("submit", "Вход");

		uwr = UnityWebRequest.Post(urlLogin, form);
		uwr.SetRequestHeader("User-Agent", "syreza-cashier");

		yield return uwr.SendWebRequest();

		if(uwr.isNetworkError)
		{
			uwr.Dispose();
			initPanelLogin("Ошибка передачи");
		}
		else if(uwr.uri.LocalPath == "/cabinet/qr/")
		{
			// Captures the h2 heading and two paragraphs, each split at its first colon into a
			// label and a value; for example "Balance: 100" gives "Balance" and " 100".
			Match m = new Regex("<article[^<]+<h2>([^<]+)</h2>[^<]*<p>([^:]+):([^<]+)</p>[^<]*<p>([^:]+):([^<]+)</p>").Match(uwr.downloadHandler.text);
			uwr.Dispose();
			if(m.Groups.Count == 6)
			{
				string[] data = {m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value};
				saveLogin(login, passwd);
				initPanelInfo(data);
			}
			else { initPanelLogin("Ошибка данных"); }
		}
		else
		{
			uwr.Dispose();
			initPanelLogin("Не правильный Логин или Пароль");
		}
	}

	/// <summary>
	/// Reloads the account page for the session held in cookies. The loop repeats on network errors
	/// and on pages that match neither the account block nor the login form, with no delay between
	/// tries; a login form or another final path sends the user back to the login panel.
	/// </summary>
	IEnumerator requestCabinetQR()
	{
		closeAllPanels();
		goPanelLoading.SetActive(true);

		bool f;
		do
		{
			f = false;
			uwr = UnityWebRequest.Get(urlCabinet);
			uwr.SetRequestHeader("User-Agent", "syreza-cashier");

			yield return uwr.SendWebRequest();

			if(uwr.isNetworkError) { f = true; }
			else if(uwr.uri.LocalPath == "/cabinet/qr/")
			{
				Match m = new Regex("<article[^<]+<h2>([^<]+)</h2>[^<]*<p>([^:]+):([^<]+)</p>[^<]*<p>([^:]+):([^<]+)</p>").Match(uwr.downloadHandler.text);
				if (m.Groups.Count == 6)
				{
					string[] data = {m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value};
					uwr.Dispose();
					initPanelInfo(data);
					yield break;
				}
				// A login form on the cabinet path means the session has expired.
				if(new Regex("<form[^>]+name=\"loginForm\"").IsMatch(uwr.downloadHandler.text))
				{
					uwr.Dispose();
					initPanelLogin("Не правильный Логин или Пароль");
					yield break;
				}
				f = true;
			}
			else
			{
				uwr.Dispose();
				initPanelLogin("Не правильный Логин или Пароль");
				yield break;
			}
			uwr.Dispose();
		}
		while(f);
	}

	/// <summary>
	/// Looks up a scanned code by appending it to the cabinet URL as a path, so the expected final
	/// path is /cabinet/qr/ followed by the code.
	/// </summary>
	IEnumerator requestCabinetQRcode(string code)
	{
		closeAllPanels();
		goPanelLoading.SetActive(true);

		bool f;
		do
		{
			uwr = UnityWebRequest.Get(urlCabinet + code);
			uwr.SetRequestHeader("User-Agent", "syreza-cashier");

			f = false;
			yield return uwr.SendWebRequest();

			if(uwr.isNetworkError) { f = true; }
			else if(uwr.uri.LocalPath == "/cabinet/qr/" + code)
			{
				// Group 0 here covers the whole article up to its last closing tag; the narrower
				// patterns below search only inside that text.
				Match m = new Regex("<article[^<]+<h2>([^<]+)</h2>[^<]*<p>([^:]+):([^<]+)</p>[^<]*<p>([^:]+):([^<]+)</p>[\\s\\S]+</article>").Match(uwr.downloadHandler.text);
				if (m.Groups.Count == 6)
				{
					string art = m.Groups[0].Value;
					// A redeemable code shows a third paragraph and a form with a hidden QRID
					// input holding a numeric id; that id is stored for btnQRApply_click, and
					// strong tags in the paragraph become line breaks.
					m = new Regex("<article[\\s\\S]+<h2[\\s\\S]+<p[\\s\\S]+<p[\\s\\S]+<p[^>]*>([\\s\\S]+)</p>[\\s\\S]+<form[\\s\\S]+<input[^>]+name=['\"]QRID['\"][^>]+value=['\"](\\d+)['\"][^>]*>[\\s\\S]+</article>").Match(art);
					if(m.Groups.Count == 3)
					{
						idQR = m.Groups[2].Value;
						uwr.Dispose();
						initPanelQRApply(m.Groups[1].Value.Replace("<strong>", "\n").Replace("</strong>", "\n"));
						yield break;
					}
					// Without the form, the plain text of the third paragraph is shown as a
					// failure message, for example when the code cannot be redeemed.
					m = new Regex("<article[\\s\\S]+<h2[\\s\\S]+<p[\\s\\S]+<p[\\s\\S]+<p[^>]*>([^<]+)</p>[\\s\\S]+</article>").Match(art);
					if(m.Groups.Count == 2)
					{
						uwr.Dispose();
						initPanelQRMessage(m.Groups[1].Value);
						yield break;
					}
					f = true;
				}
				else
				{
					if(new Regex("<form[^>]+name=\"loginForm\"").IsMatch(uwr.downloadHandler.text))
					{
						uwr.Dispose();
						initPanelLogin("Не правильный Логин или Пароль");
						yield break;
					}
					f = true;
				}
			}
			else
			{
				uwr.Dispose();
				initPanelLogin("Не правильный Логин или Пароль");
				yield break;
			}
			uwr.Dispose();
		}
		while(f);
	}

	/// <summary>
	/// Redeems the code found by the last scan. idQR is copied and cleared before the first
	/// request, so pressing apply again without a new scan reports that nothing was scanned.
	/// </summary>
	IEnumerator requestCabinetQRApply()
	{
		closeAllPanels();
		goPanelLoading.SetActive(true);

		if(string.IsNullOrEmpty(this.idQR)) { initPanelQRMessage("QR код не отсканирован"); yield break; }

		string idQR = this.idQR;
		this.idQR = null;
		bool f;
		do
		{
			WWWForm form = new WWWForm();
			form.AddField("QRID", idQR);
			form.AddField("spend", "Погасить код");

			uwr = UnityWebRequest.Post(urlCabinet, form);
			uwr.SetRequestHeader("User-Agent", "syreza-cashier");

			f = false;
			yield return uwr.SendWebRequest();

			if(uwr.isNetworkError) { f = true; }
			else if(uwr.uri.LocalPath == "/cabinet/qr/")
			{
				Match m = new Regex("<article[^<]+<h2>([^<]+)</h2>[^<]*<p>([^:]+):([^<]+)</p>[^<]*<p>([^:]+):([^<]+)</p>[\\s\\S]+</article>").Match(uwr.downloadHandler.text);
				if (m.Groups.Count == 6)
				{
					uwr.Dispose();
					string art = m.Groups[0].Value;
					// The server reply sits in a div whose class is either "error" or "message";
					// group 1 chooses the panel and group 2 is the text after the first br.
					m = new Regex("<div[^>]+class=['\"](error|message)['\"][^>]*>[\\s\\S]*?<strong>[^<]+</strong>[\\s\\S]*?<br/?>(.+?)</div>").Match(art);
					if(m.Groups.Count == 3)
					{
						if(m.Groups[1].Value == "message")
						{
							// Only a successful redeem records the id, which the view button on
							// the success panel then uses.
							idQRview = idQR;
							initPanelQRSuccess(m.Groups[2].Value.Replace("<strong>", "\n").Replace("</strong>", "\n"));
						}
						else { initPanelQRMessage(m.Groups[2].Value.Replace("<strong>", "").Replace("</strong>", "")); }
					}
					else { initPanelQRMessage("Не корректный ответ сервера"); }
					// This branch ends the coroutine after disposing uwr before the regex, and the
					// lines after the loop are not reached.
					yield break;
				}
				if(new Regex("<form[^>]+name=\"loginForm\"").IsMatch(uwr.downloadHandler.text))
				{
					uwr.Dispose();
					initPanelLogin("Не правильный Логин или Пароль");
					yield break;
				}
				f = true;
			}
			else
			{
				uwr.Dispose();
				initPanelLogin("Не правильный Логин или Пароль");
				yield break;
			}
			uwr.Dispose();
		}
		while(f);
	}

	/// <summary>
	/// Loads details of the code in idQRview through the action=view query and reads six value
	/// cells from the table, one per row after thead.
	/// </summary>
	IEnumerator requestCabinetQRview()
	{
		closeAllPanels();
		goPanelLoading.SetActive(true);

		bool f;
		do
		{
			uwr = UnityWebRequest.Get(urlCabinet + "?action=view&id=" + idQRview);
			uwr.SetRequestHeader("User-Agent", "syreza-cashier");

			f = false;
			yield return uwr.SendWebRequest();

			if(uwr.isNetworkError) { f = true; }
			else if(uwr.uri.LocalPath == "/cabinet/qr/")
			{
				Match m = new Regex("<article[^<]+<h2>([^<]+)</h2>[^<]*<p>([^:]+):([^<]+)</p>[^<]*<p>([^:]+):([^<]+)</p>[\\s\\S]+</article>").Match(uwr.downloadHandler.text);
				if (m.Groups.Count == 6)
				{
					string art = m.Groups[0].Value;
					m = new Regex("<table[^<]+<thead[\\s\\S]+</thead>[^<]*<tr[^<]+<td[\\s\\S]+?<td[^>]*>([^<]+)</td>[^<]*</tr>[^<]*<tr[^<]+<td[\\s\\S]+?<td[^>]*>([^<]+)</td>[^<]*</tr>[^<]*<tr[^<]+<td[\\s\\S]+?<td[^>]*>([^<]+)</td>[^<]*</tr>[^<]*<tr[^<]+<td[\\s\\S]+?<td[^>]*>([^<]+)</td>[^<]*</tr>[^<]*<tr[^<]+<td[\\s\\S]+?<td[^>]*>([^<]+)</td>[^<]*</tr>[^<]*<tr[^<]+<td[\\s\\S]+?<td[^>]*>([^<]+)</td>[^<]*</tr>[^<]*</table>").Match(art);
					if (m.Groups.Count == 7)
					{
						// The first entry is a fixed title that lands in tID; the fifth cell has
						// &nbsp; removed before display.
						string[] data = {"Свойства QR кода", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value.Replace("&nbsp;", ""), m.Groups[6].Value};
						uwr.Dispose();
						initPanelQRView(data);
						yield break;
					}
					uwr.Dispose();
					// When the details table is missing, the account page is shown instead by
					// starting a new coroutine.
					StartCoroutine(requestCabinetQR());
					yield break;
				}
				if(new Regex("<form[^>]+name=\"loginForm\"").IsMatch(uwr.downloadHandler.text))
				{
					uwr.Dispose();
					initPanelLogin("Не правильный Логин или Пароль");
					yield break;
				}
				f = true;
			}
			else
			{
				uwr.Dispose();
				initPanelLogin("Не правильный Логин или Пароль");
				yield break;
			}
			uwr.Dispose();
		}
		while(f);
	}

	/// <summary>
	/// Overload used by list row buttons: it records the id, then starts the coroutine with the
	/// same name.
	/// </summary>
	void requestCabinetQRview(string id)
	{
		idQRview = id;
		StartCoroutine(requestCabinetQRview());
	}

	/// <summary>
	/// Reads the code history from the account page. Each table row with an id of the form page-N
	/// gives N, the link text and three cell texts, stored as one row of a string matrix with five
	/// columns.
	/// </summary>
	IEnumerator requestCabinetQRList()
	{
		closeAllPanels();
		goPanelLoading.SetActive(true);

		bool f;
		do
		{
			uwr = UnityWebRequest.Get(urlCabinet);
			uwr.SetRequestHeader("User-Agent", "syreza-cashier");

			f = false;
			yield return uwr.SendWebRequest();

			if(uwr.isNetworkError) { f = true; }
			else if(uwr.uri.LocalPath == "/cabinet/qr/")
			{
				Match m = new Regex("<article[^<]+<h2>([^<]+)</h2>[^<]*<p>([^:]+):([^<]+)</p>[^<]*<p>([^:]+):([^<]+)</p>[\\s\\S]+</article>").Match(uwr.downloadHandler.text);
				if (m.Groups.Count == 6)
				{
					uwr.Dispose();
					string art = m.Groups[0].Value;
					m = new Regex("<table[^<]+<thead[\\s\\S]+</thead>([\\s\\S]+?)</table>").Match(art);
					if(m.Groups.Count == 2)
					{
						art = m.Groups[1].Value;
						MatchCollection mc = new Regex("<tr[^>]+id=['\"]page-(\\d+)['\"][^>]*>[^<]*<td[^<]+<a[^>]+>([^<]+)</a>[^<]*</td>[^<]*<td[^>]+>([^<]+)</td>[^<]*<td[^>]+>([^<]+)</td>[^<]*<td[^>]+>([^<]+)</td>[^<]*</tr>").Matches(art);
						// With no matching rows the matrix has zero rows and the list panel opens
						// empty.
						string[,] list = new string[mc.Count, 5];
						for(int i=0; i<mc.Count; i++)
						{
							list[i,0] = mc[i].Groups[1].Value;
							list[i,1] = mc[i].Groups[2].Value;
							list[i,2] = mc[i].Groups[3].Value;
							list[i,3] = mc[i].Groups[4].Value;
							list[i,4] = mc[i].Groups[5].Value.Replace("&nbsp;", "");
						}
						initPanelQRList(list);
						yield break;
					}
					StartCoroutine(requestCabinetQR());
					yield break;
				}
				if(new Regex("<form[^>]+name=\"loginForm\"").IsMatch(uwr.downloadHandler.text))
				{
					uwr.Dispose();
					initPanelLogin("Не правильный Логин или Пароль");
					yield break;
				}
				f = true;
			}
			else
			{
				uwr.Dispose();
				initPanelLogin("Не правильный Логин или Пароль");
				yield break;
			}
			uwr.Dispose();
		}
		while(f);
	}

	/// <summary>
	/// Scans camera frames each frame until a code is read or the scanner panel is closed. It first
	/// waits while camera permission is missing and the panel is open, then copies each frame into
	/// a Texture2D and passes its raw ARGB32 bytes to the barcode reader.
	/// </summary>
	IEnumerator GetQRCode()
	{
		string QrCode = null;
		IBarcodeReader barCodeReader = new BarcodeReader();
		while(!Permission.HasUserAuthorizedPermission(Permission.Camera) && goPanelQRScanner.activeSelf) { yield return null; }
		webcamTexture.Play();
		Texture2D snap = new Texture2D(webcamTexture.width, webcamTexture.height, TextureFormat.ARGB32, false);
		while (string.IsNullOrEmpty(QrCode) && goPanelQRScanner.activeSelf)
		{
			try
			{
				// The snapshot is recreated whenever the camera reports a different size, so its
				// byte count matches the width and height given to Decode.
				if(snap.width != webcamTexture.width || snap.height != webcamTexture.height) { Destroy(snap); snap = new Texture2D(webcamTexture.width, webcamTexture.height, TextureFormat.ARGB32, false); }
				snap.SetPixels32(webcamTexture.GetPixels32());
				var Result = barCodeReader.Decode(snap.GetRawTextureData(), webcamTexture.width, webcamTexture.height, RGBLuminanceSource.BitmapFormat.ARGB32);
				if (Result != null)
				{
					QrCode = Result.Text;
					if(!string.IsNullOrEmpty(QrCode))
					{
						// Text with the expected seven-character prefix is sent on without that
						// prefix as the code; any other text shows an error message. Both cases
						// stop scanning.
						if(QrCode.StartsWith("syreza:", StringComparison.Ordinal)) { StartCoroutine(requestCabinetQRcode(QrCode.Substring(7))); break; }
						initPanelQRMessage("Это не QR код SyreZa");
						break;
					}
				}
			}
			catch {}
			yield return null;
		}
		// Reached after success, after an unknown code or when the panel closes, so the camera
		// always stops and the snapshot is released.
		webcamTexture.Stop();
		Destroy(snap);
	}

	/// <summary>
	/// Clears both input fields each time, and shows the message line only when msg is not empty.
	/// </summary>
	void initPanelLogin(string msg = "")
	{
		closeAllPanels();
		ifLogin.text = "";
		ifPasswd.text = "";
		if(msg.Length > 0)
		{
			goMessage.SetActive(true);
			tMessage.text = msg;
		}
		else { goMessage.SetActive(false); }
		goPanelLogin.SetActive(true);
	}

	void closePanelLogin()
	{
		goPanelLogin.SetActive(false);
	}

	/// <summary>
	/// Fills the account panel from the five parsed strings in the order heading, balance label,
	/// balance value, limit label, limit value.
	/// </summary>
	void initPanelInfo(string[] data)
	{
		closeAllPanels();
		tBtnLogout.text = login + " (выход)";
		tName.text = data[0];
		tBallanceTitle.text = data[1];
		tBallanceValue.text = data[2];
		tLimitTitle.text = data[3];
		tLimitValue.text = data[4];
		goPanelInfo.SetActive(true);
	}

	void closePanelInfo()
	{
		goPanelInfo.SetActive(false);
	}

	/// <summary>
	/// Requests camera permission if needed and creates a WebCamTexture once, requesting 512 by
	/// 512; later visits reuse it. The viewer is shown, the three message blocks are hidden and
	/// scanning starts.
	/// </summary>
	void initPanelQRScanner()
	{
		closeAllPanels();
		PermissionCheck();
		if(webcamTexture == null)
		{
			webcamTexture = new WebCamTexture(512, 512);
			riViewer.material.mainTexture = webcamTexture;
		}
		goViewer.SetActive(true);
		goQRMessage.SetActive(false);
		goQRApply.SetActive(false);
		goQRSuccess.SetActive(false);
		goPanelQRScanner.SetActive(true);
		StartCoroutine(GetQRCode());
	}

	/// <summary>
	/// This method and the two after it reuse the scanner panel with the camera view hidden and
	/// exactly one of the three message blocks shown.
	/// </summary>
	void initPanelQRMessage(string msg = "")
	{
		closeAllPanels();
		goViewer.SetActive(false);
		goQRMessage.SetActive(true);
		goQRApply.SetActive(false);
		goQRSuccess.SetActive(false);
		tQRMessage.text = msg;
		goPanelQRScanner.SetActive(true);
	}

	void initPanelQRApply(string msg = "")
	{
		closeAllPanels();
		goViewer.SetActive(false);
		goQRMessage.SetActive(false);
		goQRApply.SetActive(true);
		goQRSuccess.SetActive(false);
		tQRApply.text = msg;
		goPanelQRScanner.SetActive(true);
	}

	void initPanelQRSuccess(string msg = "")
	{
		closeAllPanels();
		goViewer.SetActive(false);
		goQRMessage.SetActive(false);
		goQRApply.SetActive(false);
		goQRSuccess.SetActive(true);
		tQRSuccess.text = msg;
		goPanelQRScanner.SetActive(true);
	}

	void closePanelQRScanner()
	{
		goPanelQRScanner.SetActive(false);
	}

	void initPanelQRView(string[] data)
	{
		closeAllPanels();

		tID.text = data[0];
		tDate.text = data[1];
		tUser.text = data[2];
		tSaller.text = data[3];
		tCashier.text = data[4];
		tSum.text = data[5];
		tFinished.text = data[6];

		goPanelQRView.SetActive(true);
	}

	void closePanelQRView()
	{
		goPanelQRView.SetActive(false);
	}

	/// <summary>
	/// Builds the history list in the scroll content object, found at child path 1/0/0 of the
	/// panel. The four header columns get 30, 20, 26 and 24 percent of this object's width, so a
	/// width of 1000 gives 300, 200, 260 and 240.
	/// </summary>
	void initPanelQRList(string[,] data)
	{
		closeAllPanels();

		GameObject goContent = goPanelQRList.transform.GetChild(1).GetChild(0).GetChild(0).gameObject;
		RectTransform rtContent = goContent.GetComponent<RectTransform>();
		Vector3 p;
		Vector2 s1 = rtContent.sizeDelta;
		// Rows are 50 units tall with a 2-unit top margin, so three rows make the content 152
		// units high.
		s1.y = 2+50*data.GetLength(0);
		rtContent.sizeDelta = s1;
		s1.y = 60;
		float w = GetComponent<RectTransform>().sizeDelta.x;
		s1.x = w*0.3f;
		goPanelQRList.transform.GetChild(0).GetChild(0).GetComponent<RectTransform>().sizeDelta = s1;
		s1.x = w*0.20f;
		goPanelQRList.transform.GetChild(0).GetChild(1).GetComponent<RectTransform>().sizeDelta = s1;
		s1.x = w*0.26f;
		goPanelQRList.transform.GetChild(0).GetChild(2).GetComponent<RectTransform>().sizeDelta = s1;
		s1.x = w*0.24f;
		goPanelQRList.transform.GetChild(0).GetChild(3).GetComponent<RectTransform>().sizeDelta = s1;
		for(int i=0; i<data.GetLength(0); i++)
		{
			GameObject item = Instantiate(goQRItem, goContent.transform);
			item.name = "Item " + i.ToString();
			RectTransform rttmp = item.GetComponent<RectTransform>();
			// Row i is placed at y = -2 - 50*i, so rows 0, 1 and 2 sit at -2, -52 and -102.
			p = rttmp.localPosition; p.y = -2-50*i;
			rttmp.localPosition = p;
			s1.y = 50;
			// Row children 1 to 4 show matrix columns 1 to 4 and take the width of the matching
			// header column; column 0, the id, is not displayed.
			item.transform.GetChild(1).GetComponent<Text>().text = data[i,1];
			s1.x = goPanelQRList.transform.GetChild(0).GetChild(0).GetComponent<RectTransform>().sizeDelta.x;
			item.transform.GetChild(1).GetComponent<RectTransform>().sizeDelta = s1;
			item.transform.GetChild(2).GetComponent<Text>().text = data[i,2];
			s1.x = goPanelQRList.transform.GetChild(0).GetChild(1).GetComponent<RectTransform>().sizeDelta.x;
			item.transform.GetChild(2).GetComponent<RectTransform>().sizeDelta = s1;
			item.transform.GetChild(3).GetComponent<Text>().text = data[i,3];
			s1.x = goPanelQRList.transform.GetChild(0).GetChild(2).GetComponent<RectTransform>().sizeDelta.x;
			item.transform.GetChild(3).GetComponent<RectTransform>().sizeDelta = s1;
			item.transform.GetChild(4).GetComponent<Text>().text = data[i,4];
			s1.x = goPanelQRList.transform.GetChild(0).GetChild(3).GetComponent<RectTransform>().sizeDelta.x;
			item.transform.GetChild(4).GetComponent<RectTransform>().sizeDelta = s1;
			// Copied into a local for each row so every click handler captures its own id rather
			// than a shared loop variable.
			string id = data[i,0];
			item.GetComponent<Button>().onClick.AddListener(() => {requestCabinetQRview(id);});
		}
		goPanelQRList.SetActive(true);
	}

	void closePanelQRList()
	{
		goPanelQRList.SetActive(false);
		// Destroying every row here means each panel change clears the list, so rebuilding never
		// stacks old rows under new ones.
		foreach(Transform t in goPanelQRList.transform.GetChild(1).GetChild(0).GetChild(0)) { Destroy(t.gameObject); }
	}

	/// <summary>
	/// Every init method calls this first, so at most one of the main panels stays active after a
	/// switch.
	/// </summary>
	void closeAllPanels()
	{
		goPanelLogin.SetActive(false);
		goPanelInfo.SetActive(false);
		goPanelQRScanner.SetActive(false);
		goPanelLoading.SetActive(false);
		goPanelQRView.SetActive(false);
		closePanelQRList();
	}

	public void btnLogin_click()
	{
		StartCoroutine(requestLogin(ifLogin.text, ifPasswd.text));
	}

	public void btnQRList_list()
	{
		StartCoroutine(requestCabinetQRList());
	}

	public void btnQRScanner_click()
	{
		initPanelQRScanner();
	}

	public void btnRepeatScanning_click()
	{
		goQRMessage.SetActive(false);
		goViewer.SetActive(true);
		StartCoroutine(GetQRCode());
	}

	public void btnQRApply_click()
	{
		StartCoroutine(requestCabinetQRApply());
	}

	/// <summary>
	/// Works after a successful redeem; the view coroutine uses whatever idQRview currently holds.
	/// </summary>
	public void btnQRView_click()
	{
		StartCoroutine(requestCabinetQRview());
	}

	/// <summary>
	/// Acts as a back button: scanner goes to the account page and drops any pending scanned id,
	/// the details view goes to the list, the list goes to the account page, and on any other panel
	/// the application quits.
	/// </summary>
	public void btnClose_click()
	{
		if(goPanelQRScanner.activeSelf)
		{
			idQR = null;
			StartCoroutine(requestCabinetQR());
		}
		else if(goPanelQRView.activeSelf) { StartCoroutine(requestCabinetQRList()); }
		else if(goPanelQRList.activeSelf) { StartCoroutine(requestCabinetQR()); }
		else Application.Quit();
	}

	/// <summary>
	/// The logout request is sent without waiting for it; cookies and stored credentials are
	/// cleared at once and the login form is shown.
	/// </summary>
	public void btnLogout_click()
	{
		uwr = UnityWebRequest.Get(urlLogout);
		uwr.SetRequestHeader("User-Agent", "syreza-cashier");
		uwr.SendWebRequest();
		UnityWebRequest.ClearCookieCache(new System.Uri("http://syreza.example/"));
		resetLogin();
		initPanelLogin("");
	}

	private void PermissionCheck()
	{
		if(!Permission.HasUserAuthorizedPermission(Permission.Camera))
		{
			Permission.RequestUserPermission(Permission.Camera);
		}
	}

	/// <summary>
	/// Runs after Awake, so the cached components exist before an automatic sign-in or the login
	/// panel uses them.
	/// </summary>
	void Start()
	{
		if(loadLogin()) { StartCoroutine(requestLogin(login, passwd)); } else { initPanelLogin(""); }
	}

	/// <summary>
	/// Replaces each unassigned serialized reference with an empty GameObject named after this
	/// object and the missing field, so the SetActive calls elsewhere have an object to act on. It
	/// then caches the Text and InputField components the code writes to.
	/// </summary>
	private void Awake()
	{
		if(goPanelLoading == null) { goPanelLoading = new GameObject{name = name + ": No goPanelLoading"}; }

		if(goPanelLogin == null) { goPanelLogin = new GameObject{name = name + ": No goPanelLogin"}; }
		if(goLogin == null) { goLogin = new GameObject{name = name + ": No goLogin"}; } ifLogin = goLogin.GetComponent<InputField>();
		if(goPasswd == null) { goPasswd = new GameObject{name = name + ": No goPasswd"}; } ifPasswd = goPasswd.GetComponent<InputField>();
		if(goMessage == null) { goMessage = new GameObject{name = name + ": No goMessage"}; } tMessage = goMessage.GetComponent<Text>();
		if(goBtnLogout == null) { goBtnLogout = new GameObject{name = name + ": No goBtnLogout"}; }
		tBtnLogout = goBtnLogout.transform.GetChild(0).GetComponent<Text>();
		
		if(goPanelInfo == null) { goPanelInfo = new GameObject{name = name + ": No goPanelInfo"}; }
		if(goName == null) { goName = new GameObject{name = name + ": No goName"}; } tName = goName.GetComponent<Text>();
		if(goBallanceTitle == null) { goBallanceTitle = new GameObject{name = name + ": No goBallanceTitle"}; } tBallanceTitle = goBallanceTitle.GetComponent<Text>();
		if(goBallanceValue == null) { goBallanceValue = new GameObject{name = name + ": No goBallanceValue"}; } tBallanceValue = goBallanceValue.GetComponent<Text>();
		if(goLimitTitle == null) { goLimitTitle = new GameObject{name = name + ": No goLimitTitle"}; } tLimitTitle = goLimitTitle.GetComponent<Text>();
		if(goLimitValue == null) { goLimitValue = new GameObject{name = name + ": No goLimitValue"}; } tLimitValue = goLimitValue.GetComponent<Text>();

		if(goPanelQRScanner == null) { goPanelQRScanner = new GameObject{name = name + ": No goPanelQRScanner"}; }
		if(goViewer == null) { goViewer = new GameObject{name = name + ": No goViewer"}; } riViewer = goViewer.GetComponent<RawImage>();
		if(goQRMessage == null) { goQRMessage = new GameObject{name = name + ": No goQRMessage"}; }
		// The message text of each scanner block is its second child.
		tQRMessage = goQRMessage.transform.GetChild(1).GetComponent<Text>();
		if(goQRApply == null) { goQRApply = new GameObject{name = name + ": No goQRApply"}; }
		tQRApply = goQRApply.transform.GetChild(1).GetComponent<Text>();
		if(goQRSuccess == null) { goQRSuccess = new GameObject{name = name + ": No goQRSuccess"}; }
		tQRSuccess = goQRSuccess.transform.GetChild(1).GetComponent<Text>();

		if(goPanelQRView == null) { goPanelQRView = new GameObject{name = name + ": No goPanelQRView"}; }
		// The detail labels sit at children 0, 4, 7, 10, 13, 16 and 19 of the view panel's first
		// child, in the order of the data array in initPanelQRView.
		tID = goPanelQRView.transform.GetChild(0).transform.GetChild(0).GetComponent<Text>();
		tDate = goPanelQRView.transform.GetChild(0).transform.GetChild(4).GetComponent<Text>();
		tUser = goPanelQRView.transform.GetChild(0).transform.GetChild(7).GetComponent<Text>();
		tSaller = goPanelQRView.transform.GetChild(0).transform.GetChild(10).GetComponent<Text>();
		tCashier = goPanelQRView.transform.GetChild(0).transform.GetChild(13).GetComponent<Text>();
		tSum = goPanelQRView.transform.GetChild(0).transform.GetChild(16).GetComponent<Text>();
		tFinished = goPanelQRView.transform.GetChild(0).transform.GetChild(19).GetComponent<Text>();

		if(goPanelQRList == null) { goPanelQRList = new GameObject{name = name + ": No goPanelQRList"}; }
		if(goQRItem == null) { goQRItem = new GameObject{name = name + ": No goQRItem"}; }
	}
}
