using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.StaticFiles;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// A customer's archived documents (Kundenablage): the files that archiving as PDF or HTML wrote
/// into the customer's folder, the given one marked, each opened by its file name.
/// </summary>
[Authorize]
public class CustomerArchiveModel(EvtetecStore store, AppPaths paths) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    [BindProperty(SupportsGet = true, Name = "file")]
    public string? Marked { get; set; }

    public string CustomerName { get; private set; } = "";

    public List<string> Files { get; private set; } = new();

    private string Folder => Path.Combine(paths.ArchiveRootPath, Id.ToString("N"));

    public void OnGet()
    {
        CustomerName = store.Load().Customers.FirstOrDefault(x => x.Id == Id)?.Name ?? "";
        Files = Directory.Exists(Folder) ? Directory.GetFiles(Folder).Select(x => Path.GetFileName(x)).OrderDescending().ToList() : new();
    }

    public IActionResult OnGetFile(string name)
    {
        var path = Path.Combine(Folder, Path.GetFileName(name));
        if (!System.IO.File.Exists(path)) return NotFound();
        return PhysicalFile(path, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream");
    }
}
