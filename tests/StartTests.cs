/*
 * Opens the real main window over an empty user and clicks through Scan, then restore-latest and
 * Run, reading results back from the named controls. The assembly attribute turns off parallel
 * runs, which matters because this test sets process-wide environment variables and JobTests
 * shares one HOME tree.
 */
using System.Windows.Forms; using BrowserForgeUltimate; using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
public class StartTests
{
 [Fact]
 public void Window_scans_an_empty_home_and_runs_restore_latest()
 {
  // An empty user: the program's folders point at a new empty folder for this test only.
  string empty=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString())).FullName;
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",empty);Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",empty);
  try
  {
   // Find searches nested controls by Name, so the tools list and Run inside the side panel are
   // found; Single fails on a missing or repeated name.
   using var window=Program.CreateWindow();window.Show();T Find<T>(string name)=>(T)(object)window.Controls.Find(name,true).Single();
   Assert.Equal("BrowserForge Ultimate",window.Text);
   Find<Button>("scan").PerformClick();
   var rows=Find<DataGridView>("findings").Rows.Cast<DataGridViewRow>().Select(r=>(Finding)r.DataBoundItem).ToList();
   // With nothing installed, all five browsers read Not installed, and the only rows after them
   // are Default browser and Recovery.
   Assert.Equal(new[]{"Chrome","Edge","Brave","Opera","Firefox"},rows.Where(f=>f.Status=="Not installed").Select(f=>f.Name));
   Assert.Equal(new[]{"Default browser","Recovery"},rows.Skip(5).Select(f=>f.Category));
   var tools=Find<ListBox>("tools");tools.SelectedIndex=tools.Items.Cast<ToolSpec>().ToList().FindIndex(t=>t.Id=="restore-latest");
   Assert.Equal(((ToolSpec)tools.SelectedItem).Description,Find<Label>("description").Text);
   Find<Button>("run").PerformClick();
   Assert.Equal("No quarantine record exists.",Find<Label>("status").Text);
  }
  finally{Environment.SetEnvironmentVariable("XDG_DATA_HOME",null);Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",null);}
 }
}
