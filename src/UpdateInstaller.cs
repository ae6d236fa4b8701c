using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Security.Cryptography; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
namespace BELNONEX
{
 /// <summary>
 /// A stage is a temp folder "DjRUS-update-&lt;guid&gt;" holding the new DjRUS.exe, plan.json, the
 /// worker's copy of the running program in worker\, and the go file ShowRelease writes just
 /// before the program closes.
 /// </summary>
 public static class UpdateInstaller
 {
  const string NewExe="DjRUS.exe",PlanFile="plan.json",GoFile="go",WorkerDir="worker";
  static string Hash(string path){using(var sha=SHA256.Create())using(var f=File.OpenRead(path))return string.Concat(sha.ComputeHash(f).Select(b=>b.ToString("x2")));}
  /// <summary>
  /// Progress is whole percent when the server sends a length. Cancelling closes the response so a
  /// stalled read ends too; any failure, a wrong SHA-256 included, removes the stage.
  /// </summary>
  public static async Task<string> DownloadAsync(DjrusRelease release,IProgress<int> progress,CancellationToken token)
  {
   string stage=Path.Combine(Path.GetTempPath(),"DjRUS-update-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
   try
   {
    string exe=Path.Combine(stage,NewExe);
    using(var http=new HttpClient())
    using(var response=await http.GetAsync(release.url,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false))
    using(token.Register(response.Dispose))
    {
     response.EnsureSuccessStatusCode();
     long total=response.Content.Headers.ContentLength??-1,done=0;int n,shown=-1;var buffer=new byte[81920];
     using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
     using(var output=File.Create(exe))
      while((n=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0)
      {
       output.Write(buffer,0,n);done+=n;
       if(total>0&&progress!=null&&(int)Math.Min(100,done*100/total)!=shown)progress.Report(shown=(int)Math.Min(100,done*100/total));
      }
     token.ThrowIfCancellationRequested();
    }
    if(!string.Equals(Hash(exe),(release.sha256??"").Trim(),StringComparison.OrdinalIgnoreCase))throw new IOException("Загруженный файл обновления повреждён или подменён. Попробуйте позже.");
    return stage;
   }
   catch(Exception ex)
   {
    CleanupStage(stage);
    if(token.IsCancellationRequested&&!(ex is OperationCanceledException))throw new OperationCanceledException(token);
    throw;
   }
  }
  /// <summary>
  /// The worker is this program run from a copy in the stage, so the exe it replaces is not the one
  /// running it. The .dll and .config files beside the exe go along so the copy can start.
  /// </summary>
  public static Task PrepareWorker(string stage,DjrusRelease release,string[] args)
  {
   return Task.Run(() =>
   {
    string target=typeof(UpdateInstaller).Assembly.Location,worker=Path.Combine(stage,WorkerDir);Directory.CreateDirectory(worker);
    foreach(var f in Directory.GetFiles(Path.GetDirectoryName(target)))
     if(f==target||f.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||f.EndsWith(".config",StringComparison.OrdinalIgnoreCase))File.Copy(f,Path.Combine(worker,Path.GetFileName(f)),true);
    var plan=new UpdatePlan{Parent=Process.GetCurrentProcess().Id,Target=target,OriginalHash=Hash(target),NewHash=Hash(Path.Combine(stage,NewExe)),Version=release.version,OpenFiles=args};
    string planPath=Path.Combine(stage,PlanFile);File.WriteAllText(planPath,Store.Json.Serialize(plan));
    using(Process.Start(new ProcessStartInfo(Path.Combine(worker,Path.GetFileName(target)),Arguments("--update-worker",planPath)){UseShellExecute=false,WorkingDirectory=worker})){}
   });
  }
  /// <summary>
  /// Runs without a window. Waits for the program to exit; without the go file the close was not
  /// for an install and nothing changes. Otherwise the target is replaced only if it is still the
  /// exe the plan was made from, and the backup goes back if the new copy does not check out. The
  /// program is started again either way. 0 means installed.
  /// </summary>
  public static int RunWorker(string planPath)
  {
   UpdatePlan plan;string stage;
   try{planPath=Path.GetFullPath(planPath);stage=Path.GetDirectoryName(planPath);plan=Store.Json.Deserialize<UpdatePlan>(File.ReadAllText(planPath));}catch(Exception){return 2;}
   // Polled, because Mono's WaitForExit returns at once for a process this one did not start.
   while(true){try{using(var parent=Process.GetProcessById(plan.Parent))if(parent.HasExited)break;}catch(Exception){break;}Thread.Sleep(200);}
   if(!File.Exists(Path.Combine(stage,GoFile)))return 1;
   bool installed=false;string backup=Path.Combine(stage,"DjRUS.old.exe");
   try
   {
    File.Copy(plan.Target,backup,true);
    if(Hash(backup)==plan.OriginalHash&&Hash(Path.Combine(stage,NewExe))==plan.NewHash)
    {
     try{File.Copy(Path.Combine(stage,NewExe),plan.Target,true);installed=Hash(plan.Target)==plan.NewHash;}catch(Exception){}
     if(!installed)File.Copy(backup,plan.Target,true);
    }
   }
   catch(Exception){}
   try{using(Process.Start(new ProcessStartInfo(plan.Target,Arguments(plan.OpenFiles??new string[0])){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(plan.Target)})){}}catch(Exception){}
   // On Windows the worker's own copy stays until the temp folder is cleaned.
   CleanupStage(stage);
   return installed?0:1;
  }
  public static void CleanupStage(string stage){try{Directory.Delete(stage,true);}catch(Exception){}}
  /// <summary>
  /// Every argument is quoted so empty ones survive. Windows splits by the CommandLineToArgvW rules
  /// (backslashes double only before a quote); Mono on Linux splits like a shell, so there every
  /// backslash and quote is escaped.
  /// </summary>
  static string Arguments(params string[] args)
  {
   return string.Join(" ",args.Select(a=>"\""+(Path.DirectorySeparatorChar=='/'?(a??"").Replace("\\","\\\\").Replace("\"","\\\""):Regex.Replace(Regex.Replace(a??"",@"(\\*)""",@"$1$1\"""),@"(\\+)$","$1$1"))+"\""));
  }
 }
}
