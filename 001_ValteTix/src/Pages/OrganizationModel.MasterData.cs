/*
 * Gives a page limited to the Admin and Einstellungen roles sorted copies of the tenants, location
 * types, machine types, locations and machines held in the shared AppData.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;
using System.Linq;
namespace ValteTix.Pages;
[Authorize(Roles="Admin,Einstellungen")]
public partial class OrganizationModel : PageModel {
    /// <summary>
    /// Starts as null behind default!, so it must be assigned before Seed runs.
    /// </summary>
    public AppData data { get; set; } = default!;
    public Employee? CurrentUser => this.CurrentUser();
    public List<Tenant> Tenants { get; set; } = new();
    public List<LocationType> LocationTypes { get; set; } = new();
    public List<MachineType> MachineTypes { get; set; } = new();
    public List<Location> Locations { get; set; } = new();
    public List<Machine> Machines { get; set; } = new();
    /// <summary>
    /// Builds new lists, tenants by Number and the rest by Name, so later additions to or removals
    /// from data show only after Seed runs again.
    /// </summary>
    private void Seed() { Tenants=data.Tenants.OrderBy(x=>x.Number).ToList(); LocationTypes=data.LocationTypes.OrderBy(x=>x.Name).ToList(); MachineTypes=data.MachineTypes.OrderBy(x=>x.Name).ToList(); Locations=data.Locations.OrderBy(x=>x.Name).ToList(); Machines=data.Machines.OrderBy(x=>x.Name).ToList(); }
}
