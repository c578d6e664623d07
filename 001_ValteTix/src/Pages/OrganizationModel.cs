/*
 * Keeps the tenant form state and the post handlers for tenants, location and machine types,
 * locations and machines, plus static helpers for the bulk areas. Each handler loads the whole
 * data set from Store, changes it and saves it back. It then redirects to /Organization with a
 * fragment naming the section to reopen. For tenants, locations and machines a blank name stops
 * the handler before anything is loaded. Uploaded documents are written to disk before the record
 * pointing at them is saved. The clone helpers return copies with new ids that the caller still
 * has to add.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// The members of OrganizationModel that its parts call but none of them declares: the rules of
/// the bulk areas and the handlers of the page's lower half (tenants, types, locations, machines).
/// </summary>
public sealed partial class OrganizationModel
{
    /// <summary>The tenant shown in the tenant form after "Öffnen / bearbeiten"; null for a new one.</summary>
    public Tenant? EditTenant { get; private set; }

    /// <summary>
    /// After OnGet, an unknown id leaves EditTenant null, so the form shows as it does for a new
    /// tenant.
    /// </summary>
    public void OnGetOpenTenantEdit(Guid id)
    {
        OnGet();
        EditTenant = data.Tenants.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>Saves the tenant with the posted id, or a new one with the next number.</summary>
    public IActionResult OnPostTenant(Guid? id, string? name, string? shortName, string? email, string? phone, string? status, string? street, string? zip, string? city, string? country)
    {
        // A blank name changes nothing and just reopens the tenant section.
        if (string.IsNullOrWhiteSpace(name)) return RedirectToPage("/Organization", null, "mandanten");
        var data = Store.Load();
        // A posted id that matches no tenant creates a new one with a fresh id; the posted id is
        // not kept.
        var tenant = data.Tenants.FirstOrDefault(x => x.Id == id);
        if (tenant is null)
        {
            // Non-numeric numbers count as 0. Example: "001", "007" and "X" give 7 + 1 = "008";
            // with no tenants the result is "001". The format only pads, so 999 is followed by
            // "1000".
            tenant = new Tenant { Number = (data.Tenants.Select(x => int.TryParse(x.Number, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString("000") };
            data.Tenants.Add(tenant);
        }

        tenant.Name = name.Trim();
        tenant.ShortName = Trim(shortName);
        tenant.Email = Trim(email);
        tenant.Phone = Trim(phone);
        // Any value other than "inactive", null included, is stored as "active".
        tenant.Status = status == "inactive" ? "inactive" : "active";
        tenant.Street = Trim(street);
        tenant.Zip = Trim(zip);
        tenant.City = Trim(city);
        tenant.Country = Trim(country);
        Store.Save(data);
        return RedirectToPage("/Organization", null, "mandanten");
    }

    public IActionResult OnPostLocationType(string? name)
    {
        var data = Store.Load();
        // A blank name adds nothing, but the data set is still saved and the section reopened.
        if (!string.IsNullOrWhiteSpace(name)) data.LocationTypes.Add(new LocationType { Name = name.Trim() });
        Store.Save(data);
        return RedirectToPage("/Organization", null, "locationtypes");
    }

    public IActionResult OnPostRenameLocationType(Guid id, string? name)
    {
        var data = Store.Load();
        var type = data.LocationTypes.FirstOrDefault(x => x.Id == id);
        // An unknown id or a blank name leaves the type as it was.
        if (type is not null && !string.IsNullOrWhiteSpace(name)) type.Name = name.Trim();
        Store.Save(data);
        return RedirectToPage("/Organization", null, "locationtypes");
    }

    public IActionResult OnPostMachineType(string? name)
    {
        var data = Store.Load();
        if (!string.IsNullOrWhiteSpace(name)) data.MachineTypes.Add(new MachineType { Name = name.Trim() });
        Store.Save(data);
        return RedirectToPage("/Organization", null, "machinetypes");
    }

    public IActionResult OnPostRenameMachineType(Guid id, string? name)
    {
        var data = Store.Load();
        var type = data.MachineTypes.FirstOrDefault(x => x.Id == id);
        // An unknown id or a blank name leaves the type as it was.
        if (type is not null && !string.IsNullOrWhiteSpace(name)) type.Name = name.Trim();
        Store.Save(data);
        return RedirectToPage("/Organization", null, "machinetypes");
    }

    public IActionResult OnPostLocation(string? name, Guid? locationTypeId, string? status, string? street, string? zip, string? city, Guid? customerId, string? notes, IFormFile? document)
    {
        if (string.IsNullOrWhiteSpace(name)) return RedirectToPage("/Organization", null, "locations");
        var data = Store.Load();
        // Status is only trimmed here, not limited to fixed values; the document is written before
        // the record is saved.
        data.Locations.Add(new Location
        {
            Name = name.Trim(), LocationTypeId = locationTypeId, Status = Trim(status), Street = Trim(street), Zip = Trim(zip), City = Trim(city),
            CustomerId = customerId, Notes = Trim(notes), DocumentPath = SaveDocument(document)
        });
        Store.Save(data);
        return RedirectToPage("/Organization", null, "locations");
    }

    public IActionResult OnPostMachine(string? name, Guid? machineTypeId, string? status, Guid? locationId, string? street, string? zip, string? city, Guid? customerId, string? buildYear, string? notes, IFormFile? document)
    {
        if (string.IsNullOrWhiteSpace(name)) return RedirectToPage("/Organization", null, "machines");
        var data = Store.Load();
        // BuildYear is kept as trimmed text, so any input is accepted.
        data.Machines.Add(new Machine
        {
            Name = name.Trim(), MachineTypeId = machineTypeId, Status = Trim(status), LocationId = locationId, Street = Trim(street), Zip = Trim(zip), City = Trim(city),
            CustomerId = customerId, BuildYear = Trim(buildYear), Notes = Trim(notes), DocumentPath = SaveDocument(document)
        });
        Store.Save(data);
        return RedirectToPage("/Organization", null, "machines");
    }

    /// <summary>
    /// Turns null into "" so the record fields never hold null.
    /// </summary>
    private static string Trim(string? value) => value?.Trim() ?? "";

    /// <summary>Keeps an uploaded document in the attachment folder; "" when none was sent.</summary>
    private string SaveDocument(IFormFile? document)
    {
        // An empty upload counts as none, so no zero-byte files are written.
        if (document is null || document.Length == 0) return "";
        // The GUID prefix keeps two uploads with the same name apart, and Path.GetFileName drops
        // any folder part of the client's name. The full path is what the record stores.
        var path = Path.Combine(Store.Paths.AttachmentRootPath, $"{Guid.NewGuid():N}-{Path.GetFileName(document.FileName)}");
        using var stream = System.IO.File.Create(path);
        document.CopyTo(stream);
        return path;
    }

    /// <summary>Bulk changes are for a known employee signed in with the role Admin.</summary>
    private static bool CanRunBulkDataChanges(EvtetecData data, Guid? employeeId, ClaimsPrincipal user)
        => user.IsInRole("Admin") && data.Employees.Any(x => x.Id == employeeId);

    /// <summary>A copy with a new id in the target tenant; the components of an article set come along.</summary>
    private static Article CloneArticleForTenant(EvtetecData data, Article article, Guid? tenantId)
    {
        // Copy is a JSON round trip, so only properties that serialize are carried over.
        var clone = Copy(article);
        clone.Id = Guid.NewGuid();
        clone.TenantId = tenantId;
        // ToList takes a snapshot, because adding to ArticleComponents while enumerating it would
        // throw. The copies still point at the original component articles, which are not cloned.
        foreach (var component in data.ArticleComponents.Where(x => x.ParentArticleId == article.Id).ToList())
            data.ArticleComponents.Add(new ArticleComponent { ParentArticleId = clone.Id, ComponentArticleId = component.ComponentArticleId, Quantity = component.Quantity, SortOrder = component.SortOrder });
        return clone;
    }

    /// <summary>A copy with a new id and the next free customer number in the target tenant.</summary>
    private static Customer CloneCustomerForTenant(EvtetecData data, Customer customer, Guid? tenantId)
    {
        var clone = Copy(customer);
        clone.Id = Guid.NewGuid();
        clone.TenantId = tenantId;
        // The next number is the highest over all customers in the data set plus one. Because the
        // clone is not added here, two clones made in a row get the same number unless the first
        // is added before the second is made.
        clone.Number = data.Customers.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1;
        return clone;
    }

    private static Supplier CloneSupplierForTenant(Supplier supplier, Guid? tenantId)
    {
        var clone = Copy(supplier);
        clone.Id = Guid.NewGuid();
        clone.TenantId = tenantId;
        return clone;
    }

    /// <summary>
    /// Uses the serializer's default options and reads the result back into the same type.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>The entries of a list field such as "Werkzeug; Garten", trimmed, blanks dropped.</summary>
    private static IEnumerable<string> SplitValues(string? value)
        => (value ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Distinct keeps the first spelling it meets, so "garten" and "Garten" show once.
    /// </summary>
    private static IEnumerable<string> ArticleCategories(IEnumerable<Article> articles)
        => articles.SelectMany(x => SplitValues(x.Category)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x);

    /// <summary>
    /// Example: "Müller, Schmidt" gives "Müller" and "Schmidt".
    /// </summary>
    private static IEnumerable<string> ArticleSupplierNames(Article article) => SplitValues(article.Supplier);

    /// <summary>
    /// The key is matched case-insensitively; an unknown or empty key sorts by article number.
    /// </summary>
    private static IComparable ArticleSortValue(Article article, string sort) => sort.ToLowerInvariant() switch
    {
        "name" => article.Name,
        "category" => article.Category,
        "supplier" => article.Supplier,
        "net" => article.NetPrice,
        "gross" => article.GrossPrice,
        "vat" => article.VatRate,
        _ => article.Number
    };

    private static IEnumerable<Customer> SortCustomers(IEnumerable<Customer> customers, string sort, bool descending)
    {
        // An unknown key sorts by name. "status" sorts by IsArchived, so active customers come
        // first in ascending order.
        Func<Customer, IComparable> key = sort.ToLowerInvariant() switch
        {
            "number" => x => x.Number,
            "city" => x => x.City,
            "contact" => x => x.Email,
            "status" => x => x.IsArchived,
            _ => x => x.Name
        };
        // Ties are always broken by name ascending, even when the main order is descending.
        return (descending ? customers.OrderByDescending(key) : customers.OrderBy(key)).ThenBy(x => x.Name);
    }
}

public static class OrganizationPageExtensions
{
    /// <summary>The signed-in user's employee record, or null.</summary>
    public static Employee? CurrentUser(this PageModel page)
    {
        // Loads the whole data set from the service container on each call.
        var data = page.HttpContext.RequestServices.GetRequiredService<EvtetecStore>().Load();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, page.Request);
        // Null when the request has no employee id or the id has no employee record.
        return data.Employees.FirstOrDefault(x => x.Id == employeeId);
    }
}
