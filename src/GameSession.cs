using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

internal static class GameSession {
    // Asks the release's login endpoint for a ticket with the verified manifest's digest, starts the
    // game with it, and closes the launcher when the game exits, which releases the verified files.
    internal static void Run(Form launcher) {
        string ticket;
        using (var client = new WebClient()) ticket = client.UploadString(Patch.AdmissionUrl, Patch.ManifestDigest);
        var game = new Process { EnableRaisingEvents = true, StartInfo = new ProcessStartInfo(Path.Combine(Patch.Root, "DalriVia.exe"), ticket) {
            UseShellExecute = false, WorkingDirectory = Patch.Root } };
        game.Exited += delegate { game.Dispose(); launcher.BeginInvoke((MethodInvoker)launcher.Close); };
        game.Start();
    }
}
