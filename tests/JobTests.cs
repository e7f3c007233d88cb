/*
 * Drives ProductAdapter end to end against the files the sample script creates, checking scan
 * rows, tool outputs and quarantine records. All tests share one static adapter, one settings
 * object and one HOME tree, and several change that tree. Each quarantine test ends with
 * restore-latest, which puts the folders back and returns the record count to "0" for the next
 * test. StartTests turns off parallel runs for the assembly, so these tests run one at a time. The
 * helpers block on the async calls with .Result and rescan for every Row lookup, so each finding
 * matches the current files.
 */
using System.Diagnostics; using System.IO.Compression; using System.Text.Json; using BrowserForgeUltimate; using Xunit;
/// <summary>
/// Each job through ProductAdapter as the window joins it: scan, pick a finding, run a tool, on the
/// sample user that stubs/sample-user.sh lays out in the test host's HOME.
/// </summary>
public class JobTests
{
 /// <summary>
 /// HOME must be set: a null value reaches Path.Combine and throws inside the type initializer.
 /// Every expected path in the assertions is built from Default, so it must match the paths the
 /// adapter reports.
 /// </summary>
 static readonly string Home=Environment.GetEnvironmentVariable("HOME")!,Local=Path.Combine(Home,".local","share"),Default=Path.Combine(Local,@"Google\Chrome\User Data","Default");
 static readonly IProductAdapter Adapter=new ProductAdapter();static readonly ForgeSettings Settings=new();
 /// <summary>
 /// Runs the sample-user script from the test output folder with HOME as its argument. Standard
 /// output is read to the end before waiting, so a full pipe cannot stall the script. Then HOME's
 /// Program Files folder becomes the working directory.
 /// </summary>
 static JobTests(){using var p=Process.Start(new ProcessStartInfo("bash",$"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"stubs","sample-user.sh")}\" \"{Home}\""){UseShellExecute=false,RedirectStandardOutput=true})!;p.StandardOutput.ReadToEnd();p.WaitForExit();Directory.SetCurrentDirectory(Path.Combine(Home,"Program Files"));}
 static List<Finding> Scan()=>Adapter.ScanAsync(Settings).Result.Findings;
 /// <summary>
 /// Single throws when no finding, or more than one, has this category and name, which fails the
 /// test at the lookup.
 /// </summary>
 static Finding Row(string category,string name)=>Scan().Single(f=>f.Category==category&&f.Name==name);
 static ToolResult Run(string tool,Finding? target)=>Adapter.RunAsync(tool,target,Settings).Result;
 /// <summary>
 /// The record count as a string: each quarantine raises it by one and each successful
 /// restore-latest lowers it by one, as the tests below assert.
 /// </summary>
 static string Records=>Row("Recovery","Quarantine records").Value;
 /// <summary>
 /// Fails with the tool's message when Success is false; otherwise parses the JSON file at
 /// OutputPath and returns its root.
 /// </summary>
 static JsonElement Report(ToolResult result){Assert.True(result.Success,result.Message);return JsonDocument.Parse(File.ReadAllText(result.OutputPath)).RootElement;}

