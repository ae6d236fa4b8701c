using System; using System.Net.Http; using System.Threading.Tasks;
namespace BELNONEX
{
 /// <summary>
 /// Reads the release manifest from the maker's site, or from DJRUS_UPDATE_FEED when that is set
 /// (a manifest on this machine for tests and tries).
 /// </summary>
 public sealed class UpdateService:IDisposable
 {
  public sealed class Result{public DjrusRelease Release;public bool Failed;}
  public const string DefaultFeed="https://developer.example/djrus/manifest.json";
  readonly HttpClient http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
  public static string Feed{get{string f=Environment.GetEnvironmentVariable("DJRUS_UPDATE_FEED");return string.IsNullOrWhiteSpace(f)?DefaultFeed:f.Trim();}}
  /// <summary>
  /// Major.Minor.Build of this assembly, which the csproj's Version sets: 1.0.0 gives "1.0.0".
  /// </summary>
  public static string DisplayVersion{get{var v=typeof(UpdateService).Assembly.GetName().Version;return v.Major+"."+v.Minor+"."+v.Build;}}
  /// <summary>
  /// Never throws: no network, an HTTP error or a manifest without a readable version gives
  /// Failed.
  /// </summary>
  public async Task<Result> CheckAsync(bool manual)
  {
   try
   {
    using(var response=await http.GetAsync(Feed).ConfigureAwait(false))
    {
     response.EnsureSuccessStatusCode();
     var release=Store.Json.Deserialize<DjrusRelease>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
     Version v;return release==null||!Version.TryParse(release.version,out v)?new Result{Failed=true}:new Result{Release=release};
    }
   }
   catch(Exception){return new Result{Failed=true};}
  }
  public void Dispose(){http.Dispose();}
 }
}
