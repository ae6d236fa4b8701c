/*
 * Builds a file browser control and the saved data model for decks of audio cues. AudioExplorer
 * reads drives, folders and files on a worker task, shows the result in a list, and hands selected
 * audio files on through the ImportRequested event or as a file-drop drag. A request counter lets
 * only the newest listing update the controls. Store turns a Library into JSON and back, and
 * repairs or rejects bad values on load. It writes the file through a temporary copy and keeps
 * imported audio under names made from its SHA-256 hash, so the same content is stored once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BELNONEX {
    public sealed class AudioExplorer : UserControl {
        /// <summary>
        /// Used both for the roots combo and for list rows; an empty Path stands for the drive
        /// list, and Folder is true unless a listed file sets it false.
        /// </summary>
        sealed class Place {
            public string Name, Path;
            public bool Folder = true;
            public Place(string n,string p){Name=n;Path=p;}
            public override string ToString(){return Name;}
        }
        readonly ComboBox roots=new ComboBox();
        readonly TextBox address=new TextBox();
        readonly ListView files=new ExplorerListView();
        readonly Label info=new Label();
        /// <summary>
        /// Full path of the last listing that succeeded, or "" for the drive list; the Up and
        /// refresh buttons work from it.
        /// </summary>
        string current="";
        /// <summary>
        /// Raised by each Navigate call, so an older call can see that a newer one has started.
        /// </summary>
        int request;
        public event Action<string[]> ImportRequested;
        public AudioExplorer(){
            BackColor=Look.Surface;Padding=new Padding(10);Font=new Font("Segoe UI",10);
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6};
            // Four fixed rows for title, roots, address and buttons, then a filling row for the
            // list and a 48-pixel row for the info text.
            foreach(int h in new[]{33,36,36,38}) panel.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            panel.Controls.Add(new Label{Text="Проводник",Font=new Font("Segoe UI",14,FontStyle.Bold),ForeColor=Look.Ink,Dock=DockStyle.Fill},0,0);
            roots.Dock=DockStyle.Fill;roots.DropDownStyle=ComboBoxStyle.DropDownList;
            roots.AccessibleName="Диски и папки";
            roots.Items.Add(new Place("Этот компьютер",""));
            roots.Items.Add(new Place("Рабочий стол",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
            roots.Items.Add(new Place("Музыка",Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)));
            roots.Items.Add(new Place("Загрузки",Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads")));
            foreach(var d in DriveInfo.GetDrives())roots.Items.Add(new Place(d.Name,d.Name));
            // Setting SelectedIndex to 0 at the end of the constructor fires this handler, so the
            // control starts on the drive list.
            roots.SelectedIndexChanged+=(s,e)=>Navigate(((Place)roots.SelectedItem).Path);panel.Controls.Add(roots,0,1);
            address.Dock=DockStyle.Fill;address.AccessibleName="Путь к папке";
            address.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;Navigate(address.Text);}};
            panel.Controls.Add(address,0,2);
            var nav=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            // At a drive root GetParent returns null, so Up goes to the drive list; from the drive
            // list it does nothing.
            nav.Controls.Add(Button("↑ Вверх",78,()=>{if(current.Length>0){var parent=Directory.GetParent(current);Navigate(parent==null?"":parent.FullName);}}));
            nav.Controls.Add(Button("Обновить",95,()=>Navigate(current)));
            nav.Controls.Add(Button("Добавить",95,Import));
            panel.Controls.Add(nav,0,3);
            files.Dock=DockStyle.Fill;files.View=View.Details;files.HeaderStyle=ColumnHeaderStyle.None;files.FullRowSelect=true;files.HideSelection=false;
            files.BorderStyle=BorderStyle.None;files.BackColor=Look.Surface;
            files.Columns.Add("Имя",215);files.Columns.Add("Тип",65);files.AccessibleName="Файлы и папки";
            // Activating a file calls Import, which drops it again unless its extension is audio.
            files.ItemActivate+=(s,e)=>{if(files.SelectedItems.Count==0)return;var x=(Place)files.SelectedItems[0].Tag;if(x.Folder)Navigate(x.Path);else Import();};
            // Folders and non-audio files are left out of the drag, and nothing is dragged if no
            // audio file remains.
            files.ItemDrag+=(s,e)=>{var f=Selection();if(f.Length>0)files.DoDragDrop(new DataObject(DataFormats.FileDrop,f),DragDropEffects.Copy);};
            // Leaves 80 pixels for the type column, but never less than 100: a 400-pixel list
            // gives 320.
            files.Resize+=(s,e)=>files.Columns[0].Width=Math.Max(100,files.ClientSize.Width-80);
            var listArea=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
            // The list's own header is hidden, so this control draws one above it from column 0's
            // width; resizing the list changes that width, hence the redraw.
            var listHeader=new ExplorerHeader(files){Dock=DockStyle.Top,Height=26};
            listArea.Controls.Add(files);listArea.Controls.Add(listHeader);
            files.Resize+=(s,e)=>listHeader.Invalidate();
            panel.Controls.Add(listArea,0,4);
            info.Dock=DockStyle.Fill;info.ForeColor=Look.Muted;info.Font=new Font("Segoe UI",9);
            panel.Controls.Add(info,0,5);
            Controls.Add(panel);roots.SelectedIndex=0;
        }
        ActionButton Button(string title,int width,Action action){
            var b=new ActionButton{Text=title,Width=width,Height=31,Font=new Font("Segoe UI",9),Margin=new Padding(1)};
            b.Click+=(s,e)=>action();return b;
        }
        /// <summary>
        /// The extension is lowercased first, so ".MP3" matches; a name with no extension yields ""
        /// and is not audio.
        /// </summary>
        static bool Audio(string p){return new[]{".wav",".mp3",".ogg",".flac",".m4a",".aac",".wma",".aiff",".aif"}.Contains(Path.GetExtension(p).ToLowerInvariant());}
        string[] Selection(){return files.SelectedItems.Cast<ListViewItem>().Select(x=>(Place)x.Tag).Where(x=>!x.Folder&&Audio(x.Path)).Select(x=>x.Path).ToArray();}
        /// <summary>
        /// An empty selection only shows a hint; otherwise the paths go to the event if anyone
        /// listens.
        /// </summary>
        void Import(){var f=Selection();if(f.Length==0)info.Text="Выберите аудиофайлы для добавления.";else if(ImportRequested!=null)ImportRequested(f);}
        async void Navigate(string path){
            // The list stays disabled while the folder is read.
            int expected=++request;files.Enabled=false;info.Text="Чтение папки…";
            try{
                Place[] items=await Task.Run(()=>{
                    if(string.IsNullOrWhiteSpace(path))return DriveInfo.GetDrives().Select(d=>new Place(d.Name,d.Name)).ToArray();
                    string full=Path.GetFullPath(path);
                    // Folders come before files, each sorted case-insensitively in the current
                    // culture; a relative typed path is resolved by GetFullPath.
                    return Directory.GetDirectories(full).OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).Select(x=>new Place(Path.GetFileName(x),x))
                    .Concat( Directory.GetFiles(full).OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).Select(x=>new Place(Path.GetFileName(x),x){Folder=false})) .ToArray();
                });
                // Drops a stale result: if A is opened and then B before A finishes, request is 2
                // while A expected 1, so A's items are thrown away.
                if(IsDisposed||expected!=request)return;
                // current changes only after a successful read, so a failed path keeps the
                // previous one.
                current=string.IsNullOrWhiteSpace(path)?"":Path.GetFullPath(path);address.Text=current;files.BeginUpdate();files.Items.Clear();
                // Folders, audio files and other files get three colours; the type column shows
                // "Папка" or the extension.
                foreach(var x in items){var item=new ListViewItem(x.Name){Tag=x,ForeColor=x.Folder?Look.Ink:Audio(x.Path)?Look.Accent:Look.Muted};item.SubItems.Add(x.Folder?"Папка":Path.GetExtension(x.Path));files.Items.Add(item);}
                files.EndUpdate();Look.Apply(files);info.Text="Двойной щелчок — открыть / добавить звук.\nПеретащите аудиофайл на нужный пад.";
            }catch(Exception ex){if(!IsDisposed&&expected==request){address.Text=current;info.Text="Папка недоступна: "+ex.Message;}}
            finally{if(!IsDisposed&&expected==request)files.Enabled=true;}
        }
    }
    public sealed class ExplorerHeader:Control{
        readonly ListView list;
        public ExplorerHeader(ListView value){
            list=value;DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);
            AccessibleName="Имя, Тип";
        }
        protected override void OnPaint(PaintEventArgs e){
            e.Graphics.Clear(Look.Surface);
            // With no columns, the whole width goes to the first label.
            int first=list.Columns.Count>0?list.Columns[0].Width:Width;
            Look.Text(e.Graphics,"Имя",Font,new Rectangle(0,0,first,Height),Look.Muted,TextFormatFlags.VerticalCenter);
            Look.Text(e.Graphics,"Тип",Font,new Rectangle(first,0,Math.Max(1,Width-first),Height),Look.Muted,TextFormatFlags.VerticalCenter);
        }
    }
    public sealed class ExplorerListView:ListView{
        public ExplorerListView(){DoubleBuffered=true;GridLines=false;}
        protected override void WndProc(ref Message m){
            base.WndProc(ref m);
            // Acts only after the base has handled message 0x0F, with a handle, in Details view.
            if(m.Msg!=0x0F||!IsHandleCreated||View!=View.Details)return;
            // Takes the bottom of the last row, or 0 when empty, and fills the area below with the
            // surface colour.
            int rows=Items.Count==0?0:Items[Items.Count-1].Bounds.Bottom;
            rows=Math.Max(0,rows);
            if(rows>=ClientSize.Height)return;
            using(Graphics g=Graphics.FromHwnd(Handle))
            using(SolidBrush b=new SolidBrush(Look.Surface))g.FillRectangle(b,0,rows,ClientSize.Width,ClientSize.Height-rows);
        }
    }
    /// <summary>
    /// Fresh makes 30 decks numbered from 1 and sets DefaultsRevision to 1; Validate accepts only
    /// Version 1.
    /// </summary>
    public class Library { public int Version=1,Master=85,Selected,DefaultsRevision;public bool Alternate=true,FadeOut=true,FadeIn,AutoAdvance,DarkTheme;public int TimerFontSize=14,TitleFontSize=14;public double WorkspaceRatio=.75,FadeSeconds=1.5;public string Device="";public List<Deck> Decks=new List<Deck>(); public static Library Fresh(){var l=new Library{DefaultsRevision=1};for(int i=1;i<=30;i++)l.Decks.Add(new Deck{Name="Панель "+i});return l;} }
    public class Deck { public string Name="Панель";public int Columns=5,Slots=25;public List<Cue> Cues=new List<Cue>(); }
    public class Cue { public string Id=Guid.NewGuid().ToString("N"),Title="",File="",Key="",Note="",OriginalName="";public double Start,End,Duration;public bool Loop;public int Color=unchecked((int)0xFF739EB5);public float Volume=1; }


public static class Store {

    public static string Root=AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Raises the length and depth limits so large libraries can be read and written.
    /// </summary>
    public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue,RecursionLimit=100};
    public static string Data=>Path.Combine(Root,"Данные");

    public static string PathName=>Path.Combine(Data,"Библиотека.json");

    public static string Encode(Library l){return Json.Serialize(l);}

    /// <summary>
    /// Any failure Validate reports comes out here as InvalidDataException.
    /// </summary>
    public static Library Decode(string s){
        var l=Json.Deserialize<Library>(s);
        Validate(l);return l;
    }

    /// <summary>
    /// Throws on structural damage and otherwise fixes values in place; the id set spans all decks,
    /// so an id repeated anywhere in the library is replaced.
    /// </summary>
    public static void Validate(Library l){
        if(l==null||l.Version!=1||l.Decks==null||l.Decks.Count==0)throw new InvalidDataException("Неверный формат библиотеки.");
        var ids=new HashSet<string>();
        foreach(var d in l.Decks){
            if(d==null||d.Cues==null)throw new InvalidDataException("Повреждена панель.");
            d.Columns=Math.Max(1,Math.Min(20,d.Columns));
            // Slots never drops below the cue count: Slots 0 with 3 cues becomes 3.
            d.Slots=Math.Max(1,Math.Max(d.Slots,d.Cues.Count));
            // Null cues are skipped and left in the list.
            foreach(var c in d.Cues) if(c!=null){
                if(string.IsNullOrEmpty(c.Id)||!ids.Add(c.Id)){c.Id=Guid.NewGuid().ToString("N");ids.Add(c.Id);}
                if(double.IsNaN(c.Start)||double.IsInfinity(c.Start)||double.IsNaN(c.End)||double.IsInfinity(c.End)||double.IsNaN(c.Duration)||double.IsInfinity(c.Duration))throw new InvalidDataException("Неверное время клипа.");
                c.Start=Math.Max(0,c.Start);c.End=Math.Max(0,c.End);
                // NaN volume becomes 1; the clamp turns positive infinity into 1 and negative into
                // 0.
                c.Volume=float.IsNaN(c.Volume)?1:Math.Max(0,Math.Min(1,c.Volume));
                c.Title=c.Title??"";c.File=c.File??"";c.Key=c.Key??"";
            }
        }
        // Safe to clamp against Count-1 because at least one deck was required above.
        l.Selected=Math.Max(0,Math.Min(l.Selected,l.Decks.Count-1));
        l.Master=Math.Max(0,Math.Min(100,l.Master));
        // NaN is caught before the clamp, because Math.Min and Math.Max pass NaN through.
        if(double.IsNaN(l.FadeSeconds)||double.IsInfinity(l.FadeSeconds))l.FadeSeconds=1.5;
        l.FadeSeconds=Math.Max(.05,Math.Min(60,l.FadeSeconds));
    }

    /// <summary>
    /// Archives the existing file under a time-and-GUID name, so copies never collide, then returns
    /// a fresh library without saving it.
    /// </summary>
    public static Library StartCleanSession(){
        if(File.Exists(PathName)){
            string archive=Path.Combine(Data,"Предыдущий сеанс-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N")+".json");
            File.Copy(PathName,archive,false);
        }
        return Library.Fresh();
    }

    public static void Save(Library l){
        Directory.CreateDirectory(Data);Atomic(PathName,Encode(l));
    }

    /// <summary>
    /// Writes UTF-8 without a BOM to path.tmp, then Replace swaps it in and keeps the old file as
    /// path.bak; the first save just moves it.
    /// </summary>
    public static void Atomic(string path,string text){
        string tmp=path+".tmp";
        File.WriteAllText(tmp,text,new UTF8Encoding(false));
        if(File.Exists(path))File.Replace(tmp,path,path+".bak");
        else File.Move(tmp,path);
    }

    /// <summary>
    /// Rooted paths are used as stored; relative ones are taken from the data folder.
    /// </summary>
    public static string Resolve(Cue c){
        return Path.GetFullPath(Path.IsPathRooted(c.File)?c.File:Path.Combine(Data,c.File));
    }

    /// <summary>
    /// Returns a path relative to the data folder; equal content gives the same name, so a second
    /// import skips the copy.
    /// </summary>
    public static string Import(string path){
        Directory.CreateDirectory(Path.Combine(Data,"Аудио"));
        string hash;
        using(var sha=System.Security.Cryptography.SHA256.Create())using(var s=File.OpenRead(path))hash=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
        string rel=Path.Combine("Аудио",hash+Path.GetExtension(path).ToLowerInvariant());
        string target=Path.Combine(Data,rel);
        if(!File.Exists(target)){
            // Copies to a temporary name first and moves it after, so a partial copy never sits
            // under the final name.
            string tmp=target+".tmp";File.Copy(path,tmp,true);
            File.Move(tmp,target);
        }
        return rel;
    }

    /// <summary>
    /// Round-trips through JSON to get a separate copy, then gives it a new Id so both can sit in
    /// one library.
    /// </summary>
    public static Cue Copy(Cue c){Cue k=Json.Deserialize<Cue>(Json.Serialize(c));k.Id=Guid.NewGuid().ToString("N");return k;}
}
}