 [Fact]
 public void Scan_lists_browsers_profiles_extensions_permissions_policies_and_records()
 {
  var snapshot=Adapter.ScanAsync(Settings).Result;Assert.Null(snapshot.Error);
  string Value(string category,string name)=>snapshot.Findings.Single(f=>f.Category==category&&f.Name==name).Value;
  // Assert.Equal compares the sequences element by element, so the browsers must come in exactly
  // this order, Not installed rows included.
  Assert.Equal(new[]{"Chrome:Closed","Edge:Not installed","Brave:Not installed","Opera:Closed","Firefox:Closed"},snapshot.Findings.Where(f=>f.Category=="Browsers").Select(f=>f.Name+":"+f.Status));
  Assert.Equal(new[]{"Chrome • Default","Chrome • Profile 1",@"Opera • Opera Software\Opera Stable","Firefox • sample.default-release"},snapshot.Findings.Where(f=>f.Category=="Profiles").Select(f=>f.Name));
  // 44 B is the sum 11+11+11+11+0 of the cache sizes that the profile report gives for this same
  // profile.
  Assert.Equal("Cache 44 B",Value("Profiles","Chrome • Default"));
  Assert.Equal("2.0",Value("Extensions","Tab Helper"));Assert.Equal("3.1",Value("Extensions","Page Reader"));Assert.Equal("13 B",Value("Extensions","Firefox extensions registry"));
  Assert.Equal("ID aaaaaaaaaaaaaaaa • Permissions: tabs, storage",snapshot.Findings.Single(f=>f.Name=="Tab Helper").Detail);
  Assert.Equal("2",Value("Site permissions","Chrome • notifications"));Assert.Equal("1",Value("Site permissions","Chrome • geolocation"));
  Assert.Equal("https://intranet.example/",Value("Policies","Chrome • HomepageLocation"));Assert.Equal("1",Value("Policies","Chrome • IncognitoModeAvailability"));Assert.Equal("1",Value("Policies","Firefox • DisableTelemetry"));
  Assert.Equal("ChromeHTML",Value("Default browser","HTTP ProgId"));Assert.Equal("0",Value("Recovery","Quarantine records"));
 }

 [Fact]
 public void Backups_hold_settings_and_bookmarks_without_cookies_or_history()
 {
  var zip=Run("backup-profile",Row("Profiles","Chrome • Default"));Assert.True(zip.Success,zip.Message);
  // Names are sorted ordinally so archive order does not matter. The expected set holds no cookie
  // or history file, and both version folders of aaaaaaaaaaaaaaaa are included.
  using(var archive=ZipFile.OpenRead(zip.OutputPath))Assert.Equal(new[]{"Bookmarks","Bookmarks.bak","ExtensionManifests/aaaaaaaaaaaaaaaa/1.0_0/manifest.json","ExtensionManifests/aaaaaaaaaaaaaaaa/2.0_0/manifest.json","ExtensionManifests/bbbbbbbbbbbbbbbb/3.1_0/manifest.json","Preferences","Secure Preferences"},archive.Entries.Select(e=>e.FullName).OrderBy(x=>x,StringComparer.Ordinal));
  var copy=Run("backup-bookmarks",Row("Profiles","Chrome • Default"));Assert.True(copy.Success,copy.Message);
  Assert.Equal(new[]{"Bookmarks","Bookmarks.bak"},Directory.GetFiles(copy.OutputPath).Select(Path.GetFileName).OrderBy(x=>x));
  Assert.Equal(File.ReadAllText(Path.Combine(Default,"Bookmarks")),File.ReadAllText(Path.Combine(copy.OutputPath,"Bookmarks")));
 }

 [Fact]
 public void Reports_hold_the_sample_sizes_extensions_and_policies()
 {
  var profile=Report(Run("profile-report",Row("Profiles","Chrome • Default")));
  // BookmarksBytes is checked against the file's real length; the cookies database is expected to
  // be exactly 15 bytes.
  Assert.Equal(new FileInfo(Path.Combine(Default,"Bookmarks")).Length,profile.GetProperty("BookmarksBytes").GetInt64());Assert.Equal(15,profile.GetProperty("CookiesDatabaseBytes").GetInt64());
  Assert.Equal(new[]{11L,11,11,11,0},profile.GetProperty("Caches").EnumerateArray().Select(c=>c.GetProperty("Bytes").GetInt64()));
  // Each report entry is flattened to one string and the strings are sorted, so report order does
  // not matter. Tab Helper appears only as 2.0, although its 1.0_0 folder is in the backup above.
  string Entries(JsonElement report)=>string.Join(" | ",report.EnumerateArray().Select(e=>$"{e.GetProperty("Id")} {e.GetProperty("Name")} {e.GetProperty("Version")} {e.GetProperty("Permissions")}").OrderBy(x=>x));
  Assert.Equal("aaaaaaaaaaaaaaaa Tab Helper 2.0 tabs, storage | bbbbbbbbbbbbbbbb Page Reader 3.1 activeTab",Entries(Report(Run("extension-report",Row("Profiles","Chrome • Default")))));
  Assert.Equal("bbbbbbbbbbbbbbbb Page Reader 3.1 activeTab",Entries(Report(Run("extension-report",Row("Extensions","Page Reader")))));
  // The report is taken from the Chrome Browsers row and holds only Chrome's two CurrentUser
  // values, not the Firefox DisableTelemetry policy that the scan also lists.
  var policies=Report(Run("policy-report",Row("Browsers","Chrome"))).EnumerateArray().Select(e=>$"{e.GetProperty("Hive")} {e.GetProperty("Name")}={e.GetProperty("Value")} {e.GetProperty("Kind")}").OrderBy(x=>x);
  Assert.Equal(new[]{"CurrentUser HomepageLocation=https://intranet.example/ String","CurrentUser IncognitoModeAvailability=1 DWord"},policies);
 }

