/*
 * Builds a ZIP archive of tax-relevant records for an inclusive date range, optionally limited to
 * one tenant, and writes an audit-log entry for the export. CreateExport loads the store once and
 * selects the invoices. It derives the customer, article and payment sets from those invoices and
 * passes the same in-memory data to each static builder, which returns the bytes of one CSV file.
 * A README text, an optional JSON snapshot, the audit entry and a single save of the store
 * complete the export before the archive is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValteTix.Models;

namespace ValteTix.Services;

public sealed class GoBDExportService : TaxExportBaseService
{
    /// <summary>
    /// Store that is loaded at the start of each export and saved once at its end, so the audit
    /// entry added during the export is persisted.
    /// </summary>
    private readonly EvtetecStore _store;
    /// <summary>
    /// Built once in the constructor with indented output; only the optional JSON snapshot uses it.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    public GoBDExportService(EvtetecStore store) { _store=store; _jsonOptions=new JsonSerializerOptions { WriteIndented=true }; }
    /// <summary>
    /// The from and to dates are both inclusive. A null tenantId exports all tenants, and
    /// employeeId only identifies the actor in the audit entry.
    /// </summary>
    public TaxExportFile CreateExport(DateOnly from, DateOnly to, Guid? tenantId, bool includeJson, Guid? employeeId = null)
    {
        // Every file is built from this one loaded copy, so counts and rows across the CSV files
        // come from the same state.
        var data=_store.Load();
        // Invoices are documents whose Type equals "Rechnung" in any letter case. They are sorted
        // by date, then by number ignoring case, and this order carries into rechnungen.csv,
        // rechnungsposten.csv and stornos_korrekturen.csv.
        var invoices=data.Documents.Where(x=>x.Type.Equals("Rechnung",StringComparison.OrdinalIgnoreCase)&&x.Date>=from&&x.Date<=to&&(!tenantId.HasValue||x.TenantId==tenantId)).OrderBy(x=>x.Date).ThenBy(x=>x.Number,StringComparer.OrdinalIgnoreCase).ToList();
        // These ID sets limit payments, customers and articles to the ones the exported invoices
        // actually reference.
        var invoiceIds=invoices.Select(x=>x.Id).ToHashSet();
        var customerIds=invoices.Select(x=>x.CustomerId).ToHashSet();
        // Items without an ArticleId are free-text positions, so they contribute nothing to
        // artikel.csv.
        var articleIds=invoices.SelectMany(x=>x.Items).Where(x=>x.ArticleId.HasValue).Select(x=>x.ArticleId!.Value).ToHashSet();
        // The archive holds files in this list's order. A payment is included when it belongs to
        // an exported invoice or is dated within the range. Audit entries are filtered only by
        // date, while cash-book entries are also filtered by tenant.
        var files=new List<KeyValuePair<string,byte[]>> { new("README_GoBD_Export.txt",TextFile(BuildReadme(from,to,tenantId,data))), new("export_umfang.csv",BuildExportScopeCsv(data,from,to,tenantId,invoices)), new("plausibilitaetspruefung.csv",BuildValidationCsv(data,invoices)), new("rechnungen.csv",BuildInvoicesCsv(data,invoices)), new("rechnungsposten.csv",BuildInvoiceItemsCsv(invoices)), new("kunden.csv",BuildCustomersCsv(data.Customers.Where(x=>customerIds.Contains(x.Id)).OrderBy(x=>x.Number).ThenBy(x=>x.Name))), new("artikel.csv",BuildArticlesCsv(data.Articles.Where(x=>articleIds.Contains(x.Id)).OrderBy(x=>x.Number).ThenBy(x=>x.Name))), new("zahlungen.csv",BuildPaymentsCsv(data.Payments.Where(x=>invoiceIds.Contains(x.DocumentId)||x.Date>=from&&x.Date<=to).OrderBy(x=>x.Date),data)), new("stornos_korrekturen.csv",BuildCorrectionsCsv(invoices)), new("aenderungsprotokoll.csv",BuildAuditCsv(data.AuditLog.Where(x=>DateOnly.FromDateTime(x.CreatedAt)>=from&&DateOnly.FromDateTime(x.CreatedAt)<=to).OrderBy(x=>x.CreatedAt))), new("kassenbuch.csv",BuildCashBookCsv(data.CashBook.Where(x=>x.Date>=from&&x.Date<=to&&(!tenantId.HasValue||x.TenantId==tenantId)).OrderBy(x=>x.Date))) };
        // When requested, the snapshot repeats the selections as indented JSON. Its payments are
        // only those linked to exported invoices.
        if(includeJson) { var snapshot=new { GeneratedAt=DateTime.Now, From=DateValue(from), To=DateValue(to), TenantId=tenantId, Invoices=invoices, Payments=data.Payments.Where(x=>invoiceIds.Contains(x.DocumentId)).ToList(), AuditLog=data.AuditLog.Where(x=>DateOnly.FromDateTime(x.CreatedAt)>=from&&DateOnly.FromDateTime(x.CreatedAt)<=to).ToList(), CashBook=data.CashBook.Where(x=>x.Date>=from&&x.Date<=to&&(!tenantId.HasValue||x.TenantId==tenantId)).ToList() }; files.Add(new KeyValuePair<string,byte[]>("daten_snapshot.json",TextFile(JsonSerializer.Serialize(snapshot,_jsonOptions)))); }
        // The suffix uses the tenant's Number when the tenant exists and otherwise the GUID in "N"
        // format, passed through SafeFilePart. For example, tenant number M01 over January gives a
        // name starting "a4w-gobd-export-M01-".
        var tenantSuffix=tenantId.HasValue?"-"+SafeFilePart(data.Tenants.FirstOrDefault(x=>x.Id==tenantId.Value)?.Number??tenantId.Value.ToString("N")):""; var fileName=$"a4w-gobd-export{tenantSuffix}-{DateValue(from)}-{DateValue(to)}-{Stamp()}.zip";
        // The entry is added after all files are built, so this export's own entry never appears
        // in its own aenderungsprotokoll.csv.
        EvtetecStore.AddAuditLogEntry(data,employeeId,"TaxExport",null,"GoBD-Export","Export erstellt","Zeitraum","",$"{DateValue(from)} bis {DateValue(to)}","GoBDExportService",$"{fileName}; Rechnungen: {invoices.Count}; Mandant: {(tenantId.HasValue?tenantId.Value.ToString():"alle")}");
        // The store is saved before the archive is returned; if Save throws, no file reaches the
        // caller.
        _store.Save(data); return new TaxExportFile(ZipFiles(files),"application/zip",fileName);
    }
    private static byte[] BuildExportScopeCsv(EvtetecData data, DateOnly from, DateOnly to, Guid? tenantId, IReadOnlyCollection<Document> invoices)
    {
        var invoiceIds=invoices.Select(x=>x.Id).ToHashSet();
        // An unknown tenantId leaves tenant null, so the scope file shows "alle" even though
        // CreateExport still filters by that ID.
        var tenant=tenantId.HasValue?data.Tenants.FirstOrDefault(x=>x.Id==tenantId)  : null;
        // AuditLog compares the local calendar date of CreatedAt, so an entry at 23:59 on the last
        // day counts. It uses the same filter as aenderungsprotokoll.csv, and the counts must
        // stay in step with the filters in CreateExport.
        var rows=new List<string[]> { new[]{"Feld","Wert"}, new[]{"ErstelltAm",DateTimeValue(DateTime.Now)}, new[]{"Von",DateValue(from)}, new[]{"Bis",DateValue(to)}, new[]{"Mandant",tenant==null?"alle":(tenant.Number+" "+tenant.Name).Trim()}, new[]{"Rechnungen",invoices.Count.ToString()}, new[]{"Positionen",invoices.Sum(x=>x.Items.Count).ToString()}, new[]{"Zahlungen",data.Payments.Count(x=>invoiceIds.Contains(x.DocumentId)).ToString()}, new[]{"Kassenbuch",data.CashBook.Count(x=>x.Date>=from&&x.Date<=to&&(!tenantId.HasValue||x.TenantId==tenantId)).ToString()}, new[]{"AuditLog",data.AuditLog.Count(x=>DateOnly.FromDateTime(x.CreatedAt)>=from&&DateOnly.FromDateTime(x.CreatedAt)<=to).ToString()} };
        return Csv(rows);
    }
    /// <summary>
    /// Each failed check adds its own row, so one invoice can appear several times with different
    /// messages.
    /// </summary>
    private static byte[] BuildValidationCsv(EvtetecData data, IEnumerable<Document> invoices)
    {
        var rows=new List<string[]> { new[]{"DokumentId","Nummer","Schwere","Hinweis"} };
        // A customer counts as missing only when no record matches CustomerId. Quantity and text
        // are checked per item, while the sum check uses the gross total of all items.
        foreach(var document in invoices){ var customer=data.Customers.FirstOrDefault(x=>x.Id==document.CustomerId); AddValidation(rows,document,string.IsNullOrWhiteSpace(document.Number),"Fehler","Rechnungsnummer fehlt."); AddValidation(rows,document,customer==null,"Fehler","Kunde wurde nicht gefunden."); AddValidation(rows,document,document.Items.Count==0,"Fehler","Rechnung enthaelt keine Positionen."); AddValidation(rows,document,!document.IsFinalized,"Hinweis","Rechnung ist noch nicht finalisiert."); AddValidation(rows,document,document.Items.Any(x=>x.Quantity<=0),"Fehler","Mindestens eine Position hat keine positive Menge."); AddValidation(rows,document,document.Items.Any(x=>string.IsNullOrWhiteSpace(x.Text)),"Fehler","Mindestens eine Position hat keinen Buchungstext."); AddValidation(rows,document,document.Items.Sum(x=>x.GrossTotal)<=0,"Hinweis","Rechnungssumme ist null oder negativ."); }
        // A count of one means only the header exists, so a single OK row with empty ID and number
        // is written instead.
        if(rows.Count==1) rows.Add(new[]{"","","OK","Keine Auffaelligkeiten im Exportumfang."}); return Csv(rows);
    }
    /// <summary>
    /// Rows carry the document's ID and number so each entry can be joined back to rechnungen.csv.
    /// </summary>
    private static void AddValidation(List<string[]> rows, Document document, bool condition, string severity, string message) { if(condition) rows.Add(new[]{IdValue(document.Id),document.Number,severity,message}); }
    private static byte[] BuildInvoicesCsv(EvtetecData data, IEnumerable<Document> invoices)
    {
        var rows=new List<string[]> { new[]{"DokumentId","Typ","Nummer","KundeId","Kunde","MandantId","Mandant","Datum","Faelligkeit","Status","Finalisiert","FinalisiertAm","Altbestand","VorlageVonId","VorlageVonNummer","Netto","MwSt","Brutto","Bezahlt","Offen","ArchivAnzahl","ERechnungFormat","ERechnungStatus"} };
        // Net, VAT and gross totals are summed from the items rather than read from the document.
        // Open is gross minus all payments for the document: gross 119.00 with 100.00 paid gives
        // 19.00, and an overpayment gives a negative value.
        foreach(var document in invoices){ var customer=data.Customers.FirstOrDefault(x=>x.Id==document.CustomerId); var tenant=data.Tenants.FirstOrDefault(x=>x.Id==document.TenantId); var paid=data.Payments.Where(x=>x.DocumentId==document.Id).Sum(x=>x.Amount); rows.Add(new[]{IdValue(document.Id),document.Type,document.Number,IdValue(document.CustomerId),customer?.Name??"",IdValue(document.TenantId),tenant?.Name??"",DateValue(document.Date),DateValue(document.DueDate),document.Status,BoolValue(document.IsFinalized),DateTimeValue(document.FinalizedAt),BoolValue(document.IsLegacyRecord),IdValue(document.CopiedFromDocumentId),document.CopiedFromDocumentNumber,DecimalValue(document.Items.Sum(x=>x.NetTotal)),DecimalValue(document.Items.Sum(x=>x.VatTotal)),DecimalValue(document.Items.Sum(x=>x.GrossTotal)),DecimalValue(paid),DecimalValue(document.Items.Sum(x=>x.GrossTotal)-paid),document.ArchiveEntries.Count.ToString(),document.EInvoiceFormat,document.EInvoiceValidationStatus}); }
        return Csv(rows);
    }
    private static byte[] BuildInvoiceItemsCsv(IEnumerable<Document> invoices)
    {
        var rows=new List<string[]> { new[]{"DokumentId","Dokumentnummer","PositionId","Zeile","ArtikelId","Artikelnummer","Text","Zusatzinfo","Menge","Einheit","EinzelpreisNetto","FührendePreisbasis","FührenderEinzelpreis","MwStSatz","Netto","MwSt","Brutto","Positionstyp"} };
        // Line numbers start at 1. The leading unit price is InputUnitPrice only when the
        // normalized basis is "Gross" and that price is above zero. With net 10.00 and input 11.90
        // the result is 11.90, and with input 0 it falls back to 10.00.
        foreach(var document in invoices) for(var i=0;i<document.Items.Count;i++){ var item=document.Items[i]; var basis=EvtetecStore.NormalizePriceBasis(item.PriceBasis); rows.Add(new[]{IdValue(document.Id),document.Number,IdValue(item.Id),(i+1).ToString(),IdValue(item.ArticleId),item.ArticleNumber,item.Text,item.ExtraInfo,DecimalValue(item.Quantity),item.Unit,DecimalValue(item.NetPrice),basis,DecimalValue(basis=="Gross"&&item.InputUnitPrice>0?item.InputUnitPrice:item.NetPrice),DecimalValue(item.VatRate),DecimalValue(item.NetTotal),DecimalValue(item.VatTotal),DecimalValue(item.GrossTotal),item.PositionType}); }
        return Csv(rows);
    }
    /// <summary>
    /// The contact column prefers ContactPerson and falls back to Contact when that is blank or
    /// whitespace.
    /// </summary>
    private static byte[] BuildCustomersCsv(IEnumerable<Customer> customers) { var rows=new List<string[]> { new[]{"KundeId","Kundennummer","Name","Ansprechpartner","Strasse","PLZ","Ort","Land","UStId","LeitwegId","BuyerReference","E-Mail","Telefon","Archiviert"} }; rows.AddRange(customers.Select(customer=>new[]{IdValue(customer.Id),customer.Number.ToString(),customer.Name,string.IsNullOrWhiteSpace(customer.ContactPerson)?customer.Contact:customer.ContactPerson,customer.Street,customer.Zip,customer.City,customer.Country,customer.VatId,customer.LeitwegId,customer.BuyerReference,customer.Email,customer.Phone,BoolValue(customer.IsArchived)})); return Csv(rows); }
    /// <summary>
    /// The description column prefers InvoiceDescription and falls back to Description when it is
    /// blank.
    /// </summary>
    private static byte[] BuildArticlesCsv(IEnumerable<Article> articles) { var rows=new List<string[]> { new[]{"ArtikelId","Artikelnummer","SKU","Name","Beschreibung","Einheit","EinzelpreisNetto","EinzelpreisBrutto","Preisbasis","MwStSatz","Aktiv","Positionstyp"} }; rows.AddRange(articles.Select(article=>new[]{IdValue(article.Id),article.Number,article.Sku,article.Name,string.IsNullOrWhiteSpace(article.InvoiceDescription)?article.Description:article.InvoiceDescription,article.Unit,DecimalValue(article.NetPrice),DecimalValue(article.GrossPrice),article.PriceBasis,DecimalValue(article.VatRate),BoolValue(article.Active),article.PositionType})); return Csv(rows); }
    /// <summary>
    /// The document number is looked up across all documents, not only the exported invoices, and
    /// stays empty when none matches.
    /// </summary>
    private static byte[] BuildPaymentsCsv(IEnumerable<Payment> payments, EvtetecData data) { var rows=new List<string[]> { new[]{"ZahlungId","DokumentId","Dokumentnummer","Datum","Betrag","Waehrung","Methode","Konto","Notiz","Belegpfad"} }; foreach(var payment in payments){ var document=data.Documents.FirstOrDefault(x=>x.Id==payment.DocumentId); rows.Add(new[]{IdValue(payment.Id),IdValue(payment.DocumentId),document?.Number??"",DateValue(payment.Date),DecimalValue(payment.Amount),payment.CurrencyCode,payment.Method,payment.Account,payment.Note,payment.ReceiptPath}); } return Csv(rows); }
    /// <summary>
    /// An invoice is listed when its status is "Storniert" or any action mentions Storno or
    /// Korrektur. If its action log is empty, one synthetic action whose text is the status and
    /// whose timestamp is the default value still gives it a row.
    /// </summary>
    private static byte[] BuildCorrectionsCsv(IEnumerable<Document> invoices) { var rows=new List<string[]> { new[]{"DokumentId","Nummer","Datum","Status","Aktion","Zeitpunkt","Notiz","Belegpfad"} }; foreach(var document in invoices.Where(x=>x.Status.Equals("Storniert",StringComparison.OrdinalIgnoreCase)||x.ActionLog.Any(action=>action.Action.Contains("Storno",StringComparison.OrdinalIgnoreCase)||action.Action.Contains("Korrektur",StringComparison.OrdinalIgnoreCase)))) foreach(var action in document.ActionLog.DefaultIfEmpty(new DocumentActionLog{Action=document.Status})) rows.Add(new[]{IdValue(document.Id),document.Number,DateValue(document.Date),document.Status,action.Action,DateTimeValue(action.CreatedAt),action.Note,action.ReceiptPath}); return Csv(rows); }
    /// <summary>
    /// Rows keep the order of the sequence passed in, which CreateExport sorts by CreatedAt.
    /// </summary>
    private static byte[] BuildAuditCsv(IEnumerable<AuditLogEntry> auditLog) { var rows=new List<string[]> { new[]{"AuditId","Zeitpunkt","BenutzerId","Benutzer","Entitaet","DatensatzId","Datensatz","Aktion","Feld","AlterWert","NeuerWert","Quelle","Notiz"} }; rows.AddRange(auditLog.Select(entry=>new[]{IdValue(entry.Id),DateTimeValue(entry.CreatedAt),IdValue(entry.EmployeeId),entry.EmployeeName,entry.EntityType,IdValue(entry.EntityId),entry.EntityLabel,entry.Action,entry.FieldName,entry.OldValue,entry.NewValue,entry.Source,entry.Note})); return Csv(rows); }
    /// <summary>
    /// Income and expense stay separate columns, and no balance is computed here.
    /// </summary>
    private static byte[] BuildCashBookCsv(IEnumerable<CashBookEntry> entries) { var rows=new List<string[]> { new[]{"KassenbuchId","MandantId","Datum","Belegnummer","Beschreibung","Belegart","Einnahme","Ausgabe","MwStSatz","MwStBetrag","Status","Archiviert"} }; rows.AddRange(entries.Select(entry=>new[]{IdValue(entry.Id),IdValue(entry.TenantId),DateValue(entry.Date),entry.VoucherNumber,entry.Description,entry.VoucherType,DecimalValue(entry.Income),DecimalValue(entry.Expense),DecimalValue(entry.VatRate),DecimalValue(entry.VatAmount),entry.Status,BoolValue(entry.IsArchived)})); return Csv(rows); }
    /// <summary>
    /// The README's creation time comes from its own call to DateTime.Now, so it can differ
    /// slightly from the time in export_umfang.csv.
    /// </summary>
    private string BuildReadme(DateOnly from, DateOnly to, Guid? tenantId, EvtetecData data) { var tenant=tenantId.HasValue?data.Tenants.FirstOrDefault(x=>x.Id==tenantId.Value)  : null; var text=new System.Text.StringBuilder(); text.AppendLine("A4W GoBD-orientierter Export"); text.AppendLine($"Erstellt am: {DateTime.Now:yyyy-MM-dd HH:mm:ss}"); text.AppendLine($"Zeitraum: {DateValue(from)} bis {DateValue(to)}"); text.AppendLine($"Mandant: {(tenant==null?"alle":tenant.Number+" "+tenant.Name)}"); text.AppendLine(); text.AppendLine("Dieser Export bereitet steuerrelevante Daten strukturiert fuer Pruefung und Steuerberatung auf."); text.AppendLine("Er ist keine rechtliche Zertifizierung und ersetzt keine individuelle steuerliche Pruefung."); text.AppendLine(); text.AppendLine("Dateien:"); text.AppendLine("- rechnungen.csv: Rechnungskopf, Status, Summen, Finalisierung und E-Rechnungsstatus"); text.AppendLine("- rechnungsposten.csv: Positionen mit Artikelbezug, Mengen, Preisen und Steuersaetzen"); text.AppendLine("- kunden.csv / artikel.csv: Stammdaten zum Exportumfang"); text.AppendLine("- zahlungen.csv: Zahlungseingaenge und Buchungsnotizen"); text.AppendLine("- stornos_korrekturen.csv: Storno- und Korrekturhinweise aus Belegstatus und Aktionslog"); text.AppendLine("- aenderungsprotokoll.csv: Audit-Log steuerlich relevanter Aktionen"); text.AppendLine("- kassenbuch.csv: Kassenbuchdaten"); text.AppendLine("- daten_snapshot.json: optionaler maschinenlesbarer Snapshot des Exportumfangs"); return text.ToString(); }
}
