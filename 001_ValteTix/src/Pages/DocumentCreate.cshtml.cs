/*
 * Builds the /DocumentCreate URLs that carry the document form's state, writes fixed German label
 * text through fxi, and emits an inline script that recalculates position and document totals in
 * the browser. BackUrl, CustomerPageUrl and ArticlePageUrl all read the same state fields, so each
 * link reloads the page with the same document type, customer, project, article selection, search
 * filters and free count. The script reads grossPriceInput, smallBusinessMode and addPositionMode
 * at render time. It then works only on the rendered data-* markup.
 */
using ValteTix.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

internal sealed partial class Pages_DocumentCreate : Page
{
    private sealed partial class rh
    {
        /// <summary>
        /// With no tenantId every article matches. Otherwise only articles whose TenantId equals it
        /// match, and a null TenantId then compares unequal.
        /// </summary>
        internal bool IsDocumentArticle(Article x) => !tenantId.HasValue || x.TenantId == tenantId;

        /// <summary>
        /// Each optional argument overrides one piece of the current state. Arguments left null
        /// keep the page's own values, so a link changes only what it names.
        /// </summary>
        internal string BackUrl(Guid? customerId = null, Guid? addArticleId = null, int? setFreeCount = null, bool clearCustomer = false, string? setAddPosition = null)
        {
            // The new id is appended at the end without a duplicate check. For example, [a,b] plus
            // c gives a,b,c, and [a,b] plus a gives a,b,a. Both branches build a new list, so
            // selectedArticleIds is not changed.
            var ids = addArticleId.HasValue ? selectedArticleIds.Concat([addArticleId.Value]).ToList() : selectedArticleIds.ToList();
            // setAddPosition wins when given. If it is null and an article is being added, the
            // mode becomes empty, which closes the add flow. Otherwise the current addPositionMode
            // is kept. An empty or whitespace result leaves the addPosition parameter out
            // entirely.
            var position = string.IsNullOrWhiteSpace(setAddPosition ?? (addArticleId.HasValue ? "" : addPositionMode)) ? "" : "&addPosition=" + Uri.EscapeDataString(setAddPosition ?? (addArticleId.HasValue ? "" : addPositionMode));
            // A null Guid? interpolates as an empty string, so clearCustomer sends customerId with
            // no value. The Guid values are not escaped because their text form holds only hex
            // digits and hyphens. The text fields are escaped.
            return $"/DocumentCreate?type={Uri.EscapeDataString(type)}&customerId={(clearCustomer ? (Guid?)null : customerId ?? selectedCustomerId)}&projectId={selectedProjectId}&articleIds={Uri.EscapeDataString(string.Join(",", ids))}&customerSearch={Uri.EscapeDataString(customerSearch)}&articleSearch={Uri.EscapeDataString(articleSearch)}&articleCategory={Uri.EscapeDataString(articleCategory)}&articleSupplier={Uri.EscapeDataString(articleSupplier)}&freeCount={setFreeCount ?? freeCount}{position}";
        }

        /// <summary>
        /// Keeps the whole form state and uses articleList as given instead of rebuilding the id
        /// list. It adds searchDialog=customer and the page number, and it omits addPosition.
        /// </summary>
        internal string CustomerPageUrl(int page) => $"/DocumentCreate?type={Uri.EscapeDataString(type)}&customerId={selectedCustomerId}&projectId={selectedProjectId}&articleIds={Uri.EscapeDataString(articleList)}&customerSearch={Uri.EscapeDataString(customerSearch)}&articleSearch={Uri.EscapeDataString(articleSearch)}&articleCategory={Uri.EscapeDataString(articleCategory)}&articleSupplier={Uri.EscapeDataString(articleSupplier)}&freeCount={freeCount}&searchDialog=customer&customerPage={page}";

        /// <summary>
        /// Forces addPosition=article, which makes the emitted script reopen the article search
        /// dialog after paging.
        /// </summary>
        internal string ArticlePageUrl(int page) => $"/DocumentCreate?type={Uri.EscapeDataString(type)}&customerId={selectedCustomerId}&projectId={selectedProjectId}&articleIds={Uri.EscapeDataString(articleList)}&customerSearch={Uri.EscapeDataString(customerSearch)}&articleSearch={Uri.EscapeDataString(articleSearch)}&articleCategory={Uri.EscapeDataString(articleCategory)}&articleSupplier={Uri.EscapeDataString(articleSupplier)}&freeCount={freeCount}&addPosition=article&searchDialog=article&articlePage={page}";

