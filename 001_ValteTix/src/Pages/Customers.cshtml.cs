/*
 * Holds the parsed state of the customer list and detail view for the Razor page, and supplies
 * everything the page's markup needs from it. The filter methods pick which customers, documents,
 * payments, projects, notes and mail log entries are shown. The URL builders rebuild list links
 * from the current query, sort and page values. The Write methods send label text, count badges,
 * attributes and a small e-mail form to the owning page. The page has to fill the fields first:
 * several members read detailCustomer, editCustomer, selectedCustomer or the counts directly.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages
{
    internal sealed partial class Pages_Customers : Page
    {
        /// <summary>
        /// One instance carries the request-specific values, so the helpers below can be called
        /// from markup without passing arguments through.
        /// </summary>
        private sealed class CustomerPageState
        {
            /// <summary>
            /// Compared with each customer's Id to find the row currently opened for editing.
            /// </summary>
            public Guid parsedEdit;
            /// <summary>
            /// The active sort key; it is echoed into every list URL, and with the value "created"
            /// the direction labels read as newest/oldest.
            /// </summary>
            public string sort;
            /// <summary>
            /// The value "desc" means descending; every other value, including empty, is treated as
            /// ascending.
            /// </summary>
            public string dir;
            /// <summary>
            /// Both filter strings go through Uri.EscapeDataString in the URL builders, which
            /// throws on null, so they must be non-null before any URL is built.
            /// </summary>
            public string q;
            public string city;
            /// <summary>
            /// When true, the list shows only archived customers and the URLs carry
            /// &amp;archived=1.
            /// </summary>
            public bool showArchived;
            public Guid? selectedId;
            /// <summary>
            /// PageUrl(Guid) reuses this so that selecting another customer keeps the current page.
            /// </summary>
            public int currentPage;
            public Customer editCustomer;
            public string customerView;
            /// <summary>
            /// Null means customers of all tenants are listed.
            /// </summary>
            public Guid? tenantFilter;
            public Customer detailCustomer;
            public EvtetecData data;
            /// <summary>
            /// IsCustomerPayment checks payments against these rows, so they must be loaded before
            /// payments are filtered.
            /// </summary>
            public List<Document> customerDocumentRows;
            public string communicationKind;
            public string communicationStatus;
            /// <summary>
            /// The owning page that receives all output from the Write methods.
            /// </summary>
            public Pages_Customers page;
            /// <summary>
            /// The counts below fill the action-count badges and must be computed before the
            /// matching Write method runs.
            /// </summary>
            public int customerOfferCount;
            public int customerInvoiceCount;
            public int customerDeliveryCount;
            public int customerProjectCount;
            public Customer selectedCustomer;
            public int customerArchivedDocumentCount;
            public int customerDocumentCount;
            public int customerPaymentCount;
            public string[] communicationKinds;
            public TextPlaceholder<string, string, string>[] dynamicTextPlaceholders;

            internal bool IsEditTarget(Customer x)
            {
                return x.Id == parsedEdit;
            }

            #region Business-Code
            /// <summary>
            /// Toggles direction only for the column that is already sorted. With sort "name" and
            /// dir "", this returns "desc"; with dir "desc" it returns "" again. Any other column
            /// key returns "", so the first click on a column sorts it ascending.
            /// </summary>
            internal string SortDir(string key)
            {
                return sort == key && dir != "desc" ? "desc" : "";
            }

            internal string SortInd(string key)
            {
                // Non-active columns get no marker; the active one gets a down or up triangle
                // depending on dir.
                return sort != key ? "" : (dir == "desc" ? " ▼" : " ▲");
            }

            internal string SortUrl(string key)
            {
                // Leaves out the page parameter, so a new sort starts from the default page. The
                // dir value is not escaped because SortDir only returns "desc" or "".
                return $"/Customers?q={Uri.EscapeDataString(q)}&city={Uri.EscapeDataString(city)}&sort={Uri.EscapeDataString(key)}&dir={SortDir(key)}{(showArchived ? "&archived=1" : "")}{SelectedQuery(selectedId)}";
            }

            internal string PageUrl(int targetPage)
            {
                // Keeps every filter and the selection and changes only the page number.
                return $"/Customers?q={Uri.EscapeDataString(q)}&city={Uri.EscapeDataString(city)}&sort={Uri.EscapeDataString(sort)}&dir={Uri.EscapeDataString(dir)}{(showArchived ? "&archived=1" : "")}&page={targetPage}{SelectedQuery(selectedId)}";
            }

            internal string PageUrl(Guid id)
            {
                // Same link shape as the page overload, but it keeps currentPage and puts the
                // given customer into the selection part of the query.
                return $"/Customers?q={Uri.EscapeDataString(q)}&city={Uri.EscapeDataString(city)}&sort={Uri.EscapeDataString(sort)}&dir={Uri.EscapeDataString(dir)}{(showArchived ? "&archived=1" : "")}&page={currentPage}{SelectedQuery(id)}";
            }

            internal string ModalUrl(string view)
            {
                // Without an edit target the link falls back to the bare list URL, which drops all
                // filters.
                return editCustomer != null ? $"/Customers?edit={editCustomer.Id}&view={Uri.EscapeDataString(view)}" : "/Customers";
            }

            internal string ViewClass(string view)
            {
                // Highlights the button of the view that is currently shown and outlines the
                // others.
                return customerView == view ? "btn-primary" : "btn-outline-primary";
            }
            #endregion Business-Code

            internal bool MatchesTenant(Customer c)
            {
                return !tenantFilter.HasValue || c.TenantId == tenantFilter;
            }

            internal bool MatchesArchive(Customer c)
            {
                // Archived and active customers are never mixed; the flag picks exactly one of the
                // two groups.
                return showArchived ? c.IsArchived : !c.IsArchived;
            }

            internal bool MatchesSearch(Customer c)
            {
                // A blank query matches everyone. Otherwise it is a case-insensitive substring
                // search over text fields and the number as text, so q "12" matches customer
                // number 3120. Each searched field must be non-null, because Contains is called on
                // it.
                return string.IsNullOrWhiteSpace(q)
                    || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.Number.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.ContactPerson.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.Phone.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.Mobile.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.Notes.Contains(q, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesCity(Customer c)
            {
                // The location filter also matches zip, street and shipping city, so "80" finds a
                // customer with zip 80331 even when the city differs.
                return string.IsNullOrWhiteSpace(city)
                    || c.City.Contains(city, StringComparison.OrdinalIgnoreCase)
                    || c.Zip.Contains(city, StringComparison.OrdinalIgnoreCase)
                    || c.Street.Contains(city, StringComparison.OrdinalIgnoreCase)
                    || c.ShippingCity.Contains(city, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsSelected(Customer x)
            {
                // With no selection, selectedId is null and the lifted comparison is false for
                // every customer.
                return x.Id == selectedId;
            }

            internal bool IsDetailDocument(Document document)
            {
                // Safe to call before a detail customer is chosen: the null check returns false
                // for every document.
                return detailCustomer != null && document.CustomerId == detailCustomer.Id;
            }

            internal DocumentRow<Document, decimal, decimal, decimal, List<string>> ToDocumentRow(Document document)
            {
                // Uses the small-business setting of the document's tenant, and the company-wide
                // setting when FindTenant finds no tenant.
                var smallBusinessMode = EvtetecStore.FindTenant(data, document.TenantId)?.SmallBusinessMode ?? data.Company.SmallBusinessMode;
                var totals = EvtetecStore.CalculateTotals(document, smallBusinessMode);
                // Bundles the document with the third value from CalculateTotals, the paid total,
                // the open amount, and at most the first three non-blank item texts as a preview.
                return new DocumentRow<Document, decimal, decimal, decimal, List<string>>(
                    document,
                    totals.Item3,
                    EvtetecStore.PaidTotal(data, document.Id),
                    EvtetecStore.OpenAmount(data, document),
                    document.Items.Select(item => item.Text).Where(text => !string.IsNullOrWhiteSpace(text)).Take(3).ToList());
            }

            internal bool IsCustomerDocument(Document document)
            {
                // Unlike IsDetailDocument, this requires detailCustomer to be set.
                return document.CustomerId == detailCustomer.Id;
            }

            internal bool IsCustomerPayment(Payment payment)
            {
                // A payment counts when its DocumentId matches one of the customer's document
                // rows; each payment scans the whole list.
                return customerDocumentRows.Any(document => document.Id == payment.DocumentId);
            }

            internal bool IsDetailProject(ProjectCase project)
            {
                return detailCustomer != null && project.CustomerId == detailCustomer.Id;
            }

            internal bool IsActiveCustomerProject(ProjectCase project)
            {
                // Leaves out projects whose status equals "Gelöscht" (compared
                // case-insensitively); requires detailCustomer.
                return project.CustomerId == detailCustomer.Id && !project.Status.Equals("Gelöscht", StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesCommunicationKind(CustomerCommunication x)
            {
                // An empty kind filter shows every communication; otherwise the kind must match
                // exactly, ignoring case.
                return string.IsNullOrWhiteSpace(communicationKind) || x.Kind.Equals(communicationKind, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesCommunicationStatus(CustomerCommunication x)
            {
                // Only "open" and "done" filter anything; null or any other value shows all
                // entries.
                return communicationStatus switch
                {
                    "open" => !x.IsDone,
                    "done" => x.IsDone,
                    _ => true
                };
            }

            internal bool IsCustomerMail(MailLogEntry x)
            {
                // Mail entries are tied to the customer only through an exact, case-insensitive
                // match on the recipient address.
                return x.Recipient.Equals(detailCustomer.Email, StringComparison.OrdinalIgnoreCase);
            }

            internal async Task WriteBackToCustomer()
            {
                page.WriteLiteral("Zurück zum Kunden");
            }

            internal async Task WriteBackToList()
            {
                page.WriteLiteral("Zurück zur Kundenliste");
            }

            internal async Task WriteNewCustomer()
            {
                page.WriteLiteral("Neuer Kunde");
            }

            internal async Task WriteRecentCustomers()
            {
                page.WriteLiteral("Zuletzt angelegte Kunden");
            }

            internal async Task WriteSortName()
            {
                page.WriteLiteral("Name");
            }

            internal async Task WriteSortNumber()
            {
                page.WriteLiteral("Kundennummer");
            }

            internal async Task WriteSortCity()
            {
                page.WriteLiteral("Ort");
            }

            internal async Task WriteSortZip()
            {
                page.WriteLiteral("PLZ");
            }

            internal async Task WriteAscending()
            {
                // Under the "created" sort, the ascending label reads newest-first; for other keys
                // it reads as plain ascending.
                page.Write(sort == "created" ? "Neueste zuerst" : "Aufwärts");
            }

            internal async Task WriteDescending()
            {
                page.Write(sort == "created" ? "Älteste zuerst" : "Abwärts");
            }

            internal async Task WriteShowAll()
            {
                page.WriteLiteral("Alle anzeigen");
            }

            internal async Task WriteEdit()
            {
                page.WriteLiteral("Bearbeiten");
            }

            internal async Task WriteOfferAction()
            {
                // Each action label gets its count as a badge through WriteCountLabel.
                WriteCountLabel("Angebot", customerOfferCount);
            }

            internal async Task WriteInvoiceAction()
            {
                WriteCountLabel("Rechnung", customerInvoiceCount);
            }

            internal async Task WriteDeliveryAction()
            {
                WriteCountLabel("Lieferschein", customerDeliveryCount);
            }

            internal async Task WriteProjectAction()
            {
                WriteCountLabel("Vorgang / Auftrag", customerProjectCount);
            }

            internal async Task WriteNotesAction()
            {
                // Requires selectedCustomer and its Communications list to be set.
                WriteCountLabel("Notizen", selectedCustomer.Communications.Count);
            }

            internal async Task WriteArchiveAction()
            {
                WriteCountLabel("Ablage", customerArchivedDocumentCount);
            }

            internal async Task WriteDocumentsAction()
            {
                WriteCountLabel("Belege", customerDocumentCount);
            }

            internal async Task WritePaymentsAction()
            {
                WriteCountLabel("Zahlungen", customerPaymentCount);
            }

            internal async Task WriteNewProject()
            {
                page.WriteLiteral("Neuer Vorgang");
            }

            internal async Task WriteOpenProject()
            {
                page.WriteLiteral("Vorgang öffnen");
            }

            internal async Task WriteAllKinds()
            {
                page.WriteLiteral("Alle Arten");
            }

            internal async Task WriteAllStatuses()
            {
                page.WriteLiteral("Alle");
            }

            internal async Task WriteStatusOpen()
            {
                page.WriteLiteral("Offen");
            }

            internal async Task WriteStatusDone()
            {
                page.WriteLiteral("Erledigt");
            }

            internal async Task WriteRecordPayment()
            {
                page.WriteLiteral("Zahlung erfassen");
            }

            internal async Task WriteNotesTitle()
            {
                page.WriteLiteral("Notizen / Verlauf");
            }

            internal async Task WriteArchiveTitle()
            {
                page.WriteLiteral("Ablage");
            }

            internal async Task WritePaymentsTitle()
            {
                page.WriteLiteral("Zahlungen");
            }

            internal async Task WriteBack()
            {
                page.WriteLiteral("Zurück");
            }

            internal async Task WriteEditNotesAction()
            {
                // The edit-view variant counts notes from editCustomer, while archive and payment
                // counts reuse the detail-view fields.
                WriteCountLabel("Notizen", editCustomer.Communications.Count);
            }

            internal async Task WriteEditArchiveAction()
            {
                WriteCountLabel("Ablage", customerArchivedDocumentCount);
            }

            internal async Task WriteEditPaymentsAction()
            {
                WriteCountLabel("Zahlungen", customerPaymentCount);
            }

            internal async Task WriteCreateCustomerTemplate()
            {
                page.WriteLiteral("Kundenvorlage anlegen");
            }

            internal bool IsEditCustomerTemplate(DocumentTemplate x)
            {
                // Picks out the document templates that belong to the customer being edited.
                return x.CustomerId == editCustomer.Id;
            }

            internal async Task WriteEditTemplate()
            {
                page.WriteLiteral("Bearbeiten");
            }

            internal async Task WriteNewCustomerTemplate()
            {
                page.WriteLiteral("Neue Kundenvorlage");
            }

            internal async Task WriteEmailTemplateForm()
            {
                // Writes the per-customer e-mail form. A hidden customerId links the post to
                // editCustomer, and the company defaults appear only as placeholders, so empty
                // fields keep using them.
                page.WriteLiteral("\n                        <input type=\"hidden\" name=\"customerId\"");
                WriteAttribute("value", editCustomer.Id);
                page.WriteLiteral(">\n                        <h3 class=\"h6 mb-1\">E-Mail-Anschreiben</h3>\n                        <div class=\"muted small mb-2\">Leere Felder verwenden die Firmenvorlage aus den E-Mail-Einstellungen. Ausgefüllte Felder überschreiben die Vorlage nur für diesen Kunden.</div>\n                        <label class=\"field-label\">Betreffvorlage</label>\n                        <input class=\"form-control mb-2\" name=\"documentEmailSubjectTemplate\"");
                WriteAttribute("value", editCustomer.DocumentEmailSubjectTemplate);
                WriteAttribute("placeholder", EvtetecStore.DefaultDocumentEmailSubjectTemplate());
                page.WriteLiteral(">\n                        <label class=\"field-label\">Textvorlage</label>\n                        <textarea class=\"form-control mb-2\" name=\"documentEmailBodyTemplate\" rows=\"8\"");
                WriteAttribute("placeholder", EvtetecStore.DefaultDocumentEmailBodyTemplate());
                page.WriteLiteral(">");
                // A textarea has no value attribute, so the saved body goes between the tags
                // through Write, which encodes it.
                page.Write(editCustomer.DocumentEmailBodyTemplate);
                page.WriteLiteral("</textarea>\n                        <div class=\"muted small mb-2\">Platzhalter: {{Greeting}}, {{DocumentArticle}}, {{DocumentLabel}}, {{PdfNote}}, {{DocumentDate}}, {{AmountLine}}, {{DueDateLine}}, {{GrossTotal}}, {{OpenAmount}}, {{CustomerContact}}, {{CompanyName}}, {{SenderLines}}, {{EmployeeName}}.</div>\n                        <button class=\"btn btn-sm btn-outline-primary w-100\">E-Mail-Anschreiben speichern</button>\n                    ");
            }

            internal async Task WriteNoTenant()
            {
                page.WriteLiteral("Ohne Firmenzuordnung");
            }

            internal async Task WriteTemplatePlaceholderScript()
            {
                // The script calls the global enabler only if some other script has defined it, so
                // the page does not fail when that function is absent.
                page.WriteLiteral("\n<script>\n(() => {\n    window.evtetecEnableTemplatePlaceholders && window.evtetecEnableTemplatePlaceholders();\n})();\n</script>\n");
            }

            private void WriteCountLabel(string label, int count)
            {
                // The label is written raw through WriteLiteral, so it has to be markup-safe text;
                // the count goes through Write.
                page.WriteLiteral(label + " <span class=\"action-count\">");
                page.Write(count);
                page.WriteLiteral("</span>");
            }

            private void WriteAttribute(string name, object value)
            {
                // Opens an attribute with the prefix ` name="` and the suffix `"` and declares a
                // single value. Position arguments of 0 mean there is no source mapping.
                page.BeginWriteAttribute(name, $" {name}=\"", 0, "\"", 0, 1);
                // The empty prefix and isLiteral false make the page encode the value before
                // writing it.
                page.WriteAttributeValue("", 0, value, 0, 0, false);
                page.EndWriteAttribute();
            }
        }
    }
}
