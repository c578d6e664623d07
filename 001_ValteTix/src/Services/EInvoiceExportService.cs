/*
 * Builds German e-invoice XML for stored invoices, either as a ZUGFeRD-style Cross Industry
 * Invoice or as an XRechnung-style UBL invoice, one at a time or as a zipped batch with a README
 * and a CSV validation summary. Each export loads the data from the store and runs the same rule
 * check. It embeds the check's result in the XML, stamps the document with format, status and
 * message, adds an audit entry, and saves once at the end. Validation never blocks an export:
 * invoices with errors are still written, only flagged and, in a batch, sorted into a separate
 * folder. Seller details come from the invoice's tenant when one is found, otherwise from the
 * global company record.
 */
using ValteTix.Models;
using System.Text;
using System.Xml.Linq;

namespace ValteTix.Services;

public sealed class EInvoiceExportService : TaxExportBaseService
{
    /// <summary>
    /// Source of documents, customers, tenants and company data; each public method loads once and,
    /// when it exports, saves that same loaded instance after changing it.
    /// </summary>
    private readonly EvtetecStore _store;

    public EInvoiceExportService(EvtetecStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Read-only check for callers: an unknown id gives an invalid result with one error and no
    /// warnings, and nothing is saved. The format only matters when it equals XRechnung ignoring
    /// case, which enables the buyer-reference warning; the empty default skips that warning.
    /// </summary>
    public EInvoiceValidationResult ValidateInvoice(Guid documentId, string format = "")
    {
        var data = _store.Load();
        var invoice = data.Documents.FirstOrDefault(x => x.Id == documentId);
        return invoice == null
            ? new EInvoiceValidationResult(false, ["Rechnung wurde nicht gefunden."], Array.Empty<string>())
            : ValidateInvoice(data, invoice, format);
    }

    /// <summary>
    /// Unlike the validation entry point, Single throws InvalidOperationException when no document,
    /// or more than one, has this id. The XML uses the validation computed before MarkExported
    /// runs, and Save comes after MarkExported so the export stamp and audit entry are persisted.
    /// </summary>
    public TaxExportFile ExportZugferdXml(Guid documentId, Guid? employeeId = null)
    {
        var data = _store.Load();
        var invoice = data.Documents.Single(x => x.Id == documentId);
        var validation = ValidateInvoice(data, invoice, "ZUGFeRD");
        var xml = BuildZugferdXml(data, invoice, validation);
        MarkExported(data, invoice, "ZUGFeRD", validation, employeeId);
        _store.Save(data);
        return new TaxExportFile(TextFile(xml.ToString(SaveOptions.DisableFormatting)), "application/xml", $"zugferd-vorbereitung-{SafeFilePart(invoice.Number)}.xml");
    }

    /// <summary>
    /// Same sequence as the ZUGFeRD export, but the XRechnung label also enables the warning about
    /// a missing Leitweg-ID and BuyerReference.
    /// </summary>
    public TaxExportFile ExportXRechnungXml(Guid documentId, Guid? employeeId = null)
    {
        var data = _store.Load();
        var invoice = data.Documents.Single(x => x.Id == documentId);
        var validation = ValidateInvoice(data, invoice, "XRechnung");
        var xml = BuildXRechnungXml(data, invoice, validation);
        MarkExported(data, invoice, "XRechnung", validation, employeeId);
        _store.Save(data);
        return new TaxExportFile(TextFile(xml.ToString(SaveOptions.DisableFormatting)), "application/xml", $"xrechnung-vorbereitung-{SafeFilePart(invoice.Number)}.xml");
    }

    public TaxExportFile CreateBatchExport(DateOnly from, DateOnly to, Guid? tenantId, string format, Guid? employeeId = null)
    {
        // Any value other than XRechnung in any casing becomes ZUGFeRD, so "xrechnung" gives
        // XRechnung while "" or "pdf" gives ZUGFeRD. The normalized label drives the choice of XML
        // builder and the lower-cased file and archive names.
        format = NormalizeFormat(format);
        var data = _store.Load();
        // Both date bounds are inclusive, and a null tenantId selects invoices of every tenant.
        // Ordering by date, then by number ignoring case, fixes the order of files in the archive
        // and rows in the CSV.
        var invoices = data.Documents
            .Where(x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            .Where(x => x.Date >= from && x.Date <= to)
            .Where(x => tenantId == null || x.TenantId == tenantId)
            .OrderBy(x => x.Date).ThenBy(x => x.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first row is the CSV header; every row added in the loop supplies the same eleven
        // columns in this order.
        var validation = new List<string[]> { new[] { "DokumentId", "Nummer", "Datum", "Kunde", "Format", "PflichtfelderVollstaendig", "Fehler", "Warnungen", "Netto", "MwSt", "Brutto" } };
        // The README is added first, so it precedes the invoice files in the archive list.
        var files = new List<KeyValuePair<string, byte[]>> { new("README_E-Rechnung_Export.txt", TextFile(BuildBatchReadme(from, to, format))) };
        foreach (var invoice in invoices)
        {
            var check = ValidateInvoice(data, invoice, format);
            var xml = format == "XRechnung" ? BuildXRechnungXml(data, invoice, check) : BuildZugferdXml(data, invoice, check);
            // Only errors make IsValid false, so an invoice with warnings alone lands in the
            // complete folder; invoices with errors are still exported, just into the other
            // folder.
            var folder = check.IsValid ? "pflichtfelder-vollstaendig" : "mit-hinweisen";
            var path = $"{folder}/{format.ToLowerInvariant()}-vorbereitung-{SafeFilePart(invoice.Number)}.xml";
            files.Add(new KeyValuePair<string, byte[]>(path, TextFile(xml.ToString(SaveOptions.DisableFormatting))));
            // The customer name falls back to empty when the customer is missing. The three
            // amounts are sums over the items, the same sums the XML totals use.
            validation.Add(new[]
            {
                IdValue(invoice.Id), invoice.Number, DateValue(invoice.Date),
                data.Customers.FirstOrDefault(x => x.Id == invoice.CustomerId)?.Name ?? "",
                format, BoolValue(check.IsValid), string.Join(" | ", check.Errors), string.Join(" | ", check.Warnings),
                DecimalValue(invoice.Items.Sum(x => x.NetTotal)), DecimalValue(invoice.Items.Sum(x => x.VatTotal)), DecimalValue(invoice.Items.Sum(x => x.GrossTotal))
            });
            // Every selected invoice is marked, valid or not. These changes stay in memory until
            // the single Save after the loop, so an exception mid-batch leaves the store without
            // any of this run's stamps.
            MarkExported(data, invoice, format, check, employeeId);
        }
        files.Add(new KeyValuePair<string, byte[]>("validierungsuebersicht.csv", Csv(validation)));
        _store.Save(data);
        return new TaxExportFile(ZipFiles(files), "application/zip", $"a4w-erechnung-{format.ToLowerInvariant()}-{DateValue(from)}-{DateValue(to)}-{Stamp()}.zip");
    }

    /// <summary>
    /// Collects blocking errors and non-blocking warnings; IsValid is true exactly when the error
    /// list is empty. Example: a finalized invoice with no items gets one error for the missing
    /// items and one warning because its gross sum of 0 is not above zero. The description and
    /// quantity checks add nothing, since Any on an empty list is false.
    /// </summary>
    private EInvoiceValidationResult ValidateInvoice(EvtetecData data, Document document, string format)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var company = ResolveCompany(data, document.TenantId);
        var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
        if (!document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase)) errors.Add("E-Rechnung ist nur fuer Rechnungen vorgesehen.");
        if (string.IsNullOrWhiteSpace(document.Number)) warnings.Add("Rechnungsnummer ist noch leer. Sie wird nach bestehender Nummernkreislogik beim Speichern/Erstellen vergeben.");
        if (document.Items.Count == 0) errors.Add("Mindestens eine Rechnungsposition ist erforderlich.");
        if (document.Items.Any(x => string.IsNullOrWhiteSpace(x.Text))) errors.Add("Alle Rechnungspositionen benoetigen eine Beschreibung.");
        if (document.Items.Any(x => x.Quantity <= 0)) errors.Add("Alle Rechnungspositionen benoetigen eine Menge groesser 0.");
        if (document.Items.Sum(x => x.GrossTotal) <= 0) warnings.Add("Rechnungssumme ist null oder negativ. Bitte fuer Gutschriften/Stornos den passenden Belegprozess pruefen.");
        if (!document.IsFinalized) warnings.Add("Rechnung ist noch nicht finalisiert. Fuer produktive E-Rechnungen sollte der finale Belegstand verwendet werden.");
        // A missing customer adds one error and skips every customer field check, so no
        // customer-specific errors or warnings follow in that case.
        if (customer == null) errors.Add("Kunde wurde nicht gefunden.");
        else
        {
            Require(errors, customer.Name, "Kundenname fehlt.");
            Require(errors, customer.Street, "Kundenstrasse fehlt.");
            Require(errors, customer.Zip, "Kunden-PLZ fehlt.");
            Require(errors, customer.City, "Kundenort fehlt.");
            if (string.IsNullOrWhiteSpace(customer.Email)) warnings.Add("Kunden-E-Mail fehlt. Der elektronische Versand kann dadurch unvollstaendig sein.");
            // Warns only when the format is XRechnung and both Leitweg-ID and BuyerReference are
            // blank; BuildXRechnungXml reads the same pair, BuyerReference first.
            if (format.Equals("XRechnung", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(customer.LeitwegId) && string.IsNullOrWhiteSpace(customer.BuyerReference))
                warnings.Add("Fuer oeffentliche Auftraggeber wird meist Leitweg-ID oder BuyerReference benoetigt.");
        }
        // Company fields are checked on the record from ResolveCompany, the same source both XML
        // builders use for the seller.
        Require(errors, company.Name, "Firmenname fehlt.");
        Require(errors, company.Street, "Firmenstrasse fehlt.");
        Require(errors, company.Zip, "Firmen-PLZ fehlt.");
        Require(errors, company.City, "Firmenort fehlt.");
        if (string.IsNullOrWhiteSpace(company.TaxNumber) && string.IsNullOrWhiteSpace(company.VatId))
            warnings.Add("Steuernummer oder USt-ID ist fuer elektronische Rechnungen empfehlenswert.");
        if (string.IsNullOrWhiteSpace(company.Iban)) warnings.Add("IBAN fehlt. Zahlungsdaten koennen im E-Rechnungsdatensatz unvollstaendig sein.");
        if (string.IsNullOrWhiteSpace(PaymentTermsText(document))) warnings.Add("Zahlungsbedingungen enthalten keinen Beschreibungstext.");
        return new EInvoiceValidationResult(errors.Count == 0, errors, warnings);
    }

    /// <summary>
    /// Adds the message when the value is null, empty or only whitespace.
    /// </summary>
    private static void Require(List<string> errors, string value, string message)
    {
        if (string.IsNullOrWhiteSpace(value)) errors.Add(message);
    }

    /// <summary>
    /// Emits a Cross Industry Invoice tree with a header and one line item per invoice item,
    /// numbered from 1. Seller and buyer parties, EUR settlement with header totals, and a trailing
    /// status element with the validation result follow. A missing customer is replaced by a new
    /// Customer, so building still succeeds after validation has reported that error.
    /// </summary>
    private static XDocument BuildZugferdXml(EvtetecData data, Document document, EInvoiceValidationResult validation)
    {
        XNamespace ns = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        var company = ResolveCompany(data, document.TenantId);
        var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId) ?? new Customer();
        // PartyElement wraps each party in a TradeParty element; only its children are taken
        // through Elements() and placed under SellerTradeParty or BuyerTradeParty. The buyer gets
        // an empty tax number, so only its VAT ID can appear. Line and header totals are sums of
        // the stored item NetTotal, VatTotal and GrossTotal values, not recomputed from price and
        // quantity.
        return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement(ns + "CrossIndustryInvoice",
            new XElement(ram + "ExchangedDocument",
                new XElement(ram + "ID", document.Number),
                new XElement(ram + "TypeCode", "380"),
                new XElement(ram + "IssueDateTime", DateValue(document.Date))),
            new XElement(ram + "SupplyChainTradeTransaction",
                document.Items.Select((item, index) => new XElement(ram + "IncludedSupplyChainTradeLineItem",
                    new XElement(ram + "AssociatedDocumentLineDocument", new XElement(ram + "LineID", index + 1)),
                    new XElement(ram + "SpecifiedTradeProduct", new XElement(ram + "SellerAssignedID", item.ArticleNumber), new XElement(ram + "Name", item.Text)),
                    new XElement(ram + "SpecifiedLineTradeAgreement", new XElement(ram + "NetPriceProductTradePrice", new XElement(ram + "ChargeAmount", DecimalValue(item.NetPrice)))),
                    new XElement(ram + "SpecifiedLineTradeDelivery", new XElement(ram + "BilledQuantity", new XAttribute("unitCode", item.Unit), DecimalValue(item.Quantity))),
                    new XElement(ram + "SpecifiedLineTradeSettlement",
                        new XElement(ram + "ApplicableTradeTax", new XElement(ram + "TypeCode", "VAT"), new XElement(ram + "RateApplicablePercent", DecimalValue(item.VatRate))),
                        new XElement(ram + "SpecifiedTradeSettlementLineMonetarySummation", new XElement(ram + "LineTotalAmount", DecimalValue(item.NetTotal)))))),
                new XElement(ram + "ApplicableHeaderTradeAgreement",
                    new XElement(ram + "SellerTradeParty", PartyElement(ram, company.Name, company.Street, company.Zip, company.City, company.Country, company.VatId, company.TaxNumber).Elements()),
                    new XElement(ram + "BuyerTradeParty", PartyElement(ram, customer.Name, customer.Street, customer.Zip, customer.City, customer.Country, customer.VatId, "").Elements())),
                new XElement(ram + "ApplicableHeaderTradeSettlement",
                    new XElement(ram + "InvoiceCurrencyCode", "EUR"),
                    new XElement(ram + "SpecifiedTradeSettlementPaymentMeans", new XElement(ram + "TypeCode", "58"), new XElement(ram + "PayeePartyCreditorFinancialAccount", new XElement(ram + "IBANID", company.Iban))),
                    new XElement(ram + "SpecifiedTradePaymentTerms", new XElement(ram + "Description", PaymentTermsText(document)), new XElement(ram + "DueDateDateTime", DateValue(document.DueDate))),
                    new XElement(ram + "SpecifiedTradeSettlementHeaderMonetarySummation", new XElement(ram + "LineTotalAmount", DecimalValue(document.Items.Sum(x => x.NetTotal))), new XElement(ram + "TaxTotalAmount", DecimalValue(document.Items.Sum(x => x.VatTotal))), new XElement(ram + "GrandTotalAmount", DecimalValue(document.Items.Sum(x => x.GrossTotal))))),
            new XElement(ram + "A4WPreparationStatus", new XElement(ram + "IsValid", BoolValue(validation.IsValid)), new XElement(ram + "Errors", string.Join(" | ", validation.Errors)), new XElement(ram + "Warnings", string.Join(" | ", validation.Warnings))))));
    }

