/*
 * Exercises the update path end to end against a throwaway loopback HTTP server: Serve points
 * DJRUS_UPDATE_FEED at that server, so UpdateService.CheckAsync reads a manifest the test builds,
 * and UpdateInstaller.DownloadAsync fetches the exe it names into a stage folder in the temp
 * directory. Run registers three cases through the caller's test and check callbacks: a good check
 * and download, a download refused for a wrong hash, and the worker that swaps the target file.
 * The worker case drives UpdateInstaller.RunWorker directly from a plan.json it writes itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BELNONEX {
  public static class UpdateTests {
    /// <summary>
    /// Report is locked because progress may arrive from a thread other than the test's, which
    /// reads Seen under the same lock.
    /// </summary>
    sealed class Percent : IProgress<int> { public readonly List<int> Seen = new List<int>(); public void Report(int n) { lock (Seen) Seen.Add(n); } }
    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }
    /// <summary>
    /// The wrong-hash test takes this list before and after the download, and any new name in it is
    /// a stage that was left behind.
    /// </summary>
    static string[] Stages() { return Directory.GetDirectories(Path.GetTempPath(), "DjRUS-update-*"); }
    /// <summary>
    /// Serves the given paths on a free loopback port while body runs, with DJRUS_UPDATE_FEED
    /// pointing at its manifest.json; both are undone afterwards.
    /// </summary>
    static void Serve(Dictionary<string, byte[]> files, Action<string> body) {
      // Binding port 0 lets the OS choose a free port; the probe is stopped so HttpListener can
      // take that port.
      var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
      // The earlier feed value is kept so the finally block can restore it, even when it was unset
      // (null).
      string site = "http://127.0.0.1:" + port + "/", feed = Environment.GetEnvironmentVariable("DJRUS_UPDATE_FEED");
      var listener = new HttpListener(); listener.Prefixes.Add(site); listener.Start();
      var serving = Task.Run(() => {
        // The loop only ends when listener.Close makes GetContext throw, which the empty catch
        // absorbs.
        try { while (true) { var c = listener.GetContext(); byte[] data;
            if (files.TryGetValue(c.Request.Url.AbsolutePath, out data)) { c.Response.ContentLength64 = data.Length; c.Response.OutputStream.Write(data, 0, data.Length); } else c.Response.StatusCode = 404;
            c.Response.Close(); } }
        catch (Exception) { } });
      try { Environment.SetEnvironmentVariable("DJRUS_UPDATE_FEED", site + "manifest.json"); body(site); }
      finally { Environment.SetEnvironmentVariable("DJRUS_UPDATE_FEED", feed); listener.Close(); serving.Wait(5000); }
    }
    public static void Run(string root, Action<string, Action> test, Action<bool, string> check) {
      // A 300 KB stand-in for the new exe, so the download reports several progress steps.
      var exe = new byte[300000]; new Random(7).NextBytes(exe);
      // The manifest can only be built inside Serve, because its url must contain the port chosen
      // at run time.
      test("Update check finds a newer release and downloads it", delegate() {
        var files = new Dictionary<string, byte[]> { { "/DjRUS.exe", exe } };
        Serve(files, site => {
          files["/manifest.json"] = System.Text.Encoding.UTF8.GetBytes(Store.Json.Serialize(new { version = "99.1.0", url = site + "DjRUS.exe", sha256 = Sha(exe), changes = new Dictionary<string, string[]> { { "ru", new[] { "Новая панель", "Исправления" } }, { "en", new[] { "New panel" } } } }));
          UpdateService.Result found;
          using (var service = new UpdateService()) found = service.CheckAsync(true).Result;
          check(!found.Failed && found.Release != null && found.Release.IsNewer && found.Release.version == "99.1.0", "newer release not found");
          // Notes for a language the manifest lacks, "de" here, are expected to give an empty
          // array rather than null.
          check(found.Release.Notes("ru").SequenceEqual(new[] { "Новая панель", "Исправления" }) && found.Release.Notes("de").Length == 0, "release notes not read");
          var percent = new Percent();
          string stage = UpdateInstaller.DownloadAsync(found.Release, percent, CancellationToken.None).Result;
          try {
            check(File.ReadAllBytes(Path.Combine(stage, "DjRUS.exe")).SequenceEqual(exe), "staged exe differs from the served one");
            // More than one report shows progress came in steps, and the last must be 100.
            lock (percent.Seen) check(percent.Seen.Count > 1 && percent.Seen.Last() == 100, "download progress missing");
          } finally { UpdateInstaller.CleanupStage(stage); }
          check(!Directory.Exists(stage), "stage not removed"); }); });
      test("Update with a wrong SHA-256 is refused", delegate() {
        Serve(new Dictionary<string, byte[]> { { "/DjRUS.exe", exe } }, site => {
          var before = Stages(); Exception error = null;
          // Wait wraps the failure in an AggregateException, so the inner exception is what must
          // be an IOException.
          try { UpdateInstaller.DownloadAsync(new DjrusRelease { version = "99.1.0", url = site + "DjRUS.exe", sha256 = Sha(new byte[] { 1 }) }, null, CancellationToken.None).Wait(); }
          catch (AggregateException e) { error = e.InnerException; }
          check(error is IOException, "wrong hash accepted");
          check(!Stages().Except(before).Any(), "refused download left its stage behind"); }); });
      test("Update worker replaces the target only with a go file and an unchanged target", delegate() {
        string stage = Path.Combine(root, "stage"), target = Path.Combine(root, "target.bin");
        // The plan's parent is a process that has ended, so the worker does not wait.
        Func<bool, string, int> run = (go, current) => {
          UpdateInstaller.CleanupStage(stage); Directory.CreateDirectory(stage); File.WriteAllBytes(Path.Combine(stage, "DjRUS.exe"), exe); File.WriteAllText(target, current);
          if (go) File.WriteAllText(Path.Combine(stage, "go"), "");
          // Starting "true" and waiting for it gives the id of a process that has already exited;
          // this needs a true command on the PATH.
          int ended; using (var p = Process.Start("true")) { p.WaitForExit(); ended = p.Id; }
          // OriginalHash is always taken from "старый", so a target holding "другой" no longer
          // matches the plan.
          File.WriteAllText(Path.Combine(stage, "plan.json"), Store.Json.Serialize(new UpdatePlan { Parent = ended, Target = target, OriginalHash = Sha(Encoding.UTF8.GetBytes("старый")).ToLowerInvariant(), NewHash = Sha(exe).ToLowerInvariant() }));
          return UpdateInstaller.RunWorker(Path.Combine(stage, "plan.json")); };
        // The worker is expected to return 0 after a replacement and 1 when it refuses, leaving
        // the target text untouched.
        check(run(true, "старый") == 0 && File.ReadAllBytes(target).SequenceEqual(exe), "target not replaced");
        check(run(false, "старый") == 1 && File.ReadAllText(target) == "старый", "replaced without the go file");
        check(run(true, "другой") == 1 && File.ReadAllText(target) == "другой", "replaced a target the plan was not made from"); });
    }
  }
}
