/*
 * Checks the release origin for the newest Windows x64 build and downloads a chosen installer into
 * the local cache in ranged chunks, resuming from a leftover .part file. Both operations share one
 * HttpClient whose default headers carry the bearer token, and every response passes through
 * RequireAccess before it is read. A download is renamed from .part to its final name only after
 * Station.Verify confirms the exact size and SHA-256, and an existing final file is reused only if
 * it still verifies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ApogeeHub {
	internal sealed class ReleaseClient : IDisposable {
		/// <summary>
		/// Each ranged request asks for at most 8,388,608 bytes, and the last chunk is shorter.
		/// </summary>
		private const int Chunk = 8 * 1024 * 1024;
		private readonly HttpClient client;

		public ReleaseClient(string reader) {
			// The 64 KiB buffer cap only limits buffered reads such as the manifest string, while
			// the installer body is streamed with ResponseHeadersRead.
			client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
				Timeout = TimeSpan.FromMinutes(2),
				MaxResponseContentBufferSize = 64 * 1024L
			};
			// An empty or whitespace token throws here, before any header is added.
			if (string.IsNullOrWhiteSpace(reader))
				throw new InvalidOperationException("Sign in to Release Control to download the private station.");
			client.DefaultRequestHeaders.Add("OAI-Sites-Authorization", "Bearer " + reader);
			client.DefaultRequestHeaders.UserAgent.ParseAdd("ApogeeNineHub/1.1");
		}

		static void RequireAccess(HttpResponseMessage response) {
			// 401 and 403 become UnauthorizedAccessException so callers can ask the user to sign
			// in again, and any other non-success status throws from EnsureSuccessStatusCode.
			if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
				throw new UnauthorizedAccessException("Private access expired. Use Release Control to sign in and download your installer.");
			response.EnsureSuccessStatusCode();
		}

		public async Task<Version> Latest(System.Threading.CancellationToken cancel) {
			using (var response = await client.GetAsync(Station.Origin + "/latest.json", cancel)) {
				RequireAccess(response);
				// 204 is a success status, so it passes RequireAccess and means there is no
				// release to offer.
				if (response.StatusCode == HttpStatusCode.NoContent)
					return null;
				var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
				var manifest = serializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync());
				Version version;
				if (manifest == null || !Version.TryParse(manifest.version, out version) || version.Revision != -1 || version.Build < 0 || version.ToString(3) != manifest.version || manifest.platforms == null || !manifest.platforms.ContainsKey("windows-x86_64"))
					throw new InvalidDataException("Invalid Windows release feed.");
				var platform = manifest.platforms["windows-x86_64"];
				// The platform url must equal exactly the URL that Station.Url builds for that
				// version, and the signature is only checked for being non-empty.
				if (platform == null || string.IsNullOrWhiteSpace(platform.signature) || platform.url != Station.Url(manifest.version))
					throw new InvalidDataException("Invalid Windows release destination.");
				return version;
			}
		}

		public async Task<string> Download(ManualRelease release, IProgress<int> progress, System.Threading.CancellationToken cancel) {
			Directory.CreateDirectory(Station.Cache);
			var final = Path.Combine(Station.Cache, Station.Filename(release.version));
			var partial = final + ".part";
			if (File.Exists(final)) {
				try {
					// The verified stream is disposed at once because only the check's success
					// matters, and a mismatch deletes the file so the download starts over.
					using (await Station.Verify(final, release, cancel))
						return final;
				} catch (InvalidDataException) {
					File.Delete(final);
				}
			}
			using (var file = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 128 * 1024, true)) {
				// A partial file longer than the expected size is emptied, and otherwise the
				// download resumes at its current length.
				if (file.Length > release.size)
					file.SetLength(0);
				file.Position = file.Length;
				var buffer = new byte[128 * 1024];
				while (file.Position < release.size) {
					var from = file.Position;
					// The end offset is inclusive, so with a size of 20,971,520 and from =
					// 16,777,216 the value of to is 20,971,519.
					var to = Math.Min(from + Chunk, release.size) - 1;
					using (var request = new HttpRequestMessage(HttpMethod.Get, Station.Url(release.version))) {
						using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
							// Each chunk gets its own two-minute limit on top of the caller's
							// token.
							linked.CancelAfter(TimeSpan.FromMinutes(2));
							request.Headers.Range = new RangeHeaderValue(from, to);
							using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)) {
								RequireAccess(response);
								var etag = response.Headers.ETag;
								// The strong ETag, with its quotes trimmed, must equal the
								// expected SHA-256 hex, which ties every chunk to the same file.
								if (etag == null || etag.IsWeak || etag.Tag.Trim('"') != release.sha256)
									throw new InvalidDataException("Private Release Control and Cylara disagree on the installer fingerprint.");
								var responseRange = response.Content.Headers.ContentRange;
								// A 200 full-body reply is rejected, and a 206 must echo the
								// requested range, the total size and a matching Content-Length.
								if (response.StatusCode != HttpStatusCode.PartialContent || responseRange == null || responseRange.From != from || responseRange.To != to || responseRange.Length != release.size || response.Content.Headers.ContentLength != to - from + 1)
									throw new InvalidDataException("The download server returned an unexpected byte range.");
								using (var stream = await response.Content.ReadAsStreamAsync())
									while (file.Position <= to) {
										// Each read is capped so it never passes the chunk's last
										// byte, which ends the loop at to + 1.
										var read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, to - file.Position + 1), linked.Token);
										// Bytes already written stay in the .part file, so a later
										// call resumes from them.
										if (read == 0)
											throw new EndOfStreamException("Download interrupted. Choose Update or Install to resume.");
										await file.WriteAsync(buffer, 0, read, linked.Token);
									}
							}
						}
					}
					// The product is computed in long before dividing, so 16,777,216 × 100 /
					// 20,971,520 reports 80.
					progress.Report((int)(file.Position * 100 / release.size));
				}
			}
			try {
				// A failed check deletes the partial file so the next attempt starts clean, while
				// a cancellation leaves it for resuming.
				using (await Station.Verify(partial, release, cancel)) { }
			} catch (InvalidDataException) {
				File.Delete(partial);
				throw;
			}
			File.Move(partial, final);
			return final;
		}
		public void Dispose() => client.Dispose();

		/// <summary>
		/// The lowercase property names match the feed's JSON keys, which JavaScriptSerializer maps
		/// by name.
		/// </summary>
		public sealed class Manifest {
			public string version { get; set; }
			public Dictionary<string, Platform> platforms { get; set; }
		}
		public sealed class Platform {
			public string url { get; set; }
			public string signature { get; set; }
		}
	}
}