    /// <summary>
    /// Emits a UBL Invoice with cac and cbc prefixes declared on the root. BuyerReference uses the
    /// customer's BuyerReference and falls back to LeitwegId when it is blank: a blank reference
    /// with a Leitweg-ID set writes the Leitweg-ID. The validation result travels as text in
    /// AdditionalDocumentReference. PayableAmount repeats the gross sum, and the invoice lines come
    /// after the totals.
    /// </summary>
    private static XDocument BuildXRechnungXml(EvtetecData data, Document document, EInvoiceValidationResult validation)
    {
        XNamespace ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        var company = ResolveCompany(data, document.TenantId);
        var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId) ?? new Customer();
        return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement(ubl + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", cac), new XAttribute(XNamespace.Xmlns + "cbc", cbc),
            new XElement(cbc + "CustomizationID", "urn:cen.eu:en16931:2017"),
            new XElement(cbc + "ProfileID", "XRechnung Vorbereitung"),
            new XElement(cbc + "ID", document.Number),
            new XElement(cbc + "IssueDate", DateValue(document.Date)),
            new XElement(cbc + "DueDate", DateValue(document.DueDate)),
            new XElement(cbc + "InvoiceTypeCode", "380"),
            new XElement(cbc + "DocumentCurrencyCode", "EUR"),
            new XElement(cbc + "BuyerReference", string.IsNullOrWhiteSpace(customer.BuyerReference) ? customer.LeitwegId : customer.BuyerReference),
            new XElement(cac + "AdditionalDocumentReference", new XElement(cbc + "ID", "A4W-Preparation"), new XElement(cbc + "DocumentDescription", $"PflichtfelderVollstaendig: {BoolValue(validation.IsValid)}; Fehler: {string.Join(" | ", validation.Errors)}; Warnungen: {string.Join(" | ", validation.Warnings)}")),
            PartyElement(cac, cbc, "AccountingSupplierParty", company.Name, company.Street, company.Zip, company.City, company.Country, company.VatId, company.TaxNumber),
            PartyElement(cac, cbc, "AccountingCustomerParty", customer.Name, customer.Street, customer.Zip, customer.City, customer.Country, customer.VatId, ""),
            new XElement(cac + "PaymentMeans", new XElement(cbc + "PaymentMeansCode", "58"), new XElement(cac + "PayeeFinancialAccount", new XElement(cbc + "ID", company.Iban), new XElement(cbc + "Name", company.BankName), new XElement(cac + "FinancialInstitutionBranch", new XElement(cbc + "ID", company.Bic)))),
            new XElement(cac + "PaymentTerms", new XElement(cbc + "Note", PaymentTermsText(document))),
            new XElement(cac + "TaxTotal", new XElement(cbc + "TaxAmount", new XAttribute("currencyID", "EUR"), DecimalValue(document.Items.Sum(x => x.VatTotal)))),
            new XElement(cac + "LegalMonetaryTotal", new XElement(cbc + "LineExtensionAmount", new XAttribute("currencyID", "EUR"), DecimalValue(document.Items.Sum(x => x.NetTotal))), new XElement(cbc + "TaxInclusiveAmount", new XAttribute("currencyID", "EUR"), DecimalValue(document.Items.Sum(x => x.GrossTotal))), new XElement(cbc + "PayableAmount", new XAttribute("currencyID", "EUR"), DecimalValue(document.Items.Sum(x => x.GrossTotal)))),
            document.Items.Select((item, index) => new XElement(cac + "InvoiceLine", new XElement(cbc + "ID", index + 1), new XElement(cbc + "InvoicedQuantity", new XAttribute("unitCode", item.Unit), DecimalValue(item.Quantity)), new XElement(cbc + "LineExtensionAmount", new XAttribute("currencyID", "EUR"), DecimalValue(item.NetTotal)), new XElement(cac + "Item", new XElement(cbc + "Name", item.Text), new XElement(cac + "ClassifiedTaxCategory", new XElement(cbc + "Percent", DecimalValue(item.VatRate)), new XElement(cac + "TaxScheme", new XElement(cbc + "ID", "VAT")))), new XElement(cac + "Price", new XElement(cbc + "PriceAmount", new XAttribute("currencyID", "EUR"), DecimalValue(item.NetPrice)))))));
    }

    /// <summary>
    /// Party helper for the Cross Industry Invoice. LINQ to XML ignores null content, so a blank
    /// VAT ID or tax number just omits its registration. When both are set, two
    /// SpecifiedTaxRegistration elements are written, VAT ID first.
    /// </summary>
    private static XElement PartyElement(XNamespace ram, string name, string street, string zip, string city, string country, string vatId, string taxNumber)
    {
        return new XElement(ram + "TradeParty",
            new XElement(ram + "Name", name),
            new XElement(ram + "PostalTradeAddress", new XElement(ram + "PostcodeCode", zip), new XElement(ram + "LineOne", street), new XElement(ram + "CityName", city), new XElement(ram + "CountryID", CountryCode(country))),
            string.IsNullOrWhiteSpace(vatId) ? null : new XElement(ram + "SpecifiedTaxRegistration", new XElement(ram + "ID", vatId)),
            string.IsNullOrWhiteSpace(taxNumber) ? null : new XElement(ram + "SpecifiedTaxRegistration", new XElement(ram + "ID", taxNumber)));
    }

    /// <summary>
    /// Party helper for UBL: writes at most one PartyTaxScheme, whose CompanyID prefers the VAT ID
    /// and falls back to the tax number. When both are blank the null child is ignored and the
    /// element is omitted.
    /// </summary>
    private static XElement PartyElement(XNamespace cac, XNamespace cbc, string wrapperName, string name, string street, string zip, string city, string country, string vatId, string taxNumber)
    {
        return new XElement(cac + wrapperName, new XElement(cac + "Party",
            new XElement(cac + "PartyName", new XElement(cbc + "Name", name)),
            new XElement(cac + "PostalAddress", new XElement(cbc + "StreetName", street), new XElement(cbc + "CityName", city), new XElement(cbc + "PostalZone", zip), new XElement(cac + "Country", new XElement(cbc + "IdentificationCode", CountryCode(country)))),
            string.IsNullOrWhiteSpace(vatId) && string.IsNullOrWhiteSpace(taxNumber) ? null : new XElement(cac + "PartyTaxScheme", new XElement(cbc + "CompanyID", string.IsNullOrWhiteSpace(vatId) ? taxNumber : vatId), new XElement(cac + "TaxScheme", new XElement(cbc + "ID", "VAT")))));
    }

    /// <summary>
    /// A null tenantId, or an id not found among the tenants, falls back to the global company
    /// record with the country fixed to Deutschland; a found tenant supplies its own country.
    /// Arguments follow the record's order, with TaxNumber before VatId.
    /// </summary>
    private static EInvoiceCompany ResolveCompany(EvtetecData data, Guid? tenantId)
    {
        var tenant = tenantId == null ? null : data.Tenants.FirstOrDefault(x => x.Id == tenantId);
        return tenant == null
            ? new EInvoiceCompany(data.Company.Name, data.Company.Street, data.Company.Zip, data.Company.City, "Deutschland", data.Company.TaxNumber, data.Company.VatId, data.Company.Iban, data.Company.Bic, data.Company.BankName)
            : new EInvoiceCompany(tenant.Name, tenant.Street, tenant.Zip, tenant.City, tenant.Country, tenant.TaxNumber, tenant.VatId, tenant.Iban, tenant.Bic, tenant.BankName);
    }

    /// <summary>
    /// Changes the in-memory document and appends an audit entry to data, so callers must Save
    /// afterwards. Status is Validiert only when there are no errors. The message joins errors
    /// first, then warnings, with " | ". The audit entry records an empty old value and the format
    /// as the new value, and DateTime.Now stores local time.
    /// </summary>
    private void MarkExported(EvtetecData data, Document document, string format, EInvoiceValidationResult validation, Guid? employeeId)
    {
        document.LastEInvoiceExportAt = DateTime.Now;
        document.EInvoiceFormat = format;
        document.EInvoiceValidationStatus = validation.IsValid ? "Validiert" : "Hinweise";
        document.EInvoiceValidationMessage = string.Join(" | ", validation.Errors.Concat(validation.Warnings));
        EvtetecStore.AddAuditLogEntry(data, employeeId, "Document", document.Id, $"{document.Type} {document.Number}", "E-Rechnung exportiert", "EInvoiceFormat", "", format, "EInvoiceExportService", document.EInvoiceValidationMessage);
    }

    private static string NormalizeFormat(string format) => format.Equals("XRechnung", StringComparison.OrdinalIgnoreCase) ? "XRechnung" : "ZUGFeRD";
    /// <summary>
    /// Deutschland in any casing, or a blank value, maps to DE. Any two-letter value is
    /// upper-cased, so at becomes AT, and longer names pass through unchanged, so Oesterreich stays
    /// Oesterreich.
    /// </summary>
    private static string CountryCode(string country) => string.Equals(country, "Deutschland", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(country) ? "DE" : country.Length == 2 ? country.ToUpperInvariant() : country;
    /// <summary>
    /// Uses the stored terms text when it has content. Otherwise it writes a generated sentence
    /// with the due days clamped at zero: DueDays -5 yields 0 Tagen and 14 yields 14 Tagen.
    /// </summary>
    private static string PaymentTermsText(Document document) => !string.IsNullOrWhiteSpace(document.PaymentTerms.Text) ? document.PaymentTerms.Text : $"Zahlbar innerhalb von {Math.Max(0, document.PaymentTerms.DueDays)} Tagen ab Rechnungsdatum ohne Abzug.";

    /// <summary>
    /// Plain-text note placed first in every batch archive, stating the format, the date range and
    /// that full schematron validation is not part of the export.
    /// </summary>
    private static string BuildBatchReadme(DateOnly from, DateOnly to, string format)
    {
        var sb = new StringBuilder();
        sb.AppendLine("A4W E-Rechnungs-Export");
        sb.AppendLine($"Format: {format}");
        sb.AppendLine($"Zeitraum: {DateValue(from)} bis {DateValue(to)}");
        sb.AppendLine("Die erzeugten XML-Dateien bilden eine vorbereitete elektronische Rechnungsstruktur ab.");
        sb.AppendLine("Eine vollstaendige EN-16931-/XRechnung-/ZUGFeRD-Schematron-Validierung ist technisch vorbereitet, aber nicht Bestandteil dieses Exports.");
        return sb.ToString();
    }

    /// <summary>
    /// Seller data shared by validation and both XML builders, whether it comes from a tenant or
    /// from the global company record.
    /// </summary>
    private sealed record EInvoiceCompany(string Name, string Street, string Zip, string City, string Country, string TaxNumber, string VatId, string Iban, string Bic, string BankName);
}
