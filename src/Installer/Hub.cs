/*
 * Runs a single-instance desktop hub that installs, updates and launches a station from one window
 * built from embedded XAML. Every button action goes through Run, which allows one action at a
 * time, gives it a token linked to the window's lifetime, shows failures in the status line and
 * calls Refresh before and after. Refresh rereads the installed version, works out the release
 * target for it and picks the primary button's label. Primary checks its cases in the same order
 * as that label. Browser downloads and local files both end in Setup, which verifies the
 * installer, runs it and reads the installed version again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Win32;

namespace ApogeeHub
{
    sealed class Hub
    {
        /// <summary>
        /// Serves the embedded resources and supplies the running executable's path that AddToStart
        /// copies.
        /// </summary>
        private static readonly Assembly assembly = typeof(Hub).Assembly;
        private readonly Window window;
        private readonly Button primary, check, import, cancel;
        private readonly TextBlock installedText, available, status;
        private readonly ProgressBar progress;
        /// <summary>
        /// Canceled when the window closes, which also cancels any running action through the
        /// linked job token.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Set only while Run is executing an action, so the cancel button does nothing between
        /// actions.
        /// </summary>
        private CancellationTokenSource job;
        /// <summary>
        /// Computed again on every read from the current installed field, so it only reflects a new
        /// version after Refresh has updated that field.
        /// </summary>
        private ManualRelease Target { get { return Station.Release.ForInstalled(installed); } }
        /// <summary>
        /// signed is set only by Check, and only when a reader credential exists, so it stays null
        /// until then.
        /// </summary>
        private Version installed, signed;
        private bool busy;

        [STAThread]
        private static int Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The Local\ prefix scopes the mutex to the current session. WaitOne(0) tests
            // ownership without blocking, and an abandoned mutex is treated as acquired.
            using (var singleton = new Mutex(false, @"Local\Cylara.ApogeeNineHub"))
            {
                bool owns;
                try { owns = singleton.WaitOne(0); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns) { MessageBox.Show("Apogee Nine Hub is already open.", "Apogee Nine Hub"); return 0; }
                // The mutex is released only on this path, which is reached after ownership was
                // confirmed.
                try { return new Application().Run(new Hub().window); }
                catch (Exception error) { MessageBox.Show(error.Message, "Apogee Nine Hub"); return 1; }
                finally { singleton.ReleaseMutex(); }
            }
        }

        private Hub()
        {
            // The window has to be loaded before the constructor can look up any named element.
            using (var stream = assembly.GetManifestResourceStream("Hub.xaml")) window = (Window)XamlReader.Load(stream);
            Find<Image>("Wordmark").Source = ImageResource("wordmark.png");
            Find<Image>("Bridge").Source = ImageResource("bridge.jpg");
            window.Icon = ImageResource("station.ico");
            primary = Find<Button>("Primary"); check = Find<Button>("Check"); import = Find<Button>("Import"); cancel = Find<Button>("CancelTransfer");
            status = Find<TextBlock>("Status"); available = Find<TextBlock>("Available"); installedText = Find<TextBlock>("Installed"); progress = Find<ProgressBar>("Progress");
            // The handlers await Run, which catches exceptions, so a failing action does not
            // escape the async event handler.
            primary.Click += async (s, e) => await Run(Primary); check.Click += async (s, e) => await Run(Check); import.Click += async (s, e) => await Run(Import);
            Find<Button>("Control").Click += async (s, e) => await Run(t => { Station.Open(Station.Origin + "/"); return Task.FromResult(0); });
            // Cancel bypasses Run on purpose, because Run ignores any click while another action
            // is busy.
            Find<Button>("Pin").Click += async (s, e) => await Run(AddToStart); cancel.Click += (s, e) => { if (job != null) job.Cancel(); };
            window.Closed += (s, e) => lifetime.Cancel();
            // A release check starts as soon as the window is shown.
            window.Loaded += async (s, e) => await Run(Check);
            Refresh();
        }

        private T Find<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }
        private static BitmapImage ImageResource(string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // afterwards. Freeze makes the image immutable.
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image;
            }
        }

        private void Refresh()
        {
            installed = Station.Installed();
            installedText.Text = installed == null ? "Install your station" : "Apogee Nine " + installed.ToString(3);
            var target = Target;
            // An update is offered only when the installed version is strictly older than the
            // target.
            bool updateAvailable = installed != null && installed < target.ParsedVersion;
            // A newer signed release takes priority, then an incremental target. For example, a
            // size of 52428800 bytes gives 52428800 / 1048576 = 50, shown as "50 MiB".
            available.Text = signed != null && signed > target.ParsedVersion
                ? "Signed release " + signed + " is available through Release Control."
                : target.IsIncremental
                    ? "Incremental update " + target.version + " · " + (target.size / 1048576.0).ToString("0.#") + " MiB · " + target.notes
                    : installed != null && installed > target.ParsedVersion
                        ? "This station is up to date."
                        : "Private beta " + target.version + " · " + target.notes;
            // Uses the same case order as Primary, so the label matches the action taken.
            primary.Content = signed != null && signed > target.ParsedVersion && (installed == null || signed > installed)
                ? "Download signed release" : installed == null ? "Install Apogee Nine" : updateAvailable ? "Update to " + target.version : "Launch Apogee Nine";
            // A downloaded installer can be imported only for a first install or when an update is
            // available.
            primary.IsEnabled = check.IsEnabled = !busy; import.IsEnabled = !busy && (installed == null || updateAvailable);
        }

        private async Task Run(Func<CancellationToken, Task> action)
        {
            // The local tokenSource is kept so it can still be disposed after job is cleared in
            // finally.
            if (busy) return; busy = true; CancellationTokenSource tokenSource; job = tokenSource = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try { Refresh(); await action(job.Token); }
            catch (OperationCanceledException) { status.Text = job.IsCancellationRequested ? "Download canceled. You can resume it here." : "The connection timed out. Try again to resume."; }
            catch (Exception error) { status.Text = error.Message; }
            finally { busy = false; job = null; progress.Visibility = cancel.Visibility = Visibility.Collapsed; Refresh(); tokenSource.Dispose(); }
        }

        private async Task Check(CancellationToken token)
        {
            status.Text = "Checking Cylara for station releases…";
            // Replacing Station.Release changes what Target returns from here on.
            Station.Release = await ManualRelease.Refresh(Station.Release, token);
            var credential = ReaderCredential.Read();
            // With no credential, signed keeps whatever value it already had.
            if (credential == null) { status.Text = "Release checked. Private downloads open in your browser for owner sign-in."; return; }
            status.Text = "Checking Release Control…";
            using (var client = new ReleaseClient(credential)) signed = await client.Latest(token);
            status.Text = Target.IsIncremental ? "An incremental update is ready to download." : "Release channel checked.";
        }

        private async Task Primary(CancellationToken token)
        {
            // The signed release is opened in the browser only when it is newer than both the
            // target and any installed version.
            if (signed != null && signed > Target.ParsedVersion && (installed == null || signed > installed))
            { Station.Open(Station.Url(signed.ToString(3))); status.Text = "Finish the signed update from the browser download."; return; }
            if (installed != null && installed >= Target.ParsedVersion) { Station.Open(Station.App); status.Text = "Station launch requested."; return; }
            var target = Target;
            var credential = ReaderCredential.Read();
            // With no credential, the download is handed to the browser and finished later through
            // Import.
            if (credential == null) { Station.Open(Station.Url(target.version)); status.Text = "Sign in and download the station in your browser, then choose Use downloaded installer."; return; }
            progress.Value = 0; progress.Visibility = cancel.Visibility = Visibility.Visible; status.Text = target.IsIncremental ? "Downloading the incremental update…" : "Downloading the private station installer…";
            using (var client = new ReleaseClient(credential))
            { var path = await client.Download(target, new Progress<int>(ProgressChanged), token); await Setup(path, target, token); }
        }

        private async Task Import(CancellationToken token)
        {
            var target = Target;
            var dialog = new OpenFileDialog { Title = "Select the Apogee Nine " + target.version + " download", Filter = "Windows setup (*.exe)|*.exe", CheckFileExists = true };
            if (dialog.ShowDialog(window) == true) await Setup(dialog.FileName, target, token);
        }

        private async Task Setup(string path, ManualRelease release, CancellationToken token)
        {
            // The installed version is read again after verification, because the station may have
            // changed since the last Refresh.
            status.Text = "Checking installer identity and SHA-256…"; using (var verified = await Station.Verify(path, release, token)) { Version before = Station.Installed(); if (before != null && before >= release.ParsedVersion) { status.Text = "This station already has this version or newer."; return; }
                // An incremental package applies only when the installed version maps to this
                // exact release.
                if (release.IsIncremental && (before == null || Station.Release.ForInstalled(before) != release)) throw new InvalidDataException("This incremental update requires an unmodified Apogee Nine " + release.fromVersion + " installation.");
                bool update = before != null;
                // The setup process can't be stopped through the token, so the cancel button is
                // hidden here.
                status.Text = update ? "Updating Apogee Nine. Keep the station closed until setup finishes." : "Complete the station setup window."; cancel.Visibility = Visibility.Collapsed;
                // The update switches are passed only when a station is already installed. A fresh
                // install runs the installer with no arguments.
                var startInfo = new ProcessStartInfo(path, update ? "/P /R /UPDATE /ARGS" : "") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) };
                // WaitForExit runs on the thread pool so the window stays responsive. A non-zero
                // exit code becomes the error message that Run shows.
                using (var process = Process.Start(startInfo))
                { await Task.Run(process.WaitForExit); if (process.ExitCode != 0) throw new IOException(release.IsIncremental ? "The incremental update could not finish. Check the setup message and try again with the station closed." : "Station setup did not finish. Close Apogee Nine, including its tray icon, and try again."); }
            }
            // The version is read again because setup may have closed early without installing
            // anything.
            var after = Station.Installed();
            status.Text = after != null && after >= release.ParsedVersion ? "Apogee Nine " + after.ToString(3) + " is ready." : "Setup closed before installation finished.";
        }

        private Task AddToStart(CancellationToken token)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Apogee Nine Hub");
            Directory.CreateDirectory(folder); var installed = Path.Combine(folder, "Apogee-Nine-Hub.exe");
            // Copies to a temporary file and then replaces or moves it into place, so no partly
            // written exe is left at the target path. The copy is skipped when the hub already
            // runs from that path.
            if (!string.Equals(assembly.Location, installed, StringComparison.OrdinalIgnoreCase)) { string temporary = Path.Combine(folder, Guid.NewGuid() + ".tmp"); try { File.Copy(assembly.Location, temporary); if (File.Exists(installed)) File.Replace(temporary, installed, null); else File.Move(temporary, installed); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Apogee Nine Hub.lnk");
            // The WScript.Shell object is called late-bound to write the .lnk file, with the icon
            // taken from index 0 of the copied exe.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)); var link = shell.CreateShortcut(shortcut); link.TargetPath = installed; link.WorkingDirectory = folder; link.IconLocation = installed + ",0"; link.Save();
            status.Text = "Apogee Nine Hub is in your Start menu."; return Task.FromResult(0);
        }

        private void ProgressChanged(int percent)
        {
            // 100 means the transfer is complete and verification has begun.
            progress.Value = percent; status.Text = percent == 100 ? "Verifying the download…" : "Downloading · " + percent + "%";
        }
    }
}
