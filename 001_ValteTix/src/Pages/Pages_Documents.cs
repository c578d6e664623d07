/*
 * Renders the hidden-field forms behind each document row's buttons and menu entries, and holds
 * small per-request helpers for the document actions. Each form-content method writes a documentId
 * input, then any fixed fields the target action needs, then a labelled submit button. All of them
 * except the two archive forms also write a returnUrl taken from view.DocumentUrl.
 * DocumentRowMenuState reaches the writer and the row's id through its row field, and its flags
 * choose button labels and confirmation behaviour. The scope classes pair the page with a document
 * id so their predicates can be passed to lookups. DocumentActionScope.Respond answers
 * XMLHttpRequest callers with JSON and all other callers with a TempData message plus a redirect.
 */
namespace ValteTix.Pages
{
    internal sealed partial class Pages_Documents : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class DocumentRowState
        {
#pragma warning disable 1998
            internal async global::System.Threading.Tasks.Task MailClientFormContent()
            {
                // The literal stops right after the attribute name so the value attribute written
                // next lands inside the same input tag. The next literal then opens with the
                // closing bracket.
                view.page.WriteLiteral("\n                                                <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 74606, "\"", 74619, 1);
                // d.Id goes in as a non-literal attribute value, which the Razor writer
                // HTML-encodes before output.
                view.page.WriteAttributeValue("", 74614, d.Id, 74614, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                                <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 74707, "\"", 74731, 1);
                // The return target is this row's own URL from view.DocumentUrl, so the receiving
                // handler gets this document's address along with its id.
                view.page.WriteAttributeValue("", 74715, view.DocumentUrl(d.Id), 74715, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                // Unlike the dropdown entries below, this submit button uses small outline-button
                // styling, so it renders as a standalone button.
                view.page.WriteLiteral(">\n                                                <button class=\"btn btn-sm btn-outline-secondary\" type=\"submit\">Mail-Client öffnen</button>\n                                            ");
            }
            /// <summary>
            /// Posts the same two fields as the mail-client form, documentId and returnUrl. Only
            /// the button label differs; the handler it reaches depends on the enclosing form's
            /// action.
            /// </summary>
            internal async global::System.Threading.Tasks.Task TemplateFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 75559, "\"", 75572, 1);
                view.page.WriteAttributeValue("", 75567, d.Id, 75567, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 75656, "\"", 75680, 1);
                view.page.WriteAttributeValue("", 75664, view.DocumentUrl(d.Id), 75664, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item\" type=\"submit\">Neuen Beleg mit diesen Positionen vorbereiten</button>\n                                        ");
            }
            /// <summary>
            /// Same field layout as the template form: documentId plus returnUrl, with a
            /// dropdown-item submit labelled for a payment confirmation.
            /// </summary>
            internal async global::System.Threading.Tasks.Task PaymentConfirmationFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 76224, "\"", 76237, 1);
                view.page.WriteAttributeValue("", 76232, d.Id, 76232, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 76321, "\"", 76345, 1);
                view.page.WriteAttributeValue("", 76329, view.DocumentUrl(d.Id), 76329, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item\" type=\"submit\">Zahlungsbestätigung erstellen</button>\n                                        ");
            }
            /// <summary>
            /// Posts documentId and returnUrl with a dropdown-item button labelled for a return
            /// slip; there are no extra fields.
            /// </summary>
            internal async global::System.Threading.Tasks.Task ReturnFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 76855, "\"", 76868, 1);
                view.page.WriteAttributeValue("", 76863, d.Id, 76863, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 76952, "\"", 76976, 1);
                view.page.WriteAttributeValue("", 76960, view.DocumentUrl(d.Id), 76960, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item\" type=\"submit\">Retourenschein vorbereiten</button>\n                                        ");
            }
            /// <summary>
            /// Adds a third field, targetType, on top of documentId and returnUrl, fixed to the
            /// delivery-note value.
            /// </summary>
            internal async global::System.Threading.Tasks.Task DeliveryFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 77470, "\"", 77483, 1);
                view.page.WriteAttributeValue("", 77478, d.Id, 77478, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                // The targetType input is hard-coded in the markup. In field terms, this post
                // differs from InvoiceFormContent's only by this value.
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"targetType\" value=\"Lieferschein\">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 77672, "\"", 77696, 1);
                view.page.WriteAttributeValue("", 77680, view.DocumentUrl(d.Id), 77680, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item\" type=\"submit\">Lieferschein erstellen</button>\n                                        ");
            }
            /// <summary>
            /// Mirrors DeliveryFormContent, but with targetType fixed to the invoice value and a
            /// label about preparing a new invoice from these positions.
            /// </summary>
            internal async global::System.Threading.Tasks.Task InvoiceFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 78444, "\"", 78457, 1);
                view.page.WriteAttributeValue("", 78452, d.Id, 78452, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"targetType\" value=\"Rechnung\">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 78642, "\"", 78666, 1);
                view.page.WriteAttributeValue("", 78650, view.DocumentUrl(d.Id), 78650, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item\" type=\"submit\">Neue Rechnung mit diesen Positionen vorbereiten</button>\n                                        ");
            }
            /// <summary>
            /// Adds a hidden note with a fixed text, so every cancel submitted from this menu sends
            /// the same note and the user cannot type one.
            /// </summary>
            internal async global::System.Threading.Tasks.Task CancelFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 80963, "\"", 80976, 1);
                view.page.WriteAttributeValue("", 80971, d.Id, 80971, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"note\" value=\"Manuell storniert\">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 81164, "\"", 81188, 1);
                view.page.WriteAttributeValue("", 81172, view.DocumentUrl(d.Id), 81172, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                // The warning class is shared with the delete entry below, which sets the
                // destructive actions apart from the other dropdown items.
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item dropdown-item-warning\" type=\"submit\">Stornieren</button>\n                                        ");
            }
            /// <summary>
            /// Posts only documentId and returnUrl. No confirmation attribute is written here, so
            /// any prompt has to come from elsewhere on the page.
            /// </summary>
            internal async global::System.Threading.Tasks.Task DeleteFormContent()
            {
                view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                view.page.BeginWriteAttribute("value", " value=\"", 81817, "\"", 81830, 1);
                view.page.WriteAttributeValue("", 81825, d.Id, 81825, 5, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                view.page.BeginWriteAttribute("value", " value=\"", 81914, "\"", 81938, 1);
                view.page.WriteAttributeValue("", 81922, view.DocumentUrl(d.Id), 81922, 16, false);
    #nullable restore
                view.page.EndWriteAttribute();
                view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item dropdown-item-warning\" type=\"submit\">Löschen</button>\n                                        ");
            }