 /// <summary>
 /// Each row gives a tool, the finding it targets, and the folders relative to Default that it must
 /// move. clear-cache moves four folders under one record.
 /// </summary>
 [Theory]
 [InlineData("clear-cache","Profiles","Chrome • Default","Cache","Code Cache","GPUCache","Service Worker/CacheStorage")]
 [InlineData("quarantine-code-cache","Profiles","Chrome • Default","Code Cache")]
 [InlineData("quarantine-gpu-cache","Profiles","Chrome • Default","GPUCache")]
 [InlineData("quarantine-service-worker","Profiles","Chrome • Default","Service Worker/CacheStorage")]
 [InlineData("quarantine-extension","Extensions","Tab Helper","Extensions/aaaaaaaaaaaaaaaa")]
 public void Quarantine_moves_the_folders_out_and_records_them(string tool,string category,string name,params string[] folders)
 {
  var originals=folders.Select(f=>Path.Combine(Default,f)).ToList();
  var result=Run(tool,Row(category,name));Assert.True(result.Success,result.Message);
  // Passing Directory.Exists as the predicate means none of the originals may remain, and the
  // count goes from 0 to 1.
  Assert.DoesNotContain(originals,Directory.Exists);Assert.Equal("1",Records);
  // restore.json in the output folder must list the Original paths in the same order as the
  // InlineData folders.
  Assert.Equal(originals,JsonDocument.Parse(File.ReadAllText(Path.Combine(result.OutputPath,"restore.json"))).RootElement.EnumerateArray().Select(m=>m.GetProperty("Original").GetString()));
  // The restore also returns the profile to its first state for the tests that follow.
  Assert.True(Run("restore-latest",null).Success);Assert.All(originals,f=>Assert.True(Directory.Exists(f)));Assert.Equal("0",Records);
 }

 [Fact]
 public void Restore_latest_brings_back_the_newest_record_and_removes_it()
 {
  // Backdating the first record's restore.json by a minute keeps the two records from sharing a
  // time, so the gpu-cache record made second is plainly the newer one.
  var older=Run("quarantine-code-cache",Row("Profiles","Chrome • Default")).OutputPath;File.SetLastWriteTimeUtc(Path.Combine(older,"restore.json"),DateTime.UtcNow.AddMinutes(-1));
  var newer=Run("quarantine-gpu-cache",Row("Profiles","Chrome • Default")).OutputPath;
  Assert.Equal("Restored 1 quarantined folders.",Run("restore-latest",null).Message);
  // After one restore, only GPUCache is back, the newer record's restore.json is gone, and the
  // code-cache record remains.
  Assert.True(Directory.Exists(Path.Combine(Default,"GPUCache")));Assert.False(Directory.Exists(Path.Combine(Default,"Code Cache")));Assert.False(File.Exists(Path.Combine(newer,"restore.json")));Assert.Equal("1",Records);
  Assert.True(Run("restore-latest",null).Success);Assert.True(Directory.Exists(Path.Combine(Default,"Code Cache")));Assert.Equal("0",Records);
 }

