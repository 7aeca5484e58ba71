// Stand-in for the Unity engine (UnityEngine): WWW and WWWForm, doing real HTTP. Where $GAME_SERVER_URL is set (e.g.
// http://127.0.0.1:5080), every http(s) request goes there instead, as GAME_SERVER_URL/<original host>/<original path>.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine {
	/// <summary>
	/// Starts the request in the constructor on one shared HttpClient; every result property stays
	/// empty until that task completes, and keepWaiting lets a coroutine wait.
	/// </summary>
	public class WWW : CustomYieldInstruction, IDisposable {
		static readonly HttpClient client = new HttpClient();
		readonly Task task;
		byte[] responseBytes = new byte[0];
		string errorText;

		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, byte[] postData) : this(url, postData, null) { }
		public WWW(string url, byte[] postData, Dictionary<string, string> headers) {
			task = Run(url, postData, headers);
		}

		/// <summary>Where a request for the URL really goes: the URL itself, or the stand-in server named by $GAME_SERVER_URL.</summary>
		public static string Redirect(string url) {
			var server = System.Environment.GetEnvironmentVariable("GAME_SERVER_URL");
			Uri uri;
			if (string.IsNullOrEmpty(server) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return url;
			return server.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
		}

		async Task Run(string url, byte[] postData, Dictionary<string, string> requestHeaders) {
			try {
				if (url.StartsWith("file://")) { responseBytes = System.IO.File.ReadAllBytes(new Uri(url).LocalPath); return; }
				var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, Redirect(url));
				if (postData != null) request.Content = new ByteArrayContent(postData);
				if (requestHeaders != null) {
					foreach (var h in requestHeaders) {
						if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null) {
							request.Content.Headers.Remove(h.Key);
							request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
						}
					}
				}
				using (var response = await client.SendAsync(request).ConfigureAwait(false)) {
					responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode) errorText = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			} catch (Exception e) {
				errorText = e.InnerException != null ? e.InnerException.Message : e.Message;
			}
		}

		public bool isDone { get { return task.IsCompleted; } }
		/// <summary>
		/// Jumps from 0 to 1 in this stub, unlike Unity, which reports download progress.
		/// </summary>
		public float progress { get { return isDone ? 1f : 0f; } }
		public override bool keepWaiting { get { return !isDone; } }
		public string error { get { return isDone ? errorText : null; } }
		public byte[] bytes { get { return isDone ? responseBytes : new byte[0]; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		public Texture2D texture { get { var t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
		public Texture2D textureNonReadable { get { return texture; } }
		/// <summary>
		/// Always null here, unlike Unity, which loads a bundle from the downloaded data.
		/// </summary>
		public AssetBundle assetBundle { get { return null; } }
		public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) { return new AudioClip(); }
		public void Dispose() { }

		public static string EscapeURL(string s) { return Uri.EscapeDataString(s ?? ""); }
	}
}
