// Stand-in for the two servers the hub talks to, on 127.0.0.1: Cylara's catalog (the folder's release.json, as it is)
// and Release Control (latest.json for the newest installer under windows/<version>/, and the installers in ranged
// requests with their SHA-256 as ETag), the latter only for a request carrying the reader token.
// Usage: ReleaseServer <folder> <port> <reader token>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ApogeeHub.Stubs {
	public sealed class ReleaseServer : IDisposable {
		private readonly HttpListener listener = new HttpListener();
		private readonly string folder, token;
		public readonly string Address;

		public ReleaseServer(string folder, int port, string token) {
			this.folder = Path.GetFullPath(folder);
			this.token = token;
			Address = "http://127.0.0.1:" + port;
			listener.Prefixes.Add(Address + "/");
			listener.Start();
			Task.Run(async () => {
				while (listener.IsListening) {
					var context = await listener.GetContextAsync();
					_ = Task.Run(() => Answer(context));
				}
			});
		}

		public static void Main(string[] args) {
			using (new ReleaseServer(args[0], int.Parse(args[1]), args[2])) {
				Console.WriteLine("Serving " + args[0] + " at http://127.0.0.1:" + args[1] + "; Ctrl+C stops.");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		private void Answer(HttpListenerContext context) {
			var response = context.Response;
			try {
				var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
				if (path == "/release.json")
					Send(response, File.ReadAllBytes(Path.Combine(folder, "release.json")));
				else if (context.Request.Headers["OAI-Sites-Authorization"] != "Bearer " + token)
					response.StatusCode = 401;
				else if (path == "/latest.json")
					Latest(response);
				else
					Installer(response, Path.Combine(folder, path.TrimStart('/')), context.Request.Headers["Range"]);
			} catch (IOException) {
				response.StatusCode = 404;
			} finally {
				response.Close();
			}
		}

		private static void Send(HttpListenerResponse response, byte[] body) {
			response.ContentType = "application/json";
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
		}

		private void Latest(HttpListenerResponse response) {
			var newest = Directory.GetDirectories(Path.Combine(folder, "windows")).Select(Path.GetFileName).OrderByDescending(Version.Parse).FirstOrDefault();
			if (newest == null) {
				response.StatusCode = 204;
				return;
			}
			var installer = Directory.GetFiles(Path.Combine(folder, "windows", newest)).Single();
			var url = Address + "/windows/" + newest + "/" + Path.GetFileName(installer);
			var signature = Convert.ToBase64String(Sha256(installer));
			Send(response, Encoding.UTF8.GetBytes("{\"version\":\"" + newest + "\",\"platforms\":{\"windows-x86_64\":{\"url\":\"" + url + "\",\"signature\":\"" + signature + "\"}}}"));
		}

		private static void Installer(HttpListenerResponse response, string path, string range) {
			using (var file = File.OpenRead(path)) {
				long from = 0, to = file.Length - 1;
				if (range != null && range.StartsWith("bytes=")) {
					var bounds = range.Substring(6).Split('-');
					from = long.Parse(bounds[0]);
					if (bounds[1] != "")
						to = Math.Min(long.Parse(bounds[1]), to);
					response.StatusCode = 206;
					response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + file.Length);
				}
				response.AddHeader("ETag", "\"" + BitConverter.ToString(Sha256(path)).Replace("-", "").ToLowerInvariant() + "\"");
				response.ContentLength64 = to - from + 1;
				file.Position = from;
				var buffer = new byte[128 * 1024];
				for (long left = to - from + 1; left > 0; ) {
					var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
					response.OutputStream.Write(buffer, 0, read);
					left -= read;
				}
			}
		}

		private static byte[] Sha256(string path) {
			using (var sha = SHA256.Create())
			using (var file = File.OpenRead(path))
				return sha.ComputeHash(file);
		}

		public void Dispose() => listener.Close();
	}
}
