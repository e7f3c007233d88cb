/*
 * The main window: Scan fills the grid with the adapter's findings, and Run calls the chosen tool on
 * the selected finding. The status line shows the scan's error or the tool's message and output path.
 */
using System.Drawing; using System.Windows.Forms;
namespace BrowserForgeUltimate;
public sealed class MainWindow : Form
{
 public MainWindow(IProductAdapter adapter,ForgeSettings settings)
 {
  Text=adapter.Product;Size=new Size(1200,720);
  var grid=new DataGridView{Name="findings",Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
  var tools=new ListBox{Name="tools",Dock=DockStyle.Fill,DisplayMember="Title"};var description=new Label{Name="description",Dock=DockStyle.Bottom,Height=80};var status=new Label{Name="status",Dock=DockStyle.Bottom,Height=40};
  var scan=new Button{Name="scan",Text="Scan",Dock=DockStyle.Top,Height=32};var run=new Button{Name="run",Text="Run",Dock=DockStyle.Bottom,Height=32};
  tools.SelectedIndexChanged+=(_,_)=>description.Text=(tools.SelectedItem as ToolSpec)?.Description;tools.DataSource=adapter.Tools;
  // Binds the grid to the snapshot's Findings list and clears the selection, so Run sends a null
  // finding until a row is picked. The status shows Error when it is set, otherwise the count,
  // e.g. "12 findings.".
  scan.Click+=async(_,_)=>{var snapshot=await adapter.ScanAsync(settings);grid.DataSource=snapshot.Findings;grid.AutoResizeColumns();grid.ClearSelection();status.Text=snapshot.Error??$"{snapshot.Findings.Count} findings.";};
  // Returns at once when no tool is chosen. The target is the first selected row's bound Finding.
  // An empty OutputPath shows the message alone, otherwise the path follows it after a space.
  run.Click+=async(_,_)=>{if(tools.SelectedItem is not ToolSpec tool)return;var result=await adapter.RunAsync(tool.Id,grid.SelectedRows.Count>0?grid.SelectedRows[0].DataBoundItem as Finding:null,settings);status.Text=result.OutputPath==""?result.Message:$"{result.Message} {result.OutputPath}";};
  var side=new Panel{Dock=DockStyle.Right,Width=340};side.Controls.AddRange(new Control[]{tools,description,run});
  // Docking runs from the last control added to the first, so from the top this stacks brand,
  // tagline, Scan, inventory title; status docks at the bottom, the side panel at the right, and
  // the grid fills what is left. Reordering the array moves them.
  Controls.AddRange(new Control[]{grid,side,status,new Label{Text=adapter.InventoryTitle,Dock=DockStyle.Top,Height=28,Font=new Font(Font,FontStyle.Bold)},scan,new Label{Text=adapter.Tagline,Dock=DockStyle.Top,Height=28},new Label{Text=adapter.Brand,Dock=DockStyle.Top,Height=40,Font=new Font(Font.FontFamily,18,FontStyle.Bold)}});
 }
}
