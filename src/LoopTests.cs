/*
 * Runs playback regression cases through caller-supplied callbacks: `test` registers a named case
 * with its body, and `check` records a condition with a failure message. The cases drive
 * ClipSource directly for looping, truncated files, tiny or empty trims and concurrent repeat
 * toggling. They then drive Voice output state, then MainForm's private pad handling through
 * reflection, plus a project encode/decode round trip. Timed cases use Wait so the WinForms
 * message loop keeps running while audio plays.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave;

namespace BELNONEX {
  public static class LoopTests {
    /// <summary>
    /// Polls in 10 ms steps and pumps Application.DoEvents each time. The do-while body runs once
    /// even when ms is zero or negative.
    /// </summary>
    internal static void Wait(int ms) {
      DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
      do { Application.DoEvents(); System.Threading.Thread.Sleep(10); } while (DateTime.UtcNow < end);
    }
    /// <summary>
    /// root must be writable because truncated copies of wav are written there. Every file in
    /// fixtures joins wav in the looping cases.
    /// </summary>
    public static void Run(string root, string wav, string fixtures, Action<string, Action> test, Action<bool, string> check) {
      var paths = new[] { wav }.Concat(System.IO.Directory.GetFiles(fixtures)).ToArray();
      foreach (var path in paths)
        foreach (bool clipped in new[] { false, true }) test("Loop 12 passes " + System.IO.Path.GetExtension(path) + (clipped ? " trimmed" : " full"), delegate() {
          using (var source = new ClipSource(path, clipped ? .123 : 0, clipped ? .731 : 0, true)) {
            var buffer = new float[4096];
            // Twelve passes' worth of floats: a Duration of 0.608 at 48000 Hz stereo gives 0.608 ×
            // 48000 × 2 × 12 = 700416.
            int total = (int)(source.Duration * source.WaveFormat.SampleRate * source.WaveFormat.Channels * 12);
            int reads = 0; double energy = 0;
            while (reads < total) {
              int count = source.Read(buffer, 0, buffer.Length);
              // While repeating, every read must fill the whole buffer, including reads that cross
              // the loop point.
              check(count == buffer.Length, "loop returned short buffer at " + reads);
              for (int i = 0; i < count; i ++) energy += buffer[i] * buffer[i];
              reads += count; }
            // The sum of squared samples guards against a loop that only produces silence.
            check(energy > 1, "silent loop");
            source.Loop = false; int final = 0, count2;
            // After repeat is turned off, the remaining output must drain to zero before another
            // `total` samples accumulate.
            while ((count2 = source.Read(buffer, 0, buffer.Length)) > 0) { final += count2; check(final < total, "disable repeat did not stop"); }
            // Turning repeat back on after EOF must produce a full buffer again.
            source.Loop = true; check(source.Read(buffer, 0, buffer.Length) == buffer.Length, "enable after EOF failed"); }});
      test("Early decoder EOF rewinds instead of ending loop", delegate() {
        string path = System.IO.Path.Combine(root, "short-payload.wav");
        System.IO.File.Copy(wav, path);
        // Only the length is cut and the header stays unchanged, so the data ends before the point
        // the header declares.
        using (var stream = System.IO.File.OpenWrite(path)) stream.SetLength(stream.Length - 400);
        using (var source = new ClipSource(path, 0, 0, true)) {
          var buffer = new float[4096];
          // A hundred consecutive full reads show the early end was treated as a loop point.
          for (int i = 0; i < 100; i ++) check(source.Read(buffer, 0, buffer.Length) == buffer.Length, "early EOF ended loop"); }});
      test("Empty payload after trim cannot spin forever", delegate() {
        string path = System.IO.Path.Combine(root, "empty-tail.wav");
        System.IO.File.Copy(wav, path);
        // With this much cut off, the .8 to .9 trim is expected to contain no payload.
        using (var stream = System.IO.File.OpenWrite(path)) stream.SetLength(stream.Length - 96000);
        using (var source = new ClipSource(path, .8, .9, true)) {
          var buffer = new float[4096];
          // The first read must return nothing and leave the source stopped, rather than retrying
          // forever.
          check(source.Read(buffer, 0, buffer.Length) == 0 && source.IsStopped, "empty trimmed payload not stopped"); }});
      test("Subsample trim rejected", delegate() {
        bool invalid = false;
        // The range is shorter than one frame (about 20.8 µs at 48 kHz), so the constructor must
        // throw InvalidDataException.
        try { using (new ClipSource(wav, .1, .10000001, true)) {}
        } catch (System.IO.InvalidDataException) { invalid = true; }
        check(invalid, "zero-frame trim accepted"); });
      test("One-frame loop fills buffer and fade stops it", delegate() {
        // An end of 1/48000 gives exactly one frame at 48 kHz, which must be repeated to fill 4096
        // samples.
        using (var source = new ClipSource(wav, 0, 1.0 / 48000, true)) {
          var buffer = new float[4096];
          check(source.Read(buffer, 0, buffer.Length) == 4096, "tiny loop");
          source.Fade(0, .001, true);
          // 96 matches .001 s at 48000 Hz over two channels: 48 frames × 2.
          check(source.Read(buffer, 0, buffer.Length) == 96, "fade failed");
          source.Loop = true;
          // A fade that ended playback must stay ended even when repeat is re-enabled.
          check(source.Read(buffer, 0, buffer.Length) == 0, "repeat revived fade stop"); }});
      test("Repeat enabled after output consumed EOF restarts voice", delegate() {
      // A 50 ms range has finished well within the 250 ms wait below.
      var cue = new Cue { File = Store.Import(wav), Start = .1, End = .15 };
      using (var voice = new Voice(cue, -1, false, 0)) { voice.Volume.Volume = 0; voice.Output.Play(); Wait(250);
        // Enabling repeat after the output has already stopped must start it playing again.
        check(voice.Output.PlaybackState == PlaybackState.Stopped, "fixture still playing"); voice.SetLoop(true); Wait(350);
        check(voice.Output.PlaybackState == PlaybackState.Playing, "late repeat stopped");
        voice.SetLoop(false); Wait(250); check(voice.Output.PlaybackState == PlaybackState.Stopped, "repeat off ignored"); }});
      test("Repeat changed while paused resumes across boundaries", delegate() {
      var cue = new Cue { File = Store.Import(wav), Start = .1, End = .5 };
      using (var voice = new Voice(cue, -1, false, 0)) { voice.Volume.Volume = 0; voice.Output.Play(); Wait(100);
        // Changing repeat while paused must not resume playback.
        voice.Output.Pause(); voice.SetLoop(true); Wait(100);
        // A 1000 ms wait spans more than two passes of the 400 ms range.
        check(voice.Output.PlaybackState == PlaybackState.Paused, "repeat unpaused voice"); voice.Output.Play(); Wait(1000);
        check(voice.Output.PlaybackState == PlaybackState.Playing, "resumed loop ended");
        // After the fade, ContinueLoop must report false and the output must stay stopped.
        voice.Source.Fade(0, .05, true); Wait(250); check(!voice.ContinueLoop() && voice.Output.PlaybackState == PlaybackState.Stopped, "fade resurrected"); }});
      test("Rapid repeat changes are safe with decoder thread", delegate() {
      using (var source = new ClipSource(wav, .1, .2, true)) {
      // Exceptions are captured into `error` because an unhandled exception on a worker thread
      // would end the process.
      Exception error = null; var reader = new System.Threading.Thread(delegate() {
        try { var buffer = new float[256]; for (int i = 0; i < 3000; i ++) source.Read(buffer, 0, buffer.Length); }
        catch (Exception ex) { error = ex; }}); reader.Start();
      // The main thread flips Loop while the reader thread reads, and Join waits for all 3000
      // reads.
      for (int i = 0; i < 3000; i ++) source.Loop = i % 2 == 0; reader.Join();
      check(error == null, "concurrent read failed"); source.Loop = true;
      check(source.Read(new float[4096], 0, 4096) == 4096, "final repeat failed"); }});
      test("Auto advance skips empty pads and stays in originating panel", delegate() {
      using (var form = new MainForm()) {
      // Private instance members are reached by name. `call` invokes a MainForm method, and
      // `voices` is the form's live voice list.
      var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
      Action<string, object[]> call = delegate(string name, object[] args) { typeof(MainForm).GetMethod(name, flags).Invoke(form, args); };
      var voices = (System.Collections.Generic.List<Voice>)typeof(MainForm).GetField("voices", flags).GetValue(form);
      form.Model.Master = 0; form.Model.Alternate = false; form.Model.AutoAdvance = true;
      form.Model.Decks[0].Cues.Add(new Cue { File = Store.Import(wav), Start = .1, End = .3 });
      // A null cue is an empty pad that auto advance must skip, going from pad 0 to pad 2.
      form.Model.Decks[0].Cues.Add(null);
      form.Model.Decks[0].Cues.Add(new Cue { File = Store.Import(wav), Start = .1, End = .9 });
      // After the 200 ms pad 0 ends, Tick must start pad 2 on deck 0 even though panel 1 is now
      // selected.
      call("SyncControls", new object[0]); call("Trigger", new object[] { 0 }); form.Model.Selected = 1; Wait(400); call("Tick", new object[0]);
      check(voices.Count == 1 && voices[0].PadIndex == 2 && ReferenceEquals(voices[0].OwnerDeck, form.Model.Decks[0]) && form.Model.Selected == 1,
        "wrong next pad or changed selected panel");
      // The 800 ms pad 2 has ended and no pad follows it, so nothing starts.
      Wait(1000); call("Tick", new object[0]); check(voices.Count == 0, "last pad did not stop");
      // A repeating pad keeps playing past its 200 ms end instead of advancing.
      form.Model.Selected = 0; form.Model.Decks[0].Cues[0].Loop = true; call("Trigger", new object[] { 0 }); Wait(550); call("Tick", new object[0]);
        check(voices.Count == 1 && voices[0].PadIndex == 0, "loop allowed advance");
      call("PauseCue", new object[] { 0 }); Wait(400); call("Tick", new object[0]); check(voices.Count == 1 && voices[0].Output.PlaybackState == PlaybackState.Paused, "pause allowed advance");
      // Triggering a playing pad again stops it, and that manual stop must not advance.
      call("Trigger", new object[] { 0 }); Wait(400); call("Tick", new object[0]); check(voices.Count == 0, "manual stop allowed advance");
      // A global fade-out must also not trigger an advance.
      form.Model.Decks[0].Cues[0].Loop = false; call("Trigger", new object[] { 0 }); call("FadeAll", new object[] { .01 }); Wait(400); call("Tick", new object[0]);
        check(voices.Count == 0, "fade allowed advance");
      // With AutoAdvance off, a natural end leaves no voice running.
      form.Model.AutoAdvance = false; call("Trigger", new object[] { 0 }); Wait(400); call("Tick", new object[0]);
      check(voices.Count == 0, "disabled advance ignored"); form.StopAll(); }});
      test("Font sizes and auto advance survive project serialization", delegate() {
      var library = Library.Fresh(); library.TimerFontSize = 22; library.TitleFontSize = 19; library.AutoAdvance = true;
      // Encode then Decode is a full round trip, so any field that is not persisted comes back
      // with a different value.
      var round = Store.Decode(Store.Encode(library));
      check(round.TimerFontSize == 22 && round.TitleFontSize == 19 && round.AutoAdvance, "appearance settings lost"); });
      test("Panel switch, global pause, body stop and restart preserve repeat", delegate() {
      using (var form = new MainForm()) {
      var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
      Action<string, object[]> call = delegate(string name, object[] args) { typeof(MainForm).GetMethod(name, flags).Invoke(form, args); };
      var voices = (System.Collections.Generic.List<Voice>)typeof(MainForm).GetField("voices", flags).GetValue(form);
      form.Model.Alternate = false; form.Model.Master = 0; form.Model.FadeIn = false; form.Model.FadeOut = false;
      form.Model.Decks[0].Cues.Add(new Cue { File = Store.Import(wav), Start = .1, End = .3 });
      form.Model.Decks[1].Cues.Add(new Cue { File = Store.Import(wav), Start = .2, End = .4, Loop = true });
      // Repeat is turned on for deck 0's 200 ms pad, then deck 1 is selected and its grid is
      // rebuilt before its looping pad is triggered.
      call("SyncControls", new object[0]); call("ToggleLoop", new object[] { 0 }); call("Trigger", new object[] { 0 }); form.Model.Selected = 1; call("BuildGrid", new object[0]);
      call("Trigger", new object[] { 0 }); Wait(700);
      check(voices.Count == 2 && voices.All(v => v.Output.PlaybackState == PlaybackState.Playing), "panel change lost looping");
      // PauseAll toggles: the first call pauses every voice, and the second call resumes them.
      call("PauseAll", new object[0]); check(voices.All(v => v.Output.PlaybackState == PlaybackState.Paused), "global pause");
      call("PauseAll", new object[0]); Wait(500); check(voices.All(v => v.Output.PlaybackState == PlaybackState.Playing), "global resume");
      // Triggering deck 1's pad stops it, and triggering it again appends a new voice after deck
      // 0's.
      call("Trigger", new object[] { 0 }); check(voices.Count == 1, "body did not stop"); call("Trigger", new object[] { 0 }); Wait(500);
      check(voices.Count == 2 && voices.All(v => v.Output.PlaybackState == PlaybackState.Playing), "restart lost loop");
      // Only the deck-1 voice, now at index 1, may pause.
      call("PauseCue", new object[] { 0 }); check(voices[1].Output.PlaybackState == PlaybackState.Paused && voices[0].Output.PlaybackState == PlaybackState.Playing, "individual pause");
      // With repeat off, the resumed 200 ms deck-1 pad ends within 500 ms, and Tick removes it.
      call("ToggleLoop", new object[] { 0 }); call("PauseCue", new object[] { 0 }); Wait(500); call("Tick", new object[0]); check(voices.Count == 1, "repeat off while paused");
      form.Model.Selected = 0; form.Model.Alternate = true; form.Model.FadeOut = true; call("SyncControls", new object[0]);
      // With Alternate and FadeOut on, starting the deck-1 pad is expected to fade out the looping
      // deck-0 voice and not restart it.
      form.Model.Selected = 1; call("ToggleLoop", new object[] { 0 }); call("Trigger", new object[] { 0 }); Wait(1800); call("Tick", new object[0]);
      check(voices.Count == 1 && voices[0].Cue.Id == form.Model.Decks[1].Cues[0].Id, "alternation fade resurrected old loop");
      // StopAll must clear the voice list.
      form.StopAll(); check(voices.Count == 0, "global stop"); }});
    }
  }
}
