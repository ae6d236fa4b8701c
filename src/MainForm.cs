/*
 * Runs the main window of a sound-pad player. It draws one pad per slot of the selected deck in a
 * Library model and starts or stops NAudio-backed Voice objects when a pad, hotkey or menu item is
 * triggered. Toolbar toggles and menus write straight into the model. Edits follow one order:
 * CanEdit, Snapshot for undo, change the model, Mark, then BuildGrid or FillTabs to redraw. A 50
 * ms timer drives Tick, which ends or loops finished voices, may auto-advance to the next filled
 * slot, refreshes countdowns and autosaves about a second after the last change. Project saves run
 * in the background on a decoded copy, and update checks run hourly and can close the form to
 * install.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

namespace BELNONEX
{
    /// <summary>
    /// Owns every pad, voice and timer. All of its state is touched only on the UI thread, except
    /// the snapshot handed to the background project save.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Undo and OpenLibrary replace this object wholesale, so handlers and Current always read
        /// it through this field rather than keeping their own reference.
        /// </summary>
        public Library Model;
        /// <summary>
        /// Voices that are playing, paused or fading, matched to pads by Cue.Id. Trigger stops an
        /// existing voice for a cue instead of adding a second one.
        /// </summary>
        readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Encoded copies of the whole model, newest on top. Snapshot trims the stack to 40
        /// entries.
        /// </summary>
        readonly Stack<string> undo = new Stack<string>();
        readonly DeckTabs tabs = new DeckTabs();
        readonly Panel gridHost = new Panel();
        /// <summary>
        /// Rebuilt on every BuildGrid. While a search is active only matching pads exist, so a
        /// position in this list is not a slot index; each pad's handlers capture their own slot
        /// index instead.
        /// </summary>
        readonly List<Pad> pads = new List<Pad>();
        readonly FlowLayoutPanel now = new FlowLayoutPanel();
        readonly Label status = new Label();
        readonly Label clock = new Label();
        readonly Label brand = new Label();
        readonly TrackBar master = new TrackBar();
        /// <summary>
        /// AddToggleMenu mirrors each toggle as a checked menu item. duck scales every voice's
        /// volume by 0.25, and live blocks edits and starts a logging session.
        /// </summary>
        readonly Toggle alternate = new Toggle(), fadeIn = new Toggle(), fadeOut = new Toggle(), live = new Toggle(), duck = new Toggle();
        readonly NumericUpDown fade = new NumericUpDown();
        readonly ActionButton pause = new ActionButton();
        readonly TextBox search = new SearchBox();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Holds a Store.Copy of the copied cue, and each paste inserts another copy, so the same
        /// clipboard can be pasted many times.
        /// </summary>
        Cue clipboard;
        /// <summary>
        /// rebuilding hides tab-change events while FillTabs resets the tabs. loading stops Mark
        /// while SyncControls pushes model values into controls. dirty tells Tick that an autosave
        /// is due.
        /// </summary>
        bool rebuilding, paused, loading, dirty;
        /// <summary>
        /// session is MinValue when no performance is running; otherwise it holds the start time
        /// that names the log file and feeds the elapsed clock.
        /// </summary>
        DateTime lastChange = DateTime.Now, session = DateTime.MinValue;
        int selectedPad;
        /// <summary>
        /// Remembers the last save error text so that repeated autosave failures with the same
        /// message show a dialog only once.
        /// </summary>
        string lastError = "";
        /// <summary>
        /// The true argument makes this encoding write a UTF-8 byte order mark; it is used for the
        /// performance log and the exported library JSON.
        /// </summary>
        static readonly System.Text.Encoding EncodingUtf8 = new System.Text.UTF8Encoding(true);
        readonly Label remainingDisplay = new Label();
        ToolStripMenuItem autoAdvanceItem;
        /// <summary>
        /// Set for the whole duration of a background project save; it blocks a second save,
        /// opening a library, closing the form and installing an update.
        /// </summary>
        bool savingProject;
        string projectPath = "";
        Toggle themeSwitch;
        SplitContainer workspaceSplit;
        Color bg = Look.Background, panel = Look.Surface;
        /// <summary>
        /// Re-entry guard: switching AutoScroll inside LayoutPads can resize gridHost and raise
        /// Resize, which would call LayoutPads again.
        /// </summary>
        bool layingOutPads;
        ActionButton updateNotice;
        UpdateService updates;
        System.Windows.Forms.Timer updateTimer;
        DjrusRelease availableRelease;
        /// <summary>
        /// checkingUpdates stops overlapping checks, updating marks the release dialog as open, and
        /// installingUpdate lets the form close without the exit prompt once an install is staged.
        /// </summary>
        bool checkingUpdates, updating, installingUpdate;
        ToolStripMenuItem updateItem;
        /// <summary>
        /// Formats seconds as minutes and seconds, clamping negatives to zero and dropping
        /// fractions; minutes are not capped, so 3725 gives "62:05".
        /// </summary>
        public static string TimeText(double t){ t=Math.Max(0,t);int m=(int)t/60;return m.ToString("00")+":"+((int)t%60).ToString("00"); }
        public MainForm()
        {
            Text="DjRUS — портативный плеер";Size=new Size(1440,980);MinimumSize=new Size(1140,760);StartPosition=FormStartPosition.CenterScreen;
            BackColor=bg;ForeColor=Color.FromArgb(36,44,54);Font=new Font("Segoe UI",10f);KeyPreview=true;AutoScaleMode=AutoScaleMode.Dpi;
            // Creates the data folder and opens a probe file for writing, so an unwritable
            // location fails at startup with a clear message instead of at the first save.
            try{Directory.CreateDirectory(Store.Data);using(File.Open(Path.Combine(Store.Data,".write-check"),FileMode.OpenOrCreate,FileAccess.Write)){}}
            catch(Exception ex){throw new IOException("Поместите папку программы в доступное для записи место, например на флешку или Рабочий стол.",ex);}
            // A library whose DefaultsRevision is below 1 is padded to 30 decks and saved at once;
            // a model with 2 decks gains decks named 3 to 30. Setting the revision to 1 keeps
            // decks the user later deletes from coming back.
            Model=LoadInitial();if(Model.DefaultsRevision<1){while(Model.Decks.Count<30)Model.Decks.Add(new Deck{Name="Панель "+(Model.Decks.Count+1)});Model.DefaultsRevision=1;Store.Save(Model);}
            // The theme is chosen before BuildUI so that new controls and Look.Apply pick up the
            // right colours.
            Look.SetTheme(Model.DarkTheme);bg=Look.Background;panel=Look.Surface;
            // BuildUI must create the controls first; FillTabs then fills the tabs and builds the
            // grid for Model.Selected.
            BuildUI();Look.Apply(this);FillTabs();RefreshNow();Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // A 50 ms interval gives about 20 Tick calls a second for countdowns, blinking and
            // auto-advance. Update checks start only after the window is shown and never in test
            // mode.
            timer.Interval=50;timer.Tick+=(s,e)=>Tick();timer.Start();Shown+=(s,e)=>{if(!Program.IsTest)StartUpdates();};
            // Closing is refused while a project save runs, asks for confirmation unless an update
            // install is staged, and is cancelled if the final save fails; voices and the timer
            // are stopped only after a successful save.
            FormClosing+=(s,e)=>{if(savingProject){e.Cancel=true;MessageBox.Show(this,"Дождитесь окончания сохранения проекта.","Сохранение",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}if(!installingUpdate&&MessageBox.Show(this,"Закрыть программу?","Подтверждение выхода",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){e.Cancel=true;return;}if(!SaveNow()){e.Cancel=true;return;}StopAll();timer.Stop();};
            // File drops on the form are accepted only outside performance mode, and they go into
            // the first empty slots of the current deck.
            DragEnter+=(s,e)=>{if(!live.Checked&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
            DragDrop+=(s,e)=>ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop),-1);AllowDrop=true;
        }
        /// <summary>
        /// After an update restart the library is reloaded from the store file and the project path
        /// is restored; otherwise the store starts a fresh session.
        /// </summary>
        Library LoadInitial()
        {
            if(Program.ResumeUpdate){projectPath=Program.ResumeProject;return Store.Decode(File.ReadAllText(Store.PathName));}
            return Store.StartCleanSession();
        }

        /// <summary>
        /// The accent colour tags a button as primary. Fills brighter than 0.65 get dark ink and an
        /// outline, darker fills get white ink. Clicks go through Run, so a failing action shows a
        /// warning instead of escaping.
        /// </summary>
        ActionButton Btn(string text,int w,Color color,Action action){var b=new ActionButton{Tag=color==Look.Accent?"primary":null,Text=text,Width=w,Height=42,Fill=color,Ink=color.GetBrightness()>0.65?Look.Ink:Color.White,Stroke=color.GetBrightness()>0.65?Look.Line:Color.Empty,Margin=new Padding(4)};b.Click+=(sender,e)=>Run(action);return b;}
        /// <summary>
        /// Menu actions also run through Run, so an exception becomes a warning box.
        /// </summary>
        ToolStripMenuItem Item(string title,Action action){var i=new ToolStripMenuItem(title);i.Click+=(s,e)=>Run(action);return i;}

        /// <summary>
        /// Builds a vertical split: the left side holds a four-row table (tabs 64 px, transport bar
        /// 68 px, pad grid filling the rest, bottom bar 34 px) and the right side holds the audio
        /// explorer. All settings menus hang off the single ☰ button in the bottom bar.
        /// </summary>
        void BuildUI()
        {
            var menu=new MenuStrip{BackColor=bg,ForeColor=Look.Muted,Font=new Font("Segoe UI",10f),Padding=new Padding(0,2,4,2),Dock=DockStyle.Left,AutoSize=false,Width=54};
            var file=new ToolStripMenuItem("Файл");file.DropDownItems.Add(Item("Добавить аудиофайлы…",()=>BrowseImport(-1)));file.DropDownItems.Add(Item("Открыть…",OpenLibrary));file.DropDownItems.Add(Item("Сохранить   Ctrl+S",SaveProject));file.DropDownItems.Add(Item("Сохранить как…   Ctrl+Shift+S",SaveProjectAs));file.DropDownItems.Add(Item("Собрать переносимую копию…",ExportPortable));file.DropDownItems.Add(new ToolStripSeparator());file.DropDownItems.Add(Item("Выход",Close));
            var menuButton=new ToolStripMenuItem("☰"){AccessibleName="Меню",ToolTipText="Меню",AutoSize=false,Width=44,Height=30,DropDownDirection=ToolStripDropDownDirection.AboveRight};menu.ShowItemToolTips=true;
            menuButton.DropDownItems.Add(Item("Отменить изменение   Ctrl+Z",Undo));menuButton.DropDownItems.Add(Item("Новая панель",AddDeck));menuButton.DropDownItems.Add(Item("Настроить текущую панель…",DeckSettings));menuButton.DropDownItems.Add(Item("Удалить текущую панель…",DeleteDeck));menuButton.DropDownItems.Add(Item("Проверить аудиофайлы",CheckFiles));
            var help=new ToolStripMenuItem("Помощь");help.DropDownItems.Add(Item("Как пользоваться",Help));menu.Items.Add(menuButton);MainMenuStrip=menu;
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(12,0,8,5)};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));root.RowStyles.Add(new RowStyle(SizeType.Absolute,68));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
            // Each setting control writes its value into the model and calls Mark, so autosave
            // picks up the change; during SyncControls, Mark does nothing.
            master.Minimum=0;master.Maximum=100;master.Value=Model.Master;master.ValueChanged+=(s,e)=>{Model.Master=master.Value;Mark();};
            alternate.Checked=Model.Alternate;alternate.CheckedChanged+=(s,e)=>{Model.Alternate=alternate.Checked;Mark();};
            fadeIn.Checked=Model.FadeIn;fadeIn.CheckedChanged+=(s,e)=>{Model.FadeIn=fadeIn.Checked;Mark();};
            fadeOut.Checked=Model.FadeOut;fadeOut.CheckedChanged+=(s,e)=>{Model.FadeOut=fadeOut.Checked;Mark();};
            // The fade time is kept between 0.1 and 60 seconds in steps of 0.1; it is the length
            // used for fade-in, fade-out and fade-all.
            fade.DecimalPlaces=1;fade.Minimum=.1M;fade.Maximum=60;fade.Increment=.1M;fade.Value=(decimal)Model.FadeSeconds;fade.ValueChanged+=(s,e)=>{Model.FadeSeconds=(double)fade.Value;Mark();};
            // Turning performance mode on starts a session clock and log; turning it off clears
            // it. The mode is not stored in the model, so Mark is not called.
            live.CheckedChanged+=(s,e)=>{session=live.Checked?DateTime.Now:DateTime.MinValue;SetStatus(live.Checked?"Выступление: редактирование заблокировано.":"Редактирование включено.");};
            // Ignored while FillTabs resets the tabs; a real tab change stores the selection and
            // rebuilds the grid for the new deck.
            tabs.Dock=DockStyle.Fill;tabs.Margin=new Padding(0,5,0,0);tabs.SelectedIndexChanged+=(s,e)=>{if(!rebuilding&&tabs.SelectedIndex>=0){Model.Selected=tabs.SelectedIndex;selectedPad=0;Mark();BuildGrid();}};
            tabs.RenameRequested+=(s,e)=>RenameDeck();
            root.Controls.Add(tabs,0,0);
            var bar=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty,Padding=new Padding(0,3,0,6)};bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,175));
            // Large countdown for the voice Tick picks as the focus; it shows 00:00 when nothing
            // plays.
            remainingDisplay.Text="00:00";remainingDisplay.Font=new Font("Segoe UI",28f,FontStyle.Bold);remainingDisplay.TextAlign=ContentAlignment.MiddleCenter;remainingDisplay.Dock=DockStyle.Fill;remainingDisplay.BackColor=Look.Surface;remainingDisplay.AccessibleName="Оставшееся время";bar.Controls.Add(remainingDisplay,0,0);
            var stop=Btn("СТОП",150,Color.FromArgb(185,43,52),StopAll);stop.Tag="custom-color";stop.Ink=Color.White;stop.Font=new Font("Segoe UI",16f,FontStyle.Bold);stop.Dock=DockStyle.Fill;bar.Controls.Add(stop,1,0);
            pause.Text="ПАУЗА";pause.Tag="custom-color";pause.Fill=Color.FromArgb(197,132,25);pause.Ink=Color.White;pause.Font=new Font("Segoe UI",16f,FontStyle.Bold);pause.Dock=DockStyle.Fill;pause.Click+=(s,e)=>PauseAll();bar.Controls.Add(pause,2,0);
            root.Controls.Add(bar,0,1);
            // Every resize of the grid host lays the pads out again to fill the new size.
            gridHost.Dock=DockStyle.Fill;gridHost.Margin=new Padding(0,7,0,4);gridHost.AutoScroll=true;gridHost.BackColor=bg;gridHost.Resize+=(s,e)=>LayoutPads();root.Controls.Add(gridHost,0,2);
            var bottom=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
            status.Dock=DockStyle.Fill;status.Font=new Font("Segoe UI",9.5f);status.ForeColor=Look.Muted;status.TextAlign=ContentAlignment.MiddleLeft;status.AutoEllipsis=true;bottom.Controls.Add(status);
            // Every keystroke in the search box rebuilds the grid with the new filter.
            search.Dock=DockStyle.Left;search.Width=220;search.TextChanged+=(s,e)=>BuildGrid();tip.SetToolTip(search,"Поиск по названию");bottom.Controls.Add(search);
            clock.Dock=DockStyle.Right;clock.Width=150;clock.Font=new Font("Segoe UI",8.5f);clock.TextAlign=ContentAlignment.MiddleRight;bottom.Controls.Add(clock);
            updateNotice=Btn("Обновления",185,Look.Surface,()=>CheckUpdates(true));updateNotice.Dock=DockStyle.Right;updateNotice.Width=185;updateNotice.Font=new Font("Segoe UI",9f);bottom.Controls.Add(updateNotice);
            // Switching theme restyles the whole form right away and is stored in the model.
            var theme=new Toggle{Text="Тёмная тема",AccessibleName="Тёмная тема",Checked=Model.DarkTheme,Dock=DockStyle.Left,Width=160};themeSwitch=theme;theme.CheckedChanged+=(s,e)=>{Model.DarkTheme=theme.Checked;Look.SetTheme(Model.DarkTheme);bg=Look.Background;panel=Look.Surface;Look.Apply(this);Mark();};
            bottom.Controls.Add(theme);
            bottom.Controls.Add(menu);root.Controls.Add(bottom,0,3);
            // The size is set before SplitterDistance so that 1040 fits the minimum panel sizes;
            // the real position is applied once the form is shown.
            var split=new SplitContainer{Dock=DockStyle.Fill,SplitterWidth=7,BackColor=Look.Line,Size=new Size(1400,800),SplitterDistance=1040,Panel1MinSize=650,Panel2MinSize=240};
            workspaceSplit=split;split.SplitterDistance=1040;
            split.Panel1.BackColor=bg;split.Panel2.BackColor=bg;split.Panel1.Controls.Add(root);
            var explorer=new AudioExplorer{Dock=DockStyle.Fill};explorer.ImportRequested+=files=>Run(()=>ImportFiles(files,-1));split.Panel2.Controls.Add(explorer);Controls.Add(split);
            // The saved ratio is clamped to 0.45–0.82 of the width; at width 1400 a stored 0.9
            // becomes 0.82, giving a splitter at 1148.
            Shown+=(s,e)=>split.SplitterDistance=(int)(split.ClientSize.Width*Math.Max(.45,Math.Min(.82,Model.WorkspaceRatio)));
            // Stores the splitter as a share of the width; Math.Max(1, …) avoids dividing by zero
            // while the control has no width.
            split.SplitterMoved+=(s,e)=>{Model.WorkspaceRatio=(double)split.SplitterDistance/Math.Max(1,split.ClientSize.Width);Mark();};
            menuButton.DropDownItems.Add(Item("Добавить звуки…",()=>BrowseImport(-1)));
            // Adds 25 empty slots to the current deck, with undo, and refuses in performance mode.
            menuButton.DropDownItems.Add(Item("+ 25 кнопок",()=>{if(!CanEdit())return;Snapshot();Current.Slots+=25;Mark();BuildGrid();}));
            menuButton.DropDownItems.Add(Item("Очистить текущую панель…",ClearDeck));
            menuButton.DropDownItems.Add(Item("Размер шрифтов…",FontSettings));
            autoAdvanceItem=new ToolStripMenuItem("Автопереход"){CheckOnClick=true,Checked=Model.AutoAdvance};autoAdvanceItem.CheckedChanged+=(s,e)=>{Model.AutoAdvance=autoAdvanceItem.Checked;Mark();};menuButton.DropDownItems.Add(autoAdvanceItem);
            // Inserting at 0 and 1 puts the File submenu and a separator above every item added
            // earlier.
            menuButton.DropDownItems.Insert(0,file);menuButton.DropDownItems.Insert(1,new ToolStripSeparator());
            menuButton.DropDownItems.Add(new ToolStripSeparator());
            menuButton.DropDownItems.Add(Item("Параметры воспроизведения…",PlaybackSettings));
            menuButton.DropDownItems.Add(Item("Остановить всё   Esc",StopAll));
            menuButton.DropDownItems.Add(Item("Пауза / продолжить всё   Пробел",PauseAll));
            menuButton.DropDownItems.Add(Item("Плавно остановить всё",()=>FadeAll((double)fade.Value)));
            // Each of these menu items stays in sync with its toggle in both directions.
            AddToggleMenu(menuButton,"Чередовать звуки",alternate);AddToggleMenu(menuButton,"Плавный вход",fadeIn);AddToggleMenu(menuButton,"Плавный выход",fadeOut);AddToggleMenu(menuButton,"Приглушить для речи   D",duck);AddToggleMenu(menuButton,"Выступление (защита от редактирования)",live);
            menuButton.DropDownItems.Add(new ToolStripSeparator());
            menuButton.DropDownItems.Add(Item("Звуковое устройство…",OutputSettings));
            menuButton.DropDownItems.Add(help);menuButton.DropDownItems.Add(new ToolStripSeparator());
            updateItem=Item("Проверить обновления",()=>CheckUpdates(true));menuButton.DropDownItems.Add(updateItem);
            menuButton.DropDownItems.Add(Item("О программе",()=>{using(var dialog=new AboutForm())dialog.ShowDialog(this);}));
            SetStatus("Пробел — пауза   ·   Esc — стоп   ·   Правая кнопка — свойства звука");
        }
        /// <summary>
        /// Model.Selected must be a valid deck index; DeleteDeck and tab changes keep it in range.
        /// </summary>
        Deck Current{get{return Model.Decks[Model.Selected];}}
        /// <summary>
        /// rebuilding stops SetTabs from firing the tab handler's Mark and BuildGrid; the grid is
        /// rebuilt once, explicitly, afterwards.
        /// </summary>
        void FillTabs(){rebuilding=true;tabs.SetTabs(Model.Decks.Select(d=>d.Name),Model.Selected);rebuilding=false;BuildGrid();}
        /// <summary>
        /// Throws away all pads, with their tooltips and context menus, and creates a new pad for
        /// each slot. With a search query, empty slots and cues whose title does not contain the
        /// query (ignoring case) are skipped, but each pad keeps its 1-based slot number.
        /// </summary>
        void BuildGrid()
        {
            gridHost.SuspendLayout();foreach(var old in pads){tip.SetToolTip(old,null);old.ContextMenuStrip.Dispose();old.Dispose();}pads.Clear();gridHost.Controls.Clear();
            string query=search.Text.Trim();
            // Covers both empty slots and cues stored past Slots; 25 slots with 30 stored cue
            // entries give 30 pads.
            int visibleCount=Math.Max(Current.Slots,Current.Cues.Count);
            for(int i=0;i<visibleCount;i++)
            {
                var cue=i<Current.Cues.Count?Current.Cues[i]:null;
                if(query.Length>0&&(cue==null||cue.Title.IndexOf(query,StringComparison.CurrentCultureIgnoreCase)<0))continue;
                int index=i;
                // The Missing flag checks the cue's resolved file on disk each time the grid is
                // rebuilt.
                var p=new Pad{TimerFontSize=Model.TimerFontSize,TitleFontSize=Model.TitleFontSize,Cue=cue,Number=i+1,Hotkey=cue==null?"":cue.Key,Missing=cue!=null&&!File.Exists(Store.Resolve(cue)),AccessibleName=cue==null?"Пустая кнопка "+(i+1):cue.Title};
                p.MouseDown+=(s,e)=>{selectedPad=index;p.Focus();};
                // Ctrl+left-click opens properties. Otherwise Corner picks the action: negative
                // pauses this cue, positive toggles its loop, and zero triggers it. Other mouse
                // buttons are left to the context menu.
                p.MouseClick+=(s,e)=>{if(e.Button!=MouseButtons.Left)return;if((ModifierKeys&Keys.Control)!=0)EditCue(index);else{int corner=p.Corner(e.Location);if(corner<0)PauseCue(index);else if(corner>0)ToggleLoop(index);else Trigger(index);}};
                p.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){Trigger(index);e.Handled=true;}};p.ContextMenuStrip=PadMenu(index);
                p.AllowDrop=true;p.DragEnter+=(s,e)=>{if(!live.Checked&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
                // Files dropped on a pad are written from that slot onward, one slot per file.
                p.DragDrop+=(s,e)=>ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop),index);
                tip.SetToolTip(p,cue==null?"Нажмите, чтобы добавить аудиофайл":cue.Title+"\n"+cue.Note+"\nПравая кнопка — свойства. Повторный щелчок — остановить.");
                pads.Add(p);gridHost.Controls.Add(p);
            }
            LayoutPads();gridHost.ResumeLayout();
        }
        /// <summary>
        /// Places pads in Current.Columns columns. Up to 25 pads share the host height. Beyond
        /// that, the row height is the one that fits 25 pads and the host scrolls; 40 pads in 5
        /// columns give 8 rows, each a fifth of the height.
        /// </summary>
        void LayoutPads()
        {
            if(layingOutPads||pads.Count==0)return;layingOutPads=true;gridHost.SuspendLayout();
            try{
            int c=Math.Max(1,Current.Columns),vertical=(pads.Count+c-1)/c;bool needsVertical=pads.Count>25;
            // AutoScrollPosition reads as negative offsets, which is why the restore below uses
            // -Y.
            Point scrollPosition=gridHost.AutoScrollPosition;
            // Scrolling is reset and switched off before placing, so bounds are in unscrolled
            // coordinates and no scrollbar appears halfway through the layout.
            gridHost.AutoScrollMinSize=Size.Empty;gridHost.AutoScrollPosition=Point.Empty;gridHost.AutoScroll=false;
            // Space for the vertical scrollbar is reserved up front when scrolling will be needed.
            int contentWidth=Math.Max(1,gridHost.ClientSize.Width-(needsVertical?SystemInformation.VerticalScrollBarWidth:0)),contentHeight=Math.Max(1,gridHost.ClientSize.Height);
            int fixedRows=needsVertical?Math.Max(1,(25+c-1)/c):vertical,h=Math.Max(1,contentHeight/fixedRows);
            // Column edges come from integer division, so widths differ by at most a pixel and the
            // last column ends at the right edge; with width 1000 and 3 columns the edges are 0,
            // 333, 666 and 1000. 9 px and 8 px are left as gaps.
            for(int i=0;i<pads.Count;i++){int x=(i%c)*contentWidth/c,x2=((i%c)+1)*contentWidth/c,y=(i/c)*h;pads[i].Bounds=new Rectangle(x,y,Math.Max(1,x2-x-9),Math.Max(1,h-8));}
            // Scrolling is turned back on with the full content height, and the earlier scroll
            // offset is restored.
            if(needsVertical){gridHost.AutoScroll=true;gridHost.AutoScrollMinSize=new Size(0,vertical*h);gridHost.AutoScrollPosition=new Point(0,Math.Max(0,-scrollPosition.Y));}
            }finally{gridHost.ResumeLayout();layingOutPads=false;}
        }
        /// <summary>
        /// Builds a menu for one slot index. The cue is looked up again when the menu is used,
        /// since the slot's contents can change after the menu is built.
        /// </summary>
        ContextMenuStrip PadMenu(int i)
        {
            var m=new ContextMenuStrip();
            ToolStripMenuItem loop=new ToolStripMenuItem("Зациклить");loop.Click+=delegate{Run(()=>ToggleLoop(i));};m.Items.Add(loop);
            // Refreshes the loop check mark on each opening and disables it for an empty slot.
            m.Opening+=(s,e)=>{var c=Get(i);loop.Enabled=c!=null;loop.Checked=c!=null&&c.Loop;};
            m.Items.Add("Свойства звука…",null,delegate{Run(()=>EditCue(i));});m.Items.Add("Заменить аудиофайл…",null,delegate{Run(()=>BrowseImport(i));});
            m.Items.Add("Копировать кнопку",null,(s,e)=>{var c=Get(i);if(c!=null)clipboard=Store.Copy(c);});
            // Pasting checks performance mode, takes a snapshot and inserts a new copy, so the
            // clipboard stays reusable.
            m.Items.Add("Вставить копию",null,delegate{Run(()=>{if(!CanEdit()||clipboard==null)return;Snapshot();SetCue(i,Store.Copy(clipboard));Mark();BuildGrid();});});
            m.Items.Add("Переместить на другую панель…",null,delegate{Run(()=>MoveCue(i));});
            // Voices of the removed cue are stopped first, so no sound is left playing without a
            // pad.
            m.Items.Add("Очистить кнопку",null,delegate{Run(()=>{if(!CanEdit()||Get(i)==null)return;Snapshot();StopCue(Get(i));SetCue(i,null);Mark();BuildGrid();});});
            Look.Apply(m);return m;
        }
        /// <summary>
        /// Returns null both for empty slots and for indexes outside the cue list.
        /// </summary>
        Cue Get(int i){return i<0||i>=Current.Cues.Count?null:Current.Cues[i];}
        /// <summary>
        /// Pads the list with nulls up to the index and grows Slots so the slot stays visible; with
        /// 3 cues and i = 5, three nulls are added, index 5 is set and Slots becomes at least 6.
        /// </summary>
        void SetCue(int i,Cue c){while(Current.Cues.Count<=i)Current.Cues.Add(null);Current.Cues[i]=c;Current.Slots=Math.Max(Current.Slots,i+1);}
        bool CanEdit()
        {
            // Performance mode blocks every edit and explains why in the status bar.
            if(!live.Checked)return true;
            SetStatus("Выключите «Выступление», чтобы изменить библиотеку.");return false;
        }
        void Snapshot()
        {
            // Called before each change, so Undo returns to the state just before that edit.
            undo.Push(Store.Encode(Model));
            // Take(40) reads from the newest entry; reversing and pushing back rebuilds the stack
            // in its old order without the oldest entry.
            if(undo.Count>40){var keep=undo.Take(40).Reverse().ToArray();undo.Clear();foreach(var item in keep)undo.Push(item);}
        }
        void Undo()
        {
            if(!CanEdit()||undo.Count==0)return;
            // Voices refer to cue objects of the model being replaced, so playback is stopped
            // first. The undo itself is not snapshotted, so it cannot be redone.
            StopAll();Model=Store.Decode(undo.Pop());SyncControls();FillTabs();Mark();SetStatus("Изменение отменено.");
        }
        /// <summary>
        /// lastChange is what Tick uses to wait one second before autosaving.
        /// </summary>
        void Mark(){if(loading)return;dirty=true;lastChange=DateTime.Now;}
        /// <summary>
        /// Returns false on failure so callers such as closing and export can stop. The error stays
        /// in the status bar, and a dialog appears only when the message is new.
        /// </summary>
        bool SaveNow(){try{Store.Save(Model);dirty=false;lastError="";return true;}
        catch(Exception ex){SetStatus("Не удалось сохранить: "+ex.Message);if(lastError!=ex.Message){lastError=ex.Message;MessageBox.Show(this,"Не удалось сохранить библиотеку.\n"+ex.Message,"Ошибка сохранения",MessageBoxButtons.OK,MessageBoxIcon.Error);}return false;}}
        /// <summary>
        /// Pushes model settings into the controls after the model is replaced; loading stops their
        /// change handlers from marking the model dirty.
        /// </summary>
        void SyncControls()
        {
            loading=true;
            if(autoAdvanceItem!=null)autoAdvanceItem.Checked=Model.AutoAdvance;
            master.Value=Model.Master;alternate.Checked=Model.Alternate;fadeIn.Checked=Model.FadeIn;fadeOut.Checked=Model.FadeOut;fade.Value=(decimal)Model.FadeSeconds;
            Look.SetTheme(Model.DarkTheme);bg=Look.Background;panel=Look.Surface;
            if(themeSwitch!=null)themeSwitch.Checked=Model.DarkTheme;
            Look.Apply(this);
            // Clamps the splitter between Panel1MinSize and the width minus Panel2MinSize and the
            // splitter width.
            if(workspaceSplit!=null)workspaceSplit.SplitterDistance=Math.Max(workspaceSplit.Panel1MinSize,Math.Min(workspaceSplit.Width-workspaceSplit.Panel2MinSize-workspaceSplit.SplitterWidth,(int)(workspaceSplit.Width*Model.WorkspaceRatio)));
            loading=false;
        }
        /// <summary>
        /// Catches all exceptions from an action and shows a warning box; nested Run calls are
        /// caught by the innermost one.
        /// </summary>
        void Run(Action a){try{a();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Не удалось выполнить действие",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
        void SetStatus(string text){status.Text=text;}
        /// <summary>
        /// Returns -1 for the system default output, as NAudio's WaveOut uses. Otherwise it returns
        /// the first device whose product name matches the saved one, and throws if none is
        /// connected.
        /// </summary>
        int Device()
        {
            if(string.IsNullOrEmpty(Model.Device))return -1;
            for(int i=0;i<WaveOut.DeviceCount;i++)if(WaveOut.GetCapabilities(i).ProductName==Model.Device)return i;
            throw new IOException("Выбранное звуковое устройство отключено. Выберите другое в меню «Звуковое устройство».");
        }
        /// <summary>
        /// An empty slot opens the file picker for that slot. A cue that already has a voice, on
        /// any deck, is stopped, so a second click stops it.
        /// </summary>
        void Trigger(int index)
        {
            var cue=Get(index);if(cue==null){BrowseImport(index);return;}
            var same=voices.FirstOrDefault(v=>v.Cue.Id==cue.Id);if(same!=null){Remove(same);return;}
            StartCue(Model.Selected,index,cue);
        }
        /// <summary>
        /// Run shows any failure as a warning. Volume is cue volume × master/100 × 0.25 when
        /// ducking, so 0.8 at master 50 with duck gives 0.1.
        /// </summary>
        void StartCue(int deck,int index,Cue cue)
        {
            Run(()=>{
                var v=new Voice(cue,Device(),fadeIn.Checked,(double)fade.Value){OwnerDeck=Model.Decks[deck],DeckIndex=deck,PadIndex=index};
                try{v.Volume.Volume=cue.Volume*master.Value/100f*(duck.Checked?.25f:1);v.Output.Play();
                // Under alternate mode the other voices are faded or stopped after the new one
                // starts and before it joins the list, so the new voice is never affected.
                if(alternate.Checked){if(fadeOut.Checked&&!paused)FadeAll((double)fade.Value);else StopAll();}
                paused=false;pause.Text="Пауза";pause.Glyph="\uE769";voices.Add(v);Log(cue);RefreshNow();}
                catch{voices.Remove(v);v.Dispose();throw;}
            });
        }
        /// <summary>
        /// Starts the cue if it has no voice; otherwise toggles pause for that voice alone and sets
        /// the global paused flag only when every voice is paused.
        /// </summary>
        void PauseCue(int index)
        {
            var cue=Get(index);if(cue==null)return;
            var v=voices.FirstOrDefault(x=>x.Cue.Id==cue.Id);
            if(v==null){Trigger(index);return;}
            if(v.Output.PlaybackState==PlaybackState.Paused)v.Output.Play();else v.Output.Pause();
            // Tick is called at once so pad and button labels update without waiting for the
            // timer.
            paused=voices.Count>0&&voices.All(x=>x.Output.PlaybackState==PlaybackState.Paused);Tick();
        }
        /// <summary>
        /// Flips the stored loop flag, with undo, and applies it to every live voice of the cue;
        /// all pads are repainted for the loop marker.
        /// </summary>
        void ToggleLoop(int index)
        {
            var cue=Get(index);if(cue==null)return;
            Snapshot();cue.Loop=!cue.Loop;
            foreach(var voice in voices.Where(x=>x.Cue.Id==cue.Id))voice.SetLoop(cue.Loop);
            Mark();foreach(var pad in pads)pad.Invalidate();
        }
        void FontSettings()
        {
            using(var d=new EditorDialog("Размер шрифтов")){
            // Both sizes are limited to 8–36 points; the grid is rebuilt because pads take their
            // font sizes when created.
            NumericUpDown time=d.Number("Время на паде",Model.TimerFontSize,8,36,0),title=d.Number("Название трека",Model.TitleFontSize,8,36,0);
            if(d.ShowDialog(this)!=DialogResult.OK)return;
            Model.TimerFontSize=(int)time.Value;Model.TitleFontSize=(int)title.Value;Mark();BuildGrid();}
        }
        /// <summary>
        /// Asks first, then stops and removes every cue of the current deck. Slots is left as is,
        /// so empty pads remain.
        /// </summary>
        void ClearDeck()
        {
            if(!CanEdit())return;
            if(MessageBox.Show(this,"Убрать все треки из текущей панели? Аудиофайлы останутся на диске.","Очистить текущую панель",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            Snapshot();foreach(var c in Current.Cues)StopCue(c);Current.Cues.Clear();Mark();BuildGrid();
        }
        void RenameDeck()
        {
            if(!CanEdit())return;
            string text=TextPrompt("Переименовать панель","Название",Current.Name);
            // A cancelled or blank name leaves the deck unchanged and takes no undo snapshot.
            if(string.IsNullOrWhiteSpace(text))return;Snapshot();Current.Name=text.Trim();Mark();FillTabs();
        }
        /// <summary>
        /// Binds a menu item and a check box both ways; the loop stops because WinForms raises
        /// CheckedChanged only when the value actually changes.
        /// </summary>
        void AddToggleMenu(ToolStripMenuItem menu,string title,CheckBox box)
        {
            var item=new ToolStripMenuItem(title){CheckOnClick=true,Checked=box.Checked};item.CheckedChanged+=(s,e)=>box.Checked=item.Checked;
            box.CheckedChanged+=(s,e)=>item.Checked=box.Checked;menu.DropDownItems.Add(item);
        }
        void PlaybackSettings()
        {
            using(var d=new EditorDialog("Параметры воспроизведения")){
            NumericUpDown volume=d.Number("Общая громкость, %",master.Value,0,100,0),fadeSeconds=d.Number("Затухание, сек",fade.Value,.1M,60,1);
            CheckBox alt=d.Check("Чередовать звуки",alternate.Checked),start=d.Check("Плавный вход",fadeIn.Checked),end=d.Check("Плавный выход",fadeOut.Checked);
            d.Note("При чередовании новый трек останавливает предыдущий. Пауза и повтор на паде управляют только этим треком.");
            // Values are written into the main controls, whose own handlers update the model and
            // call Mark.
            if(d.ShowDialog(this)!=DialogResult.OK)return;master.Value=(int)volume.Value;fade.Value=fadeSeconds.Value;alternate.Checked=alt.Checked;fadeIn.Checked=start.Checked;fadeOut.Checked=end.Checked;}
        }
        /// <summary>
        /// Appends a "time;"title"" row to a CSV named after the session start, only while a
        /// performance session runs. Quotes are doubled and line breaks become spaces so each
        /// launch stays on one row. A failure only shows in the status bar.
        /// </summary>
        void Log(Cue c)
        {
            if(session==DateTime.MinValue)return;
            try{string dir=Path.Combine(Store.Data,"Выступления");Directory.CreateDirectory(dir);string title=c.Title.Replace("\"","\"\"").Replace("\r"," ").Replace("\n"," ");
            File.AppendAllText(Path.Combine(dir,session.ToString("yyyy-MM-dd_HH-mm-ss")+".csv"),DateTime.Now.ToString("HH:mm:ss")+";\""+title+"\"\r\n",EncodingUtf8);}
            catch(Exception ex){SetStatus("Не записан журнал: "+ex.Message);}
        }
        void StopCue(Cue c)
        {
            if(c==null)return;
            // ToArray is needed because Remove changes the voice list during the loop.
            foreach(var v in voices.Where(x=>x.Cue.Id==c.Id).ToArray())Remove(v);
        }
        void Remove(Voice v){voices.Remove(v);v.Dispose();RefreshNow();}
        /// <summary>
        /// Disposes every voice and resets the pause button; it is also used for Esc, device
        /// changes, undo and opening a library.
        /// </summary>
        public void StopAll()
        {
            foreach(var v in voices.ToArray())v.Dispose();voices.Clear();paused=false;pause.Text="Пауза";pause.Glyph="\uE769";RefreshNow();
        }
        /// <summary>
        /// When everything is paused it stops at once. Otherwise paused voices are removed and
        /// playing ones fade to zero over the given seconds, with ManualStop set so Tick does not
        /// auto-advance when they end.
        /// </summary>
        void FadeAll(double seconds)
        {
            if(paused){StopAll();return;}
            foreach(var v in voices.ToArray())
            {
                if(v.Output.PlaybackState==PlaybackState.Paused)Remove(v);else
                {v.ManualStop=true;v.Source.Fade(0,seconds,true);}
            }
        }
        /// <summary>
        /// If any voice is playing, all are paused; otherwise all are resumed.
        /// </summary>
        void PauseAll()
        {
            if(voices.Count==0)return;
            paused=voices.Any(v=>v.Output.PlaybackState==PlaybackState.Playing);
            foreach(var v in voices)if(paused)v.Output.Pause();else v.Output.Play();
            pause.Text=paused?"Продолжить":"Пауза";pause.Glyph=paused?"\uE768":"\uE769";RefreshNow();
        }
        void RefreshNow(){foreach(var p in pads)p.Invalidate();}
        /// <summary>
        /// Runs every 50 ms. It retires finished voices, reapplies volume, and updates tab
        /// blinking, the countdown, pads, the clock and autosave.
        /// </summary>
        void Tick()
        {
            // Works on a copy because removing or starting voices changes the list during the
            // loop.
            foreach(var v in voices.ToArray())
            {
                // A StartCue call earlier in this loop can stop other voices under alternate mode,
                // so voices already gone from the list are skipped.
                if(!voices.Contains(v))continue;
                if(v.Ended&&!v.ContinueLoop())
                {
                    // The deck is found by reference, so a deck removed or moved since the voice
                    // started gives -1 or its new index.
                    int deck=Model.Decks.IndexOf(v.OwnerDeck),pad=v.PadIndex+1;
                    // Auto-advance happens only after a natural end: not a manual stop or fade,
                    // not an error, not a stopped source and not a looping cue.
                    bool advance=Model.AutoAdvance&&!v.ManualStop&&v.Error==null&&!v.Source.IsStopped&&!v.Source.Loop;
                    if(v.Error!=null)SetStatus("Ошибка воспроизведения: "+v.Error.Message);
                    Remove(v);
                    // Empty slots are skipped; a cue ending on slot 3 (index 2) with slots 4 and 5
                    // empty starts index 5 if it exists.
                    if(advance&&deck>=0&&deck<Model.Decks.Count)
                    {var cues=Model.Decks[deck].Cues;while(pad<cues.Count&&cues[pad]==null)pad++;if(pad<cues.Count)StartCue(deck,pad,cues[pad]);}
                }
                else v.Volume.Volume=v.Cue.Volume*master.Value/100f*(duck.Checked?.25f:1);
            }
            // Gives a half-second on, half-second off blink phase; the mask keeps the tick count
            // non-negative.
            bool blink=(Environment.TickCount&int.MaxValue)%1000<500;
            tabs.SetPlaying(voices.Where(v=>v.Output.PlaybackState==PlaybackState.Playing).Select(v=>Model.Decks.IndexOf(v.OwnerDeck)),blink);
            // The countdown follows the most recently added playing voice, or the last voice if
            // all are paused.
            var focus=voices.LastOrDefault(v=>v.Output.PlaybackState==PlaybackState.Playing)??voices.LastOrDefault();
            // Rounds up, so 12.3 seconds left shows as 00:13 and the display reaches 00:00 only at
            // the end.
            remainingDisplay.Text=focus==null?"00:00":TimeText(Math.Ceiling(Math.Max(0,focus.Source.Duration-focus.Source.Position)));
            pause.Text=voices.Count>0&&voices.All(v=>v.Output.PlaybackState==PlaybackState.Paused)?"ПРОДОЛЖИТЬ":"ПАУЗА";
            foreach(var p in pads)
            {
                p.Blink=blink;
                var v=p.Cue==null?null:voices.FirstOrDefault(x=>x.Cue.Id==p.Cue.Id);
                // Pads that are neither playing now nor were playing before are skipped, which
                // avoids repainting idle pads.
                if(v==null&&!p.Playing)continue;
                // The 0.001 floor keeps progress finite for zero-length sources.
                p.Playing=v!=null;p.Paused=v!=null&&v.Output.PlaybackState==PlaybackState.Paused;p.Remaining=v==null?0:Math.Max(0,v.Source.Duration-v.Source.Position);p.Progress=v==null?0:v.Source.Position/Math.Max(.001,v.Source.Duration);p.Invalidate();
            }
            foreach(Control control in now.Controls)
            {
                var v=control.Tag as Voice;if(v!=null&&v.Source!=null)control.Text=v.Cue.Title+"\n"+(paused?"Пауза  ":"")+TimeText(v.Source.Position)+" / "+TimeText(v.Source.Duration);
            }
            clock.Text=DateTime.Now.ToString("HH:mm:ss")+(session!=DateTime.MinValue?"\nВыступление "+TimeText((DateTime.Now-session).TotalSeconds):"");
            // Autosaves once the model has been dirty for over a second. After a failure
            // lastChange is moved 15 s ahead, so the next try comes about 16 s later.
            if(dirty&&(DateTime.Now-lastChange).TotalSeconds>1&&!SaveNow())lastChange=DateTime.Now.AddSeconds(15);
        }
        void BrowseImport(int index)
        {
            if(!CanEdit())return;
            // A multi-select picker for common audio formats, with a fallback for all files; the
            // chosen paths go to ImportFiles.
            using(var d=new OpenFileDialog{Title="Добавить звуки",Multiselect=true,Filter="Аудио|*.mp3;*.wav;*.ogg;*.flac;*.m4a;*.aac;*.wma;*.aiff;*.aif|Все файлы|*.*"})
            if(d.ShowDialog(this)==DialogResult.OK)ImportFiles(d.FileNames,index);
        }
        /// <summary>
        /// One snapshot covers the whole batch. For each path the duration is read by opening it,
        /// the file is copied into the library by Store.Import, and the cue lands in the target
        /// slot. A failure on one file is collected and does not stop the others.
        /// </summary>
        void ImportFiles(string[] paths,int index)
        {
            if(!CanEdit()||paths==null)return;Snapshot();
            var failed=new List<string>();int added=0;UseWaitCursor=true;
            try{
                foreach(var path in paths)
                {
                    try
                    {
                        // Folders are rejected with a message rather than expanded.
                        if(Directory.Exists(path))throw new IOException("Выберите файлы внутри папки.");
                        double d;using(var tmp=new ClipSource(path,0,0,false))d=tmp.Duration;
                        var c=new Cue{Title=Path.GetFileNameWithoutExtension(path),OriginalName=Path.GetFileName(path),File=Store.Import(path),Duration=d};
                        // With an explicit slot, files fill it and the slots after it, so 3 files
                        // dropped on index 4 fill 4, 5 and 6. Otherwise each file takes the first
                        // null slot, or is appended.
                        int target=index>=0?index:Current.Cues.FindIndex(x=>x==null);if(target<0)target=Current.Cues.Count;
                        // Any voice of the cue being replaced is stopped before the slot is
                        // overwritten.
                        StopCue(Get(target));SetCue(target,c);if(index>=0)index++;added++;
                    }catch(Exception ex){failed.Add(Path.GetFileName(path)+": "+ex.Message);}
                }
            }finally{UseWaitCursor=false;}
            // Saved right away, so copied audio and library entries stay together on disk.
            Mark();SaveNow();BuildGrid();SetStatus("Добавлено звуков: "+added+". Аудиофайлы скопированы в портативную библиотеку.");
            if(failed.Count>0)MessageBox.Show(this,string.Join("\n",failed),"Не удалось добавить некоторые файлы");
        }
        void EditCue(int i)
        {
            if(!CanEdit())return;
            var c=Get(i);if(c==null){BrowseImport(i);return;}
            // The dialog receives the Device method itself, so it can resolve the output device.
            using(var d=new CueDialog(c,Device))
            if(d.ShowDialog(this)!=DialogResult.OK)return;else
            {
                // A non-empty hotkey must be unused by every other cue on every deck, compared
                // without case. The old cue's voices stop and the slot gets the dialog's result
                // object.
                var changed=d.Result;if(changed.Key.Length>0&&Model.Decks.SelectMany(x=>x.Cues).Any(x=>x!=null&&x.Id!=c.Id&&string.Equals(x.Key,changed.Key,StringComparison.OrdinalIgnoreCase))){MessageBox.Show("Эта клавиша уже назначена другому звуку. Выберите другую.");return;}Snapshot();StopCue(c);SetCue(i,changed);Mark();BuildGrid();
            }
        }
        /// <summary>
        /// Suggests the next deck number as the name, adds the deck at the end and selects it.
        /// </summary>
        void AddDeck(){if(!CanEdit())return;string name=TextPrompt("Новая панель","Название","Панель "+(Model.Decks.Count+1));if(string.IsNullOrWhiteSpace(name))return;Snapshot();Model.Decks.Add(new Deck{Name=name});Model.Selected=Model.Decks.Count-1;Mark();FillTabs();}
        void DeckSettings()
        {
            if(!CanEdit())return;
            using(var d=new EditorDialog("Настройка панели")){
            // Columns are limited to 1–20 and slots to 1–100000.
            var name=d.TextField("Название",Current.Name);var cols=d.Number("Число колонок",Current.Columns,1,20,0);var slots=d.Number("Число кнопок",Current.Slots,1,100000,0);
            if(d.ShowDialog(this)!=DialogResult.OK)return;
            if(string.IsNullOrWhiteSpace(name.Text))return;
            // Slots cannot drop below the last occupied slot + 1; with cues up to index 7, fewer
            // than 8 slots are refused.
            int occupied=Current.Cues.FindLastIndex(c=>c!=null)+1;if(slots.Value<occupied){MessageBox.Show("Нельзя скрыть занятые кнопки. Сначала переместите или очистите их.");return;}Snapshot();Current.Name=name.Text.Trim();Current.Columns=(int)cols.Value;Current.Slots=(int)slots.Value;
            // Trailing null entries beyond the new slot count are trimmed, so Cues never outgrows
            // Slots here.
            if(Current.Cues.Count>Current.Slots)Current.Cues.RemoveRange(Current.Slots,Current.Cues.Count-Current.Slots);Mark();FillTabs();}
        }
        void DeleteDeck()
        {
            if(!CanEdit())return;
            // At least one deck must remain, since Current indexes into Decks.
            if(Model.Decks.Count==1){SetStatus("Должна остаться хотя бы одна панель.");return;}
            if(MessageBox.Show(this,"Удалить панель «"+Current.Name+"»? Аудиофайлы останутся в библиотеке. Действие можно отменить Ctrl+Z.","Удаление панели",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            // After removal the selection clamps to the last deck when the removed deck was the
            // last one.
            Snapshot();foreach(var c in Current.Cues)StopCue(c);Model.Decks.RemoveAt(Model.Selected);Model.Selected=Math.Min(Model.Selected,Model.Decks.Count-1);Mark();FillTabs();
        }
        void MoveCue(int i)
        {
            if(!CanEdit()||Get(i)==null)return;
            using(var d=new EditorDialog("Переместить звук")){
            // Choosing the current deck cancels. The cue goes into the target's first empty slot,
            // or is appended, the target's Slots grows to show it, and the source slot is emptied.
            var names=d.Choice("На панель",Model.Decks.Select(x=>x.Name).ToArray(),Model.Selected);if(d.ShowDialog(this)!=DialogResult.OK||names.SelectedIndex==Model.Selected)return;Snapshot();var target=Model.Decks[names.SelectedIndex];int index=target.Cues.FindIndex(c=>c==null);if(index<0){index=target.Cues.Count;target.Cues.Add(Get(i));}else target.Cues[index]=Get(i);target.Slots=Math.Max(target.Slots,index+1);SetCue(i,null);Mark();BuildGrid();}
        }
        void OutputSettings()
        {
            using(var d=new EditorDialog("Звуковое устройство")){
            var names=new List<string>{"Системное устройство по умолчанию"};for(int i=0;i<WaveOut.DeviceCount;i++)names.Add(WaveOut.GetCapabilities(i).ProductName);
            // Entry 0 stands for the system default and is stored as an empty name, which Device
            // turns into -1. A saved device no longer listed falls back to entry 0.
            int current=string.IsNullOrEmpty(Model.Device)?0:names.IndexOf(Model.Device);var c=d.Choice("Куда выводить звук",names.ToArray(),Math.Max(0,current));
            d.Note("При смене устройства все играющие звуки будут остановлены.");
            // All voices stop because they were opened on the old device.
            if(d.ShowDialog(this)!=DialogResult.OK)return;StopAll();Model.Device=c.SelectedIndex==0?"":names[c.SelectedIndex];Mark();}
        }
        void CheckFiles()
        {
            // Checks every cue on every deck, and rebuilds the grid afterwards so the Missing
            // marks on pads are refreshed.
            var missing=Model.Decks.SelectMany(d=>d.Cues).Where(c=>c!=null&&!File.Exists(Store.Resolve(c))).ToArray();
            MessageBox.Show(this,missing.Length==0?"Все аудиофайлы на месте.":"Не найдены:\n"+string.Join("\n",missing.Select(c=>c.Title+" — "+c.File)),"Проверка библиотеки");
            BuildGrid();
        }
        void SaveProject()
        {
            // With no project path yet, saving turns into Save As.
            if(savingProject)return;if(String.IsNullOrEmpty(projectPath)){SaveProjectAs();return;}SaveProjectTo(projectPath);
        }
        void SaveProjectAs()
        {
            if(savingProject)return;using(var dialog=new SaveFileDialog{Title="Сохранить проект как",Filter="Проект DjRUS (*.belnonex)|*.belnonex",DefaultExt="belnonex",AddExtension=true,OverwritePrompt=true,FileName=String.IsNullOrEmpty(projectPath)?"Мой набор.belnonex":Path.GetFileName(projectPath)})if(dialog.ShowDialog(this)==DialogResult.OK)SaveProjectTo(dialog.FileName);
        }
        /// <summary>
        /// async void, so errors are caught here. The model is copied by encoding and decoding,
        /// which lets playback and edits go on while the background task writes the state as it was
        /// when saving began.
        /// </summary>
        async void SaveProjectTo(string path)
        {
            if(savingProject)return;savingProject=true;
            try
            {
                var snapshot=Store.Decode(Store.Encode(Model));
                SetStatus("Сохранение проекта: 0%… Можно продолжать воспроизведение.");
                // Progress is created on the UI thread, so its callbacks update the status label
                // on that thread.
                var progress=new Progress<int>(v=>SetStatus("Сохранение проекта: "+v+"%…"));
                await Task.Run(()=>ProjectFile.Save(path,snapshot,progress));
                // The project path changes only after a successful write.
                projectPath=path;SetStatus("Проект сохранён: "+path+". Сохранено состояние на момент начала записи.");
            }
            catch(Exception ex){SetStatus("Не удалось сохранить проект: "+ex.Message);MessageBox.Show(this,ex.Message,"Ошибка сохранения",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{savingProject=false;}
        }
        /// <summary>
        /// Project files are opened by ProjectFile. Older JSON libraries have each cue's audio
        /// resolved against the opened file's folder and imported, and any missing file aborts
        /// before the current model is touched.
        /// </summary>
        void OpenLibrary()
        {
            if(savingProject){SetStatus("Дождитесь окончания сохранения проекта.");return;}
            if(!CanEdit())return;using(var d=new OpenFileDialog{Title="Открыть проект DjRUS",Filter="Проекты и библиотеки|*.belnonex;*.json;*.bak|Проект DjRUS|*.belnonex|Прежняя библиотека|*.json;*.bak"})
            {
            if(d.ShowDialog(this)!=DialogResult.OK)return;
            Run(()=>
            {
                UseWaitCursor=true;
                try
                {
                    bool project=Path.GetExtension(d.FileName).Equals(".belnonex",StringComparison.OrdinalIgnoreCase);
                    Library value;
                    if(project)value=ProjectFile.Open(d.FileName);
                    else
                    {
                        value=Store.Decode(File.ReadAllText(d.FileName));
                        string dir=Path.GetDirectoryName(d.FileName);
                        foreach(var cue in value.Decks.SelectMany(x=>x.Cues).Where(c=>c!=null))
                        {
                            string source=Path.GetFullPath(Path.IsPathRooted(cue.File)?cue.File:Path.Combine(dir,cue.File));
                            if(!File.Exists(source))throw new FileNotFoundException("Не найден звук: "+cue.Title,source);
                            cue.File=Store.Import(source);
                        }
                    }
                    // The snapshot taken before the swap makes opening undoable. Only project
                    // files become the Save target, and the result is saved to the store right
                    // away.
                    value.DefaultsRevision=1;Snapshot();StopAll();Model=value;projectPath=project?d.FileName:"";SyncControls();FillTabs();Mark();SaveNow();
                    SetStatus("Открыт проект: "+d.FileName);
                }
                finally{UseWaitCursor=false;}
            });
            }
        }
        /// <summary>
        /// Saves first, then builds a timestamped folder with the program's files, every cue's
        /// audio under Данные/Аудио, a library JSON that points to those relative paths, and any
        /// license files.
        /// </summary>
        void ExportPortable()
        {
            if(!SaveNow())return;using(var dialog=new FolderBrowserDialog{Description="Куда собрать полную копию программы со всеми звуками?"})
            {
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            string root=Path.Combine(dialog.SelectedPath,"DjRUS "+DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));Directory.CreateDirectory(root);UseWaitCursor=true;
            try
            {
                foreach(var file in Directory.GetFiles(Store.Root))
                {
                    var ext=Path.GetExtension(file).ToLowerInvariant();
                    // Only files with these extensions are copied from the program folder.
                    if(ext==".exe"||ext==".dll"||ext==".config"||ext==".txt"||ext==".so")File.Copy(file,Path.Combine(root,Path.GetFileName(file)),true);
                }
                string dataDir=Path.Combine(root,"Данные");Directory.CreateDirectory(dataDir);
                // The model is copied so that rewriting cue paths to the export layout leaves the
                // live library untouched.
                var copy=Store.Decode(Store.Encode(Model));
                foreach(var cue in copy.Decks.SelectMany(d=>d.Cues).Where(c=>c!=null))
                {
                    string source=Store.Resolve(cue);if(!File.Exists(source))throw new FileNotFoundException("Не найден звук: "+cue.Title,source);
                    string relative=Path.Combine("Аудио",Path.GetFileName(source));Directory.CreateDirectory(Path.Combine(dataDir,"Аудио"));File.Copy(source,Path.Combine(dataDir,relative),true);cue.File=relative;
                }
                File.WriteAllText(Path.Combine(dataDir,"Библиотека.json"),Store.Encode(copy),EncodingUtf8);
                string licenses=Path.Combine(Store.Root,"Лицензии");if(Directory.Exists(licenses)){Directory.CreateDirectory(Path.Combine(root,"Лицензии"));foreach(var item in Directory.GetFiles(licenses))File.Copy(item,Path.Combine(root,"Лицензии",Path.GetFileName(item)),true);}
                MessageBox.Show(this,"Готово. Переносите всю папку:\n"+root,"Переносимая копия");
            }
            catch{File.WriteAllText(Path.Combine(root,"КОПИЯ НЕ ЗАВЕРШЕНА.txt"),"Копирование завершилось ошибкой. Не используйте эту копию для выступления.");throw;}
            finally{UseWaitCursor=false;}
            }
        }
        void Help()
        {
            MessageBox.Show(this,"Щелчок по полю пада — запустить с начала или сразу остановить.\n▶ / Ⅱ — пауза и продолжение отдельного трека. ∞ — повтор.\nВверху пада: оставшееся время / длительность.\nПравая кнопка по вкладке панели — переименовать.\nПроводник справа: двойной щелчок по аудио — добавить; можно перетащить на пад.\nОбщие настройки перенесены в меню ☰.\nПравая кнопка — свойства, цвет, обрезка, повтор, громкость, горячая клавиша.\nCtrl+щелчок — свойства.\nEsc — немедленно остановить ВСЁ.\nПробел — пауза / продолжить.\nD — приглушить для речи.\nCtrl+S — сохранить. Ctrl+Z — отменить изменение.\nF1…F12 — первые 12 кнопок текущей панели.\nCtrl+1…9 — переключить панель.\n\n«Чередовать» — новый звук останавливает предыдущий.\nВыключите, чтобы играть несколько звуков вместе.\n«Выступление» — защита от редактирования и журнал запусков.\n\nВсе звуки копируются в папку «Данные». Для переноса копируйте всю папку программы или используйте «Собрать переносимую копию».\n\nНезависимая программа; срок работы и активация отсутствуют.\nФайлы проектов Snap напрямую не импортируются.","Помощь");
        }
        /// <summary>
        /// Esc and the save shortcuts work everywhere. The other keys are passed through when the
        /// innermost focused control takes text or list input, so typing in a field does not
        /// trigger pads.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg,Keys key)
        {
            if(key==Keys.Escape){StopAll();return true;}
            if(key==(Keys.Control|Keys.Shift|Keys.S)){SaveProjectAs();return true;}if(key==(Keys.Control|Keys.S)){SaveProject();return true;}
            Control active=ActiveControl;
            while(active is ContainerControl&&((ContainerControl)active).ActiveControl!=null)active=((ContainerControl)active).ActiveControl;
            if(active is TextBoxBase||active is NumericUpDown||active is ListView||active is ComboBox)return base.ProcessCmdKey(ref msg,key);
            if(key==Keys.Space){PauseAll();return true;}
            if(key==Keys.D){duck.Checked=!duck.Checked;return true;}
            if(key==(Keys.Z|Keys.Control)){Undo();return true;}
            // Ctrl+1 to Ctrl+9 select decks 0 to 8, so Ctrl+3 selects the third deck if it exists.
            if((key&Keys.Control)!=0&&(key&Keys.KeyCode)>=Keys.D1&&(key&Keys.KeyCode)<=Keys.D9)
            {int d=(key&Keys.KeyCode)-Keys.D1;if(d<Model.Decks.Count)tabs.SelectedIndex=d;return true;}
            // F1 to F12 trigger slots 0 to 11 of the current deck.
            if(key>=Keys.F1&&key<=Keys.F12){Trigger(key-Keys.F1);return true;}
            // The key is turned into its KeysConverter text and compared, ignoring case, with the
            // hotkey stored on each cue.
            var name=new KeysConverter().ConvertToString(key);
            for(int d=0;d<Model.Decks.Count;d++)
            {
                var cues=Model.Decks[d].Cues;int i=cues.FindIndex(c=>c!=null&&c.Key.Length>0&&string.Equals(c.Key,name,StringComparison.OrdinalIgnoreCase));
                // Selecting the deck's tab first sets Model.Selected, so Trigger's slot lookup
                // reads the deck that owns the hotkey.
                if(i>=0){tabs.SelectedIndex=d;Trigger(i);return true;}
            }
            return base.ProcessCmdKey(ref msg,key);
        }
        /// <summary>
        /// Returns the entered text, or null when the dialog is cancelled.
        /// </summary>
        public static string TextPrompt(string title,string label,string value)
        {
            using(var d=new EditorDialog(title)){d.MinimumSize=new Size(500,210);d.Size=new Size(540,220);var box=d.TextField(label,value);return d.ShowDialog()==DialogResult.OK?box.Text:null;}
        }
        void StartUpdates()
        {
            // Checks once an hour; the timer and service are disposed when the form closes.
            updates=new UpdateService();updateTimer=new System.Windows.Forms.Timer{Interval=60*60*1000};
            updateTimer.Tick+=(s,e)=>CheckUpdates(false);updateTimer.Start();
            FormClosed+=(s,e)=>{updateTimer.Dispose();updates.Dispose();};
            CheckUpdates(false);
        }
        /// <summary>
        /// Skips while another check or the install dialog is running. A manual request for a
        /// release already found opens it without going back to the network.
        /// </summary>
        async void CheckUpdates(bool manual)
        {
            if(checkingUpdates||updating||IsDisposed||Program.IsTest)return;
            if(manual&&availableRelease!=null){ShowRelease();return;}
            checkingUpdates=true;
            try
            {
                // The form may have closed during the await, so nothing is touched if it is
                // disposed.
                var result=await updates.CheckAsync(manual);if(IsDisposed)return;
                availableRelease=result.Release!=null&&result.Release.IsNewer?result.Release:null;
                // Marks both the bottom button and the menu item with the new version, restyling
                // the button as primary.
                updateNotice.Text=availableRelease==null?"Обновления":"Новая версия "+availableRelease.version;updateNotice.Tag=availableRelease!=null?"primary":null;Look.Apply(updateNotice);updateItem.Text=availableRelease==null?"Проверить обновления":"Новая версия "+availableRelease.version;updateNotice.Invalidate();
                if(manual)
                {
                    if(availableRelease!=null)ShowRelease();
                    else MessageBox.Show(this,result.Failed?"Не удалось проверить обновления. Проверьте подключение и попробуйте позже. Работа со звуком доступна без интернета.":"Установлена актуальная версия DjRUS "+UpdateService.DisplayVersion+".","Обновления DjRUS",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
            }
            catch(Exception){if(manual&&!IsDisposed)MessageBox.Show(this,"Не удалось проверить обновления. Попробуйте позже.","Обновления DjRUS");}
            finally{checkingUpdates=false;}
        }
        /// <summary>
        /// Shows a modal dialog whose install button works in two steps: the first click downloads
        /// the release to a staging folder, and the second prepares a restart worker, writes a go
        /// marker and closes the dialog so the form can exit.
        /// </summary>
        void ShowRelease()
        {
            if(updating||availableRelease==null)return;
            // Refused while sound plays or performance mode is on.
            if(live.Checked||voices.Count>0){MessageBox.Show(this,"Обновление можно установить после остановки звука и выхода из режима «Выступление».","Обновление DjRUS");return;}
            updating=true;var release=availableRelease;Form dialog=null;
            try
            {
            dialog=new Form();Look.Apply(dialog);dialog.Text="Обновление DjRUS";dialog.ClientSize=new Size(680,430);dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.MaximizeBox=false;dialog.MinimizeBox=false;dialog.StartPosition=FormStartPosition.CenterParent;
            var title=ProductUI.Label("DjRUS "+release.version,22);title.SetBounds(28,24,620,52);dialog.Controls.Add(title);
            var notes=ProductUI.Label(string.Join("\n",release.Notes("ru")),10);notes.SetBounds(28,86,620,135);dialog.Controls.Add(notes);
            var status=ProductUI.Label("Библиотека, панели и настройки сохранятся.",10,Look.Muted);status.SetBounds(28,230,620,74);dialog.Controls.Add(status);
            var progress=new ProgressBar{Minimum=0,Maximum=100,Visible=false};progress.SetBounds(28,312,620,8);dialog.Controls.Add(progress);
            // stage holds the downloaded staging folder. busy blocks double clicks. installing
            // blocks closing the dialog while the worker is prepared. abandoned records that the
            // dialog closed during a download.
            string stage=null;bool busy=false,installing=false,abandoned=false;CancellationTokenSource cancel=new CancellationTokenSource();
            var install=ProductUI.Button("Скачать обновление",()=>{},true);install.SetBounds(28,347,360,52);dialog.Controls.Add(install);
            var later=ProductUI.Button("Позже",() => dialog.Close(),false);later.SetBounds(410,347,238,52);dialog.Controls.Add(later);
            install.Click+=async (s,e) =>
            {
                if(busy)return;busy=true;install.Enabled=false;
                try
                {
                    if(stage==null)
                    {
                        progress.Visible=true;status.Text="Скачивание обновления…";
                        var downloaded=await UpdateInstaller.DownloadAsync(release,new Progress<int>(n =>
                        {
                            if(dialog.IsDisposed)return;progress.Value=n;status.Text="Скачивание: "+n+"%";
                        }),cancel.Token);
                        // If the dialog closed while the download finished, the staged files are
                        // removed instead of being kept.
                        if(abandoned){UpdateInstaller.CleanupStage(downloaded);return;}
                        stage=downloaded;
                        status.Text="Всё готово. Можно установить обновление.";install.Text="Установить и перезапустить";
                    }
                    else
                    {
                        // Conditions are checked again at install time, because playback, saving
                        // or performance mode may have started since the dialog opened.
                        if(savingProject||live.Checked||voices.Count>0)throw new IOException("Остановите звук и выключите режим «Выступление» перед установкой.");
                        // The session is saved before restarting, so the updated program reloads
                        // it.
                        if(!SaveNow())throw new IOException("Не удалось сохранить текущий сеанс.");
                        installing=true;later.Enabled=false;status.Text="Подготовка перезапуска…";
                        // The worker gets the resume flag, the full data root and the current
                        // project path, so the restarted program can reopen the same library and
                        // project.
                        await UpdateInstaller.PrepareWorker(stage,release,new[]{"--resume-update","--data-root",Path.GetFullPath(Store.Root),"--project",projectPath});
                        // The go marker is written only after the worker is prepared, and
                        // installingUpdate lets the form close without the exit prompt.
                        File.WriteAllText(Path.Combine(stage,"go"),"install");installing=false;installingUpdate=true;dialog.Close();
                    }
                }
                catch(OperationCanceledException){if(!dialog.IsDisposed)status.Text="Скачивание отменено.";}
                catch(Exception ex){installingUpdate=false;if(stage!=null)try{File.Delete(Path.Combine(stage,"go"));}catch{}if(!dialog.IsDisposed)status.Text=ex is IOException?ex.Message:"Не удалось обновить программу. Попробуйте позже.";}
                finally{busy=false;installing=false;if(!dialog.IsDisposed){install.Enabled=true;later.Enabled=true;}}
            };
            dialog.FormClosing+=(s,e) =>
            {
                // Closing is refused while the worker is being prepared; otherwise any running
                // download is cancelled and marked as abandoned.
                if(installing){e.Cancel=true;return;}abandoned=true;cancel.Cancel();
            };
            // Leftover staged files are removed when the dialog ends, unless the form has already
            // closed for the install.
            // The program closes once the dialog has ended: under Mono a close from inside the
            // dialog's loop never ends Application.Run. If the form is still alive, closing was
            // cancelled, for example because saving failed, and the go file is withdrawn.
            try{dialog.ShowDialog(this);}finally{updating=false;if(installingUpdate){Close();if(!IsDisposed){installingUpdate=false;File.Delete(Path.Combine(stage,"go"));SetStatus("Закрытие отменено; программа осталась открытой.");}}if(stage!=null&&!IsDisposed)UpdateInstaller.CleanupStage(stage);}
            }
            finally{if(dialog!=null)dialog.Dispose();}
        }
    }
}
