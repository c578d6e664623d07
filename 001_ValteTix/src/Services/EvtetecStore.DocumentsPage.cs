/*
 * Answers the documents page's questions about a document and carries out its actions on the
 * stored data. The static helpers read an EvtetecData snapshot and derive relations, edit and
 * template rules, status labels, badge classes and help texts without saving anything. The actions
 * load the data, change it and save it. Cancelling, cloning, copying from a template and return
 * slips all build their new document through CopyDocument, and the caller then sets
 * SourceDocumentId or CopiedFromDocumentId, which DocumentRelations reads back. Mail handoff and
 * sending end in MarkIssued, and batch runs call other store actions per document and record each
 * outcome.
 */
using System.Globalization;
using System.Text.Json;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// What the documents page needs beyond the shared document rules: status labels, relations,
/// follow-up documents, cancelling, deleting, sending and batch runs.
/// </summary>
public sealed partial class EvtetecStore
{
    /// <summary>
    /// BuildDocumentEmail falls back to this subject when the stored subject template is blank.
    /// </summary>
    public static string DefaultDocumentEmailSubjectTemplate() => "{{DocumentType}} {{DocumentNumber}}";

    /// <summary>
    /// BuildDocumentEmail falls back to this body when the stored body template is blank; its line
    /// breaks survive into a mailto link because Uri.EscapeDataString encodes them.
    /// </summary>
    public static string DefaultDocumentEmailBodyTemplate()
        => "Guten Tag,\n\nanbei erhalten Sie {{DocumentType}} {{DocumentNumber}} als PDF.\n\nMit freundlichen Grüßen\n{{CompanyName}}";