#pragma warning restore 1998
        }

        /// <summary>
        /// Per-row state for one document row. row must be set before any form content
        /// runs, because every form reads the document and writer from it.
        /// </summary>
        private sealed class DocumentRowMenuState
        {
            /// <summary>
            /// Read only by CustomerLinkContent, so it must be set before that method runs.
            /// </summary>
            public global::ValteTix.Models.Customer customer;
            /// <summary>
            /// Only changes the PDF button label. When true, the label reads as an update with a
            /// check mark instead of a first filing.
            /// </summary>
            public bool rowHasPdfArchive;
            /// <summary>
            /// Same role as rowHasPdfArchive, but for the HTML archive button.
            /// </summary>
            public bool rowHasHtmlArchive;
            /// <summary>
            /// Drives two outputs of ReminderFormContent: the posted allowBeforeDue value and
            /// whether the button's data-confirm-dialog attribute carries "true".
            /// </summary>
            public bool rowReminderRequiresConfirmation;
            /// <summary>
            /// Written HTML-encoded into the button's data-confirm-message attribute. A null value
            /// writes nothing there.
            /// </summary>
            public string rowReminderConfirmMessage;
            public DocumentRowState row;
#pragma warning disable 1998
            /// <summary>
            /// Writes customer.Name through the encoding Write call, so the name appears as text
            /// inside the link. A null customer throws here.
            /// </summary>
            internal async global::System.Threading.Tasks.Task CustomerLinkContent()
            {
                row.view.page.Write(customer.Name);
            }

            /// <summary>
            /// Posts only documentId with no returnUrl, unlike the row forms. The label depends on
            /// rowHasPdfArchive.
            /// </summary>
            internal async global::System.Threading.Tasks.Task PdfArchiveFormContent()
            {
                row.view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                row.view.page.BeginWriteAttribute("value", " value=\"", 72034, "\"", 72047, 1);
                row.view.page.WriteAttributeValue("", 72042, row.d.Id, 72042, 5, false);
    #nullable restore
                row.view.page.EndWriteAttribute();
                row.view.page.WriteLiteral(">\n                                            <button class=\"btn btn-sm btn-outline-secondary\" type=\"submit\">");
                // With rowHasPdfArchive true, the button reads "PDF aktualisieren ✓"; with it
                // false, it reads "PDF ablegen".
                row.view.page.Write(rowHasPdfArchive ? "PDF aktualisieren ✓" : "PDF ablegen");
                row.view.page.WriteLiteral("</button>\n                                        ");
            }

            /// <summary>
            /// Same shape as PdfArchiveFormContent: documentId only, with a label switched by
            /// rowHasHtmlArchive.
            /// </summary>
            internal async global::System.Threading.Tasks.Task HtmlArchiveFormContent()
            {
                row.view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                row.view.page.BeginWriteAttribute("value", " value=\"", 72738, "\"", 72751, 1);
                row.view.page.WriteAttributeValue("", 72746, row.d.Id, 72746, 5, false);
    #nullable restore
                row.view.page.EndWriteAttribute();
                row.view.page.WriteLiteral(">\n                                            <button class=\"btn btn-sm btn-outline-secondary\" type=\"submit\">");
                row.view.page.Write(rowHasHtmlArchive ? "HTML aktualisieren ✓" : "HTML ablegen");
                row.view.page.WriteLiteral("</button>\n                                        ");
            }

            /// <summary>
            /// Builds the payment-reminder form. Besides documentId and returnUrl, it posts a fixed
            /// reminderType and an allowBeforeDue flag, and it marks the button for a client-side
            /// confirmation dialog when rowReminderRequiresConfirmation is set.
            /// </summary>
            internal async global::System.Threading.Tasks.Task ReminderFormContent()
            {
                row.view.page.WriteLiteral("\n                                            <input type=\"hidden\" name=\"documentId\"");
                row.view.page.BeginWriteAttribute("value", " value=\"", 79184, "\"", 79197, 1);
                row.view.page.WriteAttributeValue("", 79192, row.d.Id, 79192, 5, false);
    #nullable restore
                row.view.page.EndWriteAttribute();
                // reminderType is fixed in the markup to the payment-reminder value, so this form
                // always requests that one kind of reminder.
                row.view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"reminderType\" value=\"Zahlungserinnerung\">\n                                            <input type=\"hidden\" name=\"returnUrl\"");
                row.view.page.BeginWriteAttribute("value", " value=\"", 79394, "\"", 79418, 1);
                row.view.page.WriteAttributeValue("", 79402, row.view.DocumentUrl(row.d.Id), 79402, 16, false);
    #nullable restore
                row.view.page.EndWriteAttribute();
                row.view.page.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"allowBeforeDue\"");
                row.view.page.BeginWriteAttribute("value", " value=\"", 79507, "\"", 79568, 1);
                // The flag is posted as the text "true" or "false". When confirmation is required,
                // for example, the form sends allowBeforeDue=true.
                row.view.page.WriteAttributeValue("", 79515, rowReminderRequiresConfirmation ? "true" : "false", 79515, 53, false);
    #nullable restore
                row.view.page.EndWriteAttribute();
                row.view.page.WriteLiteral(">\n                                            <button class=\"dropdown-item\" type=\"submit\" data-confirm-dialog=\"");
                // When confirmation is not required, Write(null) outputs nothing, leaving
                // data-confirm-dialog as an empty attribute. The title, message and OK label
                // attributes are written in both cases.
                row.view.page.Write(rowReminderRequiresConfirmation ? "true" : null);
                row.view.page.WriteLiteral("\" data-confirm-title=\"Zahlungsfrist noch offen\" data-confirm-message=\"");
                row.view.page.Write(rowReminderConfirmMessage);
                row.view.page.WriteLiteral("\" data-confirm-ok=\"Trotzdem erstellen\">Zahlungserinnerung erstellen</button>\n                                        ");
            }
