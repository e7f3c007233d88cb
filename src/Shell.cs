/*
 * The shell contract that ProductAdapter implements and the main window drives: the adapter's
 * identity and tools, the scan's findings and the tools' results.
 */
namespace BrowserForgeUltimate;
public interface IProductAdapter
{
 string Product{get;} string Brand{get;} string Tagline{get;} string InventoryTitle{get;} IReadOnlyList<ToolSpec> Tools{get;}
 Task<ScanSnapshot> ScanAsync(ForgeSettings settings,CancellationToken ct=default);
 Task<ToolResult> RunAsync(string toolId,Finding? target,ForgeSettings settings,CancellationToken ct=default);
}
/// <summary>
/// MovesFolders is set on the quarantine and restore tools; no tool is Irreversible.
/// </summary>
public sealed record ToolSpec(string Id,string Title,string Description,bool MovesFolders,bool Irreversible);
public sealed record Finding(string Category,string Name,string Status,string Value,string Detail,string Path,string Severity);
public sealed record ToolResult(bool Success,string Message,string OutputPath);
public sealed class ScanSnapshot{public List<Finding> Findings{get;}=new();public string? Error{get;set;}}
public sealed class ForgeSettings{}
public static class SettingsStore{public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrowserForgeUltimate");}