        /// <summary>
        /// These label methods only write literal text and contain no await, so each returned Task
        /// is already complete.
        /// </summary>
        internal async Task BackToOverviewLink() => fxi.WriteLiteral("Zurück zur Belegübersicht");

        internal async Task InvoiceLabel() => fxi.WriteLiteral("Rechnung");

        internal async Task OfferLabel() => fxi.WriteLiteral("Angebot");

        internal async Task DeliveryNoteLabel() => fxi.WriteLiteral("Lieferschein");

        internal async Task DetailsLabel() => fxi.WriteLiteral("Details");

        internal async Task ServiceOption() => fxi.WriteLiteral("Leistung");

        internal async Task LaborOption() => fxi.WriteLiteral("Arbeitszeit");

        internal async Task MaterialOption() => fxi.WriteLiteral("Material");

        internal async Task TravelOption() => fxi.WriteLiteral("Anfahrt");

        internal async Task IncludeSubArticlesOption() => fxi.WriteLiteral("Unterartikel automatisch übernehmen");

        internal async Task MainArticleOnlyOption() => fxi.WriteLiteral("Nur Hauptartikel übernehmen");

        internal async Task NoDiscountOption() => fxi.WriteLiteral("Kein Rabatt");

        internal async Task PercentDiscountOption() => fxi.WriteLiteral("Prozent");

        internal async Task FixedDiscountOption() => fxi.WriteLiteral("Festbetrag netto");

        /// <summary>
        /// The Template variants write the same text as the matching non-template options above.
        /// </summary>
        internal async Task TemplateServiceOption() => fxi.WriteLiteral("Leistung");

        internal async Task TemplateLaborOption() => fxi.WriteLiteral("Arbeitszeit");

        internal async Task TemplateMaterialOption() => fxi.WriteLiteral("Material");

        internal async Task TemplateTravelOption() => fxi.WriteLiteral("Anfahrt");

        internal async Task TemplateNoDiscountOption() => fxi.WriteLiteral("Kein Rabatt");

        internal async Task TemplatePercentDiscountOption() => fxi.WriteLiteral("Prozent");

        internal async Task TemplateFixedDiscountOption() => fxi.WriteLiteral("Festbetrag netto");

