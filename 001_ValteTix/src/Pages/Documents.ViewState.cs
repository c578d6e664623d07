// The state objects of the compiled view Pages_Documents: what ExecuteAsync parses from the request
// (DocumentsViewState, filters, sort and URLs after Documents.4.cshtml.cs), one document row
// (DocumentRowState), its action menu (DocumentRowMenuState) and the sort keys. Their other parts
// (the form contents) are in Pages_Documents.cs, Documents.cshtml.g.cs and Documents.cshtml.CustomerSearchForm.g.cs.
#nullable disable
#pragma warning disable 1998
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

internal sealed partial class Pages_Documents
{
    private sealed partial class DocumentsViewState
    {
        /// <summary>
        /// The page whose Write and WriteLiteral produce all output of the content methods below.
        /// </summary>
        public Pages_Documents page;
        /// <summary>
        /// The loaded store data that filters, lookups and the mail defaults read from.
        /// </summary>
        public EvtetecData data;
        /// <summary>
        /// Null means no tenant restriction, both for the list and for the customer picker.
        /// </summary>
        public Guid? tenantFilter;
        /// <summary>
        /// The raw text goes back into every link unchanged; employeeFilter holds the parsed id
        /// that actually filters.
        /// </summary>
        public string employeeFilterText;
        public Guid? employeeFilter;
        /// <summary>
        /// Raw texts written back into the links, while fromDate and toDate hold their parsed
        /// values. Unlike q or quick, these and sort and dir are passed to Uri.EscapeDataString
        /// without a fallback, so they must be set, possibly to empty strings, before any link
        /// method runs.
        /// </summary>
        public string fromText;
        public string toText;
        public string quick;
        /// <summary>
        /// Compared case-sensitively by MatchesStatusView: only "draft", "open", "paid" and
        /// "exported" filter.
        /// </summary>
        public string statusView;
        public string typeView;
        public string q;
        public string sort;
        public string dir;
        /// <summary>
        /// Limits the list to one customer; customerContextQuery carries the same choice into
        /// links.
        /// </summary>
        public Guid? customerContextId;
        public string customerSearch;
        public int customerPage;
        /// <summary>
        /// The id requested in the query. selectedDocument is the document actually found for it.
        /// </summary>
        public Guid? selectedId;
        /// <summary>
        /// Compared with BatchRun ids to find the run whose result is shown above the list.
        /// </summary>
        public Guid parsedBatchId;
        /// <summary>
        /// Must start with "&amp;", because the link builders append it directly after dir.
        /// </summary>
        public string customerContextQuery;
        public DateOnly? fromDate;
        public DateOnly? toDate;
        public Document selectedDocument;
        public Customer selectedCustomer;
        /// <summary>
        /// The picker's total match count and page count.
        /// </summary>
        public int customerTotal;
        public int customerTotalPages;
        public List<Customer> customerPickerRows;
        /// <summary>
        /// Read by IsNotSelectedSource, IsNotSelectedTemplate and ProjectLinkContent.
        /// </summary>
        public DocumentRelationInfo selectedRelations;
        public bool selectedHasPdfArchive;
        public bool selectedHasHtmlArchive;
        /// <summary>
        /// Flags and message of the reminder action, handed to SelectedMenu.
        /// </summary>
        public bool selectedReminderRequiresConfirmation;
        public string selectedReminderConfirmMessage;
        public string selectedReturnUrl;

