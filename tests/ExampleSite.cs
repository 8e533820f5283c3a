using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

// The example site, started with its start command on free ports for the tests and stopped after them.
public class ExampleSite : IDisposable {
	readonly Process server;
	public readonly HttpClient Client;

	public ExampleSite() {
		var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
		foreach (var listener in listeners) listener.Start();
		var ports = listeners.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
		foreach (var listener in listeners) listener.Stop();
		string start = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/start"));
		server = Process.Start(start, $"{ports[0]} {ports[1]}");
		Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ports[0]}"), Timeout = TimeSpan.FromMinutes(2) };
		for (int i = 0; i < 60; i++, Thread.Sleep(1000))
			try { if (Client.GetAsync("/New.aspx").Result.IsSuccessStatusCode) return; } catch (AggregateException) { }
		Dispose();
		throw new Exception("the example site did not start");
	}

	public string Get(string url) => Client.GetStringAsync(url).Result;

	// The page's form fields as a browser sends them back: checked boxes only, no submit buttons.
	public static Dictionary<string, string> Form(string page) {
		var form = new Dictionary<string, string>();
		foreach (Match input in Regex.Matches(page, "<input (?:[^>\"]|\"[^\"]*\")*>")) {
			var attributes = Regex.Matches(input.Value, "(\\w+)=\"([^\"]*)\"").ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value));
			if (attributes["type"] == "submit" || attributes["type"] == "checkbox" && !attributes.ContainsKey("checked")) continue;
			form[attributes["name"]] = attributes.GetValueOrDefault("value", attributes["type"] == "checkbox" ? "on" : "");
		}
		return form;
	}

	// Posts a form back with changes (a null value leaves the field out, as an unchecked box).
	public string PostBack(string url, Dictionary<string, string> form, params (string Name, string Value)[] changes) {
		foreach (var (name, value) in changes)
			if (value == null) form.Remove(name); else form[name] = value;
		var response = Client.PostAsync(url, new FormUrlEncodedContent(form)).Result;
		return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
	}

	// Sets fields of a page's tool pane with Apply; returns what they were, to put them back.
	public (string, string)[] Apply(string path, params (string Name, string Value)[] changes) {
		string url = path + "?DisplayMode=Edit";
		var form = Form(Get(url));
		var before = changes.Select(change => (change.Name, form.GetValueOrDefault(change.Name))).ToArray();
		PostBack(url, form, changes.Append(("ctl00$Apply", "Apply")).ToArray());
		return before;
	}

	public void Dispose() {
		Process.Start("kill", server.Id.ToString()).WaitForExit();
		server.WaitForExit();
	}
}
