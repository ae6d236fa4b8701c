/*
 * Runs an end-to-end self-test in a fresh timestamped folder beside the report file. It writes one
 * PASS or FAIL line per check, then a totals line, to that report, and returns 0 when nothing
 * failed. Each check is a delegate handed to Test, which catches any exception, so one failure
 * never stops the rest. The checks share a generated one-second stereo sine WAV and the redirected
 * Store.Root; some swap Store.Root for a while and restore it in finally blocks. The loop, update
 * and main-form suites run last with the same Test and Assert delegates, so their results land in
 * the same tally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using NAudio.Wave;

namespace BELNONEX
{
    public static class SelfTest
    {
        /// <summary>
        /// Count of failed checks. Like lines, it is static and never cleared, so both accumulate
        /// if Run is called more than once in a process.
        /// </summary>
        static int failures;
        /// <summary>
        /// Report lines in execution order. Before the totals line is added it holds only PASS and
        /// FAIL entries.
        /// </summary>
        static List<string> lines = new List<string>();
        /// <summary>
        /// Runs one check. Any exception, including one from Assert, becomes a FAIL line carrying
        /// the exception's full text with stack trace, and the next check still runs.
        /// </summary>
        static void Test(string name, Action body) { try { body(); lines.Add("PASS " + name); } catch (Exception error) { failures++; lines.Add("FAIL " + name + ": " + error); } }
        /// <summary>
        /// Failure is signalled by throwing, which Test turns into a FAIL entry.
        /// </summary>
        static void Assert(bool condition, string text) { if (!condition) throw new Exception(text); }

        /// <summary>
        /// Writes a one-second 48 kHz 16-bit stereo tone: 48000 frames of a 523.25 Hz sine at
        /// amplitude 0.1, giving the 96000 interleaved samples that later checks count exactly.
        /// </summary>
        public static void MakeWav(string file)
        {
            using (WaveFileWriter writer = new WaveFileWriter(file, new WaveFormat(48000, 16, 2)))
                for (int i = 0; i < 48000; i++)
                {
                    // The sum of squares over both channels is about 96000 × 0.1² / 2 = 480, which
                    // is why the decode check accepts 450 to 510.
                    float value = (float)(0.1 * Math.Sin(2 * Math.PI * 523.25 * i / 48000.0));
                    // The same value goes to both channels, so one frame is two samples.
                    writer.WriteSample(value); writer.WriteSample(value);
                }
        }

        public static int Run(string report)
        {
            // Lets exceptions thrown in form event handlers propagate to the running check instead
            // of going to the thread exception handler. It must run before any window is created
            // on this thread.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            // The second-resolution timestamp gives each run its own work folder beside the
            // report.
            string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)), "test-work-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(root);
            // Points every Store path into the work folder, so the checks never touch the normal
            // data location.
            Store.Root = root;
            // The Cyrillic name makes every check using this file go through a non-ASCII path.
            string wav = Path.Combine(root, "Тестовый сигнал.wav");
            MakeWav(wav);

            Test("PCM decode and exact length", delegate
            {
                using (ClipSource source = new ClipSource(wav, 0, 0, false))
                {
                    float[] buffer = new float[4096];
                    int read, total = 0;
                    double energy = 0;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { total += read; for (int i = 0; i < read; i++) energy += buffer[i] * buffer[i]; }
                    // An untrimmed, non-looping source must yield every interleaved sample: 48000
                    // frames × 2 channels.
                    Assert(total == 96000, "wrong length " + total);
                    Assert(energy > 450 && energy < 510, "signal lost");
                }
            });
            Test("Trim sample accuracy", delegate
            {
                // Trimming from 0.2 s to 0.6 s gives 0.4 × 48000 × 2 = 38400 samples. The larger
                // buffer proves the read stops at the trim end, and the next read must return 0.
                using (ClipSource source = new ClipSource(wav, 0.2, 0.6, false))
                { float[] b = new float[100000]; Assert(source.Read(b, 0, b.Length) == 38400, "trim length"); Assert(source.Read(b, 0, b.Length) == 0, "EOF"); }
            });
            Test("Loop crosses boundaries", delegate
            {
                // The loop region from 0.1 s to 0.2 s is 9600 samples, so a 96000-sample read
                // spans ten passes and must be filled completely.
                using (ClipSource source = new ClipSource(wav, 0.1, 0.2, true))
                {
                    float[] b = new float[96000]; Assert(source.Read(b, 0, b.Length) == 96000, "loop stopped");
                    // Each sample must equal the one a full loop period later.
                    for (int i = 0; i < 9600; i++) Assert(Math.Abs(b[i] - b[i + 9600]) < 0.0001, "loop mismatch");
                }
            });
            Test("Fade reaches zero and ends", delegate
            {
                using (ClipSource source = new ClipSource(wav, 0, 0, true))
                {
                    // The check expects a fade to gain 0 over 0.1 s with the stop flag set to end
                    // the source even though Loop is true: 9600 samples, then nothing.
                    source.Fade(0, 0.1, true);
                    float[] b = new float[96000];
                    int count = source.Read(b, 0, b.Length);
                    Assert(count == 9600, "fade sample count " + count);
                    Assert(source.Gain == 0, "gain");
                    Assert(source.Read(b, 0, b.Length) == 0, "fade didn't stop");
                }
            });
            Test("Fade in starts at zero and reaches one", delegate
            {
                using (ClipSource source = new ClipSource(wav, 0, 0, false))
                {
                    // The zero-duration call is expected to drop the gain to 0 at once, so the
                    // second ramp starts from silence. Sample 20 must therefore still be near
                    // zero, while the gain reaches 1 within the 9600 samples read.
                    source.Fade(0, 0, false); source.Fade(1, 0.1, false);
                    float[] b = new float[9600]; source.Read(b, 0, b.Length);
                    Assert(source.Gain == 1, "fade in gain"); Assert(Math.Abs(b[20]) < 0.001, "fade in attack");
                }
            });
            Test("Reject invalid trim", delegate
            {
                bool rejected = false;
                // A start after the end must be refused in the constructor with
                // InvalidDataException; any other exception type fails the check.
                try { using (new ClipSource(wav, 0.8, 0.2, false)) { } } catch (InvalidDataException) { rejected = true; }
                Assert(rejected, "invalid trim accepted");
            });
            Test("Portable import and deduplication", delegate
            {
                // Importing the same file twice must return the same relative name, and that name
                // must point to a copy under Store.Data.
                string a = Store.Import(wav), b = Store.Import(wav);
                Assert(a == b, "dedup");
                Assert(!Path.IsPathRooted(a), "absolute path");
                Assert(File.Exists(Path.Combine(Store.Data, a)), "not copied");
            });
            Test("Atomic persistence and backup", delegate
            {
                Library first = Library.Fresh();
                // The non-ASCII title tests the text roundtrip. This trimmed, looped cue is reused
                // by the relocation check.
                first.Decks[0].Cues.Add(new Cue { Title = "Игорь — джингл", File = Store.Import(wav), Start = 0.2, End = 0.6, Loop = true, Key = "A" });
                // The first save writes the default library and the second overwrites it. The .bak
                // must hold the earlier content, whose Master is the default 85.
                Store.Save(first); first.Master = 42; Store.Save(first);
                Library saved = Store.Decode(File.ReadAllText(Store.PathName));
                Assert(saved.Master == 42 && saved.Decks[0].Cues[0].Title == "Игорь — джингл", "roundtrip");
                Assert(Store.Decode(File.ReadAllText(Store.PathName + ".bak")).Master == 85, "backup");
            });
            Test("Portable relocation", delegate
            {
                // Builds a second root with a Данные\Аудио layout and copies the cue's audio into
                // it, so the relative cue.File must resolve under whichever Root is current.
                string first = Store.Root, second = Path.Combine(root, "Другой диск");
                Directory.CreateDirectory(Path.Combine(second, "Данные", "Аудио"));
                Library library = Store.Decode(File.ReadAllText(Store.PathName));
                Cue cue = library.Decks[0].Cues[0];
                File.Copy(Store.Resolve(cue), Path.Combine(second, "Данные", cue.File));
                Store.Root = second;
                // A duration above 0.39 s shows the 0.2–0.6 s trim applied to the relocated copy.
                // Root is restored in finally so later checks are unaffected.
                try { using (ClipSource source = new ClipSource(Store.Resolve(cue), cue.Start, cue.End, cue.Loop)) Assert(source.Duration > 0.39, "relocation"); }
                finally { Store.Root = first; }
            });
            Test("Reject corrupted library", delegate
            {
                bool rejected = false;
                // A version and an empty deck list alone must be rejected with
                // InvalidDataException.
                try { Store.Decode("{\"Version\":1,\"Decks\":[]}"); } catch (InvalidDataException) { rejected = true; }
                Assert(rejected, "bad library accepted");
            });
            Test("Independent copy of cue", delegate
            {
                // Copy must give a new Id and carry fields such as Start, and changing the copy
                // must leave the original alone.
                Cue original = new Cue { Title = "A", Start = 2 }; Cue copy = Store.Copy(original); copy.Title = "B";
                Assert(original.Id != copy.Id && original.Title == "A" && copy.Start == 2, "copy");
            });
            Test("More than Snap default deck and pad counts", delegate
            {
                Library library = Library.Fresh();
                // Fresh already has 30 decks, so adding 15 gives the 45 that must survive
                // encoding. The first deck gets 225 slots and 225 cues.
                for (int index = 0; index < 15; index++) library.Decks.Add(new Deck());
                library.Decks[0].Slots = 225;
                for (int index = 0; index < 225; index++) library.Decks[0].Cues.Add(new Cue { Title = index.ToString() });
                Library copy = Store.Decode(Store.Encode(library));
                Assert(copy.Decks.Count == 45 && copy.Decks[0].Cues.Count == 225, "count limited");
            });

            // Optional folder of extra audio files beside the report. Each file becomes its own
            // check named after its extension, and none run if the folder is absent.
            string fixtures = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)), "fixtures");
            if (Directory.Exists(fixtures)) foreach (string path in Directory.GetFiles(fixtures))
                Test("Decode " + Path.GetExtension(path), delegate
                {
                    using (ClipSource source = new ClipSource(path, 0, 0, false))
                    {
                        float[] b = new float[4096]; int read, total = 0; double energy = 0;
                        while ((read = source.Read(b, 0, b.Length)) > 0) { total += read; for (int i = 0; i < read; i++) energy += b[i] * b[i]; }
                        // The bounds are loose, at least 40000 samples and energy above 100,
                        // because fixture contents vary.
                        Assert(total > 40000, "too short"); Assert(energy > 100, "silence");
                    }
                });

            Test("Audio device playback, pause, resume and stop", delegate
            {
                Cue cue = new Cue { File = Store.Import(wav), Loop = true };
                // Plays on the real output device at low volume. The sleeps give playback time to
                // advance before states are checked.
                using (Voice voice = new Voice(cue, -1, false, 0))
                {
                    voice.Volume.Volume = 0.05f; voice.Output.Play(); Thread.Sleep(250);
                    Assert(voice.Output.PlaybackState == PlaybackState.Playing && !voice.Ended, "not playing");
                    // Position is sampled once the pause settles and again 150 ms later, and must
                    // not move by 1 ms or more.
                    voice.Output.Pause(); Thread.Sleep(150); double paused = voice.Source.Position; Thread.Sleep(150);
                    Assert(voice.Output.PlaybackState == PlaybackState.Paused, "not paused");
                    Assert(Math.Abs(voice.Source.Position - paused) < 0.001, "pause advanced");
                    voice.Output.Play(); Thread.Sleep(200);
                    Assert(voice.Output.PlaybackState == PlaybackState.Playing, "not resumed");
                    // The fade's stop flag must bring the device to Stopped within 350 ms without
                    // setting Error.
                    voice.Source.Fade(0, 0.1, true); Thread.Sleep(350);
                    Assert(voice.Output.PlaybackState == PlaybackState.Stopped && voice.Error == null, "fade stop failed");
                }
            });

            Test("Enable and disable repeat during playback", delegate
            {
                using (ClipSource source = new ClipSource(wav, 0, 0, false))
                {
                    // Trace: the first read takes 72000 of 96000 samples. With Loop on, the next
                    // 72000 are the last 24000 plus 48000 after wrapping. With Loop off, only the
                    // remaining samples may follow, so the running total stays within one file
                    // length and must be positive.
                    float[] b = new float[72000];
                    Assert(source.Read(b, 0, b.Length) == b.Length, "initial read");
                    source.Loop = true;
                    Assert(source.Read(b, 0, b.Length) == b.Length, "live repeat not applied");
                    source.Loop = false; int total = 0, read;
                    while ((read = source.Read(b, 0, b.Length)) > 0) { total += read; Assert(total <= 96000, "repeat did not turn off"); }
                    Assert(total > 0, "tail lost");
                }
            });

            Test("Independent pause leaves second voice playing", delegate
            {
                Cue one = new Cue { File = Store.Import(wav), Loop = true };
                // The second voice plays an independent copy of the cue, so pausing the first must
                // leave the second Playing and the first's position frozen.
                using (Voice first = new Voice(one, -1, false, 0), second = new Voice(Store.Copy(one), -1, false, 0))
                {
                    first.Volume.Volume = 0; second.Volume.Volume = 0;
                    first.Output.Play(); second.Output.Play(); Thread.Sleep(150);
                    first.Output.Pause(); Thread.Sleep(150); double frozen = first.Source.Position; Thread.Sleep(150);
                    Assert(first.Output.PlaybackState == PlaybackState.Paused && second.Output.PlaybackState == PlaybackState.Playing, "pause leaked to other voice");
                    Assert(Math.Abs(first.Source.Position - frozen) < 0.001, "paused position moved");
                    first.Output.Play(); Assert(first.Output.PlaybackState == PlaybackState.Playing, "resume failed");
                }
            });

            Test("Startup is clean and preserves previous library", delegate
            {
                Library full = Library.Fresh(); full.Selected = 7; full.DarkTheme = true; full.Master = 19; full.Decks[0].Name = "Концерт";
                full.Decks[0].Cues.Add(new Cue { Title = "Трек", File = Store.Import(wav) });
                Store.Save(full); string previous = File.ReadAllText(Store.PathName);
                // A clean session must return defaults and leave the saved library untouched.
                // Exactly one backup named Предыдущий сеанс-*.json must hold the previous text,
                // and its cue paths must resolve relative to the backup's own folder.
                Library clean = Store.StartCleanSession();
                Assert(clean.Selected == 0 && clean.Master == 85 && !clean.DarkTheme && clean.Decks.Count == 30 && clean.Decks.All(d => d.Slots == 25 && d.Cues.Count == 0) && clean.Decks[0].Name == "Панель 1", "previous profile restored");
                Assert(File.ReadAllText(Store.PathName) == previous, "previous library overwritten");
                // Single also fails the check if more than one backup exists at this point.
                string backup = Directory.GetFiles(Store.Data, "Предыдущий сеанс-*.json").Single();
                Assert(File.ReadAllText(backup) == previous, "backup differs");
                Library restored = Store.Decode(File.ReadAllText(backup));
                Assert(File.Exists(Path.Combine(Path.GetDirectoryName(backup), restored.Decks[0].Cues[0].File)), "backup audio unresolved");
                // A second launch after saving the clean library must still be empty.
                Store.Save(clean); Assert(Store.StartCleanSession().Decks.All(d => d.Cues.Count == 0), "second launch not clean");
                // An unreadable saved library must not stop startup from returning the 30 default
                // decks.
                File.WriteAllText(Store.PathName, "damaged"); Assert(Store.StartCleanSession().Decks.Count == 30, "corrupt previous profile blocked startup");
            });
            // Fresh is expected to create 30 decks, the last named Панель 30.
            Test("30 default panels", delegate { Library library = Library.Fresh(); Assert(library.Decks.Count == 30 && library.Decks[29].Name == "Панель 30", "defaults"); });
            Test("Project archive saves settings, pads and relocated audio", delegate
            {
                Library original = Library.Fresh(); original.DarkTheme = true; original.Master = 31;
                original.Decks[2].Name = "Концерт";
                original.Decks[2].Cues.Add(new Cue { File = Store.Import(wav), Title = "Трек", Loop = true, Start = 0.2, End = 0.8, Volume = .4f });
                string path = Path.Combine(root, "Концерт.belnonex"); ProjectFile.Save(path, original, null);

                string current = Store.Root;
                // Opening under an empty root stands in for another computer. The audio must be
                // unpacked from the archive into the new root for Resolve to find it.
                Store.Root = Path.Combine(root, "Чистый компьютер");
                try
                {
                    Library opened = ProjectFile.Open(path);
                    Assert(opened.DarkTheme && opened.Master == 31 && opened.Decks.Count == 30 && opened.Decks[2].Name == "Концерт", "settings lost");
                    Cue copy = opened.Decks[2].Cues[0];
                    Assert(copy.Loop && copy.Title == "Трек" && copy.Volume == 0.4f, "pad lost");
                    // A 0.2–0.8 s trim gives 0.6 s.
                    using (ClipSource source = new ClipSource(Store.Resolve(copy), copy.Start, copy.End, copy.Loop)) Assert(Math.Abs(source.Duration - .6) < .001, "audio missing");
                } finally { Store.Root = current; }

                // Overwriting an existing project must leave a .bak beside it, and the new value
                // must read back.
                original.Master = 47; ProjectFile.Save(path, original, null);
                Assert(File.Exists(path + ".bak"), "backup missing");
                Assert(ProjectFile.Open(path).Master == 47, "overwrite failed");
            });

            Test("Failed project save preserves existing file", delegate
            {
                string path = Path.Combine(root, "safe.belnonex"); Library first = Library.Fresh(); ProjectFile.Save(path, first, null);
                // A cue pointing at a file that does not exist makes the next save fail. The check
                // expects FileNotFoundException and an unchanged file, byte for byte.
                byte[] before = File.ReadAllBytes(path); first.Decks[0].Cues.Add(new Cue { File = "missing.wav" });
                bool failed = false;
                try { ProjectFile.Save(path, first, null); } catch (FileNotFoundException) { failed = true; }
                Assert(failed && before.SequenceEqual(File.ReadAllBytes(path)), "existing project damaged");
            });

            Test("Project deduplicates audio and preserves bytes", delegate
            {
                Library original = Library.Fresh(); string imported = Store.Import(wav);
                original.Decks[0].Cues.Add(new Cue { File = imported, Loop = true });
                original.Decks[1].Cues.Add(new Cue { File = imported });
                // Two cues share one imported file, so the archive must hold a single audio/ entry
                // whose bytes match the generated WAV. Saving must not rewrite the cue paths in
                // the live model.
                string path = Path.Combine(root, "duplicates.belnonex"); ProjectFile.Save(path, original, null);
                using (ZipArchive archive = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry[] audio = archive.Entries.Where(entry => entry.FullName.StartsWith("audio/")).ToArray();
                    Assert(audio.Length == 1, "duplicate audio stored");
                    using (Stream entry = audio[0].Open(), stored = new MemoryStream())
                    { entry.CopyTo(stored); Assert(((MemoryStream)stored).ToArray().SequenceEqual(File.ReadAllBytes(wav)), "audio bytes changed"); }
                }
                Assert(original.Decks[0].Cues[0].File == imported, "live model changed");
            });

            Test("Background save keeps UI responsive and freezes snapshot", delegate
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    // Private members are reached by reflection, so renaming SaveProjectTo or
                    // savingProject breaks this check.
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    MethodInfo start = typeof(MainForm).GetMethod("SaveProjectTo", flags);
                    FieldInfo saving = typeof(MainForm).GetField("savingProject", flags);
                    string large = Path.Combine(root, "large.bin");
                    // A 64 MB file of zeros gives the archive write enough work to still be
                    // running when the handler returns.
                    using (FileStream stream = File.Create(large)) stream.SetLength(64L * 1024 * 1024);
                    form.Model.Decks[0].Cues.Add(new Cue { Title = "Before", File = large });
                    string path = Path.Combine(root, "background.belnonex");

                    int ticks = 0;
                    // A 1 ms WinForms timer counts ticks to prove the message loop keeps running
                    // during the save.
                    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1 })
                    {
                        timer.Tick += delegate { ticks++; };
                        timer.Start();
                        Stopwatch watch = Stopwatch.StartNew();
                        start.Invoke(form, new object[] { path });
                        // The handler must return within 1 s, leaving the archive write to
                        // background work.
                        Assert(watch.ElapsedMilliseconds < 1000, "save blocked UI handler");
                        // This edit comes after the call returns. The archive must still show
                        // Before, proving the data was captured before the background write.
                        form.Model.Decks[0].Cues[0].Title = "After";
                        // Pumps messages until savingProject clears, giving up after 30 s in
                        // total.
                        while ((bool)saving.GetValue(form) && watch.ElapsedMilliseconds < 30000)
                        { Application.DoEvents(); Thread.Sleep(1); }
                        Assert(!(bool)saving.GetValue(form) && File.Exists(path), "background save not finished");
                        Assert(ticks > 0, "UI messages not processed");
                    }

                    using (ZipArchive archive = ZipFile.OpenRead(path))
                    using (StreamReader reader = new StreamReader(archive.GetEntry("project.json").Open()))
                        Assert(Store.Decode(reader.ReadToEnd()).Decks[0].Cues[0].Title == "Before", "snapshot changed during save");
                    form.Hide();
                }
            });
            // These suites share the work folder, the test WAV, the fixtures folder and the same
            // Test and Assert, so their checks are counted here.
            LoopTests.Run(root, wav, fixtures, Test, Assert);
            UpdateTests.Run(root, Test, Assert);
            MainFormTests.Run(root, wav, fixtures, Test, Assert);

            // At this point lines holds only PASS and FAIL entries, so its count minus failures is
            // the number passed.
            lines.Add("RESULT: " + (lines.Count - failures) + " passed, " + failures + " failed");
            File.WriteAllLines(report, lines, Encoding.UTF8);
            // The exit code is 0 when every check passed and 1 otherwise.
            return failures == 0 ? 0 : 1;
        }
    }
}