#pragma warning restore 1998
        }

        /// <summary>
        /// Pairs the page with one document id for a single request, exposing a header check and a
        /// document predicate.
        /// </summary>
        private sealed class DocumentRequestScope
        {
            public Pages_Documents page;
            public global::System.Guid documentId;
            /// <summary>
            /// The page's request must be available. A missing X-A4W-Async header gives a null
            /// string, so the method returns false. It returns true only when the header equals
            /// "1".
            /// </summary>
            internal bool IsAsyncRequest()
            {
                return string.Equals(page.Request.Headers["X-A4W-Async"], "1", global::System.StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Predicate that compares each candidate's Id with the captured documentId. It can be
            /// handed to a search over documents, where at most the entries with that id pass.
            /// </summary>
            internal bool MatchesDocument(global::ValteTix.Models.Document x)
            {
                return x.Id == documentId;
            }
        }

        /// <summary>
        /// Has the same fields and checks as DocumentRequestScope: the X-A4W-Async header test and
        /// an Id-equality predicate.
        /// </summary>
        private sealed class SecondDocumentRequestScope
        {
            public Pages_Documents page;
            public global::System.Guid documentId;
            internal bool IsAsyncRequest()
            {
                return string.Equals(page.Request.Headers["X-A4W-Async"], "1", global::System.StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesDocument(global::ValteTix.Models.Document x)
            {
                return x.Id == documentId;
            }
        }

        /// <summary>
        /// Carries what a document action needs to reply: the page, the caller's returnUrl, the id,
        /// and the loaded document. document must be assigned before MatchesCustomer is called.
        /// </summary>
        private sealed class DocumentActionScope
        {
            public Pages_Documents page;
            public string returnUrl;
            public global::System.Guid documentId;
            public global::ValteTix.Models.Document document;
            /// <summary>
            /// This checks a different header than the request scopes. It is true only when
            /// X-Requested-With equals "XMLHttpRequest", ignoring case.
            /// </summary>
            internal bool IsAjaxRequest()
            {
                return string.Equals(page.Request.Headers["X-Requested-With"], "XMLHttpRequest", global::System.StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Chooses the reply format from the request. Both branches compute the target through
            /// SelectedReturnUrl with the same returnUrl and documentId, so script callers and
            /// plain form posts end up at the same address.
            /// </summary>
            internal global::Microsoft.AspNetCore.Mvc.IActionResult Respond(
    bool success,
    string message)
            {
                if (IsAjaxRequest())
                {
                    // The script caller gets success, message and redirectUrl, and can show the
                    // message and navigate itself. No TempData is written on this path.
                    return new global::Microsoft.AspNetCore.Mvc.JsonResult(new
                    {
                        success = success,
                        message = message,
                        redirectUrl = Pages_Documents.SelectedReturnUrl(returnUrl, documentId)
                    });
                }

                // The TempData key follows the outcome. For example, success=false stores the
                // message under "DocumentWarning", and success=true stores it under
                // "DocumentMessage".
                page.TempData[success ? "DocumentMessage" : "DocumentWarning"] = message;
                return page.Redirect(Pages_Documents.SelectedReturnUrl(returnUrl, documentId));
            }

            internal bool MatchesDocument(global::ValteTix.Models.Document x)
            {
                return x.Id == documentId;
            }

            /// <summary>
            /// Compares each customer's Id with document.CustomerId. A null document throws on the
            /// first call.
            /// </summary>
            internal bool MatchesCustomer(global::ValteTix.Models.Customer x)
            {
                return x.Id == document.CustomerId;
            }
        }
    }
}
