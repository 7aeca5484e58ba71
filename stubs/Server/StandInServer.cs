// Stand-in for the game's online services: an HTTP server on 127.0.0.1 that takes requests as
// <server>/<original host>/<original path> and hands each to the service (a Service subclass in this assembly) that answers
// for that host. Each server has its own services, so each holds its own in-memory store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Server
{
	/// <summary>One service of the backend, answering for the hosts it names.</summary>
	public abstract class Service
	{
		public abstract string[] Hosts { get; }
		public abstract void Handle(Exchange exchange);
	}

	/// <summary>One request, with its original host and path, and the reply being built.</summary>
	public class Exchange
	{
		public string Method, Host, Path, Body;
		public Dictionary<string, string> Query = new Dictionary<string, string>();
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public int Status = 404;
		public string ContentType = "application/json";
		public byte[] Reply = new byte[0];
		public Dictionary<string, string> ReplyHeaders = new Dictionary<string, string>();

		public string Param(string name) { string value; return Query.TryGetValue(name, out value) ? value : null; }

		public void Answer(int status, string text) { Status = status; Reply = Encoding.UTF8.GetBytes(text ?? ""); }
	}

	public class StandInServer : IDisposable
	{
		readonly Dictionary<string, Service> services = new Dictionary<string, Service>(StringComparer.OrdinalIgnoreCase);
		HttpListener listener;

		public StandInServer()
		{
			foreach (var type in typeof(Service).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Service)) && !t.IsAbstract)) {
				var service = (Service)Activator.CreateInstance(type);
				foreach (var host in service.Hosts) services[host] = service;
			}
		}

		public string Url { get; private set; }

		/// <summary>The running instance of a service, e.g. for a test to fill its store.</summary>
		public T Get<T>() where T : Service { return services.Values.OfType<T>().First(); }

		/// <summary>Listens on 127.0.0.1 at the port, or at a free one when the port is 0.</summary>
		public void Start(int port)
		{
			if (port == 0) {
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Url = "http://127.0.0.1:" + port;
			listener = new HttpListener();
			listener.Prefixes.Add(Url + "/");
			listener.Start();
			Task.Run(Listen);
		}

		public void Stop()
		{
			if (listener != null && listener.IsListening) listener.Close();
		}

		public void Dispose() { Stop(); }

		async Task Listen()
		{
			while (listener.IsListening) {
				HttpListenerContext context;
				try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
				var _ = Task.Run(() => Serve(context));
			}
		}

		void Serve(HttpListenerContext context)
		{
			var request = context.Request;
			var parts = request.Url.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 2);
			var exchange = new Exchange { Method = request.HttpMethod, Host = parts[0], Path = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "" };
			foreach (var pair in request.Url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
				var kv = pair.Split(new[] { '=' }, 2);
				exchange.Query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
			}
			foreach (string key in request.Headers.AllKeys) exchange.Headers[key] = request.Headers[key];
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) exchange.Body = reader.ReadToEnd();
			Service service;
			try {
				if (services.TryGetValue(exchange.Host, out service)) {
					lock (service) service.Handle(exchange);
				} else exchange.Answer(404, "{\"error\":\"no service for host " + exchange.Host + "\"}");
			} catch (Exception e) {
				exchange.Answer(500, "{\"error\":\"" + e.GetType().Name + "\"}");
			}
			var response = context.Response;
			response.StatusCode = exchange.Status;
			response.ContentType = exchange.ContentType;
			foreach (var header in exchange.ReplyHeaders) response.Headers[header.Key] = header.Value;
			response.ContentLength64 = exchange.Reply.Length;
			response.OutputStream.Write(exchange.Reply, 0, exchange.Reply.Length);
			response.Close();
		}
	}
}
