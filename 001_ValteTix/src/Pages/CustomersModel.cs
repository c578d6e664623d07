/*
 * Razor page model for browsing and editing one tenant's customers, their communications, purchase
 * documents, revisions and photos. OnGet turns query parameters into the tenant, customer and
 * filter properties, which the view then reads through helpers such as the search filter, purchase
 * history and photo URLs. Most POST handlers load the whole store state, change it, save it and
 * redirect back with tenantId and edit, so the following GET reopens the same customer. Saving and
 * restoring master data also records a customer revision. The photo handlers run inside GuardCrm
 * with "customers" and write into the tenant's folder on disk.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Text.Json;
using ValteTix.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Diagnostics;
using ValteTix.Services;

namespace ValteTix.Pages
{
    [Authorize]
    public class CustomersModel : BaseModel
    {
        /// <summary>
        /// Output document types that count as purchases; SourceTotal looks for the first two along
        /// a document's source chain.
        /// </summary>
        private static readonly string[] PurchaseTypes = ["Angebot", "Auftrag", "Rechnung"];
        /// <summary>
        /// Compared with an extension that has already been lowercased, so "FOTO.JPG" is accepted;
        /// video and PDF files pass as well.
        /// </summary>
        private static readonly string[] PhotoExtensions = [".jpg", ".jpeg", ".png", ".webp", ".mp4", ".mov", ".m4v", ".avi", ".pdf"];

        /// <summary>
        /// Set only in OnGet, from the opened customer's tenant or else the current one; the
        /// filter, navigation and photo URL helpers read it.
        /// </summary>
        public Guid? TenantId { get; private set; }
        public Tenant? SelectedTenant { get; private set; }
        public Customer? SelectedCustomer { get; private set; }
        public Customer? EditCustomer { get; private set; }
        public string CurrentSearch { get; private set; } = "";
        public string CommunicationKind { get; private set; } = "";
        public string CommunicationStatus { get; private set; } = "";
        public List<CustomerRevision> RevisionHistory { get; private set; } = new();

        /// <summary>
        /// "edit" (also "selected" and "id", as the document list links) opens a customer, in its own
        /// tenant, with its photos and revisions; "documentId" selects the customer of a document.
        /// </summary>
        public void OnGet(string? search, Guid? edit, Guid? documentId, string? communicationKind, string? communicationStatus, Guid? selected, Guid? id)
        {
            // The document list links with "selected" or "id", so these fill in for "edit", taken
            // in that order.
            edit ??= selected ?? id;
            // The tenant follows the requested customer, so opening a customer of another tenant
            // switches the page to that tenant.
            TenantId = State.Customers.FirstOrDefault(x => x.Id == edit)?.TenantId ?? CurrentTenantId;
            SelectedTenant = EvtetecStore.FindTenant(State, TenantId);
            CurrentSearch = search?.Trim() ?? "";
            CommunicationKind = communicationKind ?? "";
            CommunicationStatus = communicationStatus ?? "";
            // A customer is only opened inside the resolved tenant; a document's customer from
            // another tenant leaves SelectedCustomer null.
            EditCustomer = State.Customers.FirstOrDefault(x => x.Id == edit && x.TenantId == TenantId);
            var documentCustomerId = State.Documents.FirstOrDefault(x => x.Id == documentId)?.CustomerId;
            SelectedCustomer = EditCustomer ?? State.Customers.FirstOrDefault(x => x.Id == documentCustomerId && x.TenantId == TenantId);
            RevisionHistory = State.CustomerRevisions.Where(x => x.CustomerId == EditCustomer?.Id).OrderByDescending(x => x.CreatedAt).ToList();
        }

        public IEnumerable<TenantNavigationItem> TenantNavigationItems(string path)
            => State.Tenants.Select(x => new TenantNavigationItem(x, State.Customers.Count(c => c.TenantId == x.Id), x.Id == TenantId));

        public string TenantUrl(Guid tenantId, string path) => $"{path}?tenantId={tenantId}";

        /// <summary>
        /// An empty search keeps all of the tenant's customers. Otherwise a customer matches when
        /// any of six fields contains the text, ignoring case, so "berlin" finds City "Berlin".
        /// </summary>
        public IEnumerable<Customer> FilteredTenantCustomers()
            => State.Customers
                .Where(x => x.TenantId == TenantId)
                .Where(x => CurrentSearch.Length == 0 || new[] { x.FirstName, x.LastName, x.Name, x.Email, x.Phone, x.City }.Any(v => v.Contains(CurrentSearch, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x.LastName).ThenBy(x => x.FirstName);

        public List<CustomerPurchase> PurchaseHistoryForSelectedCustomer()
            => SelectedCustomer is null ? new() : PurchaseHistoryForCustomer(SelectedCustomer.Id);

        /// <summary>
        /// The customer's offers, orders and invoices, newest first; offer and order total come from
        /// the document itself or the documents it was made from.
        /// </summary>
        public List<CustomerPurchase> PurchaseHistoryForCustomer(Guid customerId)
            => State.Documents
                .Where(x => x.CustomerId == customerId && PurchaseTypes.Contains(EvtetecStore.OutputDocumentType(x)))
                .OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedAt)
                .Select(x => new CustomerPurchase(x, SourceTotal(x, "Angebot"), SourceTotal(x, "Auftrag"), EvtetecStore.PaidTotal(State, x.Id)))
                .ToList();

        /// <summary>
        /// Walks from the document back through SourceDocumentId and returns the gross of the first
        /// document of the wanted type. For an invoice made from an order that was made from an
        /// offer, asking for "Angebot" goes invoice, order, offer and returns the offer's gross. It
        /// returns 0 when the chain ends without a match.
        /// </summary>
        private decimal SourceTotal(Document document, string type)
        {
            for (Document? current = document; current is not null; current = State.Documents.FirstOrDefault(x => x.Id == current.SourceDocumentId))
            {
                if (EvtetecStore.OutputDocumentType(current) == type)
                    return EvtetecStore.CalculateTotals(current, EvtetecStore.FindTenant(State, current.TenantId)?.SmallBusinessMode ?? State.Company.SmallBusinessMode).Gross;
            }
            return 0m;
        }

        /// <summary>
        /// Keeps only the last path segment, so "Kunden/abc/foto.jpg" gives "foto.jpg".
        /// </summary>
        public string ComputeCustomerPhotoFileName(Guid customerId, string image) => Path.GetFileName(image);

        /// <summary>Photos are kept relative to the tenant's folder, which lies in the upload folder.</summary>
        public string CustomerPhotoUrl(string image) => $"{_store.Paths.UploadRequestPath}/{TenantId}/{image}";

        public IActionResult OnPostSaveCustomer(Guid? customerId, Guid tenantId, string? firstName, string? lastName, string? email, string? address, string? postalCode, string? city)
        {
            var data = _store.Load();
            var customer = customerId is null ? new Customer() : data.Customers.FirstOrDefault(x => x.Id == customerId);
            if (customer is null) return NotFound();
            if (customerId is null) data.Customers.Add(customer);
            // The new customer is already in the list when Max runs, so Max never sees an empty
            // list; existing numbers 3 and 7 give 8, provided the new customer's starting number
            // is not higher.
            if (customerId is null) customer.Number = data.Customers.Max(x => x.Number) + 1;
            customer.TenantId = tenantId;
            customer.FirstName = firstName?.Trim() ?? "";
            customer.LastName = lastName?.Trim() ?? "";
            // The display name is rebuilt from both parts on every save; with only a last name,
            // Trim drops the leading space.
            customer.Name = $"{customer.FirstName} {customer.LastName}".Trim();
            customer.Email = email?.Trim() ?? "";
            customer.Street = address?.Trim() ?? "";
            customer.Zip = postalCode?.Trim() ?? "";
            customer.City = city?.Trim() ?? "";
            // Runs after all fields are set, so the revision holds the saved state; the note tells
            // a new customer apart from an edit.
            EvtetecStore.AddCustomerRevision(data, customer, customerId is null ? "Kunde angelegt" : "Stammdaten geändert", CurrentEmployeeId, CurrentEmployeeName);
            _store.Save(data);
            TempData["Message"] = $"Kunde {customer.Name} gespeichert.";
            // Redirects with the customer's possibly changed tenant so the next GET shows it
            // there.
            return RedirectToPage(new { tenantId = customer.TenantId, edit = customer.Id });
        }

        public IActionResult OnPostDeleteCustomer(Guid customerId)
        {
            var data = _store.Load();
            var customer = data.Customers.FirstOrDefault(x => x.Id == customerId);
            if (customer is null) return NotFound();
            data.Customers.Remove(customer);
            _store.Save(data);
            TempData["Message"] = $"Kunde {customer.Name} gelöscht.";
            return RedirectToPage(new { tenantId = customer.TenantId });
        }

        public IActionResult OnPostAddCommunication(Guid customerId, string? kind, string? status, DateTime? at, string? note)
            => ChangeCustomer(customerId, customer =>
            {
                // A communication posted without a time is stamped with the server's local time.
                customer.Communications.Add(new CustomerCommunication { Kind = kind ?? "", Status = status ?? "", At = at ?? DateTime.Now, Note = note ?? "" });
                return true;
            });

        public IActionResult OnPostStatusCommunication(Guid customerId, Guid communicationId, bool isDone, string? communicationKind, string? communicationStatus)
            => ChangeCustomer(customerId, customer =>
            {
                var entry = customer.Communications.FirstOrDefault(x => x.Id == communicationId);
                if (entry is null) return false;
                entry.IsDone = isDone;
                return true;
            }, communicationKind, communicationStatus);

        public IActionResult OnPostDeleteCommunication(Guid customerId, Guid communicationId, string? communicationKind, string? communicationStatus)
            => ChangeCustomer(customerId, customer => customer.Communications.RemoveAll(x => x.Id == communicationId) > 0, communicationKind, communicationStatus);

        /// <summary>
        /// Shared load-change-save step for communication edits. When the customer is missing or
        /// the change reports false, nothing is saved and the result is NotFound. The kind and
        /// status filters go into the redirect so the list stays filtered the same way.
        /// </summary>
        private IActionResult ChangeCustomer(Guid customerId, Func<Customer, bool> change, string? communicationKind = null, string? communicationStatus = null)
        {
            var data = _store.Load();
            var customer = data.Customers.FirstOrDefault(x => x.Id == customerId);
            if (customer is null || !change(customer)) return NotFound();
            _store.Save(data);
            return RedirectToPage(new { tenantId = customer.TenantId, edit = customer.Id, communicationKind, communicationStatus });
        }

        /// <summary>A new draft of the same type with the positions of one of the customer's documents.</summary>
        public IActionResult OnPostRepeatPurchase(Guid documentId, Guid customerId, string? returnUrl)
        {
            var data = _store.Load();
            // The document must belong to the posted customer, or the handler returns NotFound.
            var source = data.Documents.FirstOrDefault(x => x.Id == documentId && x.CustomerId == customerId);
            if (source is null) return NotFound();
            // The store creates the draft from the source document with the same Type.
            var document = _store.CreateDocumentFromTemplate(source.Id, source.Type, CurrentEmployeeId);
            TempData["Message"] = $"{EvtetecStore.OutputDocumentType(document)} {document.Number} mit den Positionen aus {source.Number} vorbereitet.";
            return BackTo(returnUrl, source);
        }

        /// <summary>
        /// A confirmation of the latest payment on the document; like a reminder it carries the amount
        /// as reference only (no VAT, no new claim).
        /// </summary>
        public IActionResult OnPostPaymentConfirmation(Guid documentId, Guid customerId, string? returnUrl)
        {
            var data = _store.Load();
            var invoice = data.Documents.FirstOrDefault(x => x.Id == documentId && x.CustomerId == customerId);
            // Uses the payment with the latest Date on that document; a document without payments
            // gives NotFound.
            var payment = data.Payments.Where(x => x.DocumentId == documentId).OrderByDescending(x => x.Date).FirstOrDefault();
            if (invoice is null || payment is null) return NotFound();
            var document = _store.CreatePaymentConfirmation(payment.Id, CurrentEmployeeId);
            TempData["Message"] = $"Zahlungsbestätigung {document.Number} erstellt.";
            return BackTo(returnUrl, invoice);
        }

        private IActionResult BackTo(string? returnUrl, Document document)
            => Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl) : RedirectToPage(new { tenantId = document.TenantId, edit = document.CustomerId });

        /// <summary>Brings back the customer as kept in the revision; communications stay, photos whose file is gone stay gone.</summary>
        public IActionResult OnPostRestoreRevision(Guid revisionId, Guid customerId)
        {
            var data = _store.Load();
            var customer = data.Customers.FirstOrDefault(x => x.Id == customerId);
            var revision = data.CustomerRevisions.FirstOrDefault(x => x.Id == revisionId && x.CustomerId == customerId);
            if (customer is null || revision is null) return NotFound();
            // The JSON round trip produces a new Customer object, so later edits to it leave the
            // stored snapshot unchanged.
            var restored = JsonSerializer.Deserialize<Customer>(JsonSerializer.Serialize(revision.Snapshot))!;
            restored.Communications = customer.Communications;
            // Snapshot photos that still exist keep their snapshot order, and current photos are
            // added after them. A snapshot [a,b,c] with current [c,d,b] gives [b,c,d].
            restored.Photos = restored.Photos.Where(customer.Photos.Contains).Union(customer.Photos).ToList();
            // A main image that is no longer among the photos falls back to the current one.
            if (!restored.Photos.Contains(restored.ImagePath)) restored.ImagePath = customer.ImagePath;
            // The restored customer takes the old customer's place in the list, so its position
            // stays the same.
            data.Customers[data.Customers.IndexOf(customer)] = restored;
            EvtetecStore.AddCustomerRevision(data, restored, $"Stand vom {revision.CreatedAt:dd.MM.yyyy HH:mm} wiederhergestellt", CurrentEmployeeId, CurrentEmployeeName);
            _store.Save(data);
            TempData["Message"] = "Kundenstand wiederhergestellt.";
            return RedirectToPage(new { tenantId = restored.TenantId, edit = restored.Id });
        }

        /// <summary>Stores the uploaded files in the customer's folder below the tenant's folder.</summary>
        public async Task<IActionResult> OnPostAddPhoto(string customerId, string? fileName, List<IFormFile> files)
            => await GuardCrmAsync("customers", async () =>
            {
                if (CurrentTenantCustomer(customerId) is not { } customer) return NotFound();
                // "N" formats the Guid as 32 digits without hyphens, which gives the customer's
                // folder below the tenant root.
                var folder = $"Kunden/{customer.Id:N}";
                var directory = Path.Combine(_store.TenantRoot(CurrentTenantId), folder);
                Directory.CreateDirectory(directory);
                // Every character other than a letter, digit, "-" or "_" becomes "_", so "Anna
                // Müller.1" gives "Anna_Müller_1".
                var baseName = new string((fileName ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
                var paths = new List<string>();
                foreach (var file in files)
                {
                    var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
                    // Files with other extensions are skipped without any message.
                    if (!PhotoExtensions.Contains(extension)) continue;
                    var name = baseName + extension;
                    // Adds _2, _3 and so on until the name is free; with x.jpg and x_2.jpg
                    // present, the file becomes x_3.jpg. Several uploads with the same extension
                    // count up the same way, because each earlier file already exists on disk.
                    for (var n = 2; System.IO.File.Exists(Path.Combine(directory, name)); n++) name = $"{baseName}_{n}{extension}";
                    await using var stream = System.IO.File.Create(Path.Combine(directory, name));
                    await file.CopyToAsync(stream);
                    // Stored paths are relative to the tenant root, which is the form
                    // CustomerPhotoUrl and the delete handler combine with it.
                    paths.Add($"{folder}/{name}");
                }
                // The store is only updated when at least one file was written.
                if (paths.Count > 0) _store.AddCustomerPhotos(customerId, paths, CurrentEmployeeId, CurrentEmployeeName);
                return RedirectToPage(new { tenantId = CurrentTenantId, edit = customer.Id });
            });

        public IActionResult OnPostSetPhotoMain(string customerId, string imagePath)
            => GuardCrm("customers", () => CustomerPhotoLayoutAction(customerId, path => _store.SetCustomerPhotoMain(customerId, path, CurrentEmployeeId, CurrentEmployeeName), imagePath));

        public IActionResult OnPostMovePhoto(string customerId, string imagePath, int direction)
            => GuardCrm("customers", () => CustomerPhotoLayoutAction(customerId, path => _store.MoveCustomerPhoto(customerId, path, direction, CurrentEmployeeId, CurrentEmployeeName), imagePath));

        public async Task<IActionResult> OnPostDeletePhoto(string customerId, string imagePath)
            => await GuardCrmAsync("customers", async () =>
            {
                // The file is only touched when the layout action returns a redirect; any other
                // result ends as NotFound below.
                if (CustomerPhotoLayoutAction(customerId, path => _store.DeleteCustomerPhoto(customerId, path, CurrentEmployeeId, CurrentEmployeeName), imagePath) is RedirectToPageResult redirect)
                {
                    var root = Path.GetFullPath(_store.TenantRoot(CurrentTenantId));
                    // The trailing separator makes the prefix test exact, so a root "/data/t1"
                    // does not match "/data/t10/x.jpg".
                    var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
                    var target = Path.GetFullPath(Path.Combine(root, imagePath));
                    // The fully resolved target must lie under the tenant root, so a path that
                    // climbs out with ".." is not deleted; a file that is already gone is skipped.
                    if (target.StartsWith(rootPrefix, StringComparison.Ordinal) && System.IO.File.Exists(target)) System.IO.File.Delete(target);
                    return redirect;
                }
                return NotFound("Foto nicht im Kundenordner.");
            });
    }
}
