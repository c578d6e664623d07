/*
 * Handles the Organization page's bulk edits of articles, customers and suppliers, and its batch
 * of payment reminders for overdue invoices. Each handler loads the whole data set from the store,
 * checks bulk-change rights, and narrows the records to the current tenant and the posted filter.
 * Unless the selection mode is "filter", it then keeps only the ticked ids. It changes the
 * remaining records in place, optionally copies or moves them to another tenant, and saves the
 * whole data set once. Finally it redirects back to the same tab with the filter values and a
 * count of affected records.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace ValteTix.Pages;

public sealed partial class OrganizationModel : PageModel
{
    /// <summary>
    /// Posted handler for the articles tab. Each change group runs only when its mode string
    /// matches case-insensitively, so a null or unknown mode leaves that field untouched. For every
    /// selected article, the price change runs before the VAT change, and both run before the
    /// tenant transfer.
    /// </summary>
    public IActionResult OnPostApplyArticles(
        [FromServices] EvtetecStore store,
        string? q,
        string? category,
        string? supplier,
        bool archived,
        string? selectionMode,
        List<Guid> selectedArticleIds,
        decimal pricePercent,
        string priceTarget,
        string vatMode,
        decimal vatRate,
        string categoryMode,
        string newCategory,
        string activeMode,
        string? tenantTransferMode,
        Guid? targetTenantId)
    {
        var data = store.Load();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        // The rights check comes before any change, so a refused user gets Forbid and nothing is
        // saved.
        if (!CanRunBulkDataChanges(data, employeeId, User)) return Forbid();
        var currentTenantId = EvtetecStore.CurrentTenantId(data, Request);
        // The filter is applied even in selection mode, so ticked ids outside the current tenant
        // or filter are dropped. An empty id list yields zero changes, but the data is still
        // saved.
        var source = FilterArticles(data.Articles, currentTenantId, q ?? "", category ?? "", supplier ?? "", archived).ToList();
        if (!string.Equals(selectionMode, "filter", StringComparison.OrdinalIgnoreCase))
        {
            var selected = selectedArticleIds.ToHashSet();
            source = source.Where(x => selected.Contains(x.Id)).ToList();
        }

        var sourceTenantId = currentTenantId;
        // A transfer is allowed only to a different, existing, active tenant that the employee can
        // access. When the current tenant id is null, any given target counts as different. If
        // this check fails, copy and move are silently skipped while the other edits still apply.
        var targetTenantOk = targetTenantId.HasValue &&
            targetTenantId != sourceTenantId &&
            data.Tenants.Any(x => x.Id == targetTenantId.Value && !x.IsInactive) &&
            EvtetecStore.EmployeeCanAccessTenant(data, employeeId, targetTenantId.Value);
        foreach (var article in source)
        {
            // A percent of zero leaves prices unchanged. See ApplyPriceChange for how the basis is
            // chosen.
            ApplyPriceChange(article, pricePercent, priceTarget);
            if (string.Equals(vatMode, "set", StringComparison.OrdinalIgnoreCase))
                ApplyVatChange(article, vatRate);

            // Replace with an empty or null category clears it to "". Append adds the new value
            // only if no existing part matches it case-insensitively. For example, "Audio; Licht"
            // with "licht" keeps two parts, while "Audio" with "Licht" gives "Audio; Licht".
            if (string.Equals(categoryMode, "replace", StringComparison.OrdinalIgnoreCase))
                article.Category = newCategory?.Trim() ?? "";
            else if (string.Equals(categoryMode, "append", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(newCategory))
            {
                var values = SplitValues(article.Category).ToList();
                if (!values.Contains(newCategory.Trim(), StringComparer.OrdinalIgnoreCase)) values.Add(newCategory.Trim());
                article.Category = string.Join("; ", values);
            }

            // Archiving here means Active = false. That is why the archived filter above selects
            // inactive articles.
            if (string.Equals(activeMode, "archive", StringComparison.OrdinalIgnoreCase))
                article.Active = false;
            else if (string.Equals(activeMode, "activate", StringComparison.OrdinalIgnoreCase))
                article.Active = true;

            // The clone is made after this loop pass's edits, so the copy carries the new price,
            // VAT and category. The original keeps them too. Clones go into data.Articles, not
            // into source, so the loop never visits them.
            if (targetTenantOk && string.Equals(tenantTransferMode, "copy", StringComparison.OrdinalIgnoreCase))
                data.Articles.Add(CloneArticleForTenant(data, article, targetTenantId));
            else if (targetTenantOk && string.Equals(tenantTransferMode, "move", StringComparison.OrdinalIgnoreCase))
                article.TenantId = targetTenantId;
        }

        store.Save(data);
        // The saved count is the number of selected records, not the number whose values actually
        // changed.
        return RedirectToPage("/Organization", new { tab = "articles", q, category, supplier, archived = archived ? "1" : "", saved = source.Count });
    }

    /// <summary>
    /// Posted handler for the customers tab. It follows the same load, check, filter, select, edit,
    /// transfer and save path as the articles handler.
    /// </summary>
    public IActionResult OnPostApplyCustomers(
        [FromServices] EvtetecStore store,
        string? customerQ,
        string? customerCity,
        bool customerArchived,
        string? selectionMode,
        List<Guid> selectedCustomerIds,
        string archiveMode,
        string noteMode,
        string noteText,
        string countryMode,
        string countryText,
        string paymentTermsMode,
        int paymentDueDays,
        string paymentTermsText,
        string? tenantTransferMode,
        Guid? targetTenantId)
    {
        var data = store.Load();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        if (!CanRunBulkDataChanges(data, employeeId, User)) return Forbid();
        var currentTenantId = EvtetecStore.CurrentTenantId(data, Request);
        var source = FilterCustomers(data.Customers, currentTenantId, customerQ ?? "", customerCity ?? "", customerArchived).ToList();
        if (!string.Equals(selectionMode, "filter", StringComparison.OrdinalIgnoreCase))
        {
            var selected = selectedCustomerIds.ToHashSet();
            source = source.Where(x => selected.Contains(x.Id)).ToList();
        }

        var sourceTenantId = currentTenantId;
        var targetTenantOk = targetTenantId.HasValue &&
            targetTenantId != sourceTenantId &&
            data.Tenants.Any(x => x.Id == targetTenantId.Value && !x.IsInactive) &&
            EvtetecStore.EmployeeCanAccessTenant(data, employeeId, targetTenantId.Value);
        foreach (var customer in source)
        {
            // Archive and activate flip IsArchived, which the customerArchived filter matches
            // directly.
            if (string.Equals(archiveMode, "archive", StringComparison.OrdinalIgnoreCase))
                customer.IsArchived = true;
            else if (string.Equals(archiveMode, "activate", StringComparison.OrdinalIgnoreCase))
                customer.IsArchived = false;

            // Notes are appended on a new line, or become the trimmed text if the notes were
            // blank. Whitespace-only text adds nothing.
            if (string.Equals(noteMode, "append", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(noteText))
                customer.Notes = string.IsNullOrWhiteSpace(customer.Notes) ? noteText.Trim() : customer.Notes + Environment.NewLine + noteText.Trim();

            if (string.Equals(countryMode, "set", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(countryText))
                customer.Country = countryText.Trim();

            // A negative day count skips "set" entirely. Because of the else-if, it also does not
            // clear the override.
            if (string.Equals(paymentTermsMode, "set", StringComparison.OrdinalIgnoreCase) && paymentDueDays >= 0)
            {
                // The day count is capped at 3650. For example, 5000 becomes 3650, and the default
                // German name and text use the capped value.
                var days = Math.Min(paymentDueDays, 3650);
                customer.PaymentTermsOverride = new PaymentTerms
                {
                    Name = $"{days} Tage netto",
                    DueDays = days,
                    Text = string.IsNullOrWhiteSpace(paymentTermsText) ? $"Zahlbar innerhalb von {days} Tagen ab Rechnungsdatum ohne Abzug." : paymentTermsText.Trim()
                };
            }
            else if (string.Equals(paymentTermsMode, "clear", StringComparison.OrdinalIgnoreCase))
                customer.PaymentTermsOverride = null;

            // Copy and move follow the same rules as for articles. The clone receives the customer
            // after this pass's edits.
            if (targetTenantOk && string.Equals(tenantTransferMode, "copy", StringComparison.OrdinalIgnoreCase))
                data.Customers.Add(CloneCustomerForTenant(data, customer, targetTenantId));
            else if (targetTenantOk && string.Equals(tenantTransferMode, "move", StringComparison.OrdinalIgnoreCase))
                customer.TenantId = targetTenantId;
        }

        store.Save(data);
        return RedirectToPage("/Organization", new { tab = "customers", customerQ, customerCity, customerArchived = customerArchived ? "1" : "", saved = source.Count });
    }

    /// <summary>
    /// Posted handler for the suppliers tab. Suppliers have no archive flag, so the filter has no
    /// archived option and only country and notes can be edited.
    /// </summary>
    public IActionResult OnPostApplySuppliers(
        [FromServices] EvtetecStore store,
        string? supplierQ,
        string? supplierCity,
        string? selectionMode,
        List<Guid> selectedSupplierIds,
        string countryMode,
        string countryText,
        string noteMode,
        string noteText,
        string? tenantTransferMode,
        Guid? targetTenantId)
    {
        var data = store.Load();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        if (!CanRunBulkDataChanges(data, employeeId, User)) return Forbid();
        var currentTenantId = EvtetecStore.CurrentTenantId(data, Request);
        var source = FilterSuppliers(data.Suppliers, currentTenantId, supplierQ ?? "", supplierCity ?? "").ToList();
        if (!string.Equals(selectionMode, "filter", StringComparison.OrdinalIgnoreCase))
        {
            var selected = selectedSupplierIds.ToHashSet();
            source = source.Where(x => selected.Contains(x.Id)).ToList();
        }

        var sourceTenantId = currentTenantId;
        var targetTenantOk = targetTenantId.HasValue &&
            targetTenantId != sourceTenantId &&
            data.Tenants.Any(x => x.Id == targetTenantId.Value && !x.IsInactive) &&
            EvtetecStore.EmployeeCanAccessTenant(data, employeeId, targetTenantId.Value);
        // The country is set only for non-blank text, so an empty field never clears an existing
        // country.
        foreach (var supplier in source)
        {
            if (string.Equals(countryMode, "set", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(countryText))
                supplier.Country = countryText.Trim();

            if (string.Equals(noteMode, "append", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(noteText))
                supplier.Notes = string.IsNullOrWhiteSpace(supplier.Notes) ? noteText.Trim() : supplier.Notes + Environment.NewLine + noteText.Trim();

            // CloneSupplierForTenant, unlike the other clone helpers, is not passed the data set.
            if (targetTenantOk && string.Equals(tenantTransferMode, "copy", StringComparison.OrdinalIgnoreCase))
                data.Suppliers.Add(CloneSupplierForTenant(supplier, targetTenantId));
            else if (targetTenantOk && string.Equals(tenantTransferMode, "move", StringComparison.OrdinalIgnoreCase))
                supplier.TenantId = targetTenantId;
        }

        store.Save(data);
        return RedirectToPage("/Organization", new { tab = "suppliers", supplierQ, supplierCity, saved = source.Count });
    }

    /// <summary>
    /// Sends reminders for overdue invoices instead of editing fields. Selection works as in the
    /// other handlers but starts from the overdue list.
    /// </summary>
    public IActionResult OnPostApplyDocuments(
        [FromServices] EvtetecStore store,
        string? documentQ,
        string? selectionMode,
        List<Guid> selectedDocumentIds,
        string reminderType)
    {
        var data = store.Load();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        if (!CanRunBulkDataChanges(data, employeeId, User)) return Forbid();
        var currentTenantId = EvtetecStore.CurrentTenantId(data, Request);
        // The date is taken from the server's local clock, so an invoice counts as overdue from
        // the day after its due date.
        var source = FilterOverdueInvoices(data, currentTenantId, documentQ ?? "", DateOnly.FromDateTime(DateTime.Today)).Select(x => x.Document).ToList();
        if (!string.Equals(selectionMode, "filter", StringComparison.OrdinalIgnoreCase))
        {
            var selected = selectedDocumentIds.ToHashSet();
            source = source.Where(x => selected.Contains(x.Id)).ToList();
        }

        // With nothing selected, it returns early with saved = 0 and starts no batch.
        if (source.Count == 0)
            return RedirectToPage("/Organization", new { tab = "documents", documentQ, saved = 0 });

        // A blank reminder type defaults to "Zahlungserinnerung". The redirect reports how many
        // items the batch produced and passes the batch id.
        var run = store.RunDocumentBatch(source.Select(x => x.Id), "reminder", string.IsNullOrWhiteSpace(reminderType) ? "Zahlungserinnerung" : reminderType, "", employeeId);
        return RedirectToPage("/Organization", new { tab = "documents", documentQ, saved = run.Items.Count, batchId = run.Id });
    }

    /// <summary>
    /// Scales one price by the percent and recomputes the other from the VAT rate, so net and gross
    /// stay consistent.
    /// </summary>
    private static void ApplyPriceChange(Article article, decimal percent, string target)
    {
        if (percent == 0) return;
        // A percent of 10 gives a factor of 1.1 and -20 gives 0.8. A percent of -100 sets both
        // prices to zero.
        var factor = 1m + percent / 100m;
        // The gross path runs when the target is gross or when the article is already gross-based.
        // A net target therefore cannot switch a gross article to net. For example, a gross-based
        // article at 119.00 with +10 becomes 130.90 gross, and net is derived from that.
        if (string.Equals(target, "gross", StringComparison.OrdinalIgnoreCase) || article.PriceBasis == "Gross")
        {
            article.GrossPrice = EvtetecStore.RoundMoney(article.GrossPrice * factor);
            article.NetPrice = EvtetecStore.NetUnitPrice(article.GrossPrice, article.VatRate);
            article.PriceBasis = "Gross";
        }
        else
        {
            article.NetPrice = EvtetecStore.RoundMoney(article.NetPrice * factor);
            article.GrossPrice = EvtetecStore.GrossUnitPrice(article.NetPrice, article.VatRate);
            article.PriceBasis = "Net";
        }
    }

    /// <summary>
    /// Keeps the basis price fixed and recomputes the other side at the new rate. A gross-based
    /// article keeps its gross price while its net price changes.
    /// </summary>
    private static void ApplyVatChange(Article article, decimal vatRate)
    {
        article.VatRate = vatRate;
        if (article.PriceBasis == "Gross")
            article.NetPrice = EvtetecStore.NetUnitPrice(article.GrossPrice, vatRate);
        else
            article.GrossPrice = EvtetecStore.GrossUnitPrice(article.NetPrice, vatRate);
    }

    /// <summary>
    /// All conditions must hold. A null tenant id matches every tenant, and blank search terms
    /// match everything. Text matches are case-insensitive substrings, so a category of "Licht"
    /// also matches "Lichttechnik".
    /// </summary>
    private static IEnumerable<Article> FilterArticles(IEnumerable<Article> articles, Guid? tenantId, string q, string category, string supplier, bool archived)
        => articles
            .Where(a => tenantId is null || a.TenantId == tenantId)
            .Where(a => archived ? !a.Active : a.Active)
            .Where(a => string.IsNullOrWhiteSpace(q)
                || a.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Sku.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Description.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.ExtraInfo.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Tags.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(a => string.IsNullOrWhiteSpace(category) || a.Category.Contains(category, StringComparison.OrdinalIgnoreCase))
            .Where(a => string.IsNullOrWhiteSpace(supplier) || a.Supplier.Contains(supplier, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The customer number is searched through its string form. The city term also matches the zip
    /// code and the street.
    /// </summary>
    private static IEnumerable<Customer> FilterCustomers(IEnumerable<Customer> customers, Guid? tenantId, string q, string city, bool archived)
        => customers
            .Where(c => tenantId is null || c.TenantId == tenantId)
            .Where(c => archived ? c.IsArchived : !c.IsArchived)
            .Where(c => string.IsNullOrWhiteSpace(q)
                || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Number.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.ContactPerson.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Phone.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Mobile.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Notes.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(c => string.IsNullOrWhiteSpace(city)
                || c.City.Contains(city, StringComparison.OrdinalIgnoreCase)
                || c.Zip.Contains(city, StringComparison.OrdinalIgnoreCase)
                || c.Street.Contains(city, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same pattern as the customer filter, without an archived condition.
    /// </summary>
    private static IEnumerable<Supplier> FilterSuppliers(IEnumerable<Supplier> suppliers, Guid? tenantId, string q, string city)
        => suppliers
            .Where(s => tenantId is null || s.TenantId == tenantId)
            .Where(s => string.IsNullOrWhiteSpace(q)
                || s.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Contact.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Phone.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Notes.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(s => string.IsNullOrWhiteSpace(city)
                || s.City.Contains(city, StringComparison.OrdinalIgnoreCase)
                || s.Zip.Contains(city, StringComparison.OrdinalIgnoreCase)
                || s.Street.Contains(city, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An invoice qualifies when its type is "Rechnung", its due date has passed, it is not
    /// canceled and its open amount is above zero. The search also covers the customer's name and
    /// email. An invoice whose customer is not found still matches by number or status.
    /// </summary>
    private static IEnumerable<OverdueInvoiceRow> FilterOverdueInvoices(EvtetecData data, Guid? tenantId, string q, DateOnly today)
        => data.Documents
            .Where(d => d.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            .Where(d => tenantId is null || d.TenantId == tenantId)
            .Where(d => d.DueDate < today && !EvtetecStore.IsCanceledDocument(d))
            .Select(d => new OverdueInvoiceRow(d, data.Customers.FirstOrDefault(c => c.Id == d.CustomerId), EvtetecStore.OpenAmount(data, d)))
            .Where(row => row.OpenAmount > 0)
            .Where(row => string.IsNullOrWhiteSpace(q)
                || row.Document.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                || row.Document.Status.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (row.Customer?.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (row.Customer?.Email.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// Returns the value only if it is in the allowed list, compared case-insensitively. A null or
    /// unknown value falls back.
    /// </summary>
    private static string NormalizeSort(string? value, string fallback, params string[] allowed)
        => allowed.Contains(value, StringComparer.OrdinalIgnoreCase) ? value! : fallback;

    /// <summary>
    /// Compares column names exactly, with case, and returns an arrow only for the active column.
    /// </summary>
    internal static string SortIndicator(string activeColumn, string column, bool descending)
        => activeColumn == column ? (descending ? "▼" : "▲") : "";

    /// <summary>
    /// Ties are broken by Number and then Name, always ascending, even when the main order is
    /// descending.
    /// </summary>
    private static IOrderedEnumerable<Article> SortArticles(IEnumerable<Article> articles, string sort, bool descending)
        => (descending ? articles.OrderByDescending(x => ArticleSortValue(x, sort)) : articles.OrderBy(x => ArticleSortValue(x, sort)))
            .ThenBy(x => x.Number)
            .ThenBy(x => x.Name);
}
