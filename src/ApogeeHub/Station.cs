/*
 * Provides the fixed locations and helpers that the hub's download and install flow relies on: the
 * origin, the install and cache paths, the installer name and URL scheme, detection of the
 * installed version, file verification and launching. ReleaseClient uses Filename and Url for both
 * the feed check and the download, and Verify gates both cached and fresh installers.
 * ReaderCredential reads the token from Windows Credential Manager that ReleaseClient's
 * constructor requires.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace ApogeeHub {
	internal static class Station {
		/// <summary>
		/// The environment variable is read once when the type initializes, so every URL built from
		/// Origin follows it.
		/// </summary>
		public static readonly string Origin = Environment.GetEnvironmentVariable("APOGEE_NINE_ORIGIN") ?? "https://release-control.example";
		public static ManualRelease Release = ManualRelease.Bundled();
		public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Apogee Nine");
		public static readonly string App = Path.Combine(Root, "Apogee-Nine.exe");
		public static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apogee Nine Hub", "Downloads");

		public static string Filename(string version) => "Apogee-Nine-" + version + "-Windows-x64-Setup.exe";
		/// <summary>
		/// For version "1.2.3" this yields Origin +
		/// "/windows/1.2.3/Apogee-Nine-1.2.3-Windows-x64-Setup.exe".
		/// </summary>
		public static string Url(string version) => Origin + "/windows/" + version + "/" + Filename(version);

		public static Version Installed() {
			if (!File.Exists(App))
				return null;
			// A missing marker file throws from File.ReadAllText, and wrong contents throw
			// IOException, so only a present executable with a matching marker yields a version.
			if (File.ReadAllText(Path.Combine(Root, ".apogee-nine-beta")).Trim() != "APG9B001")
				throw new IOException("The station installation could not be identified.");
			var v = FileVersionInfo.GetVersionInfo(App);
			// Only three parts are kept so the result compares directly with the three-part
			// version from Latest.
			return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
		}

		/// <summary>
		/// On success the caller owns the open stream and must dispose it, and while it is held
		/// other processes can read the file but not write to it. Any failure disposes the stream
		/// before the exception is rethrown.
		/// </summary>
		public static async Task<FileStream> Verify(string path, ManualRelease release, System.Threading.CancellationToken cancel) {
			var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
			try {
				if (file.Length != release.size)
					throw new InvalidDataException("This file has the wrong size for Apogee Nine " + release.version + ".");
				var hash = await Task.Run(() => {
					// Cancellation is checked only before and after hashing, so an in-progress
					// ComputeHash runs to completion.
					cancel.ThrowIfCancellationRequested();
					using (var sha = System.Security.Cryptography.SHA256.Create())
						return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
				}, cancel);
				cancel.ThrowIfCancellationRequested();
				if (hash != release.sha256)
					throw new InvalidDataException("The download failed its SHA-256 check. Download a fresh copy.");
				return file;
			} catch {
				file.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Shell execution lets the path be any openable file, and the working directory is the
		/// file's own folder when the file exists.
		/// </summary>
		public static void Open(string path) => Process.Start(new ProcessStartInfo(path) {
			UseShellExecute = true,
			WorkingDirectory = File.Exists(path) ? Path.GetDirectoryName(path) : Environment.CurrentDirectory
		});
	}

	internal static class ReaderCredential {
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct Entry {
			public uint Flags;
			public uint Type;
			public IntPtr Target;
			public IntPtr Comment;
			public System.Runtime.InteropServices.ComTypes.FILETIME Written;
			public uint Size;
			public IntPtr Data;
			public uint Persist;
			public uint Count;
			public IntPtr Attributes;
			public IntPtr Alias;
			public IntPtr User;
		}
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CredReadW(string name, uint type, uint flags, out IntPtr value);
		[DllImport("advapi32.dll")]
		private static extern void CredFree(IntPtr value);
		public static string Read() {
			IntPtr ptr;
			if (!CredReadW("reader.ApogeeNine.ReleaseHub", 1, 0, out ptr)) {
				// This one error value is treated as "nothing stored" and returns null, while any
				// other failure throws.
				if (Marshal.GetLastWin32Error() == 1168)
					return null;
				throw new IOException("Windows could not read the station enrollment.");
			}
			try {
				var entry = (Entry)Marshal.PtrToStructure(ptr, typeof(Entry));
				// Size counts bytes of a UTF-16 blob, so it must be non-zero, even, and at most
				// 2,560 bytes, which is 1,280 characters.
				if (entry.Size == 0 || entry.Size > 2560 || entry.Size % 2 != 0)
					throw new IOException("Re-enroll this Windows account for private releases.");
				return Marshal.PtrToStringUni(entry.Data, (int)entry.Size / 2).Trim();
			} finally {
				// The native buffer is freed even when the size check throws, and only after the
				// string has been copied out.
				CredFree(ptr);
			}
		}
	}
}
