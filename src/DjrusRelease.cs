using System; using System.Collections.Generic;
namespace BELNONEX
{
 /// <summary>
 /// One release manifest, read by JavaScriptSerializer into plain lowercase fields: version ("1.1.0"),
 /// url (absolute address of the new DjRUS.exe), sha256 (hex of that file) and changes (release note
 /// lines per language code, for example "ru" and "en"). The key is not "notes": Mono's serializer
 /// matches members ignoring case, finds the Notes method and leaves the field null.
 /// </summary>
 public sealed class DjrusRelease
 {
  public string version, url, sha256;
  public Dictionary<string,string[]> changes;
  /// <summary>
  /// Compared as System.Version with missing parts as 0, so "1.10" is above "1.9.0" and "1.0.0.0"
  /// equals 1.0.0; an unreadable version is never newer.
  /// </summary>
  public bool IsNewer{get{Version v;return Version.TryParse(version,out v)&&new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision))>typeof(DjrusRelease).Assembly.GetName().Version;}}
  public string[] Notes(string lang){string[] lines;return changes!=null&&lang!=null&&changes.TryGetValue(lang,out lines)&&lines!=null?lines:new string[0];}
 }
}