 [Theory]
 [InlineData("open-settings","Chrome",".local/share/Google/Chrome/Application","chrome://settings")]
 [InlineData("open-extensions","Firefox","Program Files/Mozilla Firefox","about:addons")]
 [InlineData("open-privacy","Opera",".local/share/Programs/Opera","opera://settings/privacy")]
 [InlineData("open-site-settings","Chrome",".local/share/Google/Chrome/Application","chrome://settings/content")]
 [InlineData("open-downloads","Firefox","Program Files/Mozilla Firefox","about:downloads")]
 [InlineData("private-window","Chrome",".local/share/Google/Chrome/Application","--incognito")]
 [InlineData("private-window","Opera",".local/share/Programs/Opera","--private")]
 [InlineData("private-window","Firefox","Program Files/Mozilla Firefox","-private-window")]
 public void Open_tools_start_the_browser_with_its_page_or_flag(string tool,string browser,string folder,string argument)
 {
  // Deleting the log first means the check reads a line from this run. File.Delete does not throw
  // for a missing file when its folder exists.
  string log=Path.Combine(Home,folder,"opened.log");File.Delete(log);
  Assert.True(Run(tool,Row("Browsers",browser)).Success);
  // Run may return before the log is written, so this polls up to 100 times at 50 ms, five seconds
  // at most.
  for(int i=0;i<100&&!File.Exists(log);i++)Thread.Sleep(50);
  // Trim drops a trailing newline. The logged line must end with "exe", a space and the page or
  // flag.
  Assert.EndsWith("exe "+argument,File.ReadAllText(log).Trim());
 }

 [Fact]
 public void Tools_refuse_missing_or_wrong_findings_and_unknown_ids()
 {
  // Every tool except restore-latest needs a finding, so both null and a Site permissions row must
  // draw a message starting with "Select".
  foreach(var tool in Adapter.Tools.Where(t=>t.Id!="restore-latest"))
  {
   Assert.StartsWith("Select",Run(tool.Id,null).Message);
   Assert.StartsWith("Select",Run(tool.Id,Row("Site permissions","Chrome • notifications")).Message);
  }
  Assert.Equal("Select a browser profile finding first.",Run("clear-cache",Row("Extensions","Tab Helper")).Message);
  Assert.Equal("Select an extension finding first.",Run("quarantine-extension",Row("Profiles","Chrome • Default")).Message);
  Assert.Equal("Select an installed browser finding first.",Run("open-settings",Row("Browsers","Edge")).Message);
  // Record equality compares all three members, so the empty OutputPath is checked too.
  Assert.Equal(new ToolResult(false,"Unknown tool.",""),Run("defragment",Row("Browsers","Chrome")));
  // An already-cancelled token must yield an empty snapshot with Error set, not an exception from
  // .Result.
  var cancelled=Adapter.ScanAsync(Settings,new CancellationToken(true)).Result;Assert.Empty(cancelled.Findings);Assert.NotNull(cancelled.Error);
 }

 [Fact]
 public void A_running_browser_stops_a_quarantine()
 {
  // Copying /bin/sleep to a file named chrome gives a process by that name that runs for 30
  // seconds.
  string chrome=Path.Combine(Home,"chrome");File.Copy("/bin/sleep",chrome,true);
  using var process=Process.Start(new ProcessStartInfo(chrome,"30"){UseShellExecute=false})!;
  // The refusal must leave Cache in place. finally kills the process even when an assertion fails,
  // so it does not outlive the test.
  try{Assert.Equal("Close Chrome before quarantining its cache.",Run("clear-cache",Row("Profiles","Chrome • Default")).Message);Assert.True(Directory.Exists(Path.Combine(Default,"Cache")));}
  finally{process.Kill();process.WaitForExit();}
 }

 [Fact]
 public void Restore_stops_at_an_existing_original_and_keeps_the_record()
 {
  // Recreating GPUCache after the quarantine puts a folder back at the original path.
  string gpu=Path.Combine(Default,"GPUCache");Assert.True(Run("quarantine-gpu-cache",Row("Profiles","Chrome • Default")).Success);Directory.CreateDirectory(gpu);
  // The refusal names that path and keeps the record. Once the folder is deleted, the same record
  // restores.
  Assert.Equal("Restore stopped because an original path already exists: "+gpu,Run("restore-latest",null).Message);Assert.Equal("1",Records);
  Directory.Delete(gpu);Assert.True(Run("restore-latest",null).Success);Assert.Equal("0",Records);
 }
}