        public bool IsContextCustomer(Customer x) => x.Id == customerContextId;
        public bool IsRequestedBatchRun(BatchRun x) => x.Id == parsedBatchId;
        public bool IsSelectedId(Document x) => x.Id == selectedId;
        /// <summary>
        /// This and the following selected-document tests dereference selectedDocument, so they may
        /// only run while a document is selected.
        /// </summary>
        public bool IsSelectedDocument(Document x) => x.Id == selectedDocument.Id;
        public bool IsSelectedDocumentCustomer(Customer x) => x.Id == selectedDocument.CustomerId;
        public bool IsSelectedDocumentPayment(Payment x) => x.DocumentId == selectedDocument.Id;
        /// <summary>
        /// Invoices created from the selected document, type compared ignoring case; canceled ones
        /// are left out.
        /// </summary>
        public bool IsInvoiceOfSelected(Document x) => x.SourceDocumentId == selectedDocument.Id && x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(x);
        public bool IsDeliveryOfSelected(Document x) => x.SourceDocumentId == selectedDocument.Id && x.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(x);
        /// <summary>Source and template are listed on their own lines, so the linked list leaves them out.</summary>
        public bool IsNotSelectedSource(Document x) => selectedRelations.SourceDocument == null || x.Id != selectedRelations.SourceDocument.Id;
        /// <summary>
        /// Like IsNotSelectedSource, for the document the selected one was copied from.
        /// </summary>
        public bool IsNotSelectedTemplate(Document x) => selectedRelations.CopiedFromDocument == null || x.Id != selectedRelations.CopiedFromDocument.Id;

        /// <summary>
        /// A missing value filters nothing: no tenant, customer or employee filter means every
        /// document.
        /// </summary>
        public bool MatchesTenantFilter(Document x) => !tenantFilter.HasValue || x.TenantId == tenantFilter;
        public bool MatchesCustomerContext(Document x) => !customerContextId.HasValue || x.CustomerId == customerContextId;
        public bool MatchesEmployeeFilter(Document x) => !employeeFilter.HasValue || x.EmployeeId == employeeFilter;
        /// <summary>
        /// Both date bounds are inclusive: a document dated exactly on the from or to date is
        /// listed.
        /// </summary>
        public bool MatchesFromDate(Document x) => !fromDate.HasValue || x.Date >= fromDate.Value;
        public bool MatchesToDate(Document x) => !toDate.HasValue || x.Date <= toDate.Value;

