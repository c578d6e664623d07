/*
 * Renders two pieces of the position dialog on the project edit page as HTML. Each piece runs in a
 * small async state machine whose MoveNext writes literal markup and encoded values through the
 * writer held in the shared yc instance. bdq writes the hidden entry id and the article search
 * box. bdr writes hidden project and entry ids, then either a no-results note or a radio table of
 * matching articles, followed by default hidden fields and the submit buttons. The data they read
 * sits in fields of yc, so those must be filled before a machine runs; bds only holds state that
 * persists between resumptions.
 */
using ValteTix.Services;

namespace ValteTix.Pages {
    internal sealed partial class Pages_ProjectEdit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class yc
        {
            internal partial struct bdp : global::System.Runtime.CompilerServices.IAsyncStateMachine
            {
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
                {
                    // Passes the boxed machine to the builder stored in nks, so later resumptions
                    // run on that same heap copy instead of a stale struct copy.
                    this.nks.SetStateMachine(stateMachine);
                }
            }
            /// <summary>
            /// Auto layout lets the runtime order these fields freely, which is harmless because
            /// nothing depends on their memory layout.
            /// </summary>
            [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Auto)]
            internal struct bdq : global::System.Runtime.CompilerServices.IAsyncStateMachine
            {
                /// <summary>
                /// State of the machine; it is set to -2 on both the success and the failure path,
                /// and after that MoveNext has no further work.
                /// </summary>
                public int nld;
                /// <summary>
                /// Builder that owns the task returned to the caller; results and exceptions reach
                /// the caller only through it.
                /// </summary>
                public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder nle;
                /// <summary>
                /// Shared instance carrying the writer, the selected entry and the current search
                /// text that MoveNext reads.
                /// </summary>
                public Pages_ProjectEdit.yc nlf;
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
                {
                    Pages_ProjectEdit.yc closure = this.nlf;
                    // There is no await inside this block, so the whole fragment is written in one
                    // synchronous pass before the task completes.
                    try
                    {
                        closure.iin.WriteLiteral("\n                                        <input type=\"hidden\" name=\"entry\"");
                        // With a single value part, the value attribute is written only once the
                        // value is known, and a null or false value drops the whole attribute.
                        closure.iin.BeginWriteAttribute("value", " value=\"", 68189, "\"", 68214, 1);
                        closure.iin.WriteAttributeValue("", 68197, closure.selectedEntry.Id, 68197, 17, false);
                        closure.iin.EndWriteAttribute();
                        // Adds fixed hidden markers addPosition=1 and positionMode=article, then
                        // opens the search field that submits under the name entryArticleSearch.
                        closure.iin.WriteLiteral(">\n                                        <input type=\"hidden\" name=\"addPosition\" value=\"1\">\n                                        <input type=\"hidden\" name=\"positionMode\" value=\"article\">\n                                        <label class=\"field-label\">Suchbegriff</label>\n                                        <div class=\"input-group\">\n                                            <input class=\"form-control\" name=\"entryArticleSearch\"");
                        closure.iin.BeginWriteAttribute("value", " value=\"", 68656, "\"", 68683, 1);
                        // Prefills the search box with the previous search term; because it is
                        // written as an attribute value, it is encoded rather than inserted as raw
                        // markup.
                        closure.iin.WriteAttributeValue("", 68664, closure.entryArticleSearch, 68664, 19, false);
                        closure.iin.EndWriteAttribute();
                        closure.iin.WriteLiteral(" placeholder=\"Artikelnummer, Name, Kategorie, Lieferant\" autofocus>\n                                            <button class=\"btn btn-outline-primary\">Suchen</button>\n                                        </div>\n                                    ");
                    }
                    catch (global::System.Exception exception)
                    {
                        // A failure inside rendering is stored on the task through SetException
                        // instead of being thrown to whoever called MoveNext.
                        nld = -2;
                        this.nle.SetException(exception);
                        return;
                    }
                    nld = -2;
                    this.nle.SetResult();
                }
                /// <summary>
                /// Same forwarding as in the other machines: the builder needs the boxed copy to
                /// resume correctly.
                /// </summary>
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
                {
                    this.nle.SetStateMachine(stateMachine);
                }
            }
            [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Auto)]
            internal struct bdr : global::System.Runtime.CompilerServices.IAsyncStateMachine
            {
                /// <summary>
                /// State field for bdr, also set to -2 once rendering finishes or fails.
                /// </summary>
                public int nlg;
                public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder nlh;
                /// <summary>
                /// Shared instance supplying the project, the selected entry, articleRows, pricing
                /// flags, tenant and company data.
                /// </summary>
                public Pages_ProjectEdit.yc nli;
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
                {
                    Pages_ProjectEdit.yc closure = this.nli;
                    try
                    {
                        // Both ids are sent back with the choice so the receiver knows which
                        // project and entry the new position belongs to.
                        closure.iin.WriteLiteral("\n                                        <input type=\"hidden\" name=\"projectId\"");
                        closure.iin.BeginWriteAttribute("value", " value=\"", 69113, "\"", 69132, 1);
                        closure.iin.WriteAttributeValue("", 69121, closure.project.Id, 69121, 11, false);
                        closure.iin.EndWriteAttribute();
                        closure.iin.WriteLiteral(">\n                                        <input type=\"hidden\" name=\"entryId\"");
                        closure.iin.BeginWriteAttribute("value", " value=\"", 69210, "\"", 69235, 1);
                        closure.iin.WriteAttributeValue("", 69218, closure.selectedEntry.Id, 69218, 17, false);
                        closure.iin.EndWriteAttribute();
                        closure.iin.WriteLiteral(">\n");
                        // An empty result list writes only the note, with no table, no hidden
                        // defaults and no Übernehmen button, so this fragment cannot be submitted
                        // until the search changes.
                        if (closure.articleRows.Count == 0)
                        {
                            closure.iin.WriteLiteral("                                            <div class=\"status-note mb-3\">Keine Artikel gefunden. Suchbegriff anpassen oder Freitextposition wählen.</div>\n");
                        }
                        else
                        {
                            closure.iin.WriteLiteral("                                            <div class=\"compact-result-list mb-3\">\n                                                <table class=\"table table-sm align-middle mb-0\">\n                                                    <tbody>\n");
                            foreach (var article in closure.articleRows)
                            {
                                // tabindex 0 puts each row in the keyboard tab order, and the
                                // data-search-row attribute marks it for page script.
                                closure.iin.WriteLiteral("                                                        <tr class=\"a4w-search-row\" data-search-row tabindex=\"0\">\n                                                            <td style=\"width:2rem\"><input class=\"form-check-input\" type=\"radio\" name=\"articleId\"");
                                closure.iin.BeginWriteAttribute("value", " value=\"", 70274, "\"", 70293, 1);
                                // All radios share the name articleId and carry the required
                                // attribute, so the browser blocks submission until one article is
                                // picked.
                                closure.iin.WriteAttributeValue("", 70282, article.Id, 70282, 11, false);
                                closure.iin.EndWriteAttribute();
                                closure.iin.WriteLiteral(" required></td>\n                                                            <td><strong>");
                                // Write encodes the number, name and unit, so article text
                                // containing angle brackets shows as text, not markup.
                                closure.iin.Write(article.Number);
                                closure.iin.WriteLiteral(" ");
                                closure.iin.Write(article.Name);
                                closure.iin.WriteLiteral("</strong><br><span class=\"muted\">");
                                closure.iin.Write(article.Unit);
                                closure.iin.WriteLiteral(" · ");
                                // The shown price comes from EffectiveDocumentUnitPrice using the
                                // small-business flag and price basis from yc, and is then
                                // formatted by Money for the article's own tenant.
                                closure.iin.Write(EvtetecStore.Money(closure.data, EvtetecStore.EffectiveDocumentUnitPrice(article, closure.smallBusiness, closure.smallBusinessPriceBasis), article.TenantId));
                                closure.iin.WriteLiteral(" · ");
                                // The position type is shown after normalization, not as stored on
                                // the article.
                                closure.iin.Write(EvtetecStore.NormalizePositionType(article.PositionType));
                                closure.iin.WriteLiteral("</span></td>\n                                                        </tr>\n");
                            }
                            closure.iin.WriteLiteral("                                                    </tbody>\n                                                </table>\n                                            </div>\n                                            <input type=\"hidden\" name=\"text\"");
                            // The zero value-part count writes an empty value for text, extraInfo,
                            // unit and positionType here, so those fields are always submitted
                            // blank in article mode.
                            closure.iin.BeginWriteAttribute("value", " value=\"", 71030, "\"", 71038, 0);
                            closure.iin.EndWriteAttribute();
                            closure.iin.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"extraInfo\"");
                            closure.iin.BeginWriteAttribute("value", " value=\"", 71122, "\"", 71130, 0);
                            closure.iin.EndWriteAttribute();
                            // quantity is fixed at 1 and netPrice at 0 for this path.
                            closure.iin.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"quantity\" value=\"1\">\n                                            <input type=\"hidden\" name=\"unit\"");
                            closure.iin.BeginWriteAttribute("value", " value=\"", 71301, "\"", 71309, 0);
                            closure.iin.EndWriteAttribute();
                            closure.iin.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"netPrice\" value=\"0\">\n                                            <input type=\"hidden\" name=\"vatRate\"");
                            closure.iin.BeginWriteAttribute("value", " value=\"", 71483, "\"", 71547, 1);
                            // VAT rate falls back to the company default when tenant is null, for
                            // example no tenant loaded means data.Company.DefaultVatRate is sent.
                            closure.iin.WriteAttributeValue("", 71491, closure.tenant?.DefaultVatRate ?? closure.data.Company.DefaultVatRate, 71491, 56, false);
                            closure.iin.EndWriteAttribute();
                            closure.iin.WriteLiteral(">\n                                            <input type=\"hidden\" name=\"positionType\"");
                            closure.iin.BeginWriteAttribute("value", " value=\"", 71634, "\"", 71642, 0);
                            closure.iin.EndWriteAttribute();
                            // The cancel button has type button, so it closes the dialog without
                            // submitting; the other button submits the form.
                            closure.iin.WriteLiteral(">\n                                            <div class=\"a4w-search-actions\">\n                                                <button class=\"btn btn-outline-secondary\" type=\"button\" data-search-dialog-close>Abbrechen</button>\n                                                <button class=\"btn btn-primary\">Übernehmen</button>\n                                            </div>\n");
                        }
                        // Written in both branches, so the markup after the fragment stays
                        // indented the same way.
                        closure.iin.WriteLiteral("                                    ");
                    }
                    catch (global::System.Exception exception)
                    {
                        nlg = -2;
                        this.nlh.SetException(exception);
                        return;
                    }
                    // Completion is reported only after every write has succeeded.
                    nlg = -2;
                    this.nlh.SetResult();
                }
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
                {
                    this.nlh.SetStateMachine(stateMachine);
                }
            }
            [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Auto)]
            internal partial struct bds : global::System.Runtime.CompilerServices.IAsyncStateMachine
            {
                /// <summary>
                /// State field for bds.
                /// </summary>
                public int nlj;
                public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder nlk;
                public Pages_ProjectEdit.yc nll;
                /// <summary>
                /// List-of-strings enumerator kept as a field so the position in the list is not
                /// lost when the machine suspends.
                /// </summary>
                private global::System.Collections.Generic.List<string>.Enumerator nlm;
                /// <summary>
                /// Awaiter held across a suspension so it can be read when MoveNext resumes.
                /// </summary>
                private global::System.Runtime.CompilerServices.TaskAwaiter nln;
                /// <summary>
                /// Enumerator over decimals, likewise kept as a field so its position survives
                /// between resumptions.
                /// </summary>
                private global::System.Collections.Generic.IEnumerator<decimal> nlo;
            }
        }
    }
}
