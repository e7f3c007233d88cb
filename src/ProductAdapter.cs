/*
 * Reads local browser evidence and performs reversible maintenance on it. ScanAsync walks each
 * known browser, its profiles, extensions, site-permission counts and registry policies, and emits
 * findings. Each actionable finding stores an encoded Target in its Path. RunAsync decodes that
 * Target from the finding the user picked and sends it to the tool with the matching id. Backups
 * and evidence reports go under SettingsStore.DataDirectory. Cache and extension moves go to
 * timestamped Quarantine folders, each with a restore.json record that RestoreLatest replays in
 * reverse, so a scan and a quarantine must come before a restore.
 */
using System.Diagnostics; using System.IO;
using System.IO.Compression; using System.Text.Json; using Microsoft.Win32;
namespace BrowserForgeUltimate;
public sealed class ProductAdapter : IProductAdapter
{
 public string Product => "BrowserForge Ultimate"; public string Brand => "BROWSERFORGE";
 public string Tagline => "Browser profiles, caches, extensions, permissions, policies and reversible maintenance from local evidence";
 public string InventoryTitle => "BROWSER PROFILE COMMAND CENTER";
 /// <summary>
 /// A new array is built on every read. Each id string here must match a case in the RunAsync
 /// switch, or the tool falls through to "Unknown tool.".
 /// </summary>
 public IReadOnlyList<ToolSpec> Tools => new[]
 {
  new ToolSpec("backup-profile","Back up selected profile settings","Creates a local ZIP of bookmarks, preferences, extension manifests and Firefox preference files; passwords and cookie databases are excluded.",false,false),
  new ToolSpec("backup-bookmarks","Back up selected bookmarks","Creates a dated copy of bookmark files only; cookies, history and passwords are never included.",false,false),
  new ToolSpec("profile-report","Export profile evidence","Writes profile size, cache surfaces and local configuration-file evidence without reading browsing-history contents.",false,false),
  new ToolSpec("extension-report","Export extension evidence","Writes discovered extension IDs, versions and declared manifest permissions for the selected browser/profile.",false,false),
  new ToolSpec("policy-report","Export browser policy evidence","Writes current-user and machine browser policy values to a dated JSON report.",false,false),
  new ToolSpec("clear-cache","Quarantine selected profile cache","Moves known cache folders into BrowserForge quarantine. The browser must be closed.",true,false),
  new ToolSpec("quarantine-code-cache","Quarantine code cache","Moves only Code Cache into reversible quarantine while the browser is closed.",true,false),
  new ToolSpec("quarantine-gpu-cache","Quarantine GPU cache","Moves only GPUCache into reversible quarantine while the browser is closed.",true,false),
  new ToolSpec("quarantine-service-worker","Quarantine service-worker cache","Moves only Service Worker CacheStorage into reversible quarantine while the browser is closed.",true,false),
  new ToolSpec("quarantine-extension","Quarantine selected extension","Moves only the selected extension folder into BrowserForge quarantine. The browser must be closed.",true,false),
  new ToolSpec("restore-latest","Restore latest quarantine","Restores the newest BrowserForge cache or extension quarantine record when original paths are free.",true,false),
  new ToolSpec("open-settings","Open selected browser settings","Opens the installed browser's own settings page.",false,false),
  new ToolSpec("open-extensions","Open selected browser extensions","Opens the installed browser's extension-management page.",false,false),
  new ToolSpec("open-privacy","Open browser privacy controls","Opens the selected browser's own privacy and security settings.",false,false),
  new ToolSpec("open-site-settings","Open site permissions","Opens the selected browser's own site-permission controls.",false,false),
  new ToolSpec("open-downloads","Open downloads manager","Opens the selected browser's own downloads page.",false,false),
  new ToolSpec("private-window","Open private window","Starts the selected installed browser in its supported private/incognito mode.",false,false)};

