/*
 * Edits a Cue in a dialog that stacks labelled controls in a two-column grid. It offers live trim
 * markers on a waveform, hotkey capture, colour picking and preview playback through ClipSource.
 * On OK it checks the trim by opening a ClipSource, then writes an edited copy to Result. Waveform
 * reads the whole file once, off the UI thread, the first time it paints.
 */
using System; using System.Drawing; using System.IO; using System.Threading.Tasks; using System.Windows.Forms; using NAudio.Wave;
namespace BELNONEX
{
 public class EditorDialog : Form
 {
  protected TableLayoutPanel fields; protected ActionButton ok; int row;
  public EditorDialog(string title)
  {
   Text=title; Font=new Font("Segoe UI",10F); Size=new Size(650,510); MinimumSize=new Size(570,400); StartPosition=FormStartPosition.CenterParent;
   BackColor=Look.Background; ForeColor=Look.Ink; MaximizeBox=false; MinimizeBox=false;
   AutoScaleMode=AutoScaleMode.Dpi;
   fields=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new Padding(16)};
   fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,205F));fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
   FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
   ok=new ActionButton{Tag="primary",Text="Сохранить",DialogResult=DialogResult.OK,Size=new Size(135,35),Fill=Look.Accent,Ink=Color.White,Stroke=Color.Empty};
   ActionButton cancel=new ActionButton{Text="Отмена",DialogResult=DialogResult.Cancel,Size=new Size(110,35),Fill=Look.Surface};
   buttons.Controls.Add(ok);buttons.Controls.Add(cancel);
   Controls.Add(fields);Controls.Add(buttons);AcceptButton=ok;CancelButton=cancel;
   Shown+=delegate{Look.Apply(this);};
  }
  public void Field(string label,Control c,int height)
  {
   // Each call adds one fixed-height row, with the label in column 0 and the control filling
   // column 1.
   fields.RowCount=++row;fields.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
   fields.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,row-1);
   c.Dock=DockStyle.Fill;c.Margin=new Padding(3,5,3,5);fields.Controls.Add(c,1,row-1);
  }
  public TextBox TextField(string label,string value){TextBox t=new TextBox{Text=value};Field(label,t,40);return t;}
  public NumericUpDown Number(string label,decimal value,decimal min,decimal max,int digits)
  {NumericUpDown n=new NumericUpDown{Minimum=min,Maximum=max,DecimalPlaces=digits,Increment=digits==0?1M:.1M,Value=Math.Max(min,Math.Min(max,value))};Field(label,n,40);return n;}
  public CheckBox Check(string label,bool value)
  {Toggle c=new Toggle{Text=label,Checked=value};Field("",c,36);return c;}
  public ComboBox Choice(string label,string[] values,int index)
  {ComboBox c=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};c.Items.AddRange(values);if(values.Length>0)c.SelectedIndex=Math.Max(0,Math.Min(values.Length-1,index));Field(label,c,42);return c;}
  public void Note(string text){Label l=new Label{Text=text,ForeColor=Color.FromArgb(90,99,110)};Field("",l,65);}
 }

 public sealed class CueDialog : EditorDialog
 {
  public Cue Result;
  readonly Cue original; TextBox title,note,key; NumericUpDown start,end,vol; CheckBox loop; ActionButton color;
  Color chosen; WaveOutEvent preview; ClipSource source; Waveform wave;
  /// <summary>
  /// device is called each time a preview starts, so the output device is read at that moment.
  /// </summary>
  public CueDialog(Cue cue,Func<int> device):base("Свойства звука — "+cue.Title)
  {
   original=cue;Size=new Size(760,740);title=TextField("Название",cue.Title);note=TextField("Заметка",cue.Note);
   Label file=new Label{Text=string.IsNullOrEmpty(cue.OriginalName)?cue.Title+Path.GetExtension(cue.File):cue.OriginalName,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
   Field("Аудиофайл",file,36);
   wave=new Waveform{FileName=Store.Resolve(cue),Start=cue.Start,End=cue.End,Duration=cue.Duration};Field("Форма звука",wave,92);
   start=Number("Начало, сек",(decimal)cue.Start,0,864000,3);end=Number("Конец, сек (0 = весь)",(decimal)cue.End,0,864000,3);
   start.ValueChanged+=delegate{wave.Start=(double)start.Value;wave.Invalidate();};end.ValueChanged+=delegate{wave.End=(double)end.Value;wave.Invalidate();};
   vol=Number("Громкость, %",(decimal)(cue.Volume*100),0,100,0);loop=Check("Повторять по кругу",cue.Loop);
   key=TextField("Горячая клавиша",cue.Key);key.ReadOnly=true;
   // Keys are captured rather than typed. Backspace or Delete clears the field, and a lone
   // modifier press is ignored while the user is still building the combination. The checks
   // compare the full KeyData, so Escape, Space, D and F1–F12 are refused only when pressed bare,
   // while any Control combination is refused. Alt+D, for example, is accepted.
   key.KeyDown+=delegate(object s,KeyEventArgs e){e.SuppressKeyPress=true;if(e.KeyCode==Keys.Back || e.KeyCode==Keys.Delete){key.Text="";return;}if(e.KeyCode==Keys.ControlKey || e.KeyCode==Keys.ShiftKey || e.KeyCode==Keys.Menu)return;Keys k=e.KeyData;if(k==Keys.Escape || k==Keys.Space || k==Keys.D || k>=Keys.F1 && k<=Keys.F12 || ((k&Keys.Control)!=0)){MessageBox.Show("Эта клавиша зарезервирована. Используйте букву (кроме D), цифру или сочетание с Alt / Shift.");return;}key.Text=new KeysConverter().ConvertToString(k);};
   // The caption turns black on colours with brightness above 0.5 so it stays readable.
   chosen=Color.FromArgb(cue.Color);color=new ActionButton{Tag="custom-color",Text="Выбрать цвет…",Fill=chosen,Ink=chosen.GetBrightness()>.5?Color.Black:Color.White};
   color.Click+=delegate{using(ColorDialog d=new ColorDialog{Color=chosen,FullOpen=true}) if(d.ShowDialog(this)==DialogResult.OK){chosen=d.Color;color.Fill=chosen;color.Ink=chosen.GetBrightness()>.5?Color.Black:Color.White;color.Invalidate();}};Field("Цвет кнопки",color,42);
   ActionButton play=new ActionButton{Text="Прослушать фрагмент / остановить",Glyph="\uE768"};
   // The button toggles. A running preview is stopped; otherwise a ClipSource is opened from the
   // current spinner values and played at the chosen percent. If a start fails part way,
   // StopPreview cleans up before the message is shown.
   play.Click+=delegate{if(preview!=null){StopPreview();return;}try{source=new ClipSource(Store.Resolve(cue),(double)start.Value,(double)end.Value,loop.Checked);var v=new NAudio.Wave.SampleProviders.VolumeSampleProvider(source){Volume=(float)vol.Value/100F};preview=new WaveOutEvent{DeviceNumber=device()};preview.Init(v);preview.Play();}catch(Exception ex){StopPreview();MessageBox.Show(this,ex.Message,"Не удалось прослушать");}};Field("Проверка",play,42);
   Note("Для обрезки укажите секунды. Изменения не меняют исходный аудиофайл.\nВ поле клавиши: нажмите сочетание; Delete — убрать назначение.");
   // The preview always stops on close. On OK, an empty title keeps the dialog open.
   FormClosing+=delegate(object s,FormClosingEventArgs e){StopPreview();if(DialogResult==DialogResult.OK){if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show("Введите название звука.");e.Cancel=true;return;}
     try{
      // Opening and disposing a ClipSource checks the trim against the real file and throws for
      // ranges the spinners alone allow. The catch then shows the message and cancels the close.
      new ClipSource(Store.Resolve(original),(double)start.Value,(double)end.Value,loop.Checked).Dispose();
      // The copy keeps the original Id, so Result stays null unless the dialog closes with OK and
      // valid input.
      Result=Store.Copy(original);Result.Id=original.Id;Result.Title=title.Text.Trim();Result.Note=note.Text;
      Result.Start=(double)start.Value;Result.End=(double)end.Value;Result.Volume=(float)vol.Value/100F;Result.Loop=loop.Checked;Result.Color=chosen.ToArgb();Result.Key=key.Text;
     }catch(Exception ex){MessageBox.Show(ex.Message);e.Cancel=true;}
    }};
  }
  void StopPreview(){if(preview!=null){preview.Stop();preview.Dispose();preview=null;}if(source!=null){source.Dispose();source=null;}}
 }

 public sealed class Waveform:Control
 {
  public string FileName; public double Start,End,Duration; float[] peaks; bool started; volatile bool cancelled;
  /// <summary>
  /// Setting cancelled makes the background read stop at its next buffer.
  /// </summary>
  protected override void Dispose(bool disposing){cancelled=true;base.Dispose(disposing);}
  public Waveform(){DoubleBuffered=true;BackColor=Look.Dark;}
  protected override void OnPaint(PaintEventArgs e)
  {
   base.OnPaint(e);
   if(!started){started=true;Task.Run(delegate{
    // The whole file is read (start and end 0), and each sample's absolute value updates the peak
    // of one of 300 position buckets. With 600000 samples in total, sample 300000 falls in bucket
    // 150. Results reach the control through BeginInvoke only while it has a handle, and any
    // failure leaves the placeholder text showing.
    try{float[] values=new float[300];using(ClipSource s=new ClipSource(FileName,0,0,false)){long total=(long)(s.Duration*s.WaveFormat.SampleRate*s.WaveFormat.Channels),position=0;float[] buffer=new float[8192];int read;while(!cancelled&&(read=s.Read(buffer,0,buffer.Length))>0){for(int i=0;i<read;i++){int bucket=(int)Math.Min(299,(position+i)*300/Math.Max(1,total));values[bucket]=Math.Max(values[bucket],Math.Abs(buffer[i]));}position+=read;}}if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)delegate{peaks=values;Invalidate();});}catch{}
   });}
   if(peaks==null){TextRenderer.DrawText(e.Graphics,"Чтение звука…",Font,ClientRectangle,Color.Silver,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);return;}
   // Each bucket is drawn as a vertical line centred on the middle, at least 1 px tall, scaled to
   // the height less 8 px.
   using(Pen pen=new Pen(Color.FromArgb(138,193,178)))for(int i=0;i<peaks.Length;i++){float x=i*Width/(float)peaks.Length,h=Math.Max(1,peaks[i]*(Height-8)/2);e.Graphics.DrawLine(pen,x,Height/2-h,x,Height/2+h);}
   // Regions before Start and after End are darkened, and End 0 darkens nothing on the right.
   // Duration is floored at 0.001 to avoid dividing by zero.
   double total=Math.Max(.001,Duration);using(SolidBrush dim=new SolidBrush(Color.FromArgb(145,0,0,0))){e.Graphics.FillRectangle(dim,0,0,(float)(Width*Start/total),Height);if(End>0)e.Graphics.FillRectangle(dim,(float)(Width*End/total),0,Width,Height);}
  }
 }
}
