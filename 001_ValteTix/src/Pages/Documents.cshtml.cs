/*
 * Renders the signed-in user's document list page. It loads the store once and reads filters, sort
 * order, the selected document, customer context and picker paging from the query string. It then
 * filters and sorts the documents and writes a master table next to a detail panel for one
 * selected document. ExecuteAsync first computes everything into a DocumentsViewState, whose
 * fields drive the filter predicates, sort keys, URLs and tag-helper content delegates, and only
 * then writes HTML in page order. Tag-helper anchors and forms follow a fixed sequence:
 * BeginAnchor or BeginForm, then attribute helpers, then EndTagHelperAsync, all sharing one
 * current execution context. A closing inline script adds arrow-key and Enter navigation over the
 * table rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace ValteTix.Pages;

[Authorize]
internal sealed partial class Pages_Documents : Page
{
    /// <summary>
    /// All state is built before any HTML is written. The filter, sort and URL members of view read
    /// its fields, so each field they may use is assigned before documents.ToList() forces the
    /// query. Moving a field assignment below that point would make the predicates see a default
    /// value.
    /// </summary>
    public override async Task ExecuteAsync()
    {
        // One view object per request holds the parsed query values and the loaded data. Its
        // methods are passed below as LINQ predicates, sort keys and tag-helper content, so they
        // all share this state.
        var view = new DocumentsViewState();
        // The back-reference gives view's members, including the content delegates handed to
        // BeginAnchor and BeginForm, access to this page instance.
        view.page = this;
        ViewData["Title"] = "Belege";
        // The data is loaded once. Every lookup on this page (customers, payments, batch runs,
        // relations) works on this same snapshot.
        view.data = Store.Load();
        // The current tenant is derived from the loaded data and the request, and it is stored for
        // the tenant filter on documents and customers.
        view.tenantFilter = EvtetecStore.CurrentTenantId(view.data, Request);
        // The raw text is kept separately from the parsed value, so the form can show exactly what
        // was typed even when it is not a GUID.
        view.employeeFilterText = Request.Query["employeeId"].ToString();
        // Text that is not a valid GUID gives null here, never an exception. For example, "abc"
        // leaves employeeFilter null while employeeFilterText stays "abc".
        view.employeeFilter = Guid.TryParse(view.employeeFilterText, out var employeeId) ? employeeId : null;
        // Dates stay as raw text here and are parsed further down. The quick range can then still
        // override them.
        view.fromText = Request.Query["from"].ToString();
        view.toText = Request.Query["to"].ToString();
        view.quick = Request.Query["quick"].ToString();
        view.statusView = Request.Query["statusView"].ToString();
        // FirstOrDefault returns null only when the typeView key is absent. An explicit
        // "typeView=" yields "" and shows all types. Without the key, a request carrying selected
        // or customerId gets "" so the target document or customer is not hidden by a type filter.
        // A bare request defaults to the invoice type "Rechnung".
        view.typeView = Request.Query["typeView"].FirstOrDefault()
            ?? (Request.Query.ContainsKey("selected") || Request.Query.ContainsKey("customerId") ? "" : "Rechnung");
        // The search text is trimmed, so a query of only spaces behaves like no search.
        view.q = Request.Query["q"].ToString().Trim();
        // Sort and dir are kept as raw strings. The switch below maps them, and unknown values
        // fall back to newest first.
        view.sort = Request.Query["sort"].ToString();
        view.dir = Request.Query["dir"].ToString();
        // An invalid or missing customerId leaves the context null, so no customer restriction and
        // no customer banner apply.
        view.customerContextId = Guid.TryParse(Request.Query["customerId"].ToString(), out var customerId) ? customerId : null;
        // The customer is looked up only when an id parsed. An id that matches no customer leaves
        // customerContext null, so the banner and back link are not rendered.
        var customerContext = view.customerContextId.HasValue ? view.data.Customers.FirstOrDefault(view.IsContextCustomer) : null;
        view.customerSearch = Request.Query["customerSearch"].ToString().Trim();
        // A page number that does not parse becomes 1, and negative or zero values are raised to
        // 1. The upper bound is applied after the customer count is known.
        view.customerPage = int.TryParse((string)Request.Query["customerPage"], out var requestedPage) ? Math.Max(1, requestedPage) : 1;
        // A selected id that does not parse is treated as no explicit selection.
        view.selectedId = Guid.TryParse(Request.Query["selected"].ToString(), out var selectedId) ? selectedId : null;
        // The out target is a field of view, so the parsed id is stored there before
        // FirstOrDefault runs its view-bound predicate. Without a valid GUID, no batch run is
        // looked up and the batch panel is skipped.
        var batchRun = Guid.TryParse(Request.Query["batchId"].ToString(), out view.parsedBatchId)
            ? view.data.BatchRuns.FirstOrDefault(view.IsRequestedBatchRun)
            : null;
        // This is a ready-made query fragment for the customer context. With a context it is
        // "&customerId=" followed by the GUID; without one it is empty, so concatenating it never
        // adds a dangling parameter.
        view.customerContextQuery = view.customerContextId.HasValue ? $"&customerId={view.customerContextId}" : "";
        // DateOnly.TryParse without a format uses the current culture. Text that does not parse
        // gives null, which leaves that side of the date range open.
        view.fromDate = DateOnly.TryParse(view.fromText, out var fromDate) ? fromDate : null;
        view.toDate = DateOnly.TryParse(view.toText, out var toDate) ? toDate : null;
        // A quick range replaces any from and to dates parsed above, even when the user typed
        // explicit dates.
        if (view.quick == "year")
        {
            // "year" covers the whole current calendar year, from the first of January to the
            // thirty-first of December.
            view.fromDate = new DateOnly(DateTime.Today.Year, 1, 1);
            view.toDate = new DateOnly(DateTime.Today.Year, 12, 31);
        }
        else if (view.quick == "month")
        {
            // "month" starts on day 1 of the current month. AddMonths(1) moves to day 1 of the
            // next month and AddDays(-1) steps back to that month's last day; in a 30-day month
            // the range is day 1 to day 30.
            view.fromDate = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
            view.toDate = view.fromDate.Value.AddMonths(1).AddDays(-1);
        }

        // Each Where is deferred and runs as one pass when documentList is materialized. The eight
        // view predicates combine with AND, so a document must pass the tenant, employee, date,
        // status, type, search and customer-context checks.
        IEnumerable<Document> documents = view.data.Documents
            .Where(view.MatchesTenantFilter)
            .Where(view.MatchesEmployeeFilter)
            .Where(view.MatchesFromDate)
            .Where(view.MatchesToDate)
            .Where(view.MatchesStatusView)
            .Where(view.MatchesTypeView)
            .Where(view.MatchesSearch)
            .Where(view.MatchesCustomerContext);

        // Only the exact lowercase "desc" selects descending order; any other dir value, including
        // an empty one, means ascending.
        var descending = view.dir == "desc";
        // The sort switch picks keys by column name. Keys on view are instance members with access
        // to the loaded data, while SortKeys members are static. For "status" and "items"
        // ascending, the secondary date order is still descending, so within equal status or item
        // counts the newest comes first.
        documents = view.sort switch
        {
            "type" => descending
                ? documents.OrderByDescending(SortKeys.TypeKeyDesc).ThenByDescending(SortKeys.NumberKeyAfterTypeDesc)
                : documents.OrderBy(SortKeys.TypeKey).ThenBy(SortKeys.NumberKeyAfterType),
            "number" => descending
                ? documents.OrderByDescending(SortKeys.NumberKeyDesc)
                : documents.OrderBy(SortKeys.NumberKey),
            "customer" => descending
                ? documents.OrderByDescending(view.CustomerSortKeyDesc)
                : documents.OrderBy(view.CustomerSortKey),
            "employee" => descending
                ? documents.OrderByDescending(view.EmployeeSortKeyDesc)
                : documents.OrderBy(view.EmployeeSortKey),
            "status" => descending
                ? documents.OrderByDescending(SortKeys.StatusKeyDesc).ThenByDescending(SortKeys.DateKeyAfterStatusDesc)
                : documents.OrderBy(SortKeys.StatusKey).ThenByDescending(SortKeys.DateKeyAfterStatus),
            "items" => descending
                ? documents.OrderByDescending(SortKeys.ItemCountKeyDesc).ThenByDescending(SortKeys.DateKeyAfterItemsDesc)
                : documents.OrderBy(SortKeys.ItemCountKey).ThenByDescending(SortKeys.DateKeyAfterItems),
            "gross" => descending
                ? documents.OrderByDescending(view.GrossSortKeyDesc)
                : documents.OrderBy(view.GrossSortKey),
            "date" when !descending => documents.OrderBy(SortKeys.DateKey),
            _ => documents.OrderByDescending(SortKeys.DateKeyDesc)
        };

        // Materializing runs the filters and the sort exactly once. Selection, prev/next
        // navigation and the table rows all use this same ordered list.
        var documentList = documents.ToList();
        // If the requested id is in the filtered list, it is selected. Otherwise the first row is,
        // so a selected id that the filters hide falls back to the top row. An empty list leaves
        // no selection, and the detail panel shows its placeholder.
        view.selectedDocument = documentList.FirstOrDefault(view.IsSelectedId) ?? documentList.FirstOrDefault();
        // The customer is resolved only when a document is selected. No matching customer leaves
        // it null, and the panel then shows "Kein Kunde zugeordnet".
        view.selectedCustomer = view.selectedDocument == null ? null : view.data.Customers.FirstOrDefault(view.IsSelectedDocumentCustomer);
        // The value "customer" makes the customer search dialog open on page load, through its
        // data attribute below.
        var activeSearchDialog = Request.Query["searchDialog"].ToString();
        // The customer picker lists the tenant's customers that match the picker search, ordered
        // by name and then by customer number for a stable order between pages.
        var customerMatches = view.data.Customers
            .Where(view.MatchesCustomerTenant)
            .Where(view.MatchesCustomerSearch)
            .OrderBy(SortKeys.CustomerNameKey)
            .ThenBy(SortKeys.CustomerNumberKey)
            .ToList();
        view.customerTotal = customerMatches.Count;
        // Pages hold 50 customers, and there is always at least one page. For 120 matches,
        // Ceiling(2.4) gives 3 pages. For 0 matches, Max raises the result to 1.
        view.customerTotalPages = Math.Max(1, (int)Math.Ceiling(view.customerTotal / 50d));
        // The requested page is capped at the last page: page 7 with 3 pages becomes 3, which
        // skips 100 customers and takes the remaining 20.
        view.customerPage = Math.Min(view.customerPage, view.customerTotalPages);
        view.customerPickerRows = customerMatches.Skip((view.customerPage - 1) * 50).Take(50).ToList();

        var selected = view.selectedDocument;
        // The tenant of the selected document supplies its tax mode for totals and unit prices,
        // and may be null.
        var selectedTenant = selected == null ? null : EvtetecStore.FindTenant(view.data, selected.TenantId);
        // The type comparison ignores case, so "arbeitseinsatz" also counts as a work entry. With
        // no selection the flag is false.
        var selectedIsWorkEntry = selected?.Type.Equals("Arbeitseinsatz", StringComparison.OrdinalIgnoreCase) ?? false;
        // Work entries carry no prices, so their total is 0 and the panel shows "ohne Preise". The
        // tax mode falls back to the company setting when the tenant lookup yields nothing. Gross
        // is the value shown as "Gesamt".
        var selectedTotal = selected == null || selectedIsWorkEntry
            ? 0m
            : EvtetecStore.CalculateTotals(selected, selectedTenant?.SmallBusinessMode ?? view.data.Company.SmallBusinessMode).Gross;
        // The open amount comes from the store using the whole data set, because it depends on the
        // payments booked against the document. With no selection it is 0.
        var selectedOpenAmount = selected == null ? 0m : EvtetecStore.OpenAmount(view.data, selected);
        // The type flags all compare case-insensitively and are false when nothing is selected.
        // The action rules below combine them.
        var selectedIsInvoice = selected?.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) ?? false;
        var selectedIsOffer = selected?.Type.Equals("Angebot", StringComparison.OrdinalIgnoreCase) ?? false;
        var selectedIsDeliveryNote = selected?.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase) ?? false;
        // The canceled state is checked once here and blocks the follow-up actions below (invoice,
        // delivery note, reminder, payment confirmation, return form).
        var selectedIsCanceled = selected != null && EvtetecStore.IsCanceledDocument(selected);
        // The relations feed the detail panel's "Zugehörige Belege / Vorgänge" card and the
        // template fallback card.
        view.selectedRelations = selected == null ? null : EvtetecStore.DocumentRelations(view.data, selected);
        // These two scans over all documents look for an existing invoice or delivery note created
        // from the selection. Either one stops a second invoice or delivery note from being
        // offered.
        var selectedHasInvoice = selected != null && view.data.Documents.Any(view.IsInvoiceOfSelected);
        var selectedHasDelivery = selected != null && view.data.Documents.Any(view.IsDeliveryOfSelected);
        var canEditSelected = selected != null && EvtetecStore.CanEditDocument(view.data, selected);
        // Canceling is offered only for invoices that are not already canceled, regardless of
        // payment or archive state.
        var canCancelSelected = selected != null && selected.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(selected);
        // The delete block message decides deletion: a blank message means deletion is allowed,
        // and a non-blank one is shown as the "Löschen geschützt" card instead of the delete form.
        var selectedDeleteBlockMessage = selected == null ? "" : DeleteBlockMessage(view.data, selected);
        var canDeleteSelected = selected != null && string.IsNullOrWhiteSpace(selectedDeleteBlockMessage);
        // Both confirm messages are built whenever a document is selected, even if their action is
        // not offered. The strings are simply unused in that case.
        var selectedDeleteConfirmMessage = selected == null ? "" : DeleteConfirmMessage(view.data, selected);
        var selectedCancelConfirmMessage = selected == null ? "" : CancelConfirmMessage(view.data, selected);
        // The archive flags are stored on view for use by its form content for the selected
        // document.
        view.selectedHasPdfArchive = selected != null && EvtetecStore.HasArchiveKind(selected, "PDF");
        view.selectedHasHtmlArchive = selected != null && EvtetecStore.HasArchiveKind(selected, "HTML");
        // An empty string stands for a missing customer or address. The mail-client form below is
        // hidden when this is blank.
        var selectedEmail = view.selectedCustomer?.Email ?? "";
        // Internal mail depends only on the global mail setting, not on the customer having an
        // address. The recipient can then be filled in the dialog.
        var selectedCanSendInternalMail = selected != null && view.data.Mail.Enabled;
        // An invoice can be created from an offer, delivery note or work entry, if it is not
        // canceled and no invoice already exists for it.
        var canCreateInvoiceSelected = selected != null && !selectedIsCanceled && (selectedIsOffer | selectedIsDeliveryNote | selectedIsWorkEntry) && !selectedHasInvoice;
        // A delivery note can be created only from an offer that is not canceled and has no
        // delivery note yet.
        var canCreateDeliverySelected = (selected != null & selectedIsOffer) && !selectedIsCanceled && !selectedHasDelivery;
        // Using a document as a template needs both the advanced feature switch and the store's
        // per-document check.
        var canUseAsTemplateSelected = view.data.AdvancedFeatures.DuplicateDocumentFromExistingEnabled && selected != null && EvtetecStore.CanUseAsDocumentTemplate(selected);
        // A reminder needs an invoice with an open amount above 0 that is not canceled. A fully
        // paid invoice (open amount 0) gets no reminder.
        var canCreateReminderSelected = (selected != null & selectedIsInvoice) && selectedOpenAmount > 0m && !selectedIsCanceled;
        // A reminder that is allowed before the invoice falls due asks for confirmation first. Its
        // message is prepared on the next line.
        view.selectedReminderRequiresConfirmation = canCreateReminderSelected && !EvtetecStore.IsInvoicePaymentDue(selected);
        view.selectedReminderConfirmMessage = selected == null ? "" : EvtetecStore.ReminderBeforeDueConfirmMessage(selected);
        // Booking a payment uses exactly the reminder condition: an uncanceled invoice with
        // something still open.
        var canBookPaymentSelected = canCreateReminderSelected;
        // The latest payment for the selection is the newest by date; a tie on date goes to the
        // larger amount. It only decides whether a payment confirmation is offered.
        var selectedLatestPayment = selected == null
            ? null
            : view.data.Payments
                .Where(view.IsSelectedDocumentPayment)
                .OrderByDescending(SortKeys.PaymentDateKey)
                .ThenByDescending(SortKeys.PaymentAmountKey)
                .FirstOrDefault();
        // A payment confirmation needs at least one payment recorded against an uncanceled
        // invoice.
        var canCreatePaymentConfirmationSelected = (selected != null & selectedIsInvoice) && selectedLatestPayment != null && !selectedIsCanceled;
        var canCreateReturnFormSelected = (selected != null & selectedIsInvoice) && !selectedIsCanceled;
        // The return URL keeps the current list query and adds the selected id, so the edit page
        // can send the user back to the same filtered, sorted list with this document open.
        view.selectedReturnUrl = selected != null
            ? "/Documents?" + view.ListQuery(selected.Id.ToString())
            : "/Documents?" + view.ListQuery(null);
        // Prev/next follow the filtered and sorted order. With 3 rows and index 0 there is no
        // previous and the next is row 1; at index 2 there is no next. Without a selection the
        // index is -1 and both are null.
        var selectedIndex = selected == null ? -1 : documentList.FindIndex(view.IsSelectedDocument);
        var previousDocument = selectedIndex > 0 ? documentList[selectedIndex - 1] : null;
        var nextDocument = selectedIndex >= 0 && selectedIndex < documentList.Count - 1 ? documentList[selectedIndex + 1] : null;
        // The list counts as focused when an explicit selection was requested or a valid customer
        // context exists. It switches the search summary text and shows the links back to the full
        // list.
        var hasFocusedDocumentContext = view.selectedId.HasValue || customerContext != null;
        var documentDisplayRows = documentList;

        // The header names the active tenant. Write HTML-encodes the tenant name.
        WriteLiteral("<div class=\"page-title\">\n    <div>\n        <h1>Belege</h1>\n        <div class=\"muted\">Angebote, Lieferscheine, Rechnungen, Zahlungserinnerungen und Mahnungen verwalten. Aktive Firma: ");
        Write(EvtetecStore.CurrentTenantName(view.data, Request));
        WriteLiteral("</div>\n    </div>\n    <div class=\"d-flex flex-wrap gap-2 justify-content-end\">\n        ");
        // Each tag-helper anchor opens with BeginAnchor, takes its route values, and is closed by
        // EndTagHelperAsync before the next one opens, because they share one current execution
        // context.
        BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a43644", view.HeaderPrimaryLinkContent, __tagHelperAttribute_0, __tagHelperAttribute_1);
        AddFixedRouteValue("type", __tagHelperAttribute_2);
        await EndTagHelperAsync();
        WriteLiteral("\n        ");
        BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a45436", view.HeaderSecondaryLinkContent, __tagHelperAttribute_3, __tagHelperAttribute_1);
        AddFixedRouteValue("type", __tagHelperAttribute_4);
        await EndTagHelperAsync();
        WriteLiteral("\n    </div>\n</div>\n");

        // Reading TempData marks these messages for removal, so a success or warning message shows
        // once, after the redirect that set it.
        if (TempData["DocumentMessage"] is string documentMessage)
        {
            WriteLiteral("    <div class=\"alert alert-success\">");
            Write(documentMessage);
            WriteLiteral("</div>\n");
        }
        if (TempData["DocumentWarning"] is string documentWarning)
        {
            WriteLiteral("    <div class=\"alert alert-warning\">");
            Write(documentWarning);
            WriteLiteral("</div>\n");
        }

        // The column widths change with the selection: 8 and 4 without a document, 5 and 7 with
        // one. Both pairs fill the 12-column grid.
        WriteLiteral("<div class=\"row g-3 master-detail-browser document-browser\">\n    <div class=\"");
        Write(selected == null ? "col-xl-8" : "col-xl-5");
        WriteLiteral("\">\n        <div class=\"panel\">\n            <details class=\"document-search-panel mb-3\" open>\n                <summary>\n                    <span>\n                        <strong>Suche und Filter</strong>\n                        <small>");
        // The summary names the open document only when the list is focused and a document is
        // selected. Otherwise it shows the generic search hint.
        Write(hasFocusedDocumentContext && selected != null
            ? EvtetecStore.OutputDocumentType(selected) + " " + selected.Number + " ist geöffnet."
            : "Belege suchen, eingrenzen und Arbeitszweig wechseln.");
        WriteLiteral("</small>\n                    </span>\n                    <span class=\"btn btn-sm btn-outline-secondary details-toggle\"><span class=\"details-toggle-closed\">Aufklappen</span><span class=\"details-toggle-open\">Einklappen</span></span>\n                </summary>\n                <div class=\"document-search-content\">\n                    <div class=\"document-workflow-nav mb-3\" role=\"navigation\" aria-label=\"Arbeitszweige\">\n                        ");
        BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a50072", view.WorkflowNewDocumentContent, __tagHelperAttribute_3, __tagHelperAttribute_1);
        await EndTagHelperAsync();
        WriteLiteral("\n                        ");
        // An empty or blank typeView marks "Alle Belege" as active. The specific tabs use exact
        // string equality.
        WriteFilterLink("btn", string.IsNullOrWhiteSpace(view.typeView), view.TypeUrl(""), "Alle Belege");
        WriteLiteral("\n                        ");
        WriteFilterLink("btn", view.typeView == "Angebot", view.TypeUrl("Angebot"), "Angebote");
        WriteLiteral("\n                        ");
        // This workflow anchor and the others here produce their link text through view's content
        // delegates, which EndTagHelperAsync runs when the helper leaves the content unchanged.
        BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a53120", view.WorkflowSecondaryContent, __tagHelperAttribute_0, __tagHelperAttribute_5);
        await EndTagHelperAsync();
        WriteLiteral("\n                        ");
        WriteFilterLink("btn", view.typeView == "Lieferschein", view.TypeUrl("Lieferschein"), "Lieferscheine");
        WriteLiteral("\n                        ");
        WriteFilterLink("btn", view.typeView == "Rechnung", view.TypeUrl("Rechnung"), "Rechnungen");
        WriteLiteral("\n                        ");
        // "Mahnwesen" is a grouping view rather than a document type. It also switches the type
        // tabs below to the dunning set.
        WriteFilterLink("btn", view.typeView == "Mahnwesen", view.TypeUrl("Mahnwesen"), "Mahnwesen");
        WriteLiteral("\n                        ");
        BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a57059", view.PaymentsViewLinkContent, __tagHelperAttribute_6, __tagHelperAttribute_7);
        AddFixedRouteValue("view", __tagHelperAttribute_8);
        await EndTagHelperAsync();
        WriteLiteral("\n                    </div>\n");

        // The customer banner appears only when the customerId from the query matched an existing
        // customer.
        if (customerContext != null)
        {
            WriteLiteral("                <div class=\"status-note d-flex flex-wrap justify-content-between align-items-center gap-2 mb-3\">\n                    <div><strong>Belege von ");
            Write(customerContext.Name);
            WriteLiteral("</strong><br><span class=\"muted small\">Die Liste ist auf diesen Kunden eingegrenzt.</span></div>\n                    <div class=\"btn-group btn-group-sm flex-wrap\">\n                        ");
            BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a59641", view.ContextCustomerLinkContent, __tagHelperAttribute_6, __tagHelperAttribute_9);
            // AddRouteValue writes into the anchor helper created by the last BeginAnchor, so it
            // must run between BeginAnchor and EndTagHelperAsync.
            AddRouteValue("selected", customerContext.Id);
            await EndTagHelperAsync();
            WriteLiteral("\n                        ");
            BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a61915", view.ContextCustomerEditLinkContent, __tagHelperAttribute_6, __tagHelperAttribute_10);
            AddRouteValue("id", customerContext.Id);
            await EndTagHelperAsync();
            WriteLiteral("\n                        ");
            BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a64162", view.ContextCustomerPaymentsLinkContent, __tagHelperAttribute_6, __tagHelperAttribute_7);
            AddRouteValue("customerId", customerContext.Id);
            await EndTagHelperAsync();
            WriteLiteral("\n                    </div>\n                </div>\n");
        }

        // The batch panel appears only for a valid batchId that matches a stored run. It shows the
        // run's note, time, action, status and a table with one row per item.
        if (batchRun != null)
        {
            WriteLiteral("                <div class=\"status-note mb-3\">\n                    <div class=\"d-flex flex-wrap justify-content-between gap-2\">\n                        <div><strong>Sammelverarbeitung: ");
            Write(batchRun.Note);
            WriteLiteral("</strong><br><span class=\"muted small\">");
            // The fixed format writes day.month.year with a 24-hour time, independent of the
            // culture used elsewhere.
            Write(batchRun.CreatedAt.ToString("dd.MM.yyyy HH:mm"));
            WriteLiteral(" · ");
            Write(batchRun.Action);
            WriteLiteral("</span></div>\n                        <span class=\"badge text-bg-light\">");
            Write(batchRun.Status);
            WriteLiteral("</span>\n                    </div>\n                    <details class=\"mt-2\">\n                        <summary>Details anzeigen</summary>\n                        <table class=\"table table-sm align-middle mt-2 mb-0\">\n                            <thead><tr><th>Beleg</th><th>Status</th><th>Ergebnis</th></tr></thead>\n                            <tbody>\n");
            foreach (var item in batchRun.Items)
            {
                WriteLiteral("                                <tr><td>");
                Write(item.SourceNumber);
                WriteLiteral("</td><td>");
                Write(item.Status);
                WriteLiteral("</td><td>");
                Write(item.Message);
                WriteLiteral("</td></tr>\n");
            }
            WriteLiteral("                            </tbody>\n                        </table>\n                    </details>\n                </div>\n");
        }

        // The dunning check ignores case, but the tab highlight below compares exactly, so a
        // differently cased value picks the dunning set without marking a tab active.
        var isDunningView = view.typeView.Equals("Mahnwesen", StringComparison.OrdinalIgnoreCase);
        WriteLiteral("                    <div class=\"document-filter-block mb-3\">\n                        <div class=\"field-label\">");
        Write(isDunningView ? "Mahn- und Stornobelege" : "Belegart auswählen");
        WriteLiteral("</div>\n                        <div class=\"document-status-nav document-type-tabs\" role=\"navigation\" aria-label=\"Belegart\">\n");
        WriteLiteral("                            ");
        WriteFilterLink("btn btn-sm", string.IsNullOrWhiteSpace(view.typeView), view.TypeUrl(""), "Alle Belegarten");
        WriteLiteral("\n");
        // The dunning view offers four tabs, the reminder, two dunning levels and the cancellation
        // invoice. The normal view adds invoice, offer, delivery note, payment confirmation,
        // return form and work entry in front of or after them.
        var typeTabs = isDunningView
            ? new[] { "Zahlungserinnerung", "Mahnung 1", "Mahnung 2", "Stornorechnung" }
            : new[] { "Rechnung", "Angebot", "Lieferschein", "Zahlungserinnerung", "Mahnung 1", "Mahnung 2", "Stornorechnung", "Zahlungsbestätigung", "Retourenschein", "Arbeitseinsatz" };
        // These tabs are written as plain anchors rather than tag helpers, so their href comes
        // straight from view.TypeUrl.
        foreach (var typeTab in typeTabs)
        {
            WriteLiteral("                            <a class=\"btn btn-sm ");
            Write(view.typeView == typeTab ? "btn-primary" : "btn-outline-primary");
            WriteLiteral("\" href=\"");
            Write(view.TypeUrl(typeTab));
            WriteLiteral("\">");
            Write(typeTab);
            WriteLiteral("</a>\n");
        }
        WriteLiteral("                        </div>\n                    </div>\n");
        WriteLiteral("                    ");
        // The filter form has no handler attribute, so no PageHandler is set on it. Its fields are
        // rendered by view.FilterFormContent.
        BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a73909", view.FilterFormContent, __tagHelperAttribute_15, null);
        AddHtmlAttributes(__tagHelperAttribute_14);
        await EndTagHelperAsync();
        WriteLiteral("\n                    <details class=\"status-note small mb-3\">\n                        <summary><strong>Was bedeuten die Statusangaben?</strong></summary>\n                        <div class=\"mt-2\">\n                            <strong>Belegstatus</strong>: beschreibt den fachlichen Zustand der Rechnung, z. B. Entwurf, Offen, Bezahlt oder Storniert.<br>\n                            <strong>Ablage</strong>: beschreibt nur PDF-/HTML-Ablage, Archiv oder Export und ist unabhängig vom Belegstatus.<br>\n                            <strong>Zahlung</strong>: beschreibt den Zahlungsstand: Offen, Teilbezahlt oder Bezahlt.<br>\n                            <strong>Mahnungen/Zahlungserinnerungen</strong>: erzeugen keine zusätzliche Forderung; sie beziehen sich auf die ursprüngliche Rechnung.\n                        </div>\n                    </details>\n                    <div class=\"document-filter-block\">\n                        <div class=\"field-label\">Status</div>\n                        <div class=\"document-status-nav\" role=\"navigation\" aria-label=\"Belegstatus\">\n                            ");
        // Status links mark "Alle Status" as active when statusView is empty or blank. The other
        // four need an exact lowercase match.
        WriteFilterLink("btn btn-sm", string.IsNullOrWhiteSpace(view.statusView), view.StatusUrl(""), "Alle Status");
        WriteLiteral("\n                            ");
        WriteFilterLink("btn btn-sm", view.statusView == "draft", view.StatusUrl("draft"), "Entwürfe");
        WriteLiteral("\n                            ");
        WriteFilterLink("btn btn-sm", view.statusView == "open", view.StatusUrl("open"), "Offen");
        WriteLiteral("\n                            ");
        WriteFilterLink("btn btn-sm", view.statusView == "paid", view.StatusUrl("paid"), "Bezahlt");
        WriteLiteral("\n                            ");
        WriteFilterLink("btn btn-sm", view.statusView == "exported", view.StatusUrl("exported"), "Ablage / Export");
        WriteLiteral("\n                        </div>\n                    </div>\n                </div>\n            </details>\n            ");

        // The customer picker dialog form is marked as a search dialog. data-search-open-on-load
        // becomes "true" only when searchDialog=customer, so the page reopens it after a picker
        // search or page change.
        BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a94738", view.CustomerSearchFormContent, __tagHelperAttribute_15, null);
        AddHtmlAttributes(__tagHelperAttribute_16, __tagHelperAttribute_17);
        AddMinimizedAttribute("data-search-dialog");
        AddEncodedAttribute("data-search-open-on-load", (activeSearchDialog == "customer").ToString().ToLowerInvariant(), HtmlAttributeValueStyle.DoubleQuotes);
        AddHtmlAttributes(__tagHelperAttribute_18);
        await EndTagHelperAsync();
        WriteLiteral("\n");

        // In focused mode, two links lead back to the list: one keeps the type and status views
        // and one drops all filters. A third leads back to the customer when a customer context
        // exists.
        if (hasFocusedDocumentContext)
        {
            WriteLiteral("                <div class=\"d-flex flex-wrap gap-2 mb-3\">\n                    ");
            BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a112527", view.FilteredListLinkContent, __tagHelperAttribute_19, __tagHelperAttribute_20);
            // Only typeView and statusView carry over to the filtered list. Search, dates, sort,
            // selection and customer context are dropped.
            AddRouteValue("typeView", view.typeView);
            AddRouteValue("statusView", view.statusView);
            await EndTagHelperAsync();
            WriteLiteral("\n                    ");
            BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a115466", view.UnfilteredListLinkContent, __tagHelperAttribute_19, __tagHelperAttribute_20);
            await EndTagHelperAsync();
            WriteLiteral("\n");
            if (customerContext != null)
            {
                WriteLiteral("                        ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a116979", view.ContextCustomerBackLinkContent, __tagHelperAttribute_19, __tagHelperAttribute_9);
                AddRouteValue("selected", customerContext.Id);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            WriteLiteral("                </div>\n");
        }

        WriteLiteral("            ");
        // The batch form wraps no rows itself. Each row checkbox below names documentBatchForm in
        // its HTML form attribute, so it submits with this form although it sits inside the table.
        BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a119629", view.BatchFormContent, __tagHelperAttribute_22, __tagHelperAttribute_23);
        AddHtmlAttributes(__tagHelperAttribute_21);
        AddMinimizedAttribute("data-batch-form");
        AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_25, __tagHelperAttribute_26, __tagHelperAttribute_27);
        await EndTagHelperAsync();
        // Each sortable header links through view.SortUrl, and view.SortIndicator marks the active
        // column and direction.
        WriteLiteral("\n                <div class=\"table-responsive master-table-wrap\">\n                <table class=\"table align-middle table-hover compact-master-table\"><thead><tr><th><input class=\"form-check-input\" type=\"checkbox\" data-batch-select-all aria-label=\"Alle auswählen\"></th><th><a class=\"sort-link\" href=\"");
        Write(view.SortUrl("number"));
        WriteLiteral("\">Beleg");
        Write(view.SortIndicator("number"));
        WriteLiteral("</a></th><th><a class=\"sort-link\" href=\"");
        Write(view.SortUrl("date"));
        WriteLiteral("\">Datum");
        Write(view.SortIndicator("date"));
        WriteLiteral("</a></th><th><a class=\"sort-link\" href=\"");
        Write(view.SortUrl("customer"));
        WriteLiteral("\">Kunde");
        Write(view.SortIndicator("customer"));
        // The "Status / Ablage" column sorts by the gross total, which is printed under the badges
        // in that cell.
        WriteLiteral("</a></th><th class=\"text-end\"><a class=\"sort-link\" href=\"");
        Write(view.SortUrl("gross"));
        WriteLiteral("\">Status / Ablage");
        Write(view.SortIndicator("gross"));
        WriteLiteral("</a></th><th class=\"text-end\">Aktionen</th></tr></thead><tbody>\n");

        // One table row per filtered and sorted document. Every row runs several scans over all
        // documents and payments to work out its relations and actions.
        foreach (var document in documentDisplayRows)
        {
            // Fresh row and menu state objects per document give the predicates and content
            // delegates used in this iteration this row's document and customer.
            var row = new DocumentRowState();
            row.view = view;
            row.d = document;
            var menu = new DocumentRowMenuState();
            menu.row = row;
            // The row's customer is looked up with the row predicate and may be null; the cell
            // then shows "-".
            menu.customer = view.data.Customers.FirstOrDefault(row.IsRowCustomer);
            var rowTenant = EvtetecStore.FindTenant(view.data, document.TenantId);
            var rowRelations = EvtetecStore.DocumentRelations(view.data, document);
            // Follow-up documents drive the "Folge" badge and the link count. Any follow-up
            // document also blocks deletion of this row.
            var rowFollowDocuments = FollowDocuments(view.data, document);
            var rowRelationTooltip = RelationTooltip(view.data, document);
            var rowIsWorkEntry = document.Type.Equals("Arbeitseinsatz", StringComparison.OrdinalIgnoreCase);
            // The same rule as the detail panel: work entries total 0 and show "-". Other
            // documents use the store totals with the tenant's tax mode, or the company's when
            // there is no tenant.
            var total = rowIsWorkEntry ? 0m : EvtetecStore.CalculateTotals(document, rowTenant?.SmallBusinessMode ?? view.data.Company.SmallBusinessMode).Gross;
            var rowOpenAmount = EvtetecStore.OpenAmount(view.data, document);
            // A reminder is offered for an uncanceled invoice with an open amount above 0. The
            // type check ignores case.
            var rowCanReminder = document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && rowOpenAmount > 0m && !EvtetecStore.IsCanceledDocument(document);
            // A reminder before the due date needs confirmation. The message is built only when a
            // reminder is possible and is empty otherwise.
            menu.rowReminderRequiresConfirmation = rowCanReminder && !EvtetecStore.IsInvoicePaymentDue(document);
            menu.rowReminderConfirmMessage = rowCanReminder ? EvtetecStore.ReminderBeforeDueConfirmMessage(document) : "";
            var rowIsInvoice = document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase);
            var rowIsOffer = document.Type.Equals("Angebot", StringComparison.OrdinalIgnoreCase);
            var rowIsDeliveryNote = document.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase);
            var rowIsCanceled = EvtetecStore.IsCanceledDocument(document);
            // These two scans are the per-row versions of the selection checks; an existing
            // invoice or delivery note suppresses creating another one.
            var rowHasInvoice = view.data.Documents.Any(row.IsInvoiceOfRow);
            var rowHasDelivery = view.data.Documents.Any(row.IsDeliveryOfRow);
            var rowCanEdit = EvtetecStore.CanEditDocument(view.data, document);
            // The row cancel rule matches the selection rule: any uncanceled invoice.
            var rowCanCancel = rowIsInvoice && !rowIsCanceled;
            // Row deletion is decided locally and not through the delete block message. It needs a
            // non-invoice with no archive entries, no payments and no follow-up documents. An
            // offer with one archived PDF therefore shows no delete entry.
            var rowCanDelete = !rowIsInvoice && document.ArchiveEntries.Count == 0 && !view.data.Payments.Any(row.IsRowPayment) && rowFollowDocuments.Count == 0;
            // The row rules for creating an invoice or delivery note are the same as for the
            // selection, but with this row's flags.
            var rowCanCreateInvoice = !rowIsCanceled && (rowIsOffer | rowIsDeliveryNote | rowIsWorkEntry) && !rowHasInvoice;
            var rowCanCreateDelivery = rowIsOffer && !rowIsCanceled && !rowHasDelivery;
            var rowCanUseAsTemplate = view.data.AdvancedFeatures.DuplicateDocumentFromExistingEnabled && EvtetecStore.CanUseAsDocumentTemplate(document);
            var rowCanBookPayment = rowCanReminder;
            // The latest payment for the row is picked newest by date, then by larger amount. Only
            // its existence matters, for the payment confirmation action.
            var rowLatestPayment = view.data.Payments
                .Where(row.IsRowPaymentForConfirmation)
                .OrderByDescending(SortKeys.RowPaymentDateKey)
                .ThenByDescending(SortKeys.RowPaymentAmountKey)
                .FirstOrDefault();
            var rowCanCreatePaymentConfirmation = rowIsInvoice && rowLatestPayment != null && !rowIsCanceled;
            var rowCanCreateReturnForm = rowIsInvoice && !rowIsCanceled;
            // Both confirm messages are built for every row, even rows that offer neither cancel
            // nor delete.
            var rowDeleteConfirmMessage = DeleteConfirmMessage(view.data, document);
            var rowCancelConfirmMessage = CancelConfirmMessage(view.data, document);
            // The three status labels are separate axes: document state, archive/export state and
            // payment state. The payment label "-" means the payment badge is not shown.
            var rowDocumentStatus = EvtetecStore.DocumentStatusLabel(document);
            var rowArchiveStatus = EvtetecStore.ArchiveStatusLabel(document);
            var rowPaymentStatus = EvtetecStore.PaymentStatusLabel(view.data, document);
            menu.rowHasPdfArchive = EvtetecStore.HasArchiveKind(document, "PDF");
            menu.rowHasHtmlArchive = EvtetecStore.HasArchiveKind(document, "HTML");
            // The latest PDF and HTML archive entries feed the overwrite confirmation on the
            // archive forms.
            var rowPdfArchive = EvtetecStore.LatestArchiveEntry(document, "PDF");
            var rowHtmlArchive = EvtetecStore.LatestArchiveEntry(document, "HTML");
            // The display number comes from the store with the whole data set, and it is used in
            // labels, aria text and the mail title, while the detail panel heading uses the raw
            // Number.
            var rowDisplayNumber = EvtetecStore.DisplayDocumentNumber(view.data, document);
            var rowEmail = menu.customer?.Email ?? "";
            var rowCanSendInternalMail = view.data.Mail.Enabled;
            // Null-safe comparison: with no selected document, no row is marked as selected.
            var rowIsSelected = view.selectedDocument?.Id == document.Id;
            var rowUrl = view.DocumentUrl(document.Id);
            var rowTypeName = EvtetecStore.OutputDocumentType(document);

            // The whole row is clickable through onclick navigation to rowUrl, and
            // data-document-href gives the inline script the same target.
            WriteLiteral("                    <tr class=\"");
            Write(rowIsSelected ? "table-primary" : "");
            WriteLiteral("\" data-document-row data-document-href=\"");
            Write(rowUrl);
            WriteLiteral("\" data-selected-row=\"");
            Write(rowIsSelected ? "true" : "false");
            WriteLiteral("\" tabindex=\"");
            // Only the selected row is in the tab order (tabindex 0); all others get -1. The
            // inline script then moves focus between rows with the arrow keys.
            Write(rowIsSelected ? "0" : "-1");
            WriteLiteral("\" onclick=\"location.href='");
            Write(rowUrl);
            WriteLiteral("'\" style=\"cursor:pointer\">\n                        <td><input class=\"form-check-input\" type=\"checkbox\" name=\"documentIds\" value=\"");
            Write(document.Id);
            WriteLiteral("\" form=\"documentBatchForm\" data-batch-checkbox data-batch-type=\"");
            Write(document.Type);
            WriteLiteral("\" data-can-reminder=\"");
            // data-can-reminder is "true" only when a reminder needs no confirmation, so
            // before-due invoices are not marked for a reminder in the batch selection.
            Write(rowCanReminder && !menu.rowReminderRequiresConfirmation ? "true" : "false");
            // stopPropagation keeps a click on the checkbox from also triggering the row's
            // navigation.
            WriteLiteral("\" onclick=\"event.stopPropagation()\" aria-label=\"");
            Write(rowTypeName);
            WriteLiteral(" ");
            Write(rowDisplayNumber);
            WriteLiteral(" auswählen\"></td>\n                        <td>\n                            <a class=\"link-dark fw-semibold\" href=\"");
            Write(rowUrl);
            WriteLiteral("\" onclick=\"event.stopPropagation()\">");
            Write(rowTypeName);
            WriteLiteral(" ");
            Write(rowDisplayNumber);
            WriteLiteral("</a><br>\n                            <span class=\"muted small\">");
            Write(EvtetecStore.EmployeeName(view.data, document.EmployeeId));
            WriteLiteral("</span>\n                            <div class=\"relation-badges\" aria-label=\"Belegverknüpfungen\">\n");
            // The link badge appears when the document has linked documents or a source document.
            if (rowRelations.LinkedDocumentCount > 0 || rowRelations.HasSourceDocument)
            {
                WriteLiteral("                                    <a class=\"relation-badge relation-badge-linked\" href=\"");
                Write(rowUrl);
                WriteLiteral("\" title=\"");
                Write(rowRelationTooltip);
                WriteLiteral("\" onclick=\"event.stopPropagation()\">Link ");
                // The badge number prefers the follow-up count. With 2 follow-up documents it
                // reads "Link 2", and with none it shows the linked-document count from the
                // relations.
                Write(rowFollowDocuments.Count > 0 ? rowFollowDocuments.Count : rowRelations.LinkedDocumentCount);
                WriteLiteral("</a>\n");
            }
            if (rowFollowDocuments.Count > 0)
            {
                WriteLiteral("                                    <span class=\"relation-badge relation-badge-follow\" title=\"");
                Write(RelationListLabel(rowFollowDocuments));
                WriteLiteral("\">Folge</span>\n");
            }
            if (rowRelations.HasInvoice)
            {
                WriteLiteral("                                    <span class=\"relation-badge\" title=\"Rechnung vorhanden\">Rechnung</span>\n");
            }
            if (rowRelations.HasDeliveryNote)
            {
                WriteLiteral("                                    <span class=\"relation-badge\" title=\"Lieferschein vorhanden\">LS</span>\n");
            }
            if (rowRelations.HasProject)
            {
                WriteLiteral("                                    <span class=\"relation-badge\" title=\"Gehört zu Projekt / Auftrag\">Projekt</span>\n");
            }
            WriteLiteral("                            </div>\n                        </td>\n                        <td><span class=\"fw-semibold\">");
            // Both dates use a fixed day.month.year format. The due date sits below the document
            // date in a muted line.
            Write(document.Date.ToString("dd.MM.yyyy"));
            WriteLiteral("</span><br><span class=\"muted small\">");
            Write(document.DueDate.ToString("dd.MM.yyyy"));
            WriteLiteral("</span></td>\n                        <td>\n");
            // A customer anchor is rendered only when the lookup found a customer; its text comes
            // from menu.CustomerLinkContent.
            if (menu.customer != null)
            {
                WriteLiteral("                                ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a147636", menu.CustomerLinkContent, __tagHelperAttribute_28, __tagHelperAttribute_9);
                AddRouteValue("selected", menu.customer.Id);
                AddHtmlAttributes(__tagHelperAttribute_29);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            else
            {
                WriteLiteral("                                <span>-</span>\n");
            }
            WriteLiteral("                        </td>\n                        <td class=\"text-end\">\n                            <span class=\"badge ");
            Write(EvtetecStore.StatusBadgeClass(rowDocumentStatus));
            WriteLiteral("\" title=\"");
            Write(EvtetecStore.DocumentStatusHelp(document));
            WriteLiteral("\">");
            Write(rowDocumentStatus);
            WriteLiteral("</span>\n                            <span class=\"badge ");
            Write(EvtetecStore.StatusBadgeClass(rowArchiveStatus));
            WriteLiteral("\" title=\"");
            Write(EvtetecStore.ArchiveStatusHelp(document));
            WriteLiteral("\">");
            Write(rowArchiveStatus);
            WriteLiteral("</span>\n");
            // "-" is the payment label that suppresses the badge. Any other label gets a
            // "Zahlung:" badge with its help text as the tooltip.
            if (rowPaymentStatus != "-")
            {
                WriteLiteral("                                <span class=\"badge ");
                Write(EvtetecStore.StatusBadgeClass(rowPaymentStatus));
                WriteLiteral("\" title=\"");
                Write(EvtetecStore.PaymentStatusHelp(view.data, document));
                WriteLiteral("\">Zahlung: ");
                Write(rowPaymentStatus);
                WriteLiteral("</span>\n");
            }
            WriteLiteral("                            <br><span class=\"muted small\">");
            // The money text is formatted per tenant. Work entries print "-" instead of an amount.
            Write(rowIsWorkEntry ? "-" : EvtetecStore.Money(view.data, total, document.TenantId));
            // The dropdown wrapper stops click propagation, so opening the menu does not navigate
            // to the row.
            WriteLiteral("</span>\n                        </td>\n                        <td class=\"text-end\">\n                            <div class=\"dropdown document-row-menu\" onclick=\"event.stopPropagation()\">\n                                <button class=\"btn btn-sm btn-outline-secondary document-row-menu-toggle\" type=\"button\" data-bs-toggle=\"dropdown\" aria-expanded=\"false\" aria-label=\"Aktionen für ");
            Write(rowTypeName);
            WriteLiteral(" ");
            Write(rowDisplayNumber);
            WriteLiteral("\">...</button>\n                                <div class=\"dropdown-menu dropdown-menu-end\">\n                                    <a class=\"dropdown-item\" href=\"");
            Write(rowUrl);
            WriteLiteral("\">Öffnen</a>\n");
            // The edit link passes rowUrl as returnUrl, so saving returns to the list with this
            // row selected.
            if (rowCanEdit)
            {
                WriteLiteral("                                        ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a156637", view.RowEditLinkContent, __tagHelperAttribute_30, __tagHelperAttribute_31);
                AddRouteValue("id", document.Id);
                AddRouteValue("returnUrl", rowUrl);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The preview link points at the print page. data-preview-action-source names the
            // hidden div with the matching id written next, which holds the archive and mail forms
            // for that preview.
            WriteLiteral("                                    <a class=\"dropdown-item\" href=\"/Print/");
            Write(document.Id);
            WriteLiteral("\" data-preview-dialog data-preview-action-source=\"#previewActions-");
            Write(document.Id);
            WriteLiteral("\" data-preview-title=\"");
            Write(rowTypeName + " " + rowDisplayNumber);
            // The id repeats the document GUID so each row's hidden action source is unique on the
            // page.
            WriteLiteral("\">Vorschau öffnen</a>\n                                    <div id=\"previewActions-");
            Write(document.Id);
            WriteLiteral("\" class=\"a4w-preview-action-source d-none\">\n                                        ");
            // The PDF archive form is a minimized data-archive-form. Its confirm message comes
            // from ArchiveOverwriteMessage with the latest PDF entry, or null when none exists.
            BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a161350", menu.PdfArchiveFormContent, __tagHelperAttribute_22, __tagHelperAttribute_32);
            AddMinimizedAttribute("data-archive-form");
            AddHtmlAttributes(__tagHelperAttribute_33, __tagHelperAttribute_24, __tagHelperAttribute_34);
            // AddEncodedAttribute encodes the message once and wraps it in Html.Raw, so it is not
            // encoded a second time. Single quotes delimit this attribute.
            AddEncodedAttribute("data-confirm-message", ArchiveOverwriteMessage(rowPdfArchive, "PDF"), HtmlAttributeValueStyle.SingleQuotes);
            AddHtmlAttributes(__tagHelperAttribute_35, __tagHelperAttribute_36, __tagHelperAttribute_37);
            await EndTagHelperAsync();
            WriteLiteral("\n                                        ");
            BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a165299", menu.HtmlArchiveFormContent, __tagHelperAttribute_22, __tagHelperAttribute_38);
            AddMinimizedAttribute("data-archive-form");
            AddHtmlAttributes(__tagHelperAttribute_39, __tagHelperAttribute_24, __tagHelperAttribute_40);
            AddEncodedAttribute("data-confirm-message", ArchiveOverwriteMessage(rowHtmlArchive, "HTML"), HtmlAttributeValueStyle.SingleQuotes);
            AddHtmlAttributes(__tagHelperAttribute_41, __tagHelperAttribute_42, __tagHelperAttribute_37);
            await EndTagHelperAsync();
            WriteLiteral("\n");
            // The internal mail form depends only on the global mail switch. Its data attributes
            // carry the recipient, blind copy settings, receipt defaults and a dialog title.
            if (rowCanSendInternalMail)
            {
                WriteLiteral("                                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a169493", row.InternalMailFormContent, __tagHelperAttribute_22, __tagHelperAttribute_43);
                AddInternalMailAttributes(
                    rowEmail,
                    view.data.Mail.BlindCopyEnabled,
                    view.data.Mail.BlindCopyAddress,
                    view.data.Mail.RequestReadReceiptByDefault,
                    view.data.Mail.RequestDeliveryReceiptByDefault,
                    rowTypeName + " " + rowDisplayNumber + " per E-Mail senden");
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The external mail-client form needs a non-blank customer email; rows without one get
            // only the internal mail option, if enabled.
            if (!string.IsNullOrWhiteSpace(rowEmail))
            {
                WriteLiteral("                                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a176658", row.MailClientFormContent, __tagHelperAttribute_22, __tagHelperAttribute_44);
                AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_45);
                AddEncodedAttribute("data-confirm-message", MailClientConfirmMessage(document), HtmlAttributeValueStyle.SingleQuotes);
                AddHtmlAttributes(__tagHelperAttribute_46);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            WriteLiteral("                                    </div>\n");
            // The template, payment confirmation, return form, delivery and invoice forms each
            // appear only when their row rule above is true.
            if (rowCanUseAsTemplate)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a180758", row.TemplateFormContent, __tagHelperAttribute_22, __tagHelperAttribute_47);
                AddHtmlAttributes(__tagHelperAttribute_48, __tagHelperAttribute_24, __tagHelperAttribute_49, __tagHelperAttribute_50, __tagHelperAttribute_51);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (rowCanCreatePaymentConfirmation)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a184435", row.PaymentConfirmationFormContent, __tagHelperAttribute_22, __tagHelperAttribute_52);
                AddHtmlAttributes(__tagHelperAttribute_48);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (rowCanCreateReturnForm)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a187751", row.ReturnFormContent, __tagHelperAttribute_22, __tagHelperAttribute_53);
                AddHtmlAttributes(__tagHelperAttribute_48);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (rowCanCreateDelivery)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a191062", row.DeliveryFormContent, __tagHelperAttribute_22, __tagHelperAttribute_54);
                AddHtmlAttributes(__tagHelperAttribute_48);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The invoice form and the delivery form use the same handler attribute, with
            // different content and extra attributes for the invoice one.
            if (rowCanCreateInvoice)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a194480", row.InvoiceFormContent, __tagHelperAttribute_22, __tagHelperAttribute_54);
                AddHtmlAttributes(__tagHelperAttribute_48, __tagHelperAttribute_24, __tagHelperAttribute_55, __tagHelperAttribute_56, __tagHelperAttribute_57);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The reminder form content comes from the menu state, which holds this row's
            // confirmation flag and message.
            if (rowCanReminder)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a198250", menu.ReminderFormContent, __tagHelperAttribute_22, __tagHelperAttribute_58);
                AddHtmlAttributes(__tagHelperAttribute_48);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The payment link goes to the payments page with the document, a fixed view value and
            // the document's customer id as route values.
            if (rowCanBookPayment)
            {
                WriteLiteral("                                        ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a202815", view.RowBookPaymentLinkContent, __tagHelperAttribute_30, __tagHelperAttribute_7);
                AddRouteValue("documentId", document.Id);
                AddFixedRouteValue("view", __tagHelperAttribute_8);
                AddRouteValue("customerId", document.CustomerId);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The divider is written only if at least one of cancel or delete follows. The
            // non-short-circuit OR is harmless here because both operands are plain bools.
            if (rowCanCancel | rowCanDelete)
            {
                WriteLiteral("                                        <div class=\"dropdown-divider\"></div>\n");
            }
            // The cancel form carries the prepared cancel confirmation text in double quotes; the
            // delete form does the same with its own message.
            if (rowCanCancel)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a207179", row.CancelFormContent, __tagHelperAttribute_22, __tagHelperAttribute_59);
                AddHtmlAttributes(__tagHelperAttribute_48, __tagHelperAttribute_24, __tagHelperAttribute_60);
                AddEncodedAttribute("data-confirm-message", rowCancelConfirmMessage, HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributes(__tagHelperAttribute_61);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (rowCanDelete)
            {
                WriteLiteral("                                        ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a211362", row.DeleteFormContent, __tagHelperAttribute_22, __tagHelperAttribute_62);
                AddHtmlAttributes(__tagHelperAttribute_48, __tagHelperAttribute_24, __tagHelperAttribute_63);
                AddEncodedAttribute("data-confirm-message", rowDeleteConfirmMessage, HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributes(__tagHelperAttribute_64);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            WriteLiteral("                                </div>\n                            </div>\n                        </td>\n                    </tr>\n");
        }

        // The detail column mirrors the list widths: 4 without a selection, 7 with one. The
        // selected modifier class is added only with a selection.
        WriteLiteral("                </tbody></table>\n                </div>\n        </div>\n    </div>\n    <div class=\"");
        Write(selected == null ? "col-xl-4" : "col-xl-7");
        WriteLiteral("\">\n        <div class=\"panel document-detail-panel ");
        Write(selected == null ? "" : "document-detail-panel--selected");
        WriteLiteral("\">\n");

        // An empty filtered list leaves no selection, so this placeholder is what shows then.
        if (selected == null)
        {
            WriteLiteral("                <h2 class=\"h5\">Beleg auswählen</h2>\n                <div class=\"muted\">Links einen Beleg anklicken, dann erscheinen hier Vorschau, Bearbeitung und Folgeaktionen.</div>\n");
        }
        else
        {
            var selectedTypeName = EvtetecStore.OutputDocumentType(selected);
            // The heading uses the output type name and the raw Number. data-return-title repeats
            // that text for client-side use.
            WriteLiteral("                <div class=\"d-flex justify-content-between align-items-start gap-2 mb-2\">\n                    <div>\n                        <h2 class=\"h5 mb-1\" data-return-title=\"");
            Write(selectedTypeName);
            WriteLiteral(" ");
            Write(selected.Number);
            WriteLiteral("\">");
            Write(selectedTypeName);
            WriteLiteral(" ");
            Write(selected.Number);
            WriteLiteral("</h2>\n                        <div class=\"muted\">\n");
            // A customer link appears only when the selected document's customer was found.
            if (view.selectedCustomer != null)
            {
                WriteLiteral("                                ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a218656", view.SelectedCustomerLinkContent, __tagHelperAttribute_28, __tagHelperAttribute_9);
                AddRouteValue("selected", view.selectedCustomer.Id);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            else
            {
                WriteLiteral("                                <span>Kein Kunde zugeordnet</span>\n");
            }
            WriteLiteral("                        </div>\n                    </div>\n                    <div class=\"document-detail-head-actions\">\n                        <div class=\"btn-group btn-group-sm\" role=\"group\" aria-label=\"Belege durchblättern\">\n                            <a class=\"btn btn-outline-secondary ");
            // At the ends of the list the missing neighbour renders as a disabled link to "#" with
            // aria-disabled="true", so no broken URL is written.
            Write(previousDocument == null ? "disabled" : "");
            WriteLiteral("\" href=\"");
            Write(previousDocument == null ? "#" : view.DocumentUrl(previousDocument.Id));
            WriteLiteral("\" title=\"Vorherigen Beleg anzeigen\" aria-disabled=\"");
            Write(previousDocument == null ? "true" : "false");
            WriteLiteral("\">Zurück</a>\n                            <a class=\"btn btn-outline-secondary ");
            Write(nextDocument == null ? "disabled" : "");
            WriteLiteral("\" href=\"");
            Write(nextDocument == null ? "#" : view.DocumentUrl(nextDocument.Id));
            WriteLiteral("\" title=\"Nächsten Beleg anzeigen\" aria-disabled=\"");
            Write(nextDocument == null ? "true" : "false");
            WriteLiteral("\">Weiter</a>\n                        </div>\n                        <span class=\"badge ");
            // The status label is computed three times in this block; each call goes back to the
            // store.
            Write(EvtetecStore.StatusBadgeClass(EvtetecStore.DocumentStatusLabel(selected)));
            WriteLiteral("\" title=\"");
            Write(EvtetecStore.DocumentStatusHelp(selected));
            WriteLiteral("\">");
            Write(EvtetecStore.DocumentStatusLabel(selected));
            WriteLiteral("</span>\n                    </div>\n                </div>\n                <div class=\"document-detail-facts mb-3\">\n                    <div><span>Belegstatus</span><strong title=\"");
            Write(EvtetecStore.DocumentStatusHelp(selected));
            WriteLiteral("\">");
            Write(EvtetecStore.DocumentStatusLabel(selected));
            WriteLiteral("</strong></div>\n                    <div><span>Ablage</span><strong title=\"");
            Write(EvtetecStore.ArchiveStatusHelp(selected));
            WriteLiteral("\">");
            Write(EvtetecStore.ArchiveStatusLabel(selected));
            WriteLiteral("</strong></div>\n");
            // The payment fact appears only for invoices, and the open amount further down is
            // limited to invoices as well.
            if (selectedIsInvoice)
            {
                WriteLiteral("                        <div><span>Zahlung</span><strong title=\"");
                Write(EvtetecStore.PaymentStatusHelp(view.data, selected));
                WriteLiteral("\">");
                Write(EvtetecStore.PaymentStatusLabel(view.data, selected));
                WriteLiteral("</strong></div>\n");
            }
            WriteLiteral("                    <div><span>Bearbeiter</span><strong>");
            Write(EvtetecStore.EmployeeName(view.data, selected.EmployeeId));
            WriteLiteral("</strong></div>\n                    <div><span>Datum</span><strong>");
            Write(selected.Date.ToString("dd.MM.yyyy"));
            WriteLiteral("</strong></div>\n                    <div><span>Fällig</span><strong>");
            Write(selected.DueDate.ToString("dd.MM.yyyy"));
            WriteLiteral("</strong></div>\n                    <div><span>Positionen</span><strong>");
            Write(selected.Items.Count);
            WriteLiteral("</strong></div>\n                    <div><span>");
            Write(selectedIsWorkEntry ? "Dokument" : "Gesamt");
            WriteLiteral("</span><strong>");
            Write(selectedIsWorkEntry ? "ohne Preise" : EvtetecStore.Money(view.data, selectedTotal, selected.TenantId));
            WriteLiteral("</strong></div>\n");
            if (selectedIsInvoice)
            {
                WriteLiteral("                        <div><span>Offen</span><strong class=\"");
                // The open amount is colored "amount-open" above 0 and "amount-paid" otherwise,
                // including 0.
                Write(selectedOpenAmount > 0m ? "amount-open" : "amount-paid");
                WriteLiteral("\">");
                Write(EvtetecStore.Money(view.data, selectedOpenAmount, selected.TenantId));
                WriteLiteral("</strong></div>\n");
            }
            WriteLiteral("                </div>\n                <div class=\"document-detail-info-strip mb-3\" aria-label=\"Beleghinweise\">\n");

            var relations = view.selectedRelations;
            if (relations is not null)
            {
                // The relations card appears when there is a source, follow-up documents, a
                // project or at least one linked document. The null check above covers the case
                // with no selection.
                if (relations.HasSourceDocument || relations.HasFollowDocuments || relations.HasProject || relations.LinkedDocuments.Count > 0)
                {
                    WriteLiteral("                    <details class=\"document-info-card\" title=\"Zeigt Herkunft, Folgebelege und zugeordnete Vorgänge.\">\n                        <summary><strong>Zugehörige Belege / Vorgänge</strong><span>");
                    // The count adds 1 for a project to the linked-document count, so 2 linked
                    // documents plus a project show 3.
                    Write(relations.LinkedDocumentCount + (relations.HasProject ? 1 : 0));
                    WriteLiteral("</span></summary>\n                        <div class=\"document-link-list mt-2\">\n");
                    // The source link goes through DocumentsReturnUrl like the other document
                    // links in this card.
                    if (relations.SourceDocument != null)
                    {
                        WriteLiteral("                                <a href=\"");
                        Write(DocumentsReturnUrl(relations.SourceDocument));
                        WriteLiteral("\">Ursprung: ");
                        Write(EvtetecStore.OutputDocumentType(relations.SourceDocument));
                        WriteLiteral(" ");
                        Write(relations.SourceDocument.Number);
                        WriteLiteral("</a>\n");
                    }
                    if (relations.CopiedFromDocument != null)
                    {
                        WriteLiteral("                                <a href=\"");
                        Write(DocumentsReturnUrl(relations.CopiedFromDocument));
                        WriteLiteral("\">Erstellt aus Vorlage: ");
                        Write(EvtetecStore.OutputDocumentType(relations.CopiedFromDocument));
                        WriteLiteral(" ");
                        Write(relations.CopiedFromDocument.Number);
                        WriteLiteral("</a>\n");
                    }
                    // The project link is a tag-helper anchor with no HTML attribute, only the
                    // page attribute and the project id route.
                    if (relations.Project != null)
                    {
                        WriteLiteral("                                ");
                        BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a235644", view.ProjectLinkContent, null, __tagHelperAttribute_65);
                        AddRouteValue("id", relations.Project.Id);
                        await EndTagHelperAsync();
                        WriteLiteral("\n");
                    }
                    // The remaining linked documents pass the two view predicates before
                    // labelling; the source and template links are printed above.
                    var listedDocuments = relations.LinkedDocuments
                        .Where(view.IsNotSelectedSource)
                        .Where(view.IsNotSelectedTemplate);
                    foreach (var linked in listedDocuments)
                    {
                        string relationLabel;
                        // The label check order matters: a document copied from the selection is
                        // labelled "Aus Vorlage erstellt" even if it is also listed as related.
                        // Next, a linked document whose source is the selection, or which the
                        // selection lists in RelatedDocumentIds, is a "Folgebeleg". Anything else
                        // is "Verknüpft".
                        if (linked.CopiedFromDocumentId == selected.Id)
                        {
                            relationLabel = "Aus Vorlage erstellt";
                        }
                        else
                        {
                            relationLabel = linked.SourceDocumentId == selected.Id || selected.RelatedDocumentIds.Contains(linked.Id)
                                ? "Folgebeleg"
                                : "Verknüpft";
                        }
                        WriteLiteral("                                <a href=\"");
                        Write(DocumentsReturnUrl(linked));
                        WriteLiteral("\">");
                        Write(relationLabel);
                        WriteLiteral(": ");
                        Write(EvtetecStore.OutputDocumentType(linked));
                        WriteLiteral(" ");
                        Write(linked.Number);
                        WriteLiteral("</a>\n");
                    }
                    WriteLiteral("                        </div>\n                    </details>\n");
                }
            }
            // When the relations give no template document but the selection still has a template
            // id or a non-blank template number, the stored number is shown as plain text without
            // a link. The number can be empty if only the id is set.
            if (view.selectedRelations?.CopiedFromDocument == null)
            {
                if (selected.CopiedFromDocumentId.HasValue || !string.IsNullOrWhiteSpace(selected.CopiedFromDocumentNumber))
                {
                    WriteLiteral("                    <div class=\"document-info-card\" title=\"Dieser Beleg wurde aus einer vorhandenen Vorlage erstellt.\">\n                        <strong>Vorlage</strong>\n                        <span>Erstellt aus Vorlage ");
                    Write(selected.CopiedFromDocumentNumber);
                    WriteLiteral("</span>\n                    </div>\n");
                }
            }
            // A non-blank block message replaces the delete action with a warning card, and the
            // same text is used as its tooltip.
            if (!string.IsNullOrWhiteSpace(selectedDeleteBlockMessage))
            {
                WriteLiteral("                    <div class=\"document-info-card document-info-card-warning document-info-card-compact\" title=\"");
                Write(selectedDeleteBlockMessage);
                WriteLiteral("\">\n                        <strong>Löschen geschützt</strong>\n                        <span>");
                Write(selectedDeleteBlockMessage);
                WriteLiteral("</span>\n                    </div>\n");
            }
            WriteLiteral("                </div>\n                <div class=\"document-detail-section mb-3\">\n                    <div class=\"document-detail-section-head\">\n                        <div>\n                            <strong>Positionen im Beleg</strong>\n                            <span>");
            Write(selected.Items.Count);
            WriteLiteral(" Position(en) schnell einsehen, ohne die Vorschau zu öffnen.</span>\n                        </div>\n                    </div>\n");
            // With no items a note is shown instead of the item table.
            if (selected.Items.Count == 0)
            {
                WriteLiteral("                        <div class=\"status-note small mb-0\">In diesem Beleg sind keine Positionen erfasst.</div>\n");
            }
            else
            {
                WriteLiteral("                        <div class=\"table-responsive document-items-preview\">\n                            <table class=\"table table-sm align-middle mb-0\">\n                                <thead>\n                                    <tr>\n                                        <th>Position</th>\n                                        <th class=\"text-end\">Menge</th>\n                                        <th class=\"text-end\">Einzel</th>\n                                        <th class=\"text-end\">Gesamt</th>\n                                    </tr>\n                                </thead>\n                                <tbody>\n");
                foreach (var item in selected.Items)
                {
                    // The unit price is computed by the store from the item, the tax mode (tenant
                    // first, company as fallback) and the document's own price basis. The line
                    // total is read straight from the item's stored GrossTotal.
                    var unitPrice = EvtetecStore.DocumentItemInputPrice(item, selectedTenant?.SmallBusinessMode ?? view.data.Company.SmallBusinessMode, selected.SmallBusinessPriceBasis);
                    var lineTotal = item.GrossTotal;
                    WriteLiteral("                                    <tr>\n                                        <td>\n                                            <strong>");
                    // The article number, when present, is put in front of the text with a middle
                    // dot. Otherwise only the text is shown.
                    Write(string.IsNullOrWhiteSpace(item.ArticleNumber) ? item.Text : item.ArticleNumber + " · " + item.Text);
                    WriteLiteral("</strong>\n");
                    if (!string.IsNullOrWhiteSpace(item.ExtraInfo))
                    {
                        WriteLiteral("                                                <div class=\"muted small\">");
                        Write(item.ExtraInfo);
                        WriteLiteral("</div>\n");
                    }
                    if (!string.IsNullOrWhiteSpace(item.PositionType))
                    {
                        WriteLiteral("                                                <span class=\"relation-badge\">");
                        Write(item.PositionType);
                        WriteLiteral("</span>\n");
                    }
                    WriteLiteral("                                        </td>\n                                        <td class=\"text-end text-nowrap\">");
                    // "0.###" drops trailing zeros and rounds to three decimals, with the current
                    // culture's decimal separator. 3 prints "3", 2.50 prints "2.5", and 1.23456
                    // prints "1.235".
                    Write(item.Quantity.ToString("0.###"));
                    WriteLiteral(" ");
                    Write(item.Unit);
                    WriteLiteral("</td>\n                                        <td class=\"text-end text-nowrap\">");
                    Write(EvtetecStore.Money(view.data, unitPrice, selected.TenantId));
                    WriteLiteral("</td>\n                                        <td class=\"text-end text-nowrap fw-semibold\">");
                    Write(EvtetecStore.Money(view.data, lineTotal, selected.TenantId));
                    WriteLiteral("</td>\n                                    </tr>\n");
                }
                WriteLiteral("                                </tbody>\n                            </table>\n                        </div>\n");
            }
            // The action grid reuses the flags computed before rendering. Its preview link targets
            // the hidden #selectedPreviewActions div written below.
            WriteLiteral("                </div>\n                <div class=\"document-action-panel mb-3\">\n                    <div class=\"document-detail-section-head\">\n                        <div>\n                            <strong>Aktionen</strong>\n                            <span>Vorschau, Bearbeitung und Folgebelege für den ausgewählten Beleg.</span>\n                        </div>\n                    </div>\n                    <div class=\"document-action-grid\">\n                        <a class=\"btn btn-outline-secondary\" href=\"/Print/");
            Write(selected.Id);
            WriteLiteral("\" data-preview-dialog data-preview-action-source=\"#selectedPreviewActions\" data-preview-title=\"");
            Write(selectedTypeName + " " + selected.Number);
            WriteLiteral("\">Vorschau öffnen</a>\n");
            // The edit link returns through selectedReturnUrl, which keeps the list query and this
            // selection.
            if (canEditSelected)
            {
                WriteLiteral("                            ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a250576", view.SelectedEditLinkContent, __tagHelperAttribute_0, __tagHelperAttribute_31);
                AddRouteValue("id", selected.Id);
                AddRouteValue("returnUrl", view.selectedReturnUrl);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (view.selectedCustomer != null)
            {
                WriteLiteral("                            ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a253896", view.SelectedCustomerButtonContent, __tagHelperAttribute_6, __tagHelperAttribute_9);
                AddRouteValue("selected", view.selectedCustomer.Id);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (canUseAsTemplateSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a256555", view.SelectedTemplateFormContent, __tagHelperAttribute_22, __tagHelperAttribute_47);
                AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_49, __tagHelperAttribute_50, __tagHelperAttribute_51);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (canCreatePaymentConfirmationSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a260086", view.SelectedPaymentConfirmationFormContent, __tagHelperAttribute_22, __tagHelperAttribute_52);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (canCreateReturnFormSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a263256", view.SelectedReturnFormContent, __tagHelperAttribute_22, __tagHelperAttribute_53);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // This hidden div holds the archive and mail forms for the selected document's
            // preview, the same way as each row's previewActions div.
            WriteLiteral("                    <div id=\"selectedPreviewActions\" class=\"a4w-preview-action-source d-none\">\n                        ");
            BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a266327", view.SelectedPdfArchiveFormContent, __tagHelperAttribute_22, __tagHelperAttribute_32);
            AddMinimizedAttribute("data-archive-form");
            AddHtmlAttributes(__tagHelperAttribute_33, __tagHelperAttribute_24, __tagHelperAttribute_34);
            // The latest archive entry is looked up inline here, unlike in the rows, and feeds the
            // overwrite confirmation text.
            AddEncodedAttribute("data-confirm-message", ArchiveOverwriteMessage(EvtetecStore.LatestArchiveEntry(selected, "PDF"), "PDF"), HtmlAttributeValueStyle.SingleQuotes);
            AddHtmlAttributes(__tagHelperAttribute_35, __tagHelperAttribute_36, __tagHelperAttribute_37);
            await EndTagHelperAsync();
            WriteLiteral("\n                        ");
            BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a270276", view.SelectedHtmlArchiveFormContent, __tagHelperAttribute_22, __tagHelperAttribute_38);
            AddMinimizedAttribute("data-archive-form");
            AddHtmlAttributes(__tagHelperAttribute_39, __tagHelperAttribute_24, __tagHelperAttribute_40);
            AddEncodedAttribute("data-confirm-message", ArchiveOverwriteMessage(EvtetecStore.LatestArchiveEntry(selected, "HTML"), "HTML"), HtmlAttributeValueStyle.SingleQuotes);
            AddHtmlAttributes(__tagHelperAttribute_41, __tagHelperAttribute_42, __tagHelperAttribute_37);
            await EndTagHelperAsync();
            WriteLiteral("\n");
            // The internal mail form for the selection depends only on the global mail switch. Its
            // title uses the raw Number rather than the display number.
            if (selectedCanSendInternalMail)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a274459", view.SelectedInternalMailFormContent, __tagHelperAttribute_22, __tagHelperAttribute_43);
                AddInternalMailAttributes(
                    selectedEmail,
                    view.data.Mail.BlindCopyEnabled,
                    view.data.Mail.BlindCopyAddress,
                    view.data.Mail.RequestReadReceiptByDefault,
                    view.data.Mail.RequestDeliveryReceiptByDefault,
                    selectedTypeName + " " + selected.Number + " per E-Mail senden");
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The mail-client form needs a non-blank email on the selected customer. A missing
            // customer counts as blank through the null-conditional.
            if (!string.IsNullOrWhiteSpace(view.selectedCustomer?.Email))
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a281570", view.SelectedMailClientFormContent, __tagHelperAttribute_22, __tagHelperAttribute_44);
                AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_45);
                AddEncodedAttribute("data-confirm-message", MailClientConfirmMessage(selected), HtmlAttributeValueStyle.SingleQuotes);
                AddHtmlAttributes(__tagHelperAttribute_46);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            WriteLiteral("                    </div>\n");
            // The payment link for the selection takes the same route values as the row link:
            // document id, fixed view value and customer id.
            if (canBookPaymentSelected)
            {
                WriteLiteral("                            ");
                BeginAnchor("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a285584", view.SelectedBookPaymentLinkContent, __tagHelperAttribute_0, __tagHelperAttribute_7);
                AddRouteValue("documentId", selected.Id);
                AddFixedRouteValue("view", __tagHelperAttribute_8);
                AddRouteValue("customerId", selected.CustomerId);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (canCreateDeliverySelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a289464", view.SelectedDeliveryFormContent, __tagHelperAttribute_22, __tagHelperAttribute_54);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (canCreateInvoiceSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a292570", view.SelectedInvoiceFormContent, __tagHelperAttribute_22, __tagHelperAttribute_54);
                AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_55, __tagHelperAttribute_56, __tagHelperAttribute_57);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // The selected reminder form gets its own extra attribute; its content comes from
            // view, which holds the selection's confirmation flag and message.
            if (canCreateReminderSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a296034", view.SelectedReminderFormContent, __tagHelperAttribute_22, __tagHelperAttribute_58);
                AddHtmlAttributes(__tagHelperAttribute_66);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // Cancel and delete forms both embed their prepared confirm message. Delete appears
            // only when the block message was blank.
            if (canCancelSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a303835", view.SelectedCancelFormContent, __tagHelperAttribute_22, __tagHelperAttribute_59);
                AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_60);
                AddEncodedAttribute("data-confirm-message", selectedCancelConfirmMessage, HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributes(__tagHelperAttribute_61);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            if (canDeleteSelected)
            {
                WriteLiteral("                            ");
                BeginForm("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a307707", view.SelectedDeleteFormContent, __tagHelperAttribute_22, __tagHelperAttribute_62);
                AddHtmlAttributes(__tagHelperAttribute_24, __tagHelperAttribute_63);
                AddEncodedAttribute("data-confirm-message", selectedDeleteConfirmMessage, HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributes(__tagHelperAttribute_64);
                await EndTagHelperAsync();
                WriteLiteral("\n");
            }
            // These hints are fixed text; they state the rules in words and do not check the
            // current document.
            WriteLiteral("                    </div>\n                    <div class=\"document-action-hints\">\n                        <div><strong>Bearbeiten</strong><span>Entwürfe und noch nicht ausgegebene Belege können geändert werden. Nach PDF/Ablage, Zahlung oder Storno wird eine Rechnung gesperrt.</span></div>\n                        <div><strong>Folgeaktionen</strong><span>Die App zeigt nur fachlich passende Folgeaktionen. Bereits abgerechnete Lieferscheine erhalten keine zweite Rechnung.</span></div>\n                    </div>\n                </div>\n");
            // The history block appears if there are log entries or archive entries. With archive
            // entries but an empty log, only the heading is written.
            if (selected.ActionLog.Count > 0 || selected.ArchiveEntries.Count > 0)
            {
                WriteLiteral("                    <div class=\"mt-3 small\">\n                        <strong>Verlauf</strong><br>\n");
                // At most the four newest log entries are listed, newest first, each with a fixed
                // date-time format and its action text.
                foreach (var logEntry in selected.ActionLog.OrderByDescending(SortKeys.ActionLogDateKey).Take(4))
                {
                    WriteLiteral("                            <div class=\"muted\">");
                    Write(logEntry.CreatedAt.ToString("dd.MM.yyyy HH:mm"));
                    WriteLiteral(" · ");
                    Write(logEntry.Action);
                    WriteLiteral("</div>\n");
                }
                WriteLiteral("                    </div>\n");
            }
        }

        // The inline script finds all rows, focuses and scrolls to the selected one, and handles
        // keys per row. Enter opens the focused row. ArrowDown/ArrowUp move focus to the
        // neighbour, stopping at the ends, and navigate to it at once. At an end nextIndex equals
        // index, so nothing happens.
        WriteLiteral("        </div>\n    </div>\n</div>\n\n<script>\n(() => {\n    const rows = Array.from(document.querySelectorAll('[data-document-row]'));\n    if (rows.length === 0) {\n        return;\n    }\n\n    const selectedRow = rows.find(row => row.dataset.selectedRow === 'true');\n    if (selectedRow) {\n        selectedRow.tabIndex = 0;\n        selectedRow.scrollIntoView({ block: 'nearest' });\n    }\n\n    const openRow = (row) => {\n        const href = row?.dataset.documentHref;\n        if (href) {\n            location.href = href;\n        }\n    };\n\n    const handleRowKey = (event) => {\n        if (!['ArrowDown', 'ArrowUp', 'Enter'].includes(event.key)) {\n            return;\n        }\n\n        const active = event.currentTarget?.closest?.('[data-document-row]') || document.activeElement?.closest?.('[data-document-row]');\n        if (!active) {\n            return;\n        }\n\n        if (event.key === 'Enter') {\n            event.preventDefault();\n            openRow(active);\n            return;\n        }\n\n        const index = rows.indexOf(active);\n        const nextIndex = event.key === 'ArrowDown'\n            ? Math.min(rows.length - 1, index + 1)\n            : Math.max(0, index - 1);\n\n        if (nextIndex !== index) {\n            event.preventDefault();\n            rows[nextIndex].focus();\n            openRow(rows[nextIndex]);\n        }\n    };\n\n    rows.forEach(row => row.addEventListener('keydown', handleRowKey));\n})();\n</script>\n\r\n");
    }

    /// <summary>
    /// Writes one filter button whose class is baseClass plus "btn-primary" when active, or
    /// "btn-outline-primary" otherwise. baseClass and label go out through WriteLiteral without
    /// encoding, while href passes through Write and is HTML-encoded.
    /// </summary>
    private void WriteFilterLink(string baseClass, bool active, string href, string label)
    {
        WriteLiteral("<a class=\"" + baseClass + " ");
        Write(active ? "btn-primary" : "btn-outline-primary");
        WriteLiteral("\" href=\"");
        Write(href);
        WriteLiteral("\">" + label + "</a>");
    }

    /// <summary>
    /// Opens a scope for an "a" element and makes a new AnchorTagHelper the current one. The
    /// route-value helpers and EndTagHelperAsync then act on it. htmlAttribute may be null and is
    /// then skipped. pageAttribute must not be null, because its Value is read and cast to the
    /// target page string.
    /// </summary>
    private void BeginAnchor(string uniqueId, Func<Task> content, TagHelperAttribute htmlAttribute, TagHelperAttribute pageAttribute)
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", TagMode.StartTagAndEndTag, uniqueId, content);
        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<AnchorTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
        if (htmlAttribute != null)
        {
            __tagHelperExecutionContext.AddHtmlAttribute(htmlAttribute);
        }
        // The page is set both on the helper and as a tag-helper attribute on the context, so the
        // helper links to that page and the context records the attribute.
        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)pageAttribute.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(pageAttribute);
    }

    /// <summary>
    /// Opens a scope for a "form" element with a FormTagHelper and a RenderAtEndOfFormTagHelper.
    /// methodAttribute is required and sets the HTTP method. A null handlerAttribute leaves
    /// PageHandler unset. Because the route-value helpers write only into the anchor helper field,
    /// forms receive extra data through HTML attributes and their content delegate.
    /// </summary>
    private void BeginForm(string uniqueId, Func<Task> content, TagHelperAttribute methodAttribute, TagHelperAttribute handlerAttribute)
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", TagMode.StartTagAndEndTag, uniqueId, content);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        // RenderAtEndOfFormTagHelper is added to each form next to FormTagHelper, so content
        // registered for the end of the form is written before it closes.
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)methodAttribute.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(methodAttribute);
        // Only forms with a handler get PageHandler set; the filter and customer search forms pass
        // null.
        if (handlerAttribute != null)
        {
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)handlerAttribute.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(handlerAttribute);
        }
    }

    /// <summary>
    /// Adds plain HTML attributes to whatever element is currently open, in argument order. The
    /// caller must be between a Begin call and EndTagHelperAsync.
    /// </summary>
    private void AddHtmlAttributes(params TagHelperAttribute[] attributes)
    {
        foreach (var attribute in attributes)
        {
            __tagHelperExecutionContext.AddHtmlAttribute(attribute);
        }
    }

    /// <summary>
    /// The fixed value is cast to string and set as a route value on the current anchor helper,
    /// then recorded on the context. Calling this after BeginForm would write into the last anchor
    /// helper instead of the form.
    /// </summary>
    private void AddFixedRouteValue(string name, TagHelperAttribute attribute)
    {
        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues[name] = (string)attribute.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(attribute);
    }

    /// <summary>
    /// The value is rendered through WriteLiteral into a tag-helper attribute buffer, so any
    /// object, such as a GUID or null, becomes its string form. The result is used as the route
    /// value and recorded as "asp-route-" plus name. For example, AddRouteValue("id", guid) adds
    /// asp-route-id with the GUID text.
    /// </summary>
    private void AddRouteValue(string name, object value)
    {
        BeginWriteTagHelperAttribute();
        WriteLiteral(value);
        var routeValue = EndWriteTagHelperAttribute();
        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues[name] = routeValue;
        __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-" + name, routeValue, HtmlAttributeValueStyle.DoubleQuotes);
    }

    /// <summary>
    /// An empty buffer combined with the Minimized style makes the attribute render as a bare name,
    /// for example data-batch-form with no value.
    /// </summary>
    private void AddMinimizedAttribute(string name)
    {
        BeginWriteTagHelperAttribute();
        var value = EndWriteTagHelperAttribute();
        __tagHelperExecutionContext.AddHtmlAttribute(name, Html.Raw(value), HtmlAttributeValueStyle.Minimized);
    }

    /// <summary>
    /// Write HTML-encodes value into the buffer, and Html.Raw keeps the tag-helper output from
    /// encoding it again. For example, a quote in a confirm message is encoded exactly once.
    /// </summary>
    private void AddEncodedAttribute(string name, string value, HtmlAttributeValueStyle style)
    {
        BeginWriteTagHelperAttribute();
        Write(value);
        var encoded = EndWriteTagHelperAttribute();
        __tagHelperExecutionContext.AddHtmlAttribute(name, Html.Raw(encoded), style);
    }

    /// <summary>
    /// Marks the current form as an internal mail form that skips the busy indicator, and copies
    /// the recipient, blind copy settings, receipt defaults and dialog title into encoded data
    /// attributes.
    /// </summary>
    private void AddInternalMailAttributes(string recipient, bool blindCopyEnabled, string blindCopyAddress, bool readReceipt, bool deliveryReceipt, string title)
    {
        AddMinimizedAttribute("data-internal-email-form");
        AddMinimizedAttribute("data-no-busy");
        AddEncodedAttribute("data-email-recipient", recipient, HtmlAttributeValueStyle.DoubleQuotes);
        // bool.ToString() gives "True" or "False"; lowercasing turns them into "true" and "false"
        // for the data attributes.
        AddEncodedAttribute("data-email-bcc-enabled", blindCopyEnabled.ToString().ToLowerInvariant(), HtmlAttributeValueStyle.DoubleQuotes);
        AddEncodedAttribute("data-email-bcc-address", blindCopyAddress, HtmlAttributeValueStyle.DoubleQuotes);
        AddEncodedAttribute("data-email-read-receipt", readReceipt.ToString().ToLowerInvariant(), HtmlAttributeValueStyle.DoubleQuotes);
        AddEncodedAttribute("data-email-delivery-receipt", deliveryReceipt.ToString().ToLowerInvariant(), HtmlAttributeValueStyle.DoubleQuotes);
        AddEncodedAttribute("data-email-title", title, HtmlAttributeValueStyle.DoubleQuotes);
    }

    /// <summary>
    /// Runs all tag helpers of the current element. If none replaced the content,
    /// SetOutputContentAsync renders the content delegate given to Begin. Then it writes the
    /// finished element and ends the scope, restoring the enclosing context.
    /// </summary>
    private async Task EndTagHelperAsync()
    {
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        // Without this step, elements whose helpers leave their content untouched would render
        // empty, because the content delegate only runs here.
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        // End pops the scope, so the next BeginAnchor or BeginForm starts from the correct outer
        // context. Skipping it would leave later attributes on the wrong element.
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
    }
}
