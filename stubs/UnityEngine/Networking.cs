// A plain stand-in for Unity's UnityWebRequest, not Unity itself: real HTTP with one cookie store for
// all requests and redirects followed. When UNITY_WEB_HOST (such as 127.0.0.1:5080) is set, every
// request goes over plain http to that address with the URL's own path and query.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequest : IDisposable
	{
		private static readonly CookieContainer cookies = new CookieContainer();
		private static readonly HttpClient client = new HttpClient(new HttpClientHandler{CookieContainer = cookies});
		private readonly HttpRequestMessage request;

		public bool isNetworkError { get; private set; }
		public Uri uri { get; private set; }
		public DownloadHandler downloadHandler { get; } = new DownloadHandler();

		private UnityWebRequest(HttpMethod method, string url, HttpContent content)
		{
			uri = Map(new Uri(url));
			request = new HttpRequestMessage(method, uri){Content = content};
		}

		private static Uri Map(Uri uri)
		{
			string host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
			return string.IsNullOrEmpty(host) ? uri : new Uri("http://" + host + uri.PathAndQuery);
		}

		public static UnityWebRequest Get(string url) { return new UnityWebRequest(HttpMethod.Get, url, null); }
		public static UnityWebRequest Post(string url, WWWForm form) { return new UnityWebRequest(HttpMethod.Post, url, new FormUrlEncodedContent(form.fields)); }

		public void SetRequestHeader(string name, string value)
		{
			request.Headers.TryAddWithoutValidation(name, value);
		}

		// The request leaves at once; the operation is done when the response has come.
		public AsyncOperation SendWebRequest()
		{
			AsyncOperation op = new AsyncOperation();
			_ = Send(op);
			return op;
		}

		private async Task Send(AsyncOperation op)
		{
			try
			{
				HttpResponseMessage response = await client.SendAsync(request);
				uri = response.RequestMessage.RequestUri;
				downloadHandler.text = await response.Content.ReadAsStringAsync();
			}
			catch(Exception)
			{
				isNetworkError = true;
			}
			op.isDone = true;
		}

		public static void ClearCookieCache(Uri uri)
		{
			foreach(Cookie c in cookies.GetCookies(Map(uri))) { c.Expired = true; }
		}

		public void Dispose()
		{
			request.Dispose();
		}
	}

	public class DownloadHandler
	{
		public string text { get; internal set; } = "";
	}
}