        /// <summary>
        /// A blank search matches all documents. A document whose customer is not found can still
        /// match on its own number, type or status; customer numbers are compared as text.
        /// </summary>
        public bool MatchesSearch(Document x)
        {
            if (string.IsNullOrWhiteSpace(q)) return true;
            // Looks up the customer again for each document tested.
            var customer = data.Customers.FirstOrDefault(c => c.Id == x.CustomerId);
            // The number, type and status fields and most customer fields ignore case. The
            // customer number is matched as plain digits, so "12" finds customers 12, 120 and 312.
            return x.Number.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Type.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Status.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (customer != null && (customer.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || customer.Number.ToString().Contains(q) || customer.City.Contains(q, StringComparison.OrdinalIgnoreCase) || customer.Zip.Contains(q, StringComparison.OrdinalIgnoreCase) || customer.Street.Contains(q, StringComparison.OrdinalIgnoreCase) || customer.Email.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// "Mahnwesen" groups reminder types by the raw type and cancellations by the output type.
        /// Any other value must equal the output type or the raw type, ignoring case.
        /// </summary>
        public bool MatchesTypeView(Document x) => string.IsNullOrWhiteSpace(typeView)
            || (typeView.Equals("Mahnwesen", StringComparison.OrdinalIgnoreCase) && (x.Type.Contains("Mahnung", StringComparison.OrdinalIgnoreCase) || x.Type.Contains("Zahlungserinnerung", StringComparison.OrdinalIgnoreCase) || EvtetecStore.OutputDocumentType(x).Contains("Storno", StringComparison.OrdinalIgnoreCase)))
            || EvtetecStore.OutputDocumentType(x).Equals(typeView, StringComparison.OrdinalIgnoreCase)
            || x.Type.Equals(typeView, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An unknown or empty status view filters nothing. "open" also counts partly paid
        /// documents.
        /// </summary>
        public bool MatchesStatusView(Document x) => statusView switch
        {
            "draft" => EvtetecStore.DocumentStatusLabel(x).Equals("Entwurf", StringComparison.OrdinalIgnoreCase),
            "open" => EvtetecStore.DocumentStatusLabel(x).Equals("Offen", StringComparison.OrdinalIgnoreCase) || EvtetecStore.PaymentStatusLabel(data, x).Equals("Teilbezahlt", StringComparison.OrdinalIgnoreCase),
            "paid" => EvtetecStore.PaymentStatusLabel(data, x).Equals("Bezahlt", StringComparison.OrdinalIgnoreCase),
            "exported" => !EvtetecStore.ArchiveStatusLabel(x).Equals("Nicht abgelegt", StringComparison.OrdinalIgnoreCase),
            _ => true
        };

        /// <summary>
        /// Documents whose customer is missing get an empty key and therefore sort before all named
        /// ones when ascending.
        /// </summary>
        public string CustomerSortKey(Document x) => data.Customers.FirstOrDefault(c => c.Id == x.CustomerId)?.Name ?? "";
        /// <summary>
        /// Returns the same key as CustomerSortKey; the two differ only by name.
        /// </summary>
        public string CustomerSortKeyDesc(Document x) => CustomerSortKey(x);
        /// <summary>
        /// Sorts by the employee name from EmployeeName, not by the employee id.
        /// </summary>
        public string EmployeeSortKey(Document x) => EvtetecStore.EmployeeName(data, x.EmployeeId);
        public string EmployeeSortKeyDesc(Document x) => EmployeeSortKey(x);
        /// <summary>The tenant's small-business mode decides the totals, else the company setting.</summary>
        public decimal GrossSortKey(Document x) => EvtetecStore.CalculateTotals(x, EvtetecStore.FindTenant(data, x.TenantId)?.SmallBusinessMode ?? data.Company.SmallBusinessMode).Gross;
        /// <summary>
        /// Returns the same key as GrossSortKey.
        /// </summary>
        public decimal GrossSortKeyDesc(Document x) => GrossSortKey(x);

        /// <summary>The picker never offers archived customers and stays inside the tenant filter.</summary>
        public bool MatchesCustomerTenant(Customer x) => !x.IsArchived && (!tenantFilter.HasValue || x.TenantId == tenantFilter);
        /// <summary>
        /// Unlike the document search, this also checks the contact person and phone. The number is
        /// again matched as text.
        /// </summary>
        public bool MatchesCustomerSearch(Customer x) => string.IsNullOrWhiteSpace(customerSearch)
            || x.Name.Contains(customerSearch, StringComparison.OrdinalIgnoreCase)
            || x.Number.ToString().Contains(customerSearch)
            || x.City.Contains(customerSearch, StringComparison.OrdinalIgnoreCase)
            || x.Zip.Contains(customerSearch, StringComparison.OrdinalIgnoreCase)
            || x.Street.Contains(customerSearch, StringComparison.OrdinalIgnoreCase)
            || x.ContactPerson.Contains(customerSearch, StringComparison.OrdinalIgnoreCase)
            || x.Email.Contains(customerSearch, StringComparison.OrdinalIgnoreCase)
            || x.Phone.Contains(customerSearch, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The whole list state as a query string, so opening a row keeps filters, sort and
        /// customer context. customerContextQuery is appended as it stands ("&amp;customerId=...").
        /// </summary>
        public string ListQuery(string selected) => $"q={Uri.EscapeDataString(q ?? "")}&from={Uri.EscapeDataString(fromText)}&to={Uri.EscapeDataString(toText)}&quick={Uri.EscapeDataString(quick ?? "")}&statusView={Uri.EscapeDataString(statusView ?? "")}&typeView={Uri.EscapeDataString(typeView ?? "")}&employeeId={Uri.EscapeDataString(employeeFilterText ?? "")}&sort={Uri.EscapeDataString(sort)}&dir={Uri.EscapeDataString(dir)}{customerContextQuery}{(string.IsNullOrWhiteSpace(selected) ? "" : "&selected=" + Uri.EscapeDataString(selected))}";
        /// <summary>
        /// Keeps every filter, the sort and the customer context, and adds selected with the given
        /// id.
        /// </summary>
        public string DocumentUrl(Guid id) => "/Documents?" + ListQuery(id.ToString());
        /// <summary>
        /// Clicking the active column while it is ascending gives "desc"; every other case an empty
        /// dir.
        /// </summary>
        private string QueryKeepSort(string key) => sort == key && dir != "desc" ? "desc" : "";
        /// <summary>
        /// Only the active column shows an arrow: ▼ when dir is "desc", ▲ for any other dir,
        /// including empty.
        /// </summary>
        public string SortIndicator(string key) => sort != key ? "" : dir == "desc" ? " ▼" : " ▲";
        /// <summary>
        /// Worked case: with sort "date" and empty dir, the date link carries dir=desc. Once dir is
        /// desc, the link carries an empty dir again, and any other column starts with an empty
        /// dir. The requested selectedId is kept even when no document was found for it.
        /// </summary>
        public string SortUrl(string key) => $"/Documents?q={Uri.EscapeDataString(q ?? "")}&from={Uri.EscapeDataString(fromText)}&to={Uri.EscapeDataString(toText)}&quick={Uri.EscapeDataString(quick ?? "")}&statusView={Uri.EscapeDataString(statusView ?? "")}&typeView={Uri.EscapeDataString(typeView ?? "")}&employeeId={Uri.EscapeDataString(employeeFilterText ?? "")}&sort={Uri.EscapeDataString(key)}&dir={QueryKeepSort(key)}{customerContextQuery}{(!selectedId.HasValue ? "" : $"&selected={selectedId}")}";
        /// <summary>Changing the status view drops the selected row, which may no longer pass the filter.</summary>
        public string StatusUrl(string value) => $"/Documents?q={Uri.EscapeDataString(q ?? "")}&from={Uri.EscapeDataString(fromText)}&to={Uri.EscapeDataString(toText)}&quick={Uri.EscapeDataString(quick ?? "")}&statusView={Uri.EscapeDataString(value)}&typeView={Uri.EscapeDataString(typeView ?? "")}&employeeId={Uri.EscapeDataString(employeeFilterText ?? "")}&sort={Uri.EscapeDataString(sort)}&dir={Uri.EscapeDataString(dir)}{customerContextQuery}";
        /// <summary>
        /// Like StatusUrl, this drops the selection because the row may fail the new type filter.
        /// </summary>
        public string TypeUrl(string value) => $"/Documents?q={Uri.EscapeDataString(q ?? "")}&from={Uri.EscapeDataString(fromText)}&to={Uri.EscapeDataString(toText)}&quick={Uri.EscapeDataString(quick ?? "")}&statusView={Uri.EscapeDataString(statusView ?? "")}&typeView={Uri.EscapeDataString(value)}&employeeId={Uri.EscapeDataString(employeeFilterText ?? "")}&sort={Uri.EscapeDataString(sort)}&dir={Uri.EscapeDataString(dir)}{customerContextQuery}";
        /// <summary>
        /// A link of the customer picker: keeps the customer search, sets the given customer as
        /// context (none clears it), and with openDialog (no customer chosen yet, paging) reopens
        /// the picker on the given page.
        /// </summary>
        public string DocumentsUrl(Guid? customerId, bool openDialog, int? customerPage = null) => $"/Documents?q={Uri.EscapeDataString(q ?? "")}&from={Uri.EscapeDataString(fromText)}&to={Uri.EscapeDataString(toText)}&quick={Uri.EscapeDataString(quick ?? "")}&statusView={Uri.EscapeDataString(statusView ?? "")}&typeView={Uri.EscapeDataString(typeView ?? "")}&employeeId={Uri.EscapeDataString(employeeFilterText ?? "")}&sort={Uri.EscapeDataString(sort)}&dir={Uri.EscapeDataString(dir)}&customerSearch={Uri.EscapeDataString(customerSearch ?? "")}{(!customerId.HasValue ? "" : $"&customerId={customerId}")}{(!customerPage.HasValue ? "" : $"&customerPage={customerPage}")}{(openDialog ? "&searchDialog=customer" : "")}";

        /// <summary>
        /// Fixed link texts are written as literals without encoding.
        /// </summary>
        internal async Task HeaderPrimaryLinkContent() => page.WriteLiteral("Neue Rechnung");
        internal async Task HeaderSecondaryLinkContent() => page.WriteLiteral("Neues Angebot");
        internal async Task WorkflowNewDocumentContent() => page.WriteLiteral("Neuer Beleg");
        internal async Task WorkflowSecondaryContent() => page.WriteLiteral("Projekte");
        internal async Task PaymentsViewLinkContent() => page.WriteLiteral("Zahlungen");
        internal async Task ContextCustomerLinkContent() => page.WriteLiteral("Kunde öffnen");
        internal async Task ContextCustomerEditLinkContent() => page.WriteLiteral("Kunde bearbeiten");
        internal async Task ContextCustomerPaymentsLinkContent() => page.WriteLiteral("Zahlungen");
        internal async Task FilteredListLinkContent() => page.WriteLiteral("Zur gefilterten Liste");
        internal async Task UnfilteredListLinkContent() => page.WriteLiteral("Alle Belege");
        internal async Task ContextCustomerBackLinkContent() => page.WriteLiteral("Zurück zum Kunden");
        internal async Task RowEditLinkContent() => page.WriteLiteral("Bearbeiten");
        internal async Task RowBookPaymentLinkContent() => page.WriteLiteral("Zahlung erfassen");
        internal async Task SelectedEditLinkContent() => page.WriteLiteral("Bearbeiten");
        internal async Task SelectedCustomerButtonContent() => page.WriteLiteral("Kunde öffnen");
        internal async Task SelectedBookPaymentLinkContent() => page.WriteLiteral("Zahlung erfassen");
        /// <summary>
        /// Write encodes the customer name. This requires selectedCustomer to be set.
        /// </summary>
        internal async Task SelectedCustomerLinkContent() => page.Write(selectedCustomer.Name);
        /// <summary>
        /// This requires selectedRelations.Project to be set.
        /// </summary>
        internal async Task ProjectLinkContent() => page.Write("Projekt: " + selectedRelations.Project.Name);

        /// <summary>
        /// The batch form: the marked rows' documentIds join it through their form attribute.
        /// </summary>
        internal async Task BatchFormContent()
        {
            page.WriteLiteral("\n                <input type=\"hidden\" name=\"returnUrl\" value=\"");
            // The list URL without a selection: after the batch the list reopens with the same
            // filters, and OnPostBatch appends batchId to it.
            page.Write("/Documents?" + ListQuery(null));
            // The option values ArchivePdf, Archive and Reminder are what OnPostBatch passes to
            // RunDocumentBatch as batchAction.
            page.WriteLiteral("\">\n                <select class=\"form-select form-select-sm\" name=\"batchAction\" aria-label=\"Sammelaktion\"><option value=\"ArchivePdf\">PDF ablegen</option><option value=\"Archive\">HTML ablegen</option><option value=\"Reminder\">Zahlungserinnerung erstellen</option></select>\n                <button class=\"btn btn-sm btn-outline-primary\" type=\"submit\">Für markierte Belege ausführen</button>\n            ");
        }

        /// <summary>
        /// The detail panel's forms are the row forms of the selected document: its return URL is
        /// the same list URL with it selected.
        /// </summary>
        private DocumentRowState SelectedRow => new() { view = this, d = selectedDocument };
        /// <summary>
        /// Uses the archive and reminder values computed for the selected document rather than
        /// per-row values.
        /// </summary>
        private DocumentRowMenuState SelectedMenu => new()
        {
            row = SelectedRow,
            customer = selectedCustomer,
            rowHasPdfArchive = selectedHasPdfArchive,
            rowHasHtmlArchive = selectedHasHtmlArchive,
            rowReminderRequiresConfirmation = selectedReminderRequiresConfirmation,
            rowReminderConfirmMessage = selectedReminderConfirmMessage
        };
        /// <summary>
        /// Each delegate builds a fresh SelectedRow, so its forms always use the current
        /// selectedDocument.
        /// </summary>
        internal Task SelectedTemplateFormContent() => SelectedRow.TemplateFormContent();
        internal Task SelectedPaymentConfirmationFormContent() => SelectedRow.PaymentConfirmationFormContent();
        internal Task SelectedReturnFormContent() => SelectedRow.ReturnFormContent();
        internal Task SelectedInternalMailFormContent() => SelectedRow.InternalMailFormContent();
        internal Task SelectedMailClientFormContent() => SelectedRow.MailClientFormContent();
        internal Task SelectedDeliveryFormContent() => SelectedRow.DeliveryFormContent();
        internal Task SelectedInvoiceFormContent() => SelectedRow.InvoiceFormContent();
        internal Task SelectedCancelFormContent() => SelectedRow.CancelFormContent();
        internal Task SelectedDeleteFormContent() => SelectedRow.DeleteFormContent();
        /// <summary>
        /// The archive and reminder forms go through the menu state because they need its archive
        /// and reminder flags.
        /// </summary>
        internal Task SelectedPdfArchiveFormContent() => SelectedMenu.PdfArchiveFormContent();
        internal Task SelectedHtmlArchiveFormContent() => SelectedMenu.HtmlArchiveFormContent();
        internal Task SelectedReminderFormContent() => SelectedMenu.ReminderFormContent();
    }

    private sealed partial class DocumentRowState
    {
        /// <summary>
        /// The list state that supplies the page, data and URLs for this row's forms.
        /// </summary>
        public DocumentsViewState view;
        public Document d;

        /// <summary>
        /// Tests against the row's CustomerId; used to find the recipient address below.
        /// </summary>
        public bool IsRowCustomer(Customer x) => x.Id == d.CustomerId;
        public bool IsRowPayment(Payment x) => x.DocumentId == d.Id;
        /// <summary>
        /// The same test as IsRowPayment.
        /// </summary>
        public bool IsRowPaymentForConfirmation(Payment x) => x.DocumentId == d.Id;
        /// <summary>
        /// Invoices created from this row's document, excluding canceled ones.
        /// </summary>
        public bool IsInvoiceOfRow(Document x) => x.SourceDocumentId == d.Id && x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(x);
        public bool IsDeliveryOfRow(Document x) => x.SourceDocumentId == d.Id && x.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(x);

        /// <summary>
        /// The fields OnPostEmailDocument binds: the recipient (the customer's address, to change
        /// before sending) and the blind copy and receipt defaults of the mail settings.
        /// </summary>
        internal async Task InternalMailFormContent()
        {
            // The blind-copy and receipt defaults come from the mail settings shared by every row.
            var mail = view.data.Mail;
            view.page.WriteLiteral("\n<input type=\"hidden\" name=\"documentId\" value=\"");
            view.page.Write(d.Id);
            view.page.WriteLiteral("\">\n<input type=\"hidden\" name=\"returnUrl\" value=\"");
            // After sending, the list reopens with this document selected and every filter kept.
            view.page.Write(view.DocumentUrl(d.Id));
            view.page.WriteLiteral("\">\n<input class=\"form-control form-control-sm\" type=\"email\" name=\"recipientEmail\" aria-label=\"Empfänger\" value=\"");
            // Empty when the customer is missing or has no address. Write encodes the value.
            view.page.Write(view.data.Customers.FirstOrDefault(IsRowCustomer)?.Email ?? "");
            view.page.WriteLiteral("\">\n<input type=\"hidden\" name=\"bccEnabled\" value=\"");
            // Booleans are written as the text "true" or "false" for model binding.
            view.page.Write(mail.BlindCopyEnabled ? "true" : "false");
            view.page.WriteLiteral("\">\n<input type=\"hidden\" name=\"bccAddress\" value=\"");
            view.page.Write(mail.BlindCopyAddress);
            view.page.WriteLiteral("\">\n<input type=\"hidden\" name=\"requestReadReceipt\" value=\"");
            view.page.Write(mail.RequestReadReceiptByDefault ? "true" : "false");
            view.page.WriteLiteral("\">\n<input type=\"hidden\" name=\"requestDeliveryReceipt\" value=\"");
            view.page.Write(mail.RequestDeliveryReceiptByDefault ? "true" : "false");
            view.page.WriteLiteral("\">\n<button class=\"btn btn-sm btn-outline-secondary\" type=\"submit\">Per E-Mail senden</button>\n");
        }
    }

    /// <summary>The key selectors of the list, picker, payment and history orders.</summary>
    private static class SortKeys
    {
        /// <summary>
        /// Sorts by the displayed output type, not the raw stored type.
        /// </summary>
        public static string TypeKey(Document x) => EvtetecStore.OutputDocumentType(x);
        public static string TypeKeyDesc(Document x) => TypeKey(x);
        public static string NumberKey(Document x) => x.Number;
        /// <summary>
        /// Desc and AfterType variants return the same values as their base keys; only their names
        /// differ.
        /// </summary>
        public static string NumberKeyDesc(Document x) => x.Number;
        public static string NumberKeyAfterType(Document x) => x.Number;
        public static string NumberKeyAfterTypeDesc(Document x) => x.Number;
        /// <summary>
        /// Sorts by the status label text, not by a stored status code.
        /// </summary>
        public static string StatusKey(Document x) => EvtetecStore.DocumentStatusLabel(x);
        public static string StatusKeyDesc(Document x) => StatusKey(x);
        /// <summary>
        /// Sorts by the number of items on the document.
        /// </summary>
        public static int ItemCountKey(Document x) => x.Items.Count;
        public static int ItemCountKeyDesc(Document x) => x.Items.Count;
        /// <summary>
        /// The date keys all return the document date; their variants differ only by name.
        /// </summary>
        public static DateOnly DateKey(Document x) => x.Date;
        public static DateOnly DateKeyDesc(Document x) => x.Date;
        public static DateOnly DateKeyAfterStatus(Document x) => x.Date;
        public static DateOnly DateKeyAfterStatusDesc(Document x) => x.Date;
        public static DateOnly DateKeyAfterItems(Document x) => x.Date;
        public static DateOnly DateKeyAfterItemsDesc(Document x) => x.Date;
        /// <summary>
        /// The picker can order by name or by numeric customer number; the number sorts numerically
        /// here, unlike in the text search.
        /// </summary>
        public static string CustomerNameKey(Customer x) => x.Name;
        public static int CustomerNumberKey(Customer x) => x.Number;
        /// <summary>
        /// Payment order by date, then amount; the Row variants return the same values.
        /// </summary>
        public static DateOnly PaymentDateKey(Payment x) => x.Date;
        public static decimal PaymentAmountKey(Payment x) => x.Amount;
        public static DateOnly RowPaymentDateKey(Payment x) => x.Date;
        public static decimal RowPaymentAmountKey(Payment x) => x.Amount;
        /// <summary>
        /// Action logs sort by their full timestamp, so entries of one day keep their time order.
        /// </summary>
        public static DateTime ActionLogDateKey(DocumentActionLog x) => x.CreatedAt;
    }
}
