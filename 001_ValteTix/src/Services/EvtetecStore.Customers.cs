using System.Text.Json;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// Customer photos and revisions. Every change to a customer record keeps its new state as a
/// revision, with the employee who made it.
/// </summary>
public sealed partial class EvtetecStore
{
    /// <summary>The tenant's own upload folder; a customer's photos lie below it in Kunden/&lt;customer id&gt;.</summary>
    public string TenantRoot(Guid? tenantId) => Path.Combine(_paths.UploadRootPath, (tenantId ?? Guid.Empty).ToString());

    public bool AddCustomerPhotos(string customerId, IReadOnlyList<string> paths, Guid? employeeId, string employeeName)
        => ChangeCustomer(customerId, "Fotos hinzugefügt", employeeId, employeeName, customer =>
        {
            customer.Photos.AddRange(paths);
            return true;
        });

    public bool SetCustomerPhotoMain(string customerId, string path, Guid? employeeId, string employeeName)
        => ChangeCustomer(customerId, "Hauptfoto gesetzt", employeeId, employeeName, customer =>
        {
            if (!customer.Photos.Contains(path)) return false;
            customer.ImagePath = path;
            return true;
        });

    /// <summary>-1 moves the photo one place up, 1 one place down; at either end it stays.</summary>
    public bool MoveCustomerPhoto(string customerId, string path, int direction, Guid? employeeId, string employeeName)
        => ChangeCustomer(customerId, "Foto verschoben", employeeId, employeeName, customer =>
        {
            var index = customer.Photos.IndexOf(path);
            if (index < 0) return false;
            customer.Photos.RemoveAt(index);
            customer.Photos.Insert(Math.Clamp(index + Math.Sign(direction), 0, customer.Photos.Count), path);
            return true;
        });

    /// <summary>Removes the photo from the customer record; the page deletes the file.</summary>
    public bool DeleteCustomerPhoto(string customerId, string path, Guid? employeeId, string employeeName)
        => ChangeCustomer(customerId, "Foto gelöscht", employeeId, employeeName, customer =>
        {
            if (!customer.Photos.Remove(path)) return false;
            if (customer.ImagePath == path) customer.ImagePath = "";
            return true;
        });

    public static void AddCustomerRevision(EvtetecData data, Customer customer, string summary, Guid? employeeId, string employeeName)
        => data.CustomerRevisions.Add(new CustomerRevision
        {
            CustomerId = customer.Id,
            EmployeeId = employeeId,
            EmployeeName = employeeName,
            Summary = summary,
            Snapshot = JsonSerializer.Deserialize<Customer>(JsonSerializer.Serialize(customer))!
        });

    private bool ChangeCustomer(string customerId, string summary, Guid? employeeId, string employeeName, Func<Customer, bool> change)
    {
        var data = Load();
        var customer = Guid.TryParse(customerId, out var id) ? data.Customers.FirstOrDefault(x => x.Id == id) : null;
        if (customer is null || !change(customer)) return false;
        AddCustomerRevision(data, customer, summary, employeeId, employeeName);
        Save(data);
        return true;
    }
}
