/*
 * Keeps a game folder matching a signed release list and starts the game from a borderless window.
 * Patch.Apply fetches release.txt from the location Source returns and checks its RSA signature
 * against an embedded modulus. For each listed file it then keeps a local copy whose SHA-256
 * matches, or fetches objects/<hash> into .patch-downloads, verifies it and swaps it into place.
 * After that it rejects unlisted files, optionally holds read handles on the verified files, and
 * records the version. Launcher runs Apply on a BackgroundWorker and shows its two progress
 * streams; Main can also run Apply with no window when given --verify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Patch {
    /// <summary>
    /// CheckTree strips this prefix by its length, so the relative names it builds depend on Root
    /// ending with a separator.
    /// </summary>
    internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Version, ManifestDigest, AdmissionUrl and Managed are written only inside Apply, and Managed
    /// stays null until an Apply run reaches its final checks.
    /// </summary>
    internal static long Version;
    internal static string ManifestDigest;
    internal static string AdmissionUrl;
    internal static HashSet<string> Managed;
    internal static Uri Source() {
        var pointer = Path.Combine(Root, "patch-source.txt");
        string text = File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : Path.Combine(Root, "..", "PatchFeed");
        Uri value;
        if (!Uri.TryCreate(text, UriKind.Absolute, out value))
            value = new Uri(Path.GetFullPath(Path.Combine(Root, text)));
        if (!value.IsFile && value.Scheme != "https") throw new IOException("The patch source requires HTTPS.");
        return new Uri(value.AbsoluteUri.TrimEnd('/') + "/");
    }
    static string Hash(string path, Action<int> progress = null) {
        using (var file = File.OpenRead(path)) return Hash(file, progress);
    }
    /// <summary>
    /// Hashes from the stream's current position in 128 KiB blocks and leaves disposal to the
    /// caller. Progress fires at 100 or once the percentage has risen by at least 4: a 1 MiB file
    /// gives 8 reads reporting 12, 25, 37, 50, 62, 75, 87 and 100. An empty file never enters the
    /// loop, so nothing is reported and no division by its zero length happens.
    /// </summary>
    static string Hash(FileStream file, Action<int> progress) {
        using (var sha = SHA256.Create()) {
            var buffer = new byte[1 << 17];
            int read;
            int percent = -1;
            while ((read = file.Read(buffer, 0, buffer.Length)) > 0) {
                sha.TransformBlock(buffer, 0, read, buffer, 0);
                int current = (int)(100L * file.Position / file.Length);
                if (progress != null && (current == 100 || current >= percent + 4)) {
                    progress(current);
                    percent = current;
                }
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Accepts slash-separated segments of letters, digits, underscore, space, dot and hyphen, with
    /// no leading, trailing or doubled slash. "data/a.pak" passes, while "a/../b" and "a//b" throw,
    /// as does any segment ending in a dot or a space.
    /// </summary>
    static void CheckPath(string name) {
        if (!Regex.IsMatch(name, @"^[A-Za-z0-9_ .-]+(/[A-Za-z0-9_ .-]+)*$")) throw new IOException("Invalid release path.");
        foreach (string part in name.Split('/')) {
            if (part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) throw new IOException("Invalid release path.");
        }
    }
    /// <summary>
    /// Walks the whole tree and throws on any reparse point or on any file that is neither in the
    /// release list nor in the fixed allowance: lock and version markers, config and log files,
    /// hash-named download cache entries, mark images and screenshot or upload images. Empty
    /// directories are not rejected. The set passed in from Apply compares names without regard to
    /// case.
    /// </summary>
    static void CheckTree(string dir, HashSet<string> files) {
        foreach (string path in Directory.GetFileSystemEntries(dir)) {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Remove the linked file or directory: " + path);
            if ((attributes & FileAttributes.Directory) != 0) CheckTree(path, files);
            else {
                string relative = path.Substring(Root.Length).Replace('\\', '/');
                if (!files.Contains(relative) && !relative.Equals("TelbeRia.exe", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(relative, @"\A(?:\.patch-(?:lock|version)|patch-(?:source|error)\.txt|metin2\.cfg|mouse\.cfg|channel\.inf|syserr\.txt|ErrorLog\.txt|log\.txt|\.patch-downloads/[0-9a-f]{64}(?:\.part)?|mark/[0-9]+_[0-9]+\.tga|(?:screenshot|upload)/[a-z0-9_ .-]+\.(?:jpg|jpeg|png|bmp|tga))\z", RegexOptions.IgnoreCase))
                    throw new IOException("Move this unlisted file out of your game folder: " + relative);
            }
        }
    }
    /// <summary>
    /// Runs before anything is written, so later writes under Root cannot pass through a linked
    /// directory or file.
    /// </summary>
    static void RejectLinks(string dir) {
        foreach (string path in Directory.GetFileSystemEntries(dir)) {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked paths are unsupported: " + path);
            if ((attributes & FileAttributes.Directory) != 0) RejectLinks(path);
        }
    }
    internal static void CheckExtras() {
        CheckTree(Root, Managed);
    }
    /// <summary>
    /// progress receives a percentage and a status text, fileProgress receives per-file
    /// percentages, and locks, when given, receives open read handles that the caller must dispose.
    /// </summary>
    internal static void Apply(Action<int, string> progress, List<FileStream> locks = null, Action<int> fileProgress = null) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var source = Source();
        // The lock file stays open with no sharing for the whole run, so a second concurrent
        // Apply, such as a --verify run beside an open launcher, fails here instead of racing.
        using (new FileStream(Path.Combine(Root, ".patch-lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (WebClient client = new WebClient()) {
            byte[] envelope = client.DownloadData(new Uri(source, "release.txt"));
            // The envelope is a base64 signature line, a newline, then the signed body; the
            // newline must fall at index 1 to 2048.
            int split = Array.IndexOf(envelope, (byte)'\n');
            if (split < 1 || split > 2048) throw new InvalidDataException("Invalid release envelope.");
            byte[] signature = Convert.FromBase64String(Encoding.ASCII.GetString(envelope, 0, split));
            byte[] body = new byte[envelope.Length - split - 1];
            Buffer.BlockCopy(envelope, split + 1, body, 0, body.Length);
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            using (var resource = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("modulus")))
            {
                // The public key is the embedded modulus with exponent 65537. The signature covers
                // the exact body bytes, so everything parsed below comes only from a verified
                // body.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(resource.ReadToEnd()), Exponent = new byte[] { 1, 0, 1 } });
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Release signature verification failed.");
            }
            // Body lines are a header "DalriVia<TAB>version[<TAB>admission URL]" followed by
            // "sha256<TAB>length<TAB>path" entries. An empty body yields a one-field header and
            // fails the check below.
            string[] lines = Encoding.UTF8.GetString(body).TrimEnd('\n').Split('\n');
            string[] header = lines[0].Split('\t');
            long parsedVersion;
            if ((header.Length != 2 && header.Length != 3) || header[0] != "DalriVia" || !long.TryParse(header[1], out parsedVersion))
                throw new InvalidDataException("Unknown release.");
            Version = parsedVersion;
            AdmissionUrl = header.Length == 3 ? header[2] : "http://127.0.0.1:48172/ticket";
            Uri admission;
            // The admission URL must be https; plain http is accepted only for a loopback host
            // while the source itself is a local folder.
            if (!Uri.TryCreate(AdmissionUrl, UriKind.Absolute, out admission) || (admission.Scheme != "https" &&
                (!source.IsFile || !admission.IsLoopback || admission.Scheme != "http")))
                throw new IOException("Release needs a secure login endpoint.");
            using (var sha = SHA256.Create()) ManifestDigest = BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
            string versionPath = Path.Combine(Root, ".patch-version");
            long current = 0;
            // A stored version higher than the received one aborts the run; an equal version or an
            // unreadable marker lets it continue.
            if (File.Exists(versionPath) && long.TryParse(File.ReadAllText(versionPath), out current) && current > parsedVersion)
                throw new InvalidDataException("An older release was received.");
            var updates = new List<KeyValuePair<string, string>>();
            RejectLinks(Root);
            // Maps each file replaced in this run to its expected hash, for the re-check once all
            // files are in place.
            var installedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string downloads = Path.Combine(Root, ".patch-downloads");
            Directory.CreateDirectory(downloads);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; ++index) {
                string[] item = lines[index].Split('\t');
                long length;
                if (item.Length != 3 || !Regex.IsMatch(item[0], "^[0-9a-f]{64}$") || !long.TryParse(item[1], out length) || length < 0)
                    throw new InvalidDataException("Invalid file entry.");
                CheckPath(item[2]);
                if (!names.Add(item[2])) throw new InvalidDataException("Duplicate file entry.");
                string target = Path.Combine(Root, item[2].Replace('/', '\\'));
                if (fileProgress != null) fileProgress(0);
                // The shared bar reaches at most 90 during entries: three entries give 4 lines and
                // report 22, 45 and 67, and the final 100 comes at the end.
                progress(90 * index / lines.Length, "Checking " + item[2]);
                // When the length matches, the file is hashed; on a match the handle moves into
                // locks and the local is nulled so the finally block does not close it.
                if (File.Exists(target) && new FileInfo(target).Length == length) {
                    var locked = File.OpenRead(target);
                    try {
                        if (Hash(locked, fileProgress) == item[0]) {
                            if (locks != null) { locks.Add(locked); locked = null; }
                            continue;
                        }
                    } finally {
                        if (locked != null) locked.Dispose();
                    }
                }
                installedHashes.Add(target, item[0]);
                string held = Path.Combine(downloads, item[0]);
                // A cached download is reused when its length and hash still match. Otherwise the
                // object goes to a .part file, is verified, and only then takes the cached name.
                if (!File.Exists(held) || new FileInfo(held).Length != length || Hash(held) != item[0]) {
                    progress(90 * index / lines.Length, "Updating " + item[2]);
                    client.DownloadFile(new Uri(source, "objects/" + item[0]), held + ".part");
                    if (new FileInfo(held + ".part").Length != length || Hash(held + ".part", fileProgress) != item[0])
                        throw new InvalidDataException("File verification failed: " + item[2]);
                    if (File.Exists(held)) File.Delete(held);
                    File.Move(held + ".part", held);
                }
                updates.Add(new KeyValuePair<string, string>(held, target));
            }
            if (!names.Contains("DalriVia.exe")) throw new InvalidDataException("Release has no game executable.");
            // The process check runs only when something will change, and it blocks only a game
            // process whose executable is the one under Root.
            if (updates.Count > 0) foreach (Process running in Process.GetProcessesByName("DalriVia"))
                using (running) if (String.Equals(running.MainModule.FileName, Path.Combine(Root, "DalriVia.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Close the game before updating.");
            // Each target is written through a .patching copy that replaces or becomes the target.
            // Cached copies are deleted only after every update has landed, so a failure partway
            // leaves them for the next run to reuse.
            foreach (var update in updates) {
                Directory.CreateDirectory(Path.GetDirectoryName(update.Value));
                string staged = update.Value + ".patching";
                File.Copy(update.Key, staged, true);
                if (File.Exists(update.Value)) File.Replace(staged, update.Value, null);
                else File.Move(staged, update.Value);
            }
            foreach (var update in updates) if (File.Exists(update.Key)) File.Delete(update.Key);
            // Managed must be set before CheckExtras, which reads it.
            Managed = names;
            CheckExtras();
            // Replaced files are reopened allowing only shared reads and added to locks before
            // hashing, so a mismatch still leaves the handle with the caller to dispose.
            if (locks != null) foreach (var installed in installedHashes) {
                var locked = new FileStream(installed.Key, FileMode.Open, FileAccess.Read, FileShare.Read);
                locks.Add(locked);
                if (Hash(locked, fileProgress) != installed.Value) throw new IOException("File changed during verification: " + installed.Key);
            }
            // The version marker is written only after every check has passed.
            File.WriteAllText(versionPath, parsedVersion.ToString());
            if (fileProgress != null) fileProgress(100);
            progress(100, "Ready to play");
        }
    }
}

internal sealed class Launcher : Form {
    private readonly Label status = new Label(), release = new Label(), current = new Label(), total = new Label(), message = new Label();
    private readonly Button play = new Button();
    private readonly List<FileStream> verified = new List<FileStream>();
    /// <summary>
    /// fills[0] is the current-file bar and fills[1] the total bar; each is sized from a
    /// percentage.
    /// </summary>
    private readonly Panel[] fills = new Panel[2];
    private bool ready, busy;
    private Point dragPoint;

    void LabelAt(Label label, string text, int x, int y, int w, int h, Font font, Color ink) {
        label.SetBounds(x, y, w, h); label.Text = text; label.Font = font; label.ForeColor = ink;
        label.BackColor = Color.Transparent; label.AutoEllipsis = true; Controls.Add(label);
    }
    Button ButtonAt(string name, int x, int y, int w, int h) {
        var button = new Button { Text = name };
        button.SetBounds(x, y, w, h);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(95, 150, 83, 33);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(95, 92, 42, 12);
        button.BackColor = Color.FromArgb(65, 33, 24); button.ForeColor = Color.Wheat;
        button.Font = new Font("Segoe UI", 13); button.Cursor = Cursors.Hand; Controls.Add(button);
        return button;
    }
    /// <summary>
    /// The track is 500 pixels wide and the progress handler sets the fill to 5 times the
    /// percentage, so 100% fills it exactly.
    /// </summary>
    void Meter(int index, int y, Label value, string name) {
        LabelAt(new Label(), name, 67, y, 160, 20, new Font("Segoe UI", 9), Color.Bisque);
        LabelAt(value, "0%", 482, y, 86, 20, new Font("Segoe UI", 9, FontStyle.Bold), Color.Wheat);
        value.TextAlign = ContentAlignment.TopRight;
        var track = new Panel { BackColor = Color.FromArgb(50, 27, 26) };
        track.SetBounds(67, y + 20, 500, 7); Controls.Add(track);
        fills[index] = new Panel { BackColor = index == 0 ? Color.FromArgb(172, 54, 39) : Color.FromArgb(241, 153, 49) };
        track.Controls.Add(fills[index]); fills[index].SetBounds(0, 0, 0, 7);
    }
    public Launcher() {
        Text = "DalriVia Launcher"; AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(960, 640);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true;
        using (var stream = GetType().Assembly.GetManifestResourceStream("warrior"))
        using (var picture = Image.FromStream(stream)) BackgroundImage = new Bitmap(picture);
        BackgroundImageLayout = ImageLayout.Stretch;
        Color cream = Color.FromArgb(248, 225, 182);
        var minimize = ButtonAt("−", 872, 8, 31, 29); minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        var close = ButtonAt("×", 908, 8, 31, 29); close.Click += delegate { Close(); };
        // Dragging anywhere on the window moves it by keeping the pressed point under the cursor.
        MouseDown += delegate(object o, MouseEventArgs e) { dragPoint = e.Location; };
        MouseMove += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) {
            var screen = PointToScreen(e.Location); Location = new Point(screen.X - dragPoint.X, screen.Y - dragPoint.Y); } };
        LabelAt(release, "RELEASE NOTES", 76, 267, 496, 21, new Font("Segoe UI", 9, FontStyle.Bold), Color.Goldenrod);
        LabelAt(new Label(), "The courtyard awakens", 74, 296, 491, 47, new Font("Georgia", 24, FontStyle.Bold), cream);
        LabelAt(message, "Wind moves through the maples and mist drifts across the valley. Sign in from the courtyard to return to DalriVia.", 76, 352, 460, 60, new Font("Segoe UI", 11), Color.FromArgb(221, 201, 187));
        LabelAt(status, "Opening release…", 59, 456, 520, 21, new Font("Segoe UI", 10), cream);
        Meter(0, 481, current, "Current file");
        Meter(1, 535, total, "Total progress");
        play.SetBounds(616, 494, 311, 89); play.FlatStyle = FlatStyle.Flat; play.FlatAppearance.BorderSize = 0;
        play.FlatAppearance.MouseDownBackColor = Color.FromArgb(70, 80, 40, 0); play.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 255, 215, 95);
        play.BackColor = Color.Transparent; play.ForeColor = Color.FromArgb(62, 23, 9); play.Padding = new Padding(68, 0, 0, 0);
        play.Font = new Font("Georgia", 19, FontStyle.Bold); play.Cursor = Cursors.Hand; Controls.Add(play);
        play.Text = "VERIFYING";
        // Clicks are ignored while a check runs; otherwise they start the game when ready, or
        // rerun the check after a failure.
        play.Click += delegate { if (busy) return; if (ready) StartGame(); else Check(); };
        Shown += delegate { Check(); };
        // Closing is refused while the worker runs, since Apply is still adding handles to
        // verified from another thread.
        FormClosing += delegate(object o, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        FormClosed += delegate { ReleaseFiles(); };
    }
    void ReleaseFiles() {
        foreach (var locked in verified) locked.Dispose();
        verified.Clear();
    }
    /// <summary>
    /// Rechecks for unlisted files just before GameSession.Run, catching files added after
    /// verification. On any exception the window stays visible and shows the message.
    /// </summary>
    void StartGame() {
        try {
            Patch.CheckExtras();
            GameSession.Run(this);
            Hide();
        } catch (Exception e) { MessageBox.Show(this, e.Message, Text); }
    }
    void Check() {
        // Handles from the previous check are released before Apply starts refilling verified on
        // the worker thread.
        busy = true; ready = false; ReleaseFiles(); play.Text = "VERIFYING";
        var job = new BackgroundWorker { WorkerReportsProgress = true };
        job.DoWork += delegate { Patch.Apply(delegate(int n, string m) { job.ReportProgress(n, m); }, verified, delegate(int n) { job.ReportProgress(n); }); };
        // Reports without a state object come from the per-file callback and drive the first bar;
        // reports carrying text drive the total bar and the status line.
        job.ProgressChanged += delegate(object o, ProgressChangedEventArgs e) {
            int bar = e.UserState == null ? 0 : 1; if (bar == 1) status.Text = (string)e.UserState;
            (bar == 0 ? current : total).Text = e.ProgressPercentage + "%"; fills[bar].Width = 5 * e.ProgressPercentage;
        };
        job.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs e) {
            busy = false; ready = e.Error == null; play.Text = ready ? "PLAY NOW" : "RETRY";
            // The version is divided by 1,000,000,000 and used as seconds since 1970, so the
            // integer division drops any smaller part.
            if (ready) { var when = new DateTime(1970, 1, 1).AddSeconds(Patch.Version / 1000000000);
                release.Text = "RELEASE NOTES    /    " + when.ToString("dd MMM yyyy").ToUpperInvariant();
                status.Text = "Ready to play   ·   " + Patch.Managed.Count + " files verified"; }
            else { ReleaseFiles(); status.Text = "Update interrupted"; message.Text = e.Error.Message; }
        };
        job.RunWorkerAsync();
    }

    /// <summary>
    /// With "--verify" it runs Apply without progress or handles, exits 0 on success, and on
    /// failure writes the message to patch-error.txt and exits 1. Otherwise a global mutex allows
    /// one launcher window, and a second instance exits with 2.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--verify") { try { Patch.Apply(delegate { }, null); return 0; }
            catch (Exception e) { File.WriteAllText(Path.Combine(Patch.Root, "patch-error.txt"), e.Message); return 1; } }
        bool created; using (var single = new Mutex(true, @"Global\DalriVia.Launcher.v1", out created)) {
            if (!created) { MessageBox.Show("DalriVia is already open.", "DalriVia"); return 2; }
            Application.EnableVisualStyles(); Application.Run(new Launcher()); } return 0;
    }
}