 /// <summary>
 /// Does all its work synchronously and returns a completed task. Findings come in a fixed order:
 /// per browser its own row, then its profiles and extensions, then its policies, and finally the
 /// default-browser and recovery rows.
 /// </summary>
 public Task<ScanSnapshot> ScanAsync(ForgeSettings settings, CancellationToken ct = default)
 {
  var snapshot=new ScanSnapshot();
  // Any exception, including the OperationCanceledException from a cancelled token, ends the scan
  // early. The findings gathered so far are still returned, with the message put in Error.
  try
  {
   foreach(var browser in Browsers())
   {
    // The running state is taken once per browser, before its profiles are scanned. It sets the
    // status text and lowers the severity to Info, so later profile rows report the state from
    // this moment.
    ct.ThrowIfCancellationRequested(); bool running=Process.GetProcessesByName(browser.Process).Length>0;
    // A missing profile root yields a single Info row, and that browser's profiles and policies
    // are skipped entirely.
    if(!Directory.Exists(browser.Root)){snapshot.Findings.Add(new("Browsers",browser.Name,"Not installed","Profile root not found","No local profile directory was found.",browser.Root,"Info"));continue;}
    string version=Version(browser.Exe);
    // The Path column carries an encoded BROWSER target rather than a plain path, so RunAsync can
    // rebuild the browser name, process and executable. A missing executable is encoded as an
    // empty string.
    snapshot.Findings.Add(new("Browsers",browser.Name,running?"Running":"Closed",version,"Installed browser and local profile root.",Encode(new("BROWSER",browser.Name,browser.Process,browser.Root,browser.Exe??"")),running?"Info":"Normal"));
    foreach(var profile in Profiles(browser))ScanProfile(snapshot,browser,profile,running,ct);
    ScanPolicies(snapshot,browser);
   }
   // If the key or its value is absent, the finding shows "Unavailable" instead of failing.
   using var userChoice=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
   snapshot.Findings.Add(new("Default browser","HTTP ProgId","Configured",userChoice?.GetValue("ProgId")?.ToString()??"Unavailable","Current-user Windows URL association evidence.",@"HKCU\...\UrlAssociations\http\UserChoice","Info"));
   // Each restore.json is one quarantine record not yet replayed, because RestoreLatest deletes a
   // record after a successful restore. For example, three cache moves and one restore leave a
   // count of two.
   int quarantine=Directory.Exists(Quarantine)?Directory.EnumerateFiles(Quarantine,"restore.json",SearchOption.AllDirectories).Count():0;
   snapshot.Findings.Add(new("Recovery","Quarantine records",quarantine>0?"Available":"None",quarantine.ToString(),"Reversible BrowserForge cache and extension moves.",Quarantine,quarantine>0?"Normal":"Info"));
  }
  catch(Exception exception){snapshot.Error=exception.Message;}
  return Task.FromResult(snapshot);
 }

 /// <summary>
 /// Exceptions from any tool are turned into a failed ToolResult that carries the exception
 /// message.
 /// </summary>
 public Task<ToolResult> RunAsync(string toolId,Finding? target,ForgeSettings settings,CancellationToken ct=default)
 {
  try
  {
   // Decode returns null unless the path splits into exactly five parts. Findings with plain
   // paths, such as the default-browser or site-permission rows, therefore reach each tool as
   // null, and every tool rejects that with a "Select…" message.
   var item=Decode(target?.Path);
   // Page URLs are resolved before OpenPage runs. A null item or an unmapped browser name gives an
   // empty page, which OpenPage treats as no valid selection.
   ToolResult result=toolId switch
   {
    "backup-profile"=>Backup(item),"backup-bookmarks"=>BackupBookmarks(item),"profile-report"=>ProfileReport(item),"extension-report"=>ExtensionReport(item),"policy-report"=>PolicyReport(item),
    "clear-cache"=>ClearCache(item),"quarantine-code-cache"=>QuarantineParts(item,new[]{"Code Cache"},"code cache"),"quarantine-gpu-cache"=>QuarantineParts(item,new[]{"GPUCache"},"GPU cache"),
    "quarantine-service-worker"=>QuarantineParts(item,new[]{Path.Combine("Service Worker","CacheStorage")},"service-worker cache"),"quarantine-extension"=>QuarantineExtension(item),"restore-latest"=>RestoreLatest(),
    "open-settings"=>OpenPage(item,SettingsPage(item?.Browser)),"open-extensions"=>OpenPage(item,ExtensionsPage(item?.Browser)),"open-privacy"=>OpenPage(item,PrivacyPage(item?.Browser)),
    "open-site-settings"=>OpenPage(item,SitePage(item?.Browser)),"open-downloads"=>OpenPage(item,DownloadsPage(item?.Browser)),"private-window"=>OpenPrivate(item),_=>new(false,"Unknown tool.","")};
   return Task.FromResult(result);
  }
  catch(Exception exception){return Task.FromResult(new ToolResult(false,exception.Message,""));}
 }