    public static DocumentRelationInfo DocumentRelations(EvtetecData data, Document document)
    {
        // A document counts as a follow-up when it points back at this one through
        // SourceDocumentId or CopiedFromDocumentId, or when this document lists it in
        // RelatedDocumentIds.
        bool IsFollow(Document x) => x.SourceDocumentId == document.Id || x.CopiedFromDocumentId == document.Id || document.RelatedDocumentIds.Contains(x.Id);
        // The linked list also takes the reverse direction (documents listing this one, plus this
        // document's own source and template), so it holds ancestors and descendants, never the
        // document itself, oldest date first.
        var linked = data.Documents
            .Where(x => x.Id != document.Id)
            .Where(x => IsFollow(x) || x.RelatedDocumentIds.Contains(document.Id) || x.Id == document.SourceDocumentId || x.Id == document.CopiedFromDocumentId)
            .OrderBy(x => x.Date)
            .ToList();
        // HasInvoice and HasDeliveryNote look only at follow-ups, not ancestors, and skip
        // cancelled ones; for example, an order whose only invoice was cancelled reports
        // HasInvoice false.
        return new DocumentRelationInfo
        {
            SourceDocument = data.Documents.FirstOrDefault(x => x.Id == document.SourceDocumentId),
            CopiedFromDocument = data.Documents.FirstOrDefault(x => x.Id == document.CopiedFromDocumentId),
            LinkedDocuments = linked,
            Project = data.Projects.FirstOrDefault(x => x.Id == document.ProjectId),
            HasFollowDocuments = linked.Any(IsFollow),
            HasInvoice = linked.Any(x => IsFollow(x) && x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !IsCanceledDocument(x)),
            HasDeliveryNote = linked.Any(x => IsFollow(x) && x.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase) && !IsCanceledDocument(x))
        };
    }

    /// <summary>
    /// An invoice made from a template that was never issued: not finalized, not archived, unpaid.
    /// </summary>
    public static bool IsDiscardableTemplateCopy(Document document, bool hasPayments)
        => document.CopiedFromDocumentId.HasValue && !document.IsFinalized && document.ArchiveEntries.Count == 0 && !hasPayments;

    /// <summary>
    /// Drafts and documents not yet issued can be changed; a cancelled or finalized one cannot. While
    /// TaxCompliance.LockInvoicesAfterFinalization is on, an invoice is also locked after PDF/archive or a payment.
    /// </summary>
    public static bool CanEditDocument(EvtetecData data, Document document) => !IsCanceledDocument(document) && !document.IsFinalized
        && !(data.TaxCompliance.LockInvoicesAfterFinalization && document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase)
            && (document.ArchiveEntries.Count > 0 || data.Payments.Any(x => x.DocumentId == document.Id)));

    /// <summary>
    /// The output type, not the stored type, must be one of the five listed, and a template without
    /// positions is refused because there would be nothing to copy.
    /// </summary>
    public static bool CanUseAsDocumentTemplate(Document document)
        => !IsCanceledDocument(document) && document.Items.Count > 0
           && new[] { "Angebot", "Auftrag", "Lieferschein", "Rechnung", "Arbeitseinsatz" }.Contains(OutputDocumentType(document));

    /// <summary>
    /// Kinds are compared exactly. MaxBy yields null when no entry of that kind exists, which is
    /// what HasArchiveKind tests.
    /// </summary>
    public static DocumentArchiveEntry? LatestArchiveEntry(Document document, string kind)
        => document.ArchiveEntries.Where(x => x.Kind == kind).MaxBy(x => x.CreatedAt);

    public static bool HasArchiveKind(Document document, string kind) => LatestArchiveEntry(document, kind) is not null;

    /// <summary>
    /// A blank or whitespace-only number shows as "(ohne Nummer)"; any other number is returned
    /// untrimmed.
    /// </summary>
    public static string DisplayDocumentNumber(EvtetecData data, Document document)
        => string.IsNullOrWhiteSpace(document.Number) ? "(ohne Nummer)" : document.Number;

    /// <summary>
    /// The unit price as entered: gross where gross prices lead (in small-business mode the
    /// document's basis decides, without VAT), else net.
    /// </summary>
    public static decimal DocumentItemInputPrice(DocumentItem item, bool smallBusinessMode, string smallBusinessPriceBasis)
        => NormalizePriceBasis(smallBusinessMode ? smallBusinessPriceBasis : item.PriceBasis) == "Gross" && !smallBusinessMode
            ? RoundMoney(item.NetPrice * (1 + item.VatRate / 100m))
            : item.NetPrice;

    /// <summary>
    /// Cancellation outranks the stored status, and a blank status reads as "Entwurf"; MarkIssued
    /// relies on that to recognise drafts.
    /// </summary>
    public static string DocumentStatusLabel(Document document)
        => IsCanceledDocument(document) ? "Storniert" : string.IsNullOrWhiteSpace(document.Status) ? "Entwurf" : document.Status.Trim();

    /// <summary>
    /// Each kind appears once, in order of first appearance; entries of kinds A, B, A give "A + B
    /// abgelegt".
    /// </summary>
    public static string ArchiveStatusLabel(Document document)
        => document.ArchiveEntries.Count == 0
            ? "Nicht abgelegt"
            : string.Join(" + ", document.ArchiveEntries.Select(x => x.Kind).Distinct()) + " abgelegt";

    /// <summary>
    /// Offen, Teilbezahlt or Bezahlt for an uncancelled invoice; "-" for everything else.
    /// </summary>
    public static string PaymentStatusLabel(EvtetecData data, Document document)
    {
        if (!document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || IsCanceledDocument(document)) return "-";
        // Checked before the paid total, so an overpaid invoice (open amount below zero) also
        // reads "Bezahlt".
        if (OpenAmount(data, document) <= 0) return "Bezahlt";
        // Something is still open here, so any payment at all gives "Teilbezahlt"; for example, 40
        // paid on 100 leaves 60 open.
        return PaidTotal(data, document.Id) > 0 ? "Teilbezahlt" : "Offen";
    }

    /// <summary>
    /// Maps the labels from the three label methods to Bootstrap badge classes; any other label,
    /// such as a custom status or "PDF abgelegt", gets the info colour.
    /// </summary>
    public static string StatusBadgeClass(string label) => label switch
    {
        "Storniert" => "text-bg-danger",
        "Bezahlt" => "text-bg-success",
        "Offen" or "Teilbezahlt" => "text-bg-warning",
        "Entwurf" or "Nicht abgelegt" => "text-bg-secondary",
        _ => "text-bg-info"
    };

    /// <summary>
    /// The finalization time is added only when both the flag and the timestamp are set.
    /// </summary>
    public static string DocumentStatusHelp(Document document)
        => document.IsFinalized && document.FinalizedAt.HasValue
            ? $"{DocumentStatusLabel(document)}, finalisiert am {document.FinalizedAt.Value.ToString("dd.MM.yyyy HH:mm", De)}"
            : DocumentStatusLabel(document);

    /// <summary>
    /// Lists every archive entry oldest first, in day.month.year hour:minute form.
    /// </summary>
    public static string ArchiveStatusHelp(Document document)
        => document.ArchiveEntries.Count == 0
            ? "Noch keine PDF- oder HTML-Ablage."
            : string.Join(", ", document.ArchiveEntries.OrderBy(x => x.CreatedAt).Select(x => $"{x.Kind} vom {x.CreatedAt.ToString("dd.MM.yyyy HH:mm", De)}"));

    /// <summary>
    /// Both amounts are formatted with the document tenant's settings through Money.
    /// </summary>
    public static string PaymentStatusHelp(EvtetecData data, Document document)
        => $"Bezahlt {Money(data, PaidTotal(data, document.Id), document.TenantId)}, offen {Money(data, OpenAmount(data, document), document.TenantId)}";

    /// <summary>
    /// Subject and body of the document e-mail from the mail templates (placeholders
    /// {{DocumentType}}, {{DocumentNumber}}, {{CustomerName}}, {{CompanyName}}).
    /// </summary>
    public (string Subject, string Body) BuildDocumentEmail(Guid documentId)
    {
        // Loads its own snapshot; nothing here is saved, so building the mail has no side effects.
        var data = Load();
        // Single throws when the id is missing or appears more than once.
        var document = data.Documents.Single(x => x.Id == documentId);
        // Replacement is literal; a placeholder not in this list stays in the text, and a missing
        // customer yields an empty name.
        string Fill(string template, string fallback) => (string.IsNullOrWhiteSpace(template) ? fallback : template)
            .Replace("{{DocumentType}}", OutputDocumentType(document))
            .Replace("{{DocumentNumber}}", document.Number)
            .Replace("{{CustomerName}}", data.Customers.FirstOrDefault(x => x.Id == document.CustomerId)?.Name ?? "")
            .Replace("{{CompanyName}}", TenantName(data, document.TenantId));
        return (Fill(data.Mail.DocumentEmailSubjectTemplate, DefaultDocumentEmailSubjectTemplate()), Fill(data.Mail.DocumentEmailBodyTemplate, DefaultDocumentEmailBodyTemplate()));
    }

    /// <summary>
    /// A mailto link with the document e-mail for the local mail client; the handoff is logged and
    /// an invoice is finalized (invoice lock).
    /// </summary>
    public string PrepareDocumentMailClientHandoff(Guid documentId, Guid? employeeId)
    {
        // The mail is built from one load and the change is made on a second load, so the text
        // reflects the state before the handoff is logged.
        var (subject, body) = BuildDocumentEmail(documentId);
        var data = Load();
        var document = data.Documents.Single(x => x.Id == documentId);
        // Without a customer or address the link gets an empty recipient and the mail client asks
        // for one.
        var email = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId)?.Email ?? "";
        MarkIssued(document, employeeId, $"An Mail-Client übergeben ({email})");
        // Saved before the link is returned, so the handoff is logged and an invoice locked even
        // if the user never sends the mail.
        Save(data);
        return $"mailto:{email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    public void MarkDocumentSent(Guid documentId, Guid? employeeId, string recipient, string subject)
    {
        var data = Load();
        // The recipient and subject only go into the log text; nothing here sends mail.
        MarkIssued(data.Documents.Single(x => x.Id == documentId), employeeId, $"Per E-Mail an {recipient} gesendet: {subject}");
        Save(data);
    }

    /// <summary>
    /// Logs that the document went out; a draft becomes open and an invoice is finalized.
    /// </summary>
    private static void MarkIssued(Document document, Guid? employeeId, string action)
    {
        document.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, EmployeeId = employeeId, Action = action });
        // Compares the label, not Status, so a blank status counts as a draft, while a cancelled
        // document stays "Storniert".
        if (DocumentStatusLabel(document) == "Entwurf") document.Status = "Offen";
        // Only invoices are finalized, and an already finalized invoice keeps its first
        // FinalizedAt.
        if (!document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || document.IsFinalized) return;
        document.IsFinalized = true;
        document.FinalizedAt = DateTime.Now;
    }

    /// <summary>
    /// Cancels an invoice: it is marked "Storniert" and a cancellation invoice with the negated
    /// positions refers to it. Payments and history stay. Other documents and an invoice already
    /// cancelled stay as they are.
    /// </summary>
    public void CancelDocument(Guid documentId, string? note)
    {
        var data = Load();
        var invoice = data.Documents.Single(x => x.Id == documentId);
        // Non-invoices and already cancelled invoices return without saving, so a repeated call
        // produces only one cancellation invoice.
        if (!invoice.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || IsCanceledDocument(invoice)) return;
        var cancellation = CopyDocument(data, invoice, "Stornorechnung");
        cancellation.SourceDocumentId = invoice.Id;
        cancellation.Status = "Offen";
        // Prices stay and quantities flip sign, so 3 × 10.00 becomes −3 × 10.00 and the
        // cancellation's positions offset the invoice's.
        cancellation.Items.ForEach(x => x.Quantity = -x.Quantity);
        // CopyDocument already made the copy, so marking the original afterwards does not affect
        // the cancellation's content.
        invoice.Status = "Storniert";
        invoice.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, Action = $"Storniert durch {cancellation.Number}", Note = note ?? "" });
        data.Documents.Add(cancellation);
        Save(data);
    }

    /// <summary>A follow-up document (delivery note, invoice, offer) with the source's positions.</summary>
    public Document CloneDocument(Guid documentId, string targetType)
    {
        var data = Load();
        var source = data.Documents.Single(x => x.Id == documentId);
        var document = CopyDocument(data, source, targetType);
        // SourceDocumentId makes the new document a follow-up in DocumentRelations, which feeds
        // HasInvoice and HasDeliveryNote.
        document.SourceDocumentId = source.Id;
        // document.Type is the output type CopyDocument resolved, not necessarily targetType as
        // passed.
        source.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, Action = $"{document.Type} {document.Number} erstellt" });
        data.Documents.Add(document);
        Save(data);
        return document;
    }

    /// <summary>A new document of the given type with the template's positions, linked to it as template.</summary>
    public Document CreateDocumentFromTemplate(Guid documentId, string type, Guid? employeeId)
    {
        var data = Load();
        var source = data.Documents.Single(x => x.Id == documentId);
        var document = CopyDocument(data, source, type);
        // CopiedFromDocumentId, not SourceDocumentId, marks a template copy;
        // IsDiscardableTemplateCopy keys on it, and the source gets no log entry.
        document.CopiedFromDocumentId = source.Id;
        document.CopiedFromDocumentNumber = source.Number;
        // A null employee keeps the template's employee.
        document.EmployeeId = employeeId ?? source.EmployeeId;
        data.Documents.Add(document);
        Save(data);
        return document;
    }

    /// <summary>A return slip for an invoice with its positions.</summary>
    public Document CreateReturnForm(Guid invoiceId, Guid? employeeId)
    {
        var data = Load();
        var invoice = data.Documents.Single(x => x.Id == invoiceId);
        // The source type is not checked here; any document can be copied into a return slip.
        var document = CopyDocument(data, invoice, "Retourenschein");
        document.SourceDocumentId = invoice.Id;
        document.EmployeeId = employeeId ?? invoice.EmployeeId;
        invoice.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, EmployeeId = employeeId, Action = $"Retourenschein {document.Number} erstellt" });
        data.Documents.Add(document);
        Save(data);
        return document;
    }

    /// <summary>
    /// A confirmation of a payment on an invoice. Like a reminder it carries the amount as
    /// reference only (no VAT, no new claim).
    /// </summary>
    public Document CreatePaymentConfirmation(Guid paymentId, Guid? employeeId)
    {
        var data = Load();
        // Single throws when the payment or its invoice is missing.
        var payment = data.Payments.Single(x => x.Id == paymentId);
        var invoice = data.Documents.Single(x => x.Id == payment.DocumentId);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var document = new Document
        {
            Type = "Zahlungsbestätigung",
            Number = NextDocumentNumber(data, "Zahlungsbestätigung", today),
            Status = "Entwurf",
            TenantId = invoice.TenantId,
            CustomerId = invoice.CustomerId,
            EmployeeId = employeeId ?? invoice.EmployeeId,
            SourceDocumentId = invoice.Id,
            Date = today,
            DueDate = today,
            Items =
            {
                new DocumentItem
                {
                    // Quantity 1, the payment amount as net price and VAT 0 make the position's
                    // value exactly the amount paid.
                    Text = $"Zahlung vom {payment.Date.ToString("dd.MM.yyyy", De)} zu Rechnung {invoice.Number} vom {invoice.Date.ToString("dd.MM.yyyy", De)}",
                    Quantity = 1, Unit = "", NetPrice = payment.Amount, VatRate = 0
                }
            }
        };
        invoice.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, EmployeeId = employeeId, Action = $"Zahlungsbestätigung {document.Number} erstellt" });
        data.Documents.Add(document);
        Save(data);
        return document;
    }

    public void DeleteDocument(Guid documentId, Guid? employeeId)
    {
        var data = Load();
        var document = data.Documents.Single(x => x.Id == documentId);
        // Only the document is removed; payments and documents that refer to it are left as they
        // are here.
        data.Documents.Remove(document);
        AddAuditLogEntry(data, employeeId, "Document", document.Id, $"{OutputDocumentType(document)} {document.Number}", "Gelöscht", "", "", "", "Documents", "");
        Save(data);
    }

    /// <summary>
    /// Runs one action on each marked document and records the outcome per document as a batch
    /// run: "ArchivePdf", "Archive" (HTML) or "Reminder" (a reminder of reminderType through
    /// CreatePaymentReminder, only for invoices due).
    /// </summary>
    public BatchRun RunDocumentBatch(IEnumerable<Guid> documentIds, string action, string reminderType, string note, Guid? employeeId)
    {
        // Materialized once so the note's count and the loop see the same ids; a duplicated id is
        // processed twice.
        var ids = documentIds.ToList();
        var run = new BatchRun
        {
            Action = action switch { "ArchivePdf" => "PDF-Ablage", "Archive" => "HTML-Ablage", "Reminder" or "reminder" => "Zahlungserinnerungen", _ => action },
            Note = string.IsNullOrWhiteSpace(note) ? ids.Count.ToString(CultureInfo.InvariantCulture) + " Beleg(e)" : note,
            EmployeeId = employeeId,
            DocumentIds = ids
        };
        foreach (var id in ids)
        {
            // Reloaded for each id, so the lookup reads the stored state at that moment rather
            // than a snapshot from before the run.
            var document = Load().Documents.FirstOrDefault(x => x.Id == id);
            // For a missing document the raw id stands in as the source number.
            var item = new BatchRunItem { DocumentId = id, SourceNumber = document is null ? id.ToString() : $"{OutputDocumentType(document)} {document.Number}", Status = "OK" };
            try
            {
                // Thrown inside the try block so a missing document becomes a "Fehler" item
                // instead of ending the run.
                if (document is null) throw new InvalidOperationException("Beleg wurde nicht gefunden.");
                switch (action)
                {
                    case "ArchivePdf":
                        // Only the file name of the archived file is kept as the message.
                        item.Message = Path.GetFileName(ArchiveDocumentPdf(id).FilePath);
                        break;
                    case "Archive":
                        item.Message = Path.GetFileName(ArchiveDocumentHtml(id).FilePath);
                        break;
                    case "Reminder" or "reminder":
                        var reminder = CreatePaymentReminder(id, reminderType, false);
                        item.ResultDocumentId = reminder.Id;
                        item.Message = $"{reminder.Type} {reminder.Number} erstellt";
                        break;
                    default:
                        throw new InvalidOperationException("Unbekannte Sammelaktion.");
                }
            }
            catch (InvalidOperationException exception)
            {
                item.Status = "Fehler";
                item.Message = exception.Message;
            }
            run.Items.Add(item);
        }

        // An empty id list passes All and is recorded as "Abgeschlossen".
        run.Status = run.Items.All(x => x.Status == "OK") ? "Abgeschlossen" : "Mit Fehlern";
        // A fresh load after the loop, so the run and its audit entry are saved on top of whatever
        // the actions stored.
        var data = Load();
        AddAuditLogEntry(data, employeeId, "BatchRun", run.Id, run.Action, "Sammelverarbeitung", "", "", run.Status, "Documents", run.Note);
        data.BatchRuns.Add(run);
        Save(data);
        return run;
    }

    /// <summary>
    /// A new, unsaved document of the given type with copies of the source's positions, dated today
    /// with the source's payment terms.
    /// </summary>
    private static Document CopyDocument(EvtetecData data, Document source, string type)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The type is resolved through a throwaway document so the same mapping applies as when
        // showing output types.
        var outputType = OutputDocumentType(new Document { Type = type });
        // The copy starts as a draft without links; callers set SourceDocumentId or
        // CopiedFromDocumentId. Its due date is today plus the source's due days (14 gives two
        // weeks out), and the payment terms are copied into a new object.
        return new Document
        {
            Type = outputType,
            Number = NextDocumentNumber(data, outputType, today),
            Status = "Entwurf",
            TenantId = source.TenantId,
            CustomerId = source.CustomerId,
            EmployeeId = source.EmployeeId,
            ProjectId = source.ProjectId,
            SmallBusinessPriceBasis = source.SmallBusinessPriceBasis,
            Date = today,
            DueDate = today.AddDays(source.PaymentTerms.DueDays),
            PaymentTerms = new PaymentTerms { Text = source.PaymentTerms.Text, DueDays = source.PaymentTerms.DueDays },
            Items = source.Items.Select(x =>
            {
                // The JSON round trip gives each position a separate copy of its serialized
                // properties; the new Id keeps it from sharing identity with the source position.
                var copy = JsonSerializer.Deserialize<DocumentItem>(JsonSerializer.Serialize(x))!;
                copy.Id = Guid.NewGuid();
                return copy;
            }).ToList()
        };
    }
}
