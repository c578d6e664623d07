/*
 * Code-behind for an authorized document list page. Query-string values are bound into filter,
 * sort, date and customer-picker properties. Private predicates test each document against the
 * tenant, customer context, employee, search text, date range, type view and status view. Link
 * builders rebuild the current filter state into /Documents URLs so that sorting, switching views,
 * opening a row or paging the customer picker keeps every other filter. Selected-document
 * properties and relation predicates read SelectedId and SelectedRelations, so those must be set
 * before the predicates are used.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

/// <summary>
/// Only authenticated users can reach this page.
/// </summary>
[Authorize]
public class DocumentsModel(EvtetecStore store) : PageModel
{
    /// <summary>
    /// Read through the store on every access, so every lookup below sees the store's current data.
    /// </summary>
    public EvtetecData Data => store.Data;
    public List<Document> Documents { get; set; } = [];
    /// <summary>
    /// When set, InCustomerContext limits documents to this customer and CustomerContext resolves
    /// it to a Customer.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid? CustomerContextId { get; set; }
    [BindProperty(SupportsGet = true)] public Guid? BatchId { get; set; }
    /// <summary>
    /// Defaults give a descending sort by number when the URL has no sort or dir.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string Sort { get; set; } = "Number";
    [BindProperty(SupportsGet = true)] public string Dir { get; set; } = "desc";
    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    /// <summary>
    /// From and To go through a custom date binder; WithinDateRange treats both as inclusive and
    /// ignores whichever is null.
    /// </summary>
    [BindProperty(SupportsGet = true), ModelBinder(BinderType = typeof(EvtetecUrlDateOnlyModelBinder))] public DateOnly? From { get; set; }
    [BindProperty(SupportsGet = true), ModelBinder(BinderType = typeof(EvtetecUrlDateOnlyModelBinder))] public DateOnly? To { get; set; }
    [BindProperty(SupportsGet = true, Name = "quick")] public string? Quick { get; set; }
    [BindProperty(SupportsGet = true)] public string? StatusView { get; set; }
    [BindProperty(SupportsGet = true)] public string? TypeView { get; set; }
    /// <summary>
    /// Bound from the "employeeId" key as raw text and echoed back into links; filtering itself
    /// reads the separate EmployeeFilter Guid.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "employeeId")] public string? EmployeeFilterText { get; set; }
    [BindProperty(SupportsGet = true)] public string? CustomerSearch { get; set; }
    [BindProperty(SupportsGet = true)] public Guid? CustomerId { get; set; }
    [BindProperty(SupportsGet = true, Name = "customerPage")] public int? CustomerPageRequested { get; set; }
    [BindProperty(SupportsGet = true)] public string? SearchDialog { get; set; }

    /// <summary>
    /// The link builders echo FromText and ToText, not From and To, so these strings decide which
    /// dates survive a click.
    /// </summary>
    public string FromText { get; set; } = "";
    public string ToText { get; set; } = "";
    /// <summary>
    /// Appended verbatim and unescaped after the dir parameter, so any non-empty value needs its
    /// own leading "&amp;" and already-encoded values.
    /// </summary>
    public string CustomerContextQuery { get; set; } = "";
    public Guid? SelectedId { get; set; }
    public Guid? TenantFilter { get; set; }
    public Guid? EmployeeFilter { get; set; }

    /// <summary>
    /// A null BatchId becomes Guid.Empty, so SelectedBatchRun compares against that value instead
    /// of null.
    /// </summary>
    private Guid ParsedBatchId => BatchId ?? Guid.Empty;
    public Customer? CustomerContext => Data.Customers.FirstOrDefault(x => x.Id == CustomerContextId);
    public BatchRun? SelectedBatchRun => Data.BatchRuns.FirstOrDefault(x => x.Id == ParsedBatchId);
    /// <summary>
    /// Picks the dir for a sort header click. With Sort=Number and Dir=desc, clicking Number gives
    /// "" and clicking Date gives "". With Sort=Number and Dir=asc, clicking Number gives "desc".
    /// </summary>
    public string QueryKeepSort(string key) => Sort == key && Dir != "desc" ? "desc" : "";
    /// <summary>
    /// Any Dir other than "desc", including an empty one, shows the ascending mark.
    /// </summary>
    public string SortMark(string key) => Sort != key ? "" : Dir == "desc" ? " ▼" : " ▲";
    /// <summary>
    /// Returns only the query part, without a path. The optional selected value is appended last
    /// and escaped.
    /// </summary>
    public string ListQuery(string? selected = null) => $"q={Uri.EscapeDataString(Q ?? "")}&from={Uri.EscapeDataString(FromText)}&to={Uri.EscapeDataString(ToText)}&quick={Uri.EscapeDataString(Quick ?? "")}&statusView={Uri.EscapeDataString(StatusView ?? "")}&typeView={Uri.EscapeDataString(TypeView ?? "")}&employeeId={Uri.EscapeDataString(EmployeeFilterText ?? "")}&sort={Uri.EscapeDataString(Sort)}&dir={Uri.EscapeDataString(Dir)}{CustomerContextQuery}{(string.IsNullOrWhiteSpace(selected) ? "" : "&selected=" + Uri.EscapeDataString(selected))}";
    /// <summary>
    /// Unlike the view links, this one keeps the open document. A Guid's default text needs no
    /// escaping.
    /// </summary>
    public string SortLink(string key) => $"/Documents?q={Uri.EscapeDataString(Q ?? "")}&from={Uri.EscapeDataString(FromText)}&to={Uri.EscapeDataString(ToText)}&quick={Uri.EscapeDataString(Quick ?? "")}&statusView={Uri.EscapeDataString(StatusView ?? "")}&typeView={Uri.EscapeDataString(TypeView ?? "")}&employeeId={Uri.EscapeDataString(EmployeeFilterText ?? "")}&sort={Uri.EscapeDataString(key)}&dir={QueryKeepSort(key)}{CustomerContextQuery}{(!SelectedId.HasValue ? "" : $"&selected={SelectedId}")}";
    /// <summary>
    /// Replaces only statusView and drops the selected document, so switching views closes the
    /// detail.
    /// </summary>
    public string StatusViewLink(string value) => $"/Documents?q={Uri.EscapeDataString(Q ?? "")}&from={Uri.EscapeDataString(FromText)}&to={Uri.EscapeDataString(ToText)}&quick={Uri.EscapeDataString(Quick ?? "")}&statusView={Uri.EscapeDataString(value)}&typeView={Uri.EscapeDataString(TypeView ?? "")}&employeeId={Uri.EscapeDataString(EmployeeFilterText ?? "")}&sort={Uri.EscapeDataString(Sort)}&dir={Uri.EscapeDataString(Dir)}{CustomerContextQuery}";
    public string TypeViewLink(string value) => $"/Documents?q={Uri.EscapeDataString(Q ?? "")}&from={Uri.EscapeDataString(FromText)}&to={Uri.EscapeDataString(ToText)}&quick={Uri.EscapeDataString(Quick ?? "")}&statusView={Uri.EscapeDataString(StatusView ?? "")}&typeView={Uri.EscapeDataString(value)}&employeeId={Uri.EscapeDataString(EmployeeFilterText ?? "")}&sort={Uri.EscapeDataString(Sort)}&dir={Uri.EscapeDataString(Dir)}{CustomerContextQuery}";
    /// <summary>
    /// Reopens the list with all current filters and this document selected.
    /// </summary>
    public string RowLink(Guid id) => "/Documents?" + ListQuery(id.ToString());
    /// <summary>
    /// Leaves out CustomerContextQuery and the selected document. openDialog adds
    /// searchDialog=customer so the picker opens again after paging.
    /// </summary>
    public string CustomerSearchLink(Guid? customerId = null, int? page = null, bool openDialog = false) => $"/Documents?q={Uri.EscapeDataString(Q ?? "")}&from={Uri.EscapeDataString(FromText)}&to={Uri.EscapeDataString(ToText)}&quick={Uri.EscapeDataString(Quick ?? "")}&statusView={Uri.EscapeDataString(StatusView ?? "")}&typeView={Uri.EscapeDataString(TypeView ?? "")}&employeeId={Uri.EscapeDataString(EmployeeFilterText ?? "")}&sort={Uri.EscapeDataString(Sort)}&dir={Uri.EscapeDataString(Dir)}&customerSearch={Uri.EscapeDataString(CustomerSearch ?? "")}{(!customerId.HasValue ? "" : $"&customerId={customerId}")}{(!page.HasValue ? "" : $"&customerPage={page}")}{(openDialog ? "&searchDialog=customer" : "")}";

    /// <summary>
    /// A null filter lets every document pass; this also holds for the two predicates below.
    /// </summary>
    private bool InTenant(Document x) => !TenantFilter.HasValue || x.TenantId == TenantFilter;
    private bool InCustomerContext(Document x) => !CustomerContextId.HasValue || x.CustomerId == CustomerContextId;
    private bool InEmployeeFilter(Document x) => !EmployeeFilter.HasValue || x.EmployeeId == EmployeeFilter;
    /// <summary>
    /// A blank Q matches everything. Otherwise Q is tested against the document's number, type and
    /// status, then against the fields of its customer.
    /// </summary>
    private bool MatchesSearch(Document x)
    {
        if (string.IsNullOrWhiteSpace(Q)) return true;
        // If no customer matches the document's CustomerId, only the document's own fields are
        // tested.
        var customer = Data.Customers.FirstOrDefault(c => c.Id == x.CustomerId);
        return x.Number.Contains(Q, StringComparison.OrdinalIgnoreCase) || x.Type.Contains(Q, StringComparison.OrdinalIgnoreCase) || x.Status.Contains(Q, StringComparison.OrdinalIgnoreCase)
            || (customer != null && (customer.Name.Contains(Q, StringComparison.OrdinalIgnoreCase) || customer.Number.ToString().Contains(Q) || customer.City.Contains(Q, StringComparison.OrdinalIgnoreCase) || customer.Zip.Contains(Q, StringComparison.OrdinalIgnoreCase) || customer.Street.Contains(Q, StringComparison.OrdinalIgnoreCase) || customer.Email.Contains(Q, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Both bounds are inclusive: From=2 and To=5 keep dates 2 through 5.
    /// </summary>
    private bool WithinDateRange(Document x) => (!From.HasValue || x.Date >= From.Value) && (!To.HasValue || x.Date <= To.Value);
    /// <summary>
    /// "Mahnwesen" groups dunning notices, payment reminders and Storno output types. Any view
    /// value, "Mahnwesen" included, also matches by exact case-insensitive output type or raw type.
    /// </summary>
    private bool MatchesType(Document x) => string.IsNullOrWhiteSpace(TypeView)
        || (TypeView.Equals("Mahnwesen", StringComparison.OrdinalIgnoreCase) && (x.Type.Contains("Mahnung", StringComparison.OrdinalIgnoreCase) || x.Type.Contains("Zahlungserinnerung", StringComparison.OrdinalIgnoreCase) || EvtetecStore.OutputDocumentType(x).Contains("Storno", StringComparison.OrdinalIgnoreCase)))
        || EvtetecStore.OutputDocumentType(x).Equals(TypeView, StringComparison.OrdinalIgnoreCase)
        || x.Type.Equals(TypeView, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The keys are compared case-sensitively. A null or unknown StatusView keeps every document.
    /// </summary>
    private bool MatchesStatus(Document x) => StatusView switch
    {
        "draft" => EvtetecStore.DocumentStatusLabel(x).Equals("Entwurf", StringComparison.OrdinalIgnoreCase),
        "open" => EvtetecStore.DocumentStatusLabel(x).Equals("Offen", StringComparison.OrdinalIgnoreCase) || EvtetecStore.PaymentStatusLabel(Data, x).Equals("Teilbezahlt", StringComparison.OrdinalIgnoreCase),
        "paid" => EvtetecStore.PaymentStatusLabel(Data, x).Equals("Bezahlt", StringComparison.OrdinalIgnoreCase),
        "exported" => !EvtetecStore.ArchiveStatusLabel(x).Equals("Nicht abgelegt", StringComparison.OrdinalIgnoreCase),
        _ => true
    };
    /// <summary>
    /// Returns "" when the customer cannot be found, so sorting or display never sees null.
    /// </summary>
    private string CustomerFor(Document x) => Data.Customers.FirstOrDefault(c => c.Id == x.CustomerId)?.Name ?? "";
    private string CustomerNameFor(Document x) => Data.Customers.FirstOrDefault(c => c.Id == x.CustomerId)?.Name ?? "";
    private string EmployeeFor(Document x) => EvtetecStore.EmployeeName(Data, x.EmployeeId);
    private string EmployeeNameFor(Document x) => EvtetecStore.EmployeeName(Data, x.EmployeeId);
    /// <summary>
    /// Gross total computed with the document tenant's small-business mode, or the company's
    /// setting when the tenant is not found.
    /// </summary>
    private decimal AmountFor(Document x) => EvtetecStore.CalculateTotals(x, EvtetecStore.FindTenant(Data, x.TenantId)?.SmallBusinessMode ?? Data.Company.SmallBusinessMode).Gross;
    private decimal GrossAmountFor(Document x) => EvtetecStore.CalculateTotals(x, EvtetecStore.FindTenant(Data, x.TenantId)?.SmallBusinessMode ?? Data.Company.SmallBusinessMode).Gross;

    /// <summary>
    /// State for the paged customer picker dialog: the rows on the current page plus the totals
    /// used for paging.
    /// </summary>
    public List<Customer> CustomerPickerRows { get; set; } = [];
    public int CustomerTotal { get; set; }
    public int CustomerPage { get; set; }
    public int CustomerTotalPages { get; set; }
    /// <summary>
    /// Recomputed on every access by a linear search of all documents; null when SelectedId is null
    /// or unknown.
    /// </summary>
    public Document? SelectedDocument => Data.Documents.FirstOrDefault(x => x.Id == SelectedId);
    public Customer? SelectedCustomer => SelectedDocument == null ? null : Data.Customers.FirstOrDefault(x => x.Id == SelectedDocument.CustomerId);
    public DocumentRelationInfo? SelectedRelations { get; set; }
    public string SelectedReturnUrl { get; set; } = "/Documents";
    public bool SelectedHasPdfArchive { get; set; }
    public bool SelectedHasHtmlArchive { get; set; }
    public bool SelectedReminderRequiresConfirmation { get; set; }
    public string SelectedReminderConfirmMessage { get; set; } = "";

    /// <summary>
    /// The picker offers only non-archived customers and, when TenantFilter is set, only that
    /// tenant's customers.
    /// </summary>
    public bool InCustomerPickerScope(Customer x) => !x.IsArchived && (!TenantFilter.HasValue || x.TenantId == TenantFilter);
    /// <summary>
    /// The customer number is matched as plain digit text. All the other fields are compared
    /// case-insensitively.
    /// </summary>
    public bool MatchesCustomerSearch(Customer x) => string.IsNullOrWhiteSpace(CustomerSearch)
        || x.Name.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.Number.ToString().Contains(CustomerSearch)
        || x.City.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.Zip.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.Street.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.ContactPerson.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.Email.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.Phone.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase)
        || x.Mobile.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs a non-null SelectedDocument, otherwise this throws. Matches non-canceled invoices
    /// whose source is the selected document.
    /// </summary>
    public bool IsInvoiceOfSelected(Document x) => x.SourceDocumentId == SelectedDocument!.Id && x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(x);
    public bool IsDeliveryNoteOfSelected(Document x) => x.SourceDocumentId == SelectedDocument!.Id && x.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(x);
    public bool IsPaymentOfSelected(Payment x) => x.DocumentId == SelectedDocument!.Id;
    public bool IsSelectedDocument(Document x) => x.Id == SelectedDocument!.Id;
    /// <summary>
    /// Needs SelectedRelations set. Excludes the source document so it is not listed twice next to
    /// the related documents.
    /// </summary>
    public bool IsNotRelationSource(Document x) => SelectedRelations!.SourceDocument == null || x.Id != SelectedRelations.SourceDocument.Id;
    public bool IsNotCopiedFrom(Document x) => SelectedRelations!.CopiedFromDocument == null || x.Id != SelectedRelations.CopiedFromDocument.Id;
}