 /// <summary>
 /// Sizes come only from file lengths, never file contents. Cookie size adds both the
 /// Network\Cookies and top-level Cookies locations, so whichever layout is present is counted and
 /// a missing file counts as 0.
 /// </summary>
 private static void ScanProfile(ScanSnapshot snapshot,Browser browser,string profile,bool running,CancellationToken ct)
 {
  long cache=CacheDirectories(profile).Where(Directory.Exists).Sum(SafeSize);
  long cookies=FileSize(Path.Combine(profile,"Network","Cookies"))+FileSize(Path.Combine(profile,"Cookies"));
  long history=FileSize(Path.Combine(profile,"History")); long bookmarks=FileSize(Path.Combine(profile,"Bookmarks"));
  snapshot.Findings.Add(new("Profiles",$"{browser.Name} • {Path.GetFileName(profile)}",running?"Browser running":"Ready","Cache "+Size(cache),$"Cookies DB {Size(cookies)} • History DB {Size(history)} • Bookmarks {Size(bookmarks)}. Sizes are local file evidence; contents are not read.",Encode(new("PROFILE",browser.Name,browser.Process,profile,browser.Exe??"")),running?"Info":"Normal"));
  // Inside Extensions, each child folder is one extension id and its subfolders are versions. The
  // version folder that sorts last as case-insensitive text is chosen, and its manifest.json
  // supplies the name, version and permissions. Only the first 500 ids are listed. An unnamed
  // manifest falls back to the id folder name. Site-permission counts are read only for
  // Chromium-layout browsers.
  if(browser.Chromium){string ext=Path.Combine(profile,"Extensions");if(Directory.Exists(ext))foreach(var directory in SafeDirectories(ext).Take(500)){ct.ThrowIfCancellationRequested();string? latest=SafeDirectories(directory).OrderByDescending(x=>x,StringComparer.OrdinalIgnoreCase).FirstOrDefault();var m=Manifest(latest is null?null:Path.Combine(latest,"manifest.json"));snapshot.Findings.Add(new("Extensions",m.Name==""?Path.GetFileName(directory):m.Name,"Installed",m.Version,$"ID {Path.GetFileName(directory)} • Permissions: {m.Permissions}",Encode(new("EXTENSION",browser.Name,browser.Process,directory,browser.Exe??"")),"Info"));}ScanContentSettings(snapshot,browser.Name,profile);}
  else{var extensions=Path.Combine(profile,"extensions.json");if(File.Exists(extensions))snapshot.Findings.Add(new("Extensions",$"{browser.Name} extensions registry","Available",Size(FileSize(extensions)),"Firefox extension metadata file; contents are not modified during scan.",Encode(new("PROFILE",browser.Name,browser.Process,profile,browser.Exe??"")),"Info"));}
 }
 /// <summary>
 /// Parses Preferences and reads profile.content_settings.exceptions. Each property becomes one
 /// finding, whose value is the number of child entries, or "0" when the property is not an object.
 /// A missing file or missing path returns silently. A parse or read error is swallowed, so a
 /// locked or malformed Preferences file adds no rows.
 /// </summary>
 private static void ScanContentSettings(ScanSnapshot output,string browser,string profile)
 {
  string prefs=Path.Combine(profile,"Preferences");if(!File.Exists(prefs))return;try{using var doc=JsonDocument.Parse(File.ReadAllText(prefs));if(!doc.RootElement.TryGetProperty("profile",out var p)||!p.TryGetProperty("content_settings",out var c)||!c.TryGetProperty("exceptions",out var exceptions))return;foreach(var item in exceptions.EnumerateObject())output.Findings.Add(new("Site permissions",$"{browser} • {item.Name}","Configured",item.Value.ValueKind==JsonValueKind.Object?item.Value.EnumerateObject().Count().ToString():"0","Count of stored site-specific exceptions. BrowserForge does not label each permission malicious.",prefs,"Info"));}catch{}
 }
 /// <summary>
 /// Browser names without a registry mapping return at once and produce no policy rows. Both hives
 /// are read through the 64-bit view. A failure on one hive is swallowed so the other is still
 /// read, and every value becomes a "Review" finding.
 /// </summary>
 private static void ScanPolicies(ScanSnapshot output,Browser browser)
 {
  string key=browser.Name switch{"Chrome"=>@"Google\Chrome","Edge"=>@"Microsoft\Edge","Brave"=>@"BraveSoftware\Brave","Firefox"=>@"Mozilla\Firefox",_=>""};if(key=="")return;
  foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine}){try{using var root=RegistryKey.OpenBaseKey(hive,RegistryView.Registry64);using var policy=root.OpenSubKey(@"Software\Policies\"+key);if(policy is null)continue;foreach(string name in policy.GetValueNames())output.Findings.Add(new("Policies",$"{browser.Name} • {name}","Managed",policy.GetValue(name)?.ToString()??"","Browser policy from the Windows registry.",$@"{hive}\Software\Policies\{key}","Review"));}catch{}}
 }

 /// <summary>
 /// Requires a PROFILE target whose folder still exists. The ZIP name is the sanitized
 /// "browser-profile" plus a second-resolution timestamp. For example, browser "X" and profile
 /// "Profile 1" give "X-Profile_1-&lt;stamp&gt;.zip".
 /// </summary>
 private static ToolResult Backup(Target? target)
 {
  if(target?.Kind!="PROFILE"||!Directory.Exists(target.Path))return new(false,"Select a browser profile finding first.","");
  Directory.CreateDirectory(Backups);string zip=Path.Combine(Backups,Sanitize(target.Browser+"-"+Path.GetFileName(target.Path))+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip");using var archive=ZipFile.Open(zip,ZipArchiveMode.Create);
  // The list covers files from both profile layouts. Add skips any that are absent in this
  // profile, so a profile only gets entries for the files it actually has.
  foreach(string file in new[]{"Bookmarks","Bookmarks.bak","Preferences","Secure Preferences","extensions.json","prefs.js","user.js","containers.json","handlers.json"})Add(archive,Path.Combine(target.Path,file),file);
  // At most 2000 manifests are added. Entry names keep their folder structure relative to
  // Extensions, with backslashes turned to forward slashes as ZIP paths expect, e.g.
  // "ExtensionManifests/<id>/<version>/manifest.json".
  string extensions=Path.Combine(target.Path,"Extensions");if(Directory.Exists(extensions))foreach(string file in SafeFiles(extensions,"manifest.json",SearchOption.AllDirectories).Take(2000))Add(archive,file,"ExtensionManifests/"+Path.GetRelativePath(extensions,file).Replace('\\','/'));
  return new(true,"Profile settings backup created. Password and cookie databases were excluded.",zip);
 }
 private static ToolResult BackupBookmarks(Target? target)
 {
  if(target?.Kind!="PROFILE"||!Directory.Exists(target.Path))return new(false,"Select a browser profile finding first.","");
  // Each run copies into a new timestamped folder with overwrite disabled. Only the three listed
  // files are considered, and copied counts how many existed. If none existed, the empty folder
  // still remains but the result is a failure.
  Directory.CreateDirectory(Backups);string folder=Path.Combine(Backups,Sanitize(target.Browser+"-"+Path.GetFileName(target.Path))+"-bookmarks-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"));Directory.CreateDirectory(folder);int copied=0;foreach(string file in new[]{"Bookmarks","Bookmarks.bak","places.sqlite"}){string source=Path.Combine(target.Path,file);if(File.Exists(source)){File.Copy(source,Path.Combine(folder,file),false);copied++;}}
  return copied>0?new(true,$"Backed up {copied} bookmark files. Cookies, history and passwords were excluded.",folder):new(false,"No supported bookmark files were found.","");
 }
 private static ToolResult ProfileReport(Target? target)
 {
  if(target?.Kind!="PROFILE"||!Directory.Exists(target.Path))return new(false,"Select a browser profile finding first.","");
  // Every known cache folder is listed with whether it exists. A missing folder reports 0 bytes
  // instead of being dropped, so the report always has the same five entries.
  var caches=CacheDirectories(target.Path).Select(p=>new{Path=p,Exists=Directory.Exists(p),Bytes=Directory.Exists(p)?SafeSize(p):0L}).ToList();
  // TotalBytes walks the whole profile tree. If any part of that walk throws, SafeSize reports 0
  // for the entire profile.
  var output=new{At=DateTime.Now,target.Browser,Profile=target.Path,TotalBytes=SafeSize(target.Path),Caches=caches,BookmarksBytes=FileSize(Path.Combine(target.Path,"Bookmarks")),CookiesDatabaseBytes=FileSize(Path.Combine(target.Path,"Network","Cookies"))+FileSize(Path.Combine(target.Path,"Cookies")),HistoryDatabaseBytes=FileSize(Path.Combine(target.Path,"History")),Note="Database contents were not read."};
  return WriteJson("profile",target.Browser,output);
 }
 private static ToolResult ExtensionReport(Target? target)
 {
  // Accepts a PROFILE target, which reads its Extensions subfolder, or an EXTENSION target, which
  // reports only the selected extension folder.
  if(target is null||!Directory.Exists(target.Path))return new(false,"Select a browser profile or extension finding first.","");
  string root=target.Kind=="EXTENSION"?target.Path:Path.Combine(target.Path,"Extensions");if(!Directory.Exists(root))return new(false,"No Chromium extension folder exists for the selected target.","");
  // Uses the same pick-the-last-version-folder rule as the scan, capped at 1000 folders. Each
  // entry keeps the folder path so it can be matched back to disk.
  var items=new List<object>();foreach(string directory in (target.Kind=="EXTENSION"?new[]{root}:SafeDirectories(root)).Take(1000)){string? version=SafeDirectories(directory).OrderByDescending(x=>x,StringComparer.OrdinalIgnoreCase).FirstOrDefault();var m=Manifest(version is null?null:Path.Combine(version,"manifest.json"));items.Add(new{Id=Path.GetFileName(directory),m.Name,m.Version,m.Permissions,Path=directory});}
  return WriteJson("extensions",target.Browser,items);
 }
 private static ToolResult PolicyReport(Target? target)
 {
  if(target is null)return new(false,"Select an installed browser finding first.","");
  // This name-to-key mapping duplicates the one in ScanPolicies, and the two must stay in sync for
  // reports to match the scan.
  string key=target.Browser switch{"Chrome"=>@"Google\Chrome","Edge"=>@"Microsoft\Edge","Brave"=>@"BraveSoftware\Brave","Firefox"=>@"Mozilla\Firefox",_=>""};if(key=="")return new(false,"No Windows policy registry mapping is available for this browser.","");
  var values=new List<object>();
  // Unlike the scan, each value also records its registry kind, and a value with no data
  // serializes as null.
  foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine}){try{using var root=RegistryKey.OpenBaseKey(hive,RegistryView.Registry64);using var policy=root.OpenSubKey(@"Software\Policies\"+key);if(policy is null)continue;foreach(string name in policy.GetValueNames())values.Add(new{Hive=hive.ToString(),Name=name,Value=policy.GetValue(name)?.ToString(),Kind=policy.GetValueKind(name).ToString()});}catch{}}
  return WriteJson("policies",target.Browser,values);
 }
 /// <summary>
 /// Reports go to the Evidence folder, named browser-kind-timestamp. Two reports of the same kind
 /// for the same browser within one second share a name, and File.WriteAllText replaces the earlier
 /// one.
 /// </summary>
 private static ToolResult WriteJson(string kind,string browser,object value)
 {
  string folder=Path.Combine(SettingsStore.DataDirectory,"Evidence");Directory.CreateDirectory(folder);string file=Path.Combine(folder,$"{Sanitize(browser)}-{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.json");File.WriteAllText(file,JsonSerializer.Serialize(value,new JsonSerializerOptions{WriteIndented=true}));return new(true,$"Browser {kind} evidence exported.",file);
 }
 /// <summary>
 /// The process check comes before any move, because moving folders a running browser holds open
 /// could fail partway or disturb the browser.
 /// </summary>
 private static ToolResult ClearCache(Target? target)
 {
  if(target?.Kind!="PROFILE"||!Directory.Exists(target.Path))return new(false,"Select a browser profile finding first.","");
  if(Running(target.Process))return new(false,$"Close {target.Browser} before quarantining its cache.","");
  var moves=new List<MoveRecord>();string folder=NewQuarantine();
  // Each destination is the sanitized relative path, so nested caches cannot collide inside one
  // quarantine folder. For example, "Service Worker\CacheStorage" becomes
  // "Service_Worker_CacheStorage".
  // If a move fails, restore.json is still written for the folders already moved, so RestoreLatest
  // can bring them back, and the error is passed on.
  try{foreach(string source in CacheDirectories(target.Path).Where(Directory.Exists)){string destination=Path.Combine(folder,Sanitize(Path.GetRelativePath(target.Path,source)));Directory.Move(source,destination);moves.Add(new(source,destination));}}catch when(moves.Count>0){SaveRestore(folder,moves);throw;}
  // Otherwise restore.json is written only after the moves. A quarantine folder with no record is
  // not counted by the scan and cannot be picked by RestoreLatest.
  if(moves.Count==0)return new(false,"No supported cache folders were found.","");SaveRestore(folder,moves);return new(true,$"Quarantined {moves.Count} cache folders.",folder);
 }
 /// <summary>
 /// Same flow as ClearCache, but limited to the given relative paths. The label is used only in the
 /// user messages.
 /// </summary>
 private static ToolResult QuarantineParts(Target? target,string[] relative,string label)
 {
  if(target?.Kind!="PROFILE"||!Directory.Exists(target.Path))return new(false,"Select a browser profile finding first.","");
  if(Running(target.Process))return new(false,$"Close {target.Browser} before quarantining its {label}.","");
  var moves=new List<MoveRecord>();string folder=NewQuarantine();
  foreach(string relativePath in relative){string source=Path.Combine(target.Path,relativePath);if(Directory.Exists(source)){string destination=Path.Combine(folder,Sanitize(relativePath));Directory.Move(source,destination);moves.Add(new(source,destination));}}
  if(moves.Count==0)return new(false,$"No supported {label} folder was found.","");SaveRestore(folder,moves);return new(true,$"Quarantined {moves.Count} {label} folder(s).",folder);
 }
 /// <summary>
 /// Moves the whole extension id folder, with every version inside it, into a new quarantine folder
 /// under its id name. The record holds that single move.
 /// </summary>
 private static ToolResult QuarantineExtension(Target? target)
 {
  if(target?.Kind!="EXTENSION"||!Directory.Exists(target.Path))return new(false,"Select an extension finding first.","");
  if(Running(target.Process))return new(false,$"Close {target.Browser} before quarantining an extension.","");
  string folder=NewQuarantine();string destination=Path.Combine(folder,Path.GetFileName(target.Path));Directory.Move(target.Path,destination);SaveRestore(folder,new List<MoveRecord>{new(target.Path,destination)});
  return new(true,"Selected extension folder quarantined. The browser may restore managed or synchronized extensions.",folder);
 }
 /// <summary>
 /// Picks the restore.json with the newest last-write time. Moves are replayed in reverse so nested
 /// paths come back in a valid order. Entries whose quarantined folder is already gone are skipped.
 /// </summary>
 private static ToolResult RestoreLatest()
 {
  string? record=Directory.Exists(Quarantine)?SafeFiles(Quarantine,"restore.json",SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault():null;if(record is null)return new(false,"No quarantine record exists.","");
  // Restoring stops at the first original path that already exists, so nothing on disk is
  // overwritten. In that case the record is kept, and restore can be retried after the path is
  // cleared.
  var moves=JsonSerializer.Deserialize<List<MoveRecord>>(File.ReadAllText(record))??new();int restored=0;foreach(var move in moves.AsEnumerable().Reverse()){if(!Directory.Exists(move.Quarantined))continue;if(Directory.Exists(move.Original))return new(false,"Restore stopped because an original path already exists: "+move.Original,"");Directory.CreateDirectory(Path.GetDirectoryName(move.Original)!);Directory.Move(move.Quarantined,move.Original);restored++;}
  // The record is deleted only when at least one folder came back. That removes it from the scan
  // count and from the next RestoreLatest choice.
  if(restored==0)return new(false,"The latest quarantine record contains no restorable folders.","");File.Delete(record);return new(true,$"Restored {restored} quarantined folders.","");
 }
 /// <summary>
 /// The page URL is passed as a command-line argument to the browser's own executable, not opened
 /// through the shell's URL handler. That way the selected browser, and not the default one, shows
 /// the page.
 /// </summary>
 private static ToolResult OpenPage(Target? target,string page)
 {
  if(target is null||string.IsNullOrWhiteSpace(target.Exe)||!File.Exists(target.Exe)||page=="")return new(false,"Select an installed browser finding first.","");
  Process.Start(new ProcessStartInfo(target.Exe,page){UseShellExecute=true});return new(true,"Browser management page opened.","");
 }
 private static ToolResult OpenPrivate(Target? target)
 {
  if(target is null||string.IsNullOrWhiteSpace(target.Exe)||!File.Exists(target.Exe))return new(false,"Select an installed browser finding first.","");
  // Firefox gets "-private-window", Opera gets "--private", and every other browser gets
  // "--incognito".
  string argument=target.Browser=="Firefox"?"-private-window":target.Browser=="Opera"?"--private":"--incognito";
  Process.Start(new ProcessStartInfo(target.Exe,argument){UseShellExecute=true});return new(true,$"{target.Browser} private window requested.","");
 }

 /// <summary>
 /// Yields entries lazily, with a fixed name, process name, profile root and executable path. An
 /// executable that is not found is null, which later disables the open and private-window tools
 /// for that browser.
 /// </summary>
 private static IEnumerable<Browser> Browsers()
 {
  string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
  yield return new("Chrome","chrome",Path.Combine(local,@"Google\Chrome\User Data"),FindExe(@"Google\Chrome\Application\chrome.exe"),true);
  yield return new("Edge","msedge",Path.Combine(local,@"Microsoft\Edge\User Data"),FindExe(@"Microsoft\Edge\Application\msedge.exe"),true);
  yield return new("Brave","brave",Path.Combine(local,@"BraveSoftware\Brave-Browser\User Data"),FindExe(@"BraveSoftware\Brave-Browser\Application\brave.exe"),true);
  // The trailing true sets RootIsProfile, so this browser's root folder is itself its only
  // profile.
  yield return new("Opera","opera",Path.Combine(roaming,@"Opera Software\Opera Stable"),FindExe(@"Programs\Opera\opera.exe"),true,true);
  yield return new("Firefox","firefox",Path.Combine(roaming,@"Mozilla\Firefox\Profiles"),FindProgramFiles(@"Mozilla Firefox\firefox.exe"),false);
 }
 /// <summary>
 /// The Firefox root contains only profile folders, so every subfolder counts. Chromium roots
 /// also hold non-profile folders, so only "Default" and "Profile N" folders are accepted.
 /// </summary>
 private static IEnumerable<string> Profiles(Browser b){ if(b.RootIsProfile)return new[]{b.Root}; if(b.Name=="Firefox")return SafeDirectories(b.Root); return SafeDirectories(b.Root).Where(x=>Path.GetFileName(x)=="Default"||Path.GetFileName(x).StartsWith("Profile ",StringComparison.OrdinalIgnoreCase)); }
 /// <summary>
 /// The list covers both layouts: four Chromium cache locations plus cache2. A profile normally has
 /// only some of them, and callers filter by existence.
 /// </summary>
 private static IEnumerable<string> CacheDirectories(string p)=>new[]{Path.Combine(p,"Cache"),Path.Combine(p,"Code Cache"),Path.Combine(p,"GPUCache"),Path.Combine(p,"Service Worker","CacheStorage"),Path.Combine(p,"cache2")};
 /// <summary>
 /// Checks local app data, then Program Files, then Program Files (x86), and returns the first
 /// existing path.
 /// </summary>
 private static string? FindExe(string relative){foreach(string root in new[]{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}){string p=Path.Combine(root,relative);if(File.Exists(p))return p;}return null;}
 /// <summary>
 /// Unlike FindExe, this does not check local app data.
 /// </summary>
 private static string? FindProgramFiles(string relative)=>new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}.Select(x=>Path.Combine(x,relative)).FirstOrDefault(File.Exists);
 private static string Version(string? exe){try{return exe is null?"Executable not found":FileVersionInfo.GetVersionInfo(exe).FileVersion??"Version unavailable";}catch{return "Version unavailable";}}
 /// <summary>
 /// A null file gives empty name and version with "None declared". Any read or parse error gives
 /// "Unreadable manifest" and "Unknown". Only array-valued permissions are read, and at most 20 of
 /// them are joined with commas.
 /// </summary>
 private static (string Name,string Version,string Permissions) Manifest(string? file){try{if(file is null)return ("","","None declared");using var doc=JsonDocument.Parse(File.ReadAllText(file));var root=doc.RootElement;string name=root.TryGetProperty("name",out var n)?n.ToString():"";string version=root.TryGetProperty("version",out var v)?v.ToString():"";string permissions=root.TryGetProperty("permissions",out var p)&&p.ValueKind==JsonValueKind.Array?string.Join(", ",p.EnumerateArray().Select(y=>y.ToString()).Take(20)):"None declared";return (name,version,permissions);}catch{return ("","Unreadable manifest","Unknown");}}
 /// <summary>
 /// An empty process name counts as not running.
 /// </summary>
 private static bool Running(string process)=> !string.IsNullOrWhiteSpace(process) && Process.GetProcessesByName(process).Length>0;
 /// <summary>
 /// Any access error anywhere in the tree makes the whole result 0, not a partial sum.
 /// </summary>
 private static long SafeSize(string path){try{return Directory.EnumerateFiles(path,"*",SearchOption.AllDirectories).Sum(FileSize);}catch{return 0;}}
 private static long FileSize(string path){try{return new FileInfo(path).Length;}catch{return 0;}}
 private static IEnumerable<string> SafeDirectories(string path){try{return Directory.EnumerateDirectories(path);}catch{return Array.Empty<string>();}}
 private static IEnumerable<string> SafeFiles(string path,string pattern,SearchOption option){try{return Directory.EnumerateFiles(path,pattern,option);}catch{return Array.Empty<string>();}}
 /// <summary>
 /// Uses binary units with one decimal place (two for GB). For example, 1536 gives "1.5 KB",
 /// 5242880 gives "5.0 MB", and 1023 gives "1023 B".
 /// </summary>
 private static string Size(long n)=>n>=1024*1024*1024?$"{n/1024.0/1024/1024:0.00} GB":n>=1024*1024?$"{n/1024.0/1024:0.0} MB":n>=1024?$"{n/1024.0:0.0} KB":$"{n} B";
 /// <summary>
 /// A missing file is skipped. A file that cannot be read, such as one locked by a running browser,
 /// is left out silently so the rest of the archive is still written.
 /// </summary>
 private static void Add(ZipArchive zip,string file,string entry){if(File.Exists(file))try{zip.CreateEntryFromFile(file,entry,CompressionLevel.Optimal);}catch{}}
 /// <summary>
 /// The millisecond part keeps two quarantines started in the same second from sharing a folder and
 /// overwriting each other's restore.json.
 /// </summary>
 private static string NewQuarantine(){string path=Path.Combine(Quarantine,DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));Directory.CreateDirectory(path);return path;}
 private static void SaveRestore(string folder,List<MoveRecord> moves)=>File.WriteAllText(Path.Combine(folder,"restore.json"),JsonSerializer.Serialize(moves,new JsonSerializerOptions{WriteIndented=true}));
 /// <summary>
 /// Each field is percent-escaped before joining, so a colon inside a path becomes %3A and cannot
 /// form the "::" separator. For example, a path "C:\P" is written as "C%3A%5CP".
 /// </summary>
 private static string Encode(Target t)=>string.Join("::",new[]{t.Kind,t.Browser,t.Process,t.Path,t.Exe}.Select(Uri.EscapeDataString));
 /// <summary>
 /// Any count of parts other than five yields null, which is how a plain-path finding is told apart
 /// from an encoded target.
 /// </summary>
 private static Target? Decode(string? value){string[] p=(value??"").Split("::");return p.Length==5?new(Uri.UnescapeDataString(p[0]),Uri.UnescapeDataString(p[1]),Uri.UnescapeDataString(p[2]),Uri.UnescapeDataString(p[3]),Uri.UnescapeDataString(p[4])):null;}
 private static string SettingsPage(string? b)=>b switch{"Chrome"=>"chrome://settings","Edge"=>"edge://settings","Brave"=>"brave://settings","Opera"=>"opera://settings","Firefox"=>"about:preferences",_=>""};
 private static string ExtensionsPage(string? b)=>b switch{"Chrome"=>"chrome://extensions","Edge"=>"edge://extensions","Brave"=>"brave://extensions","Opera"=>"opera://extensions","Firefox"=>"about:addons",_=>""};
 private static string PrivacyPage(string? b)=>b switch{"Chrome"=>"chrome://settings/privacy","Edge"=>"edge://settings/privacy","Brave"=>"brave://settings/privacy","Opera"=>"opera://settings/privacy","Firefox"=>"about:preferences#privacy",_=>""};
 private static string SitePage(string? b)=>b switch{"Chrome"=>"chrome://settings/content","Edge"=>"edge://settings/content","Brave"=>"brave://settings/content","Opera"=>"opera://settings/content","Firefox"=>"about:preferences#privacy",_=>""};
 private static string DownloadsPage(string? b)=>b switch{"Chrome"=>"chrome://downloads","Edge"=>"edge://downloads","Brave"=>"brave://downloads","Opera"=>"opera://downloads","Firefox"=>"about:downloads",_=>""};
 /// <summary>
 /// Letters, digits, '-', '.' and '_' are kept, and every other character becomes '_'. For example,
 /// "Service Worker\CacheStorage" becomes "Service_Worker_CacheStorage".
 /// </summary>
 private static string Sanitize(string value)=>string.Concat(value.Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='.'||c=='_'?c:'_'));
 /// <summary>
 /// Chromium chooses the extension, site-permission and profile-name rules. RootIsProfile makes
 /// Root the only profile.
 /// </summary>
 private sealed record Browser(string Name,string Process,string Root,string? Exe,bool Chromium,bool RootIsProfile=false);
 /// <summary>
 /// Kind is one of BROWSER, PROFILE or EXTENSION, set by the scan. Tools check Kind before acting
 /// on Path.
 /// </summary>
 private sealed record Target(string Kind,string Browser,string Process,string Path,string Exe);
 /// <summary>
 /// Serialized as a list into restore.json. The property names must stay stable, or older records
 /// will no longer deserialize.
 /// </summary>
 private sealed record MoveRecord(string Original,string Quarantined);
 /// <summary>
 /// Recomputed from SettingsStore.DataDirectory on every read. Callers create the folder before
 /// writing into it.
 /// </summary>
 private static string Backups=>Path.Combine(SettingsStore.DataDirectory,"ProfileBackups");
 private static string Quarantine=>Path.Combine(SettingsStore.DataDirectory,"Quarantine");
}