        /// <summary>
        /// The script runs immediately on load inside an IIFE and wires every control found in the
        /// rendered position panels.
        /// </summary>
        internal async Task PositionCalculatorScript()
        {
            fxi.WriteLiteral("\n<script>\n(() => {\n    const formatter = new Intl.NumberFormat('de-DE', { style: 'currency', currency: 'EUR' });\n    const grossPriceInput = ");
            // bool.ToString gives "True" or "False". Lowercasing it produces a valid JavaScript
            // boolean literal. The same applies to smallBusinessMode below.
            fxi.Write(grossPriceInput.ToString().ToLowerInvariant());
            fxi.WriteLiteral(";\n    const smallBusinessMode = ");
            fxi.Write(smallBusinessMode.ToString().ToLowerInvariant());
            // Each position removes VAT from the entered price only when gross input is on and
            // small-business mode is off. For example, qty 2, price 119, VAT 19 and a 10 percent
            // discount give a net price of 100 and a base of 200. The discount is 20, so net is
            // 180, VAT is 34.20 and gross is 214.20. A fixed discount is subtracted once per
            // position, not per unit. Empty or unparsable inputs count as 0. Clearing the discount
            // type resets the discount to 0 and makes it read-only. The unit is replaced only
            // while it still holds one of the listed default values, so a custom unit stays
            // untouched.
            fxi.WriteLiteral(";\n    const parseNumber = value => {\n        const normalized = String(value || '').replace(',', '.');\n        const parsed = Number.parseFloat(normalized);\n        return Number.isFinite(parsed) ? parsed : 0;\n    };\n    const money = value => formatter.format(value);\n\n    function calculatePosition(panel) {\n        const qty = Math.max(0, parseNumber(panel.querySelector('[data-qty]')?.value));\n        const inputPrice = parseNumber(panel.querySelector('[data-net]')?.value);\n        const vatRate = Math.max(0, parseNumber(panel.querySelector('[data-vat]')?.value));\n        const discountValue = Math.max(0, parseNumber(panel.querySelector('[data-discount]')?.value));\n        const discountType = panel.querySelector('[data-discount-type]')?.value || '';\n        const factor = 1 + vatRate / 100;\n        const netPrice = grossPriceInput && !smallBusinessMode && factor > 0 ? inputPrice / factor : inputPrice;\n        const baseNet = qty * netPrice;\n        const discountNet = discountType === 'percent' ? baseNet * discountValue / 100 : discountType === 'fixed' ? discountValue : 0;\n        const net = baseNet - discountNet;\n        const vat = net * vatRate / 100;\n        const gross = net + vat;\n\n        panel.querySelector('[data-line-net]').textContent = money(baseNet);\n        panel.querySelector('[data-line-discount]').textContent = money(discountNet);\n        panel.querySelector('[data-line-gross]').textContent = money(gross);\n        return { net, vat, gross };\n    }\n\n    function refreshTotals() {\n        const total = [...document.querySelectorAll('[data-position]')]\n            .map(calculatePosition)\n            .reduce((sum, item) => ({ net: sum.net + item.net, vat: sum.vat + item.vat, gross: sum.gross + item.gross }), { net: 0, vat: 0, gross: 0 });\n        document.querySelector('[data-doc-net]').textContent = money(total.net);\n        document.querySelector('[data-doc-vat]').textContent = money(total.vat);\n        document.querySelector('[data-doc-gross]').textContent = money(total.gross);\n    }\n\n    document.querySelectorAll('[data-position] input, [data-position] select').forEach(element => {\n        element.addEventListener('input', refreshTotals);\n        element.addEventListener('change', refreshTotals);\n    });\n    document.querySelectorAll('[data-discount-type]').forEach(select => {\n        const discountInput = select.closest('[data-position]')?.querySelector('[data-discount]');\n        const sync = () => {\n            if (!discountInput) return;\n            discountInput.readOnly = !select.value;\n            if (!select.value) discountInput.value = '0';\n            refreshTotals();\n        };\n        select.addEventListener('change', sync);\n        sync();\n    });\n    function syncUnitForPosition(select) {\n        const panel = select.closest('[data-position]');\n        const unit = panel?.querySelector('[data-unit]');\n        if (!unit) return;\n        const current = (unit.value || '').trim();\n        const weakDefaults = ['', 'Stk.', 'Stück', 'Std.', 'Pausch.', 'Pauschal', 'km'];\n        if (!weakDefaults.includes(current)) return;\n        if (select.value === 'Arbeitszeit') unit.value = 'Std.';\n        if (select.value === 'Material') unit.value = 'Stk.';\n        if (select.value === 'Anfahrt') unit.value = 'Pausch.';\n        if (select.value === 'Leistung' && !current) unit.value = 'Pausch.';\n    }\n    document.querySelectorAll('[data-position-type]').forEach(select => {\n        select.addEventListener('change', () => syncUnitForPosition(select));\n        syncUnitForPosition(select);\n    });\n    document.querySelectorAll('[data-toggle-target]').forEach(toggle => {\n        const target = document.querySelector(toggle.dataset.toggleTarget);\n        const sync = () => {\n            if (!target) return;\n            target.disabled = !toggle.checked;\n            if (!toggle.checked) target.value = '0';\n        };\n        toggle.addEventListener('change', sync);\n        sync();\n    });\n    document.querySelectorAll('[data-remove-position]').forEach(button => {\n        button.addEventListener('click', () => {\n            button.closest('[data-position]')?.remove();\n            refreshTotals();\n        });\n    });\n    if ('");
            // addPositionMode is written into a quoted JavaScript string and compared with
            // 'article' in the browser.
            fxi.Write(addPositionMode);
            // The 250 ms delay gives the dialog time to become active before the search input is
            // focused. The final refreshTotals call fills the totals once on load.
            fxi.WriteLiteral("' === 'article') {\n        const dialog = document.getElementById('documentCreateArticleSearchDialog');\n        const input = document.getElementById('documentArticleSearch');\n        dialog?.classList.add('is-active');\n        dialog?.setAttribute('aria-hidden', 'false');\n        setTimeout(() => input?.focus(), 250);\n    }\n    refreshTotals();\n})();\n</script>\n");
        }
    }
}
