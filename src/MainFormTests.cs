using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NAudio.Wave;

namespace BELNONEX {
  public static class MainFormTests {
    const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
    static object Call(MainForm form, string name, params object[] args) { return typeof(MainForm).GetMethod(name, Flags).Invoke(form, args); }
    static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, Flags).GetValue(owner); }
    static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }
    /// <summary>
    /// The form's explorer after it has listed the folder; the listing is async, so the message
    /// loop is pumped meanwhile.
    /// </summary>
    static AudioExplorer Explorer(MainForm form, string folder) {
      var explorer = All(form).OfType<AudioExplorer>().Single();
      typeof(AudioExplorer).GetMethod("Navigate", Flags).Invoke(explorer, new object[] { folder });
      for (int i = 0; i < 250 && Field<string>(explorer, "current") != folder; i++) LoopTests.Wait(20);
      return explorer;
    }
    /// <summary>
    /// The explorer's rows for the test folder: a folder, a text file and an audio file, in the
    /// current palette's Ink, Muted and Accent.
    /// </summary>
    static bool Coloured(List<ListViewItem> rows) { return rows.Count == 3 && rows[0].ForeColor == Look.Ink && rows[1].ForeColor == Look.Muted && rows[2].ForeColor == Look.Accent; }
    static bool Key(MainForm form, Keys key) { return (bool)typeof(MainForm).GetMethod("ProcessCmdKey", Flags).Invoke(form, new object[] { new Message(), key }); }
    /// <summary>
    /// Each test gets a MainForm as the program builds it, with the given titles on panel 1
    /// (null for an empty pad), and the grid rebuilt for them.
    /// </summary>
    static void With(string wav, string[] titles, Action<MainForm, List<Voice>> body) {
      using (var form = new MainForm()) {
        form.Model.Master = 0; form.Model.Alternate = false;
        foreach (var title in titles) form.Model.Decks[0].Cues.Add(title == null ? null : new Cue { Title = title, File = Store.Import(wav), Duration = 1 });
        Call(form, "SyncControls"); Call(form, "BuildGrid");
        try { body(form, Field<List<Voice>>(form, "voices")); } finally { form.StopAll(); }
      }
    }
    public static void Run(string root, string wav, string fixtures, Action<string, Action> test, Action<bool, string> check) {
      string folder = Path.Combine(root, "Проводник"), sound = Path.Combine(folder, "звук.wav");
      Directory.CreateDirectory(Path.Combine(folder, "Я папка")); File.Copy(wav, sound); File.WriteAllText(Path.Combine(folder, "заметка.txt"), "текст");
      test("Search box filters pads by title and keeps their numbers", delegate() {
        With(wav, new[] { "Фанфары", null, "Аплодисменты", "фанфары тихо" }, (form, voices) => {
          var pads = Field<List<Pad>>(form, "pads");
          check(pads.Count == 25, "empty search hides pads");
          Field<TextBox>(form, "search").Text = "ФАН";
          check(pads.Select(p => p.Number).SequenceEqual(new[] { 1, 4 }), "search did not filter: " + string.Join(",", pads.Select(p => p.Number)));
          Field<TextBox>(form, "search").Text = "";
          check(pads.Count == 25, "clearing the search did not restore the pads"); }); });
      test("Pad corners pause its own track and switch its repeat", delegate() {
        With(wav, new[] { "Один", "Два" }, (form, voices) => {
          var pads = Field<List<Pad>>(form, "pads"); var pad = pads[0];
          Action<int, int> click = (x, y) => typeof(Control).GetMethod("OnMouseClick", Flags).Invoke(pad, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
          Call(form, "Trigger", 0); Call(form, "Trigger", 1);
          click(10, pad.Height - 10);
          check(voices.Count == 2 && voices[0].Output.PlaybackState == PlaybackState.Paused && voices[1].Output.PlaybackState == PlaybackState.Playing, "pause corner did not pause only its track");
          click(pad.Width - 10, pad.Height - 10);
          check(form.Model.Decks[0].Cues[0].Loop && voices[0].Source.Loop && !form.Model.Decks[0].Cues[1].Loop, "repeat corner did not switch repeat");
          click(pad.Width / 2, pad.Height / 2);
          check(voices.Count == 1 && voices[0].PadIndex == 1, "a click on the body did not stop the pad"); }); });
      test("Import fills consecutive pads from the target with copies in Данные/Аудио", delegate() {
        string ogg = Directory.GetFiles(fixtures).First();
        With(wav, new string[0], (form, voices) => {
          Call(form, "ImportFiles", new[] { wav, ogg }, 3);
          var cues = form.Model.Decks[0].Cues;
          check(cues.Count == 5 && cues[3].Title == Path.GetFileNameWithoutExtension(wav) && cues[4].Title == Path.GetFileNameWithoutExtension(ogg) && cues[4].Duration > 1, "pads not filled");
          check(cues.Skip(3).All(c => c.File.StartsWith("Аудио") && File.Exists(Path.Combine(Store.Data, c.File))), "audio not copied");
          check(Store.Decode(File.ReadAllText(Store.PathName)).Decks[0].Cues.Count == 5, "import not saved"); }); });
      test("Hotkeys: F1, a cue's own key on its panel, Ctrl+2 and Esc", delegate() {
        With(wav, new[] { "Первый" }, (form, voices) => {
          form.Model.Decks[2].Cues.Add(new Cue { Title = "Свой", File = Store.Import(wav), Key = "Q" });
          check(Key(form, Keys.F1) && voices.Count == 1 && voices[0].PadIndex == 0, "F1 did not start pad 1");
          check(Key(form, Keys.Q) && form.Model.Selected == 2 && voices.Count == 2 && voices[1].Cue.Title == "Свой", "cue key did not start its pad on its panel");
          check(Key(form, Keys.Control | Keys.D2) && form.Model.Selected == 1, "Ctrl+2 did not select panel 2");
          check(Key(form, Keys.Escape) && voices.Count == 0, "Esc did not stop everything"); }); });
      test("Undo restores the library before a change", delegate() {
        With(wav, new[] { "Трек" }, (form, voices) => {
          string before = Store.Encode(form.Model);
          Call(form, "ToggleLoop", 0); check(form.Model.Decks[0].Cues[0].Loop, "repeat not switched");
          check(Key(form, Keys.Control | Keys.Z) && Store.Encode(form.Model) == before, "undo did not restore the library"); }); });
      test("Performance mode locks editing and logs launches", delegate() {
        With(wav, new[] { "Выход \"артиста\"" }, (form, voices) => {
          Field<Toggle>(form, "live").Checked = true;
          Call(form, "ToggleLoop", 0); Call(form, "Undo"); check(Field<Stack<string>>(form, "undo").Count == 1, "undo ran in performance mode");
          Call(form, "Trigger", 0);
          string log = Directory.GetFiles(Path.Combine(Store.Data, "Выступления"), "*.csv").Select(File.ReadAllText).FirstOrDefault(t => t.Contains("\"Выход \"\"артиста\"\"\""));
          check(log != null, "launch not logged");
          Field<Toggle>(form, "live").Checked = false; }); });
      test("Autosave writes the library once changes are quiet for a second", delegate() {
        With(wav, new string[0], (form, voices) => {
          Call(form, "SaveNow"); form.Model.Decks[0].Name = "Автосохранение"; Call(form, "Mark"); Call(form, "Tick");
          check(!File.ReadAllText(Store.PathName).Contains("Автосохранение"), "saved before the quiet second");
          typeof(MainForm).GetField("lastChange", Flags).SetValue(form, DateTime.Now.AddSeconds(-1.5)); Call(form, "Tick");
          check(File.ReadAllText(Store.PathName).Contains("Автосохранение"), "autosave did not write the change"); }); });
      test("Explorer lists folders first, colours audio and imports the selected file", delegate() {
        With(wav, new string[0], (form, voices) => {
          var explorer = Explorer(form, folder); var rows = Field<ListView>(explorer, "files").Items.Cast<ListViewItem>().ToList();
          check(rows.Select(r => r.Text).SequenceEqual(new[] { "Я папка", "заметка.txt", "звук.wav" }) && Coloured(rows), "listing wrong: " + string.Join(",", rows.Select(r => r.Text)));
          string[] asked = null; explorer.ImportRequested += files => asked = files; form.Show(); rows[2].Selected = true;
          typeof(Control).GetMethod("OnClick", Flags).Invoke(All(explorer).OfType<ActionButton>().First(b => b.Text == "Добавить"), new object[] { EventArgs.Empty });
          check(asked != null && asked.SequenceEqual(new[] { sound }), "Добавить did not ask to import the selected file");
          check(form.Model.Decks[0].Cues.Any(c => c != null && c.Title == "звук"), "the form did not import it"); }); });
      test("Dark theme recolours the form and the explorer's rows", delegate() {
        With(wav, new string[0], (form, voices) => {
          var rows = Field<ListView>(Explorer(form, folder), "files").Items.Cast<ListViewItem>().ToList(); var theme = Field<Toggle>(form, "themeSwitch");
          theme.Checked = true;
          check(form.Model.DarkTheme && Look.IsDark && form.BackColor == Look.Background && Coloured(rows), "dark theme not applied");
          theme.Checked = false;
          check(!form.Model.DarkTheme && form.BackColor == Look.Background && Coloured(rows), "light theme not restored"); }); });
      test("Pad menu copies a pad, pastes the copy and clears it", delegate() {
        With(wav, new[] { "Оригинал", null }, (form, voices) => {
          Action<int, string> menu = (pad, item) => Field<List<Pad>>(form, "pads")[pad].ContextMenuStrip.Items.Cast<ToolStripItem>().First(x => x.Text == item).PerformClick();
          var cues = form.Model.Decks[0].Cues;
          var old = Field<List<Pad>>(form, "pads")[1]; var oldMenu = old.ContextMenuStrip;
          menu(0, "Копировать кнопку"); menu(1, "Вставить копию");
          check(oldMenu.IsDisposed && Field<ToolTip>(form, "tip").GetToolTip(old) == "", "rebuilt grid kept the old pad's menu or tooltip");
          check(cues[1] != null && cues[1].Id != cues[0].Id && Store.Json.Serialize(cues[1]).Replace(cues[1].Id, cues[0].Id) == Store.Json.Serialize(cues[0]), "pasted copy differs");
          menu(1, "Очистить кнопку"); check(cues[1] == null && cues[0] != null, "pad not cleared"); }); });
      test("A pad whose audio copy is gone is marked missing", delegate() {
        string lost = Path.Combine(root, "Пропавший.wav"); File.WriteAllText(lost, "потерянный звук");
        With(wav, new[] { "Есть" }, (form, voices) => {
          var cue = new Cue { Title = "Нет", File = Store.Import(lost) }; form.Model.Decks[0].Cues.Add(cue); File.Delete(Store.Resolve(cue));
          Call(form, "BuildGrid"); var pads = Field<List<Pad>>(form, "pads");
          check(pads[1].Missing && pads.Count(p => p.Missing) == 1, "missing audio not marked"); }); });
      test("Sound properties give the edited cue and leave the original as it was", delegate() {
        var cue = new Cue { Title = "Исходный", File = Store.Import(wav), Duration = 1 }; string before = Store.Json.Serialize(cue);
        using (var dialog = new CueDialog(cue, () => -1)) {
          Field<TextBox>(dialog, "title").Text = " Новый "; Field<NumericUpDown>(dialog, "start").Value = .2M; Field<NumericUpDown>(dialog, "end").Value = .6M;
          Field<NumericUpDown>(dialog, "vol").Value = 40; Field<CheckBox>(dialog, "loop").Checked = true;
          dialog.DialogResult = DialogResult.OK; typeof(Form).GetMethod("OnFormClosing", Flags).Invoke(dialog, new object[] { new FormClosingEventArgs(CloseReason.UserClosing, false) });
          var r = dialog.Result;
          check(r != null && r.Id == cue.Id && r.Title == "Новый" && r.Start == .2 && r.End == .6 && Math.Abs(r.Volume - .4f) < 1e-6 && r.Loop, "edits not in Result");
          check(Store.Json.Serialize(cue) == before, "original cue changed"); } });
    }
  }
}
