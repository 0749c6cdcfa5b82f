// A stand-in for the cabinet web site, not the site itself: a small working replacement that serves one
// cashier and its QR codes from cabinet.json on 127.0.0.1, with sessions and spent codes kept in memory.
// Start: dotnet run --project stubs/Cabinet -- 5080
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Cabinet
{
	public class Cashier
	{
		public string login, password, name;
		public decimal balance, limit;
	}

	public class Code
	{
		public int number;
		public string code, buyer, seller, date, spent, cashier;
		public decimal sum;
	}

	public class Data
	{
		public Cashier cashier;
		public List<Code> codes;
	}

	public class Site : IDisposable
	{
		private const string LoginPage = "<form name=\"loginForm\" method=\"post\" action=\"/cabinet/\">\n<input name=\"login\"> <input type=\"password\" name=\"password\">\n<input type=\"checkbox\" name=\"agree\"> <input type=\"submit\" name=\"submit\" value=\"Вход\">\n</form>";
		private readonly Data data;
		private readonly HashSet<string> sessions = new HashSet<string>();
		private readonly HttpListener listener = new HttpListener();

		public Site(int port, string dataFile)
		{
			data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), new JsonSerializerOptions{IncludeFields = true});
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Task.Run(Serve);
		}

		public static void Main(string[] args)
		{
			using(new Site(int.Parse(args[0]), Path.Combine(AppContext.BaseDirectory, "cabinet.json")))
			{
				Console.WriteLine("Cabinet on http://127.0.0.1:" + args[0] + "/cabinet/");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		public void Dispose()
		{
			listener.Close();
		}

		private async Task Serve()
		{
			while(true)
			{
				HttpListenerContext context;
				try { context = await listener.GetContextAsync(); }
				catch(Exception) { return; }
				Answer(context.Request, context.Response);
			}
		}

		private void Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			string path = request.Url.AbsolutePath;
			string session = request.Cookies["session"]?.Value;
			NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
			string page;
			if(request.HttpMethod == "POST" && path == "/cabinet/")
			{
				if(form["login"] == data.cashier.login && form["password"] == data.cashier.password)
				{
					session = Guid.NewGuid().ToString("N");
					sessions.Add(session);
					response.SetCookie(new Cookie("session", session, "/"));
					response.Redirect("/cabinet/qr/");
					response.Close();
					return;
				}
				page = LoginPage;
			}
			else if(!path.StartsWith("/cabinet/qr/") || session == null || !sessions.Contains(session)) { page = LoginPage; }
			else if(request.Url.Query == "?logout")
			{
				sessions.Remove(session);
				page = LoginPage;
			}
			else if(request.HttpMethod == "POST") { page = Spend(form["QRID"]); }
			else if(request.QueryString["action"] == "view") { page = View(request.QueryString["id"]); }
			else if(path == "/cabinet/qr/") { page = Cabinet(""); }
			else { page = CodePage(path.Substring("/cabinet/qr/".Length)); }
			byte[] body = Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html><body>\n" + page + "\n</body></html>");
			response.ContentType = "text/html; charset=utf-8";
			response.OutputStream.Write(body);
			response.Close();
		}

		private static string Money(decimal sum)
		{
			return sum.ToString("#,0.00", CultureInfo.InvariantCulture).Replace(",", "&nbsp;");
		}

		private static string Plain(decimal sum)
		{
			return sum.ToString("0.00", CultureInfo.InvariantCulture);
		}

		private string Head()
		{
			return "<article class=\"cabinet\"><h2>" + data.cashier.name + "</h2>\n<p>Баланс: " + Plain(data.cashier.balance) + "</p>\n<p>Лимит: " + Plain(data.cashier.limit) + "</p>\n";
		}

		// The cashier's page: a message, then a row for each code that this cashier spent.
		private string Cabinet(string message)
		{
			StringBuilder page = new StringBuilder(Head() + message + "<table class=\"list\"><thead><tr><th>Код</th><th>Погашен</th><th>Покупатель</th><th>Сумма</th></tr></thead>\n");
			foreach(Code c in data.codes.Where(c => c.cashier == data.cashier.name))
			{
				page.Append("<tr id=\"page-" + c.number + "\"><td><a href=\"?action=view&amp;id=" + c.number + "\">" + c.code + "</a></td><td class=\"date\">" + c.spent + "</td><td class=\"user\">" + c.buyer + "</td><td class=\"sum\">" + Money(c.sum) + "</td></tr>\n");
			}
			return page + "</table>\n</article>";
		}

		private string CodePage(string code)
		{
			Code c = data.codes.Find(x => x.code == code);
			if(c == null) { return Head() + "<p>QR код " + code + " не найден</p>\n</article>"; }
			if(c.spent != null) { return Head() + "<p>QR код " + code + " уже погашен " + c.spent + "</p>\n</article>"; }
			return Head() + "<p>Покупатель: <strong>" + c.buyer + "</strong> Сумма: <strong>" + Plain(c.sum) + "</strong></p>\n<form method=\"post\" action=\"/cabinet/qr/\"><input type=\"hidden\" name=\"QRID\" value=\"" + c.number + "\"> <input type=\"submit\" name=\"spend\" value=\"Погасить код\"></form>\n</article>";
		}

		private string Spend(string number)
		{
			Code c = data.codes.Find(x => x.number.ToString() == number);
			if(c == null || c.spent != null) { return Cabinet("<div class=\"error\"><strong>Ошибка</strong><br/>QR код " + (c == null ? "не найден" : "уже погашен") + "</div>\n"); }
			c.spent = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
			c.cashier = data.cashier.name;
			return Cabinet("<div class=\"message\"><strong>Готово</strong><br/>QR код <strong>" + c.code + "</strong> на сумму <strong>" + Plain(c.sum) + "</strong> погашен</div>\n");
		}

		private string View(string number)
		{
			Code c = data.codes.Find(x => x.number.ToString() == number);
			if(c == null) { return Head() + "</article>"; }
			string[,] rows = {{"Дата", c.date}, {"Покупатель", c.buyer}, {"Продавец", c.seller}, {"Кассир", c.cashier ?? "—"}, {"Сумма", Money(c.sum)}, {"Погашен", c.spent ?? "нет"}};
			StringBuilder page = new StringBuilder(Head() + "<table class=\"view\"><thead><tr><th>Свойство</th><th>Значение</th></tr></thead>\n");
			for(int i = 0; i < rows.GetLength(0); i++) { page.Append("<tr><td>" + rows[i, 0] + "</td><td>" + rows[i, 1] + "</td></tr>\n"); }
			return page + "</table>\n</article>";
		}
	}
}
