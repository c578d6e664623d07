/*
 * Page handlers and helpers for the document list: they archive documents as HTML or PDF, send
 * them by SMTP or hand them to a local mail client, cancel them, and derive follow-up documents,
 * template copies, payment reminders and payment confirmations. The static helpers build the rules
 * and texts the page shows: return URLs, confirmation prompts, delete-block reasons and relation
 * tooltips. Each handler loads the data from the injected EvtetecStore, checks its preconditions
 * against that loaded data, and then calls one store method that makes the change. It reports the
 * outcome through TempData "DocumentMessage" or "DocumentWarning", or as JSON for AJAX calls, and
 * then redirects back to the list or into the editor.
 */
using System.IO;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
internal sealed partial class Pages_Documents : Page
{
    private static bool IsSafeLocalReturn(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.StartsWith('/') && !value.StartsWith("//") && !value.StartsWith("/\\");

    /// <summary>
    /// Builds the list URL that reopens a document: the store's type label (escaped for the query),
    /// the document id as selected, and its customer id. For a label "Rechnung" it gives
    /// "/Documents?typeView=Rechnung&amp;selected=&lt;id&gt;&amp;customerId=&lt;customerId&gt;".
    /// </summary>
    private static string DocumentsReturnUrl(ValteTix.Models.Document document)
    {
        var typeView = EvtetecStore.OutputDocumentType(document);
        return $"/Documents?typeView={Uri.EscapeDataString(typeView)}&selected={document.Id}&customerId={document.CustomerId}";
    }

    private static string SelectedReturnUrl(string? returnUrl, Guid selectedId)
    {
        // An unusable or missing return URL falls back to the plain list with the document
        // selected.
        if (!IsSafeLocalReturn(returnUrl))
        {
            return $"/Documents?selected={selectedId}";
        }

        var baseUrl = returnUrl ?? "";
        // Any URL that already carries "selected=" (case-insensitive) comes back unchanged, so its
        // existing selection wins over selectedId.
        if (baseUrl.Contains("selected=", StringComparison.OrdinalIgnoreCase))
        {
            return baseUrl;
        }

        // "/Documents" becomes "/Documents?selected=<id>", and "/Documents?typeView=Angebot"
        // becomes "/Documents?typeView=Angebot&selected=<id>".
        var separator = baseUrl.Contains('?') ? "&" : "?";
        return $"{baseUrl}{separator}selected={selectedId}";
    }

    /// <summary>
    /// Builds the prompt shown before archiving; kind is the prefix of the archive type, so "PDF"
    /// yields "PDF-Ablage". A null entry means nothing is archived yet, so the text asks for a
    /// first save rather than an overwrite.
    /// </summary>
    private static string ArchiveOverwriteMessage(DocumentArchiveEntry? entry, string kind)
    {
        if (entry is null)
        {
            return $"{kind}-Ablage in der Kundenanlage speichern? Bei Rechnungen wird der Beleg danach, sofern die Rechnungssperre aktiv ist, finalisiert und nicht mehr direkt bearbeitbar.";
        }

        // Falls back to "{kind}-Ablage" when the entry has no path.
        var fileName = string.IsNullOrWhiteSpace(entry.FilePath)
            ? $"{kind}-Ablage"
            : System.IO.Path.GetFileName(entry.FilePath);
        // The file's modification time is added only if the file still exists on disk. It uses the
        // local write time, while the entry's own CreatedAt is printed next to it.
        var changedAt = !string.IsNullOrWhiteSpace(entry.FilePath) && System.IO.File.Exists(entry.FilePath)
            ? $" Datei geändert am {System.IO.File.GetLastWriteTime(entry.FilePath):dd.MM.yyyy HH:mm}."
            : "";
        return $"{kind}-Datei {fileName} ist bereits vorhanden. Ablageeintrag vom {entry.CreatedAt:dd.MM.yyyy HH:mm}.{changedAt} Soll die Datei überschrieben und neu gespeichert werden? Bei Rechnungen wird der Beleg danach, sofern die Rechnungssperre aktiv ist, finalisiert und nicht mehr direkt bearbeitbar.";
    }

    private static string MailClientConfirmMessage(ValteTix.Models.Document document)
    {
        return $"E-Mail im lokalen Mail-Client vorbereiten? Bei Rechnungen wird {EvtetecStore.OutputDocumentType(document)} {document.Number} danach, sofern die Rechnungssperre aktiv ist, finalisiert und nicht mehr direkt bearbeitbar. Die App kann nicht prüfen, ob der Mail-Client die Nachricht anschließend tatsächlich versendet.";
    }

    /// <summary>
    /// Decides whether source may be turned into a document of targetType. A canceled source allows
    /// nothing. An invoice may come from an offer, delivery note or work assignment that has no
    /// non-canceled invoice yet. A delivery note may come only from an offer that has no
    /// non-canceled delivery note. An offer may come from any of those three types. Every other
    /// target type is refused. All comparisons ignore case.
    /// </summary>
    private static bool CanCloneAs(EvtetecData data, ValteTix.Models.Document source, string targetType)
    {
        if (EvtetecStore.IsCanceledDocument(source))
        {
            return false;
        }

        if (targetType.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
        {
            if (source.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only documents whose SourceDocumentId points at source count, and canceled invoices
            // are skipped, so a canceled invoice can be replaced by a new one.
            var hasOpenInvoice = data.Documents.Any(x =>
                 x.SourceDocumentId == source.Id
                 && x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase)
                 && !EvtetecStore.IsCanceledDocument(x));
            return !hasOpenInvoice
                   && (source.Type.Equals("Angebot", StringComparison.OrdinalIgnoreCase)
                       || source.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase)
                       || source.Type.Equals("Arbeitseinsatz", StringComparison.OrdinalIgnoreCase));
        }

        if (targetType.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase))
        {
            return source.Type.Equals("Angebot", StringComparison.OrdinalIgnoreCase)
                   && !data.Documents.Any(x =>
                       x.SourceDocumentId == source.Id
                       && x.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase)
                       && !EvtetecStore.IsCanceledDocument(x));
        }

        // Reached for every target other than invoice and delivery note; an unknown target such as
        // "Gutschrift" yields false here.
        return targetType.Equals("Angebot", StringComparison.OrdinalIgnoreCase)
               && (source.Type.Equals("Angebot", StringComparison.OrdinalIgnoreCase)
                   || source.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase)
                   || source.Type.Equals("Arbeitseinsatz", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collects every other document that names this one as source or copy template, plus the
    /// documents listed in this one's RelatedDocumentIds. They are ordered by date, then type, then
    /// number. The result is a list, so callers can use Count without running the query again.
    /// </summary>
    private static IReadOnlyList<ValteTix.Models.Document> FollowDocuments(EvtetecData data, ValteTix.Models.Document document)
    {
        return data.Documents
            .Where(x => x.Id != document.Id)
            .Where(x => x.SourceDocumentId == document.Id
                        || x.CopiedFromDocumentId == document.Id
                        || document.RelatedDocumentIds.Contains(x.Id))
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Type)
            .ThenBy(x => x.Number)
            .ToList();
    }

    /// <summary>
    /// Joins documents as "&lt;type label&gt; &lt;number&gt;" separated by ", ".
    /// </summary>
    private static string RelationListLabel(IEnumerable<ValteTix.Models.Document> documents)
    {
        return string.Join(", ", documents.Select(x => $"{EvtetecStore.OutputDocumentType(x)} {x.Number}"));
    }

    /// <summary>
    /// Builds the hover text for the relation column. The origin and the copy template come from
    /// the store; the follow-up entries come from FollowDocuments. All parts are joined with " | ",
    /// with a fixed "no linked documents" text when there are none.
    /// </summary>
    private static string RelationTooltip(EvtetecData data, ValteTix.Models.Document document)
    {
        var relations = EvtetecStore.DocumentRelations(data, document);
        var parts = new List<string>();
        if (relations.SourceDocument is not null)
        {
            parts.Add($"Ursprung: {EvtetecStore.OutputDocumentType(relations.SourceDocument)} {relations.SourceDocument.Number}");
        }

        if (relations.CopiedFromDocument is not null)
        {
            parts.Add($"Vorlage: {EvtetecStore.OutputDocumentType(relations.CopiedFromDocument)} {relations.CopiedFromDocument.Number}");
        }

        parts.AddRange(FollowDocuments(data, document)
            .Select(x => $"Folgebeleg: {EvtetecStore.OutputDocumentType(x)} {x.Number}"));

        return parts.Count == 0 ? "Keine verknüpften Belege" : string.Join(" | ", parts);
    }

    /// <summary>
    /// Returns the reason deletion is blocked, or an empty string when it is allowed. The checks
    /// run in a fixed order and the first match wins: invoices, then follow-up documents, then
    /// payments, then archive entries.
    /// </summary>
    private static string DeleteBlockMessage(EvtetecData data, ValteTix.Models.Document document)
    {
        var followDocuments = FollowDocuments(data, document);
        var isReminder = IsReminderDocument(document);
        var hasPayments = data.Payments.Any(x => x.DocumentId == document.Id);

        // Invoices are blocked unless the store treats them as a discardable template copy.
        // hasPayments is passed in, so a copy that already has payments can be judged by that.
        if (document.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsDiscardableTemplateCopy(document, hasPayments))
        {
            return "Rechnungen werden nicht gelöscht. Bitte bei Bedarf stornieren, damit der Verlauf nachvollziehbar bleibt.";
        }

        if (followDocuments.Count > 0)
        {
            return $"Löschen gesperrt: Es existieren Folgebelege ({RelationListLabel(followDocuments)}).";
        }

        if (hasPayments)
        {
            return "Löschen gesperrt: Zu diesem Beleg sind Zahlungen erfasst.";
        }

        // Archived or exported documents stay blocked, except reminders, which may still be
        // deleted after they were archived.
        if (document.ArchiveEntries.Count > 0)
        {
            if (isReminder)
            {
                return "";
            }

            return "Löschen gesperrt: Zu diesem Beleg gibt es bereits eine Ablage oder einen Export.";
        }

        return "";
    }

    /// <summary>
    /// Names the existing follow-up documents in the prompt; whether deletion is actually allowed
    /// is decided by DeleteBlockMessage.
    /// </summary>
    private static string DeleteConfirmMessage(EvtetecData data, ValteTix.Models.Document document)
    {
        var followDocuments = FollowDocuments(data, document);
        var follow = followDocuments.Count == 0
            ? ""
            : $" Folgebelege vorhanden: {RelationListLabel(followDocuments)}.";
        return $"Beleg wirklich löschen?{follow} Abgelegte, abgerechnete oder verknüpfte Belege werden nicht gelöscht.";
    }

    /// <summary>
    /// Substring match on the type, ignoring case, so a type like "1. Mahnung" also counts as a
    /// reminder.
    /// </summary>
    private static bool IsReminderDocument(ValteTix.Models.Document document)
        => document.Type.Contains("Zahlungserinnerung", StringComparison.OrdinalIgnoreCase)
           || document.Type.Contains("Mahnung", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prompt before canceling an invoice; it lists any linked follow-up documents so the user sees
    /// what stays connected.
    /// </summary>
    private static string CancelConfirmMessage(EvtetecData data, ValteTix.Models.Document document)
    {
        var followDocuments = FollowDocuments(data, document);
        var followText = followDocuments.Count == 0
            ? ""
            : $" Verknüpfte Folgebelege: {RelationListLabel(followDocuments)}.";
        return $"Rechnung wirklich stornieren? Zahlungen und Verlauf bleiben nachvollziehbar.{followText}";
    }

    /// <summary>
    /// Archives the document as HTML. It then reloads the data to find the customer for the
    /// archive-page link, so a missing or duplicate id makes Single throw into the catch below.
    /// </summary>
    public IActionResult OnPostArchive([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        try
        {
            var entry = store.ArchiveDocumentHtml(documentId);
            var doc = store.Load().Documents.Single(x => x.Id == documentId);
            var message = $"HTML-Ablage aktualisiert: {System.IO.Path.GetFileName(entry.FilePath)}";
            TempData["DocumentMessage"] = message;
            // A safe returnUrl wins. Otherwise the link goes to the customer archive with the new
            // file preselected, and a literal path is used if Url.Page yields null.
            var redirectBack = IsSafeLocalReturn(returnUrl)
                ? returnUrl
                : Url.Page("/CustomerArchive", new { id = doc.CustomerId, file = System.IO.Path.GetFileName(entry.FilePath) }) ?? $"/CustomerArchive/{doc.CustomerId}";
            // AJAX callers get JSON with the target URL and redirect on their own; TempData is
            // already set, so the next page still shows the message.
            if (IsAjaxRequest())
            {
                return new JsonResult(new
                {
                    success = true,
                    message,
                    redirect = redirectBack
                });
            }

            if (IsSafeLocalReturn(returnUrl))
            {
                return Redirect(returnUrl!);
            }

            return RedirectToPage("/CustomerArchive", new { id = doc.CustomerId, file = System.IO.Path.GetFileName(entry.FilePath) });
        }
        catch (Exception exception)
        {
            // Any failure, including one from the store call, is stored as a warning and returned
            // as HTTP 500 JSON for AJAX, or as a redirect to this page with documentId.
            TempData["DocumentWarning"] = exception.Message;
            if (IsAjaxRequest())
            {
                return new JsonResult(new
                {
                    success = false,
                    message = exception.Message
                })
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }

            return RedirectToPage(new { documentId });
        }
    }

    /// <summary>
    /// Same flow as OnPostArchive, but the store writes a PDF archive entry instead of HTML.
    /// </summary>
    public IActionResult OnPostArchivePdf([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        try
        {
            var entry = store.ArchiveDocumentPdf(documentId);
            var doc = store.Load().Documents.Single(x => x.Id == documentId);
            var message = $"PDF-Ablage aktualisiert: {System.IO.Path.GetFileName(entry.FilePath)}";
            TempData["DocumentMessage"] = message;
            var redirectBack = IsSafeLocalReturn(returnUrl)
                ? returnUrl
                : Url.Page("/CustomerArchive", new { id = doc.CustomerId, file = System.IO.Path.GetFileName(entry.FilePath) }) ?? $"/CustomerArchive/{doc.CustomerId}";
            if (IsAjaxRequest())
            {
                return new JsonResult(new
                {
                    success = true,
                    message,
                    redirect = redirectBack
                });
            }

            if (IsSafeLocalReturn(returnUrl))
            {
                return Redirect(returnUrl!);
            }

            return RedirectToPage("/CustomerArchive", new { id = doc.CustomerId, file = System.IO.Path.GetFileName(entry.FilePath) });
        }
        catch (Exception exception)
        {
            TempData["DocumentWarning"] = exception.Message;
            if (IsAjaxRequest())
            {
                return new JsonResult(new
                {
                    success = false,
                    message = exception.Message
                })
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }

            return RedirectToPage(new { documentId });
        }
    }

    /// <summary>
    /// The store prepares the handoff for the current employee and returns the URL to redirect to.
    /// There is no catch here, so a store exception propagates out of the handler.
    /// </summary>
    public IActionResult OnPostMailClient([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        var redirectUrl = store.PrepareDocumentMailClientHandoff(documentId, EvtetecStore.CurrentEmployeeId(store.Load(), Request));
        TempData["DocumentMessage"] = "Mail-Client wurde vorbereitet. Der Beleg wurde entsprechend der Rechnungssperre finalisiert.";
        return Redirect(redirectUrl);
    }

    /// <summary>
    /// Sends the document as a PDF attachment over SMTP. Every outcome, including not-found and
    /// validation errors, goes through scope.Respond, so the caller gets one kind of response for
    /// success and failure alike.
    /// </summary>
    public async Task<IActionResult> OnPostEmailDocument(
        [FromServices] EvtetecStore store,
        [FromServices] EmailService emailService,
        Guid documentId,
        string? returnUrl,
        string? recipientEmail,
        bool bccEnabled,
        string? bccAddress,
        bool requestReadReceipt,
        bool requestDeliveryReceipt)
    {
        var scope = new DocumentActionScope { page = this, returnUrl = returnUrl, documentId = documentId };
        IActionResult EmailSendResultResponse(bool success, string message) => scope.Respond(success, message);
        var data = store.Load();
        var document = data.Documents.FirstOrDefault(x => x.Id == documentId);
        var customer = document is null ? null : data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
        if (document is null || customer is null)
        {
            return EmailSendResultResponse(false, "Beleg oder Kunde wurde nicht gefunden.");
        }

        // A blank form recipient falls back to the customer's stored address; an entered one is
        // trimmed.
        var recipient = string.IsNullOrWhiteSpace(recipientEmail) ? customer.Email : recipientEmail.Trim();
        // The blind copy is used only when bccEnabled is set; a null address then becomes an empty
        // string.
        var blindCopy = bccEnabled ? bccAddress?.Trim() ?? "" : "";
        // Checked before any archive work, so a missing address never creates a PDF.
        if (string.IsNullOrWhiteSpace(recipient))
        {
            return EmailSendResultResponse(false, "Bitte eine Empfaengeradresse fuer den E-Mail-Versand eintragen.");
        }

        try
        {
            // Gets the PDF archive entry from the store, and its file is read fully into memory as
            // the attachment. A read failure lands in the catch and is reported as a canceled
            // send.
            var attachment = store.EnsureDocumentPdfArchive(documentId);
            var (subject, body) = store.BuildDocumentEmail(documentId);
            var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
            var result = await emailService.SendAsync(new EmailSendRequest(
                recipient,
                subject,
                body,
                "Belegversand " + EvtetecStore.OutputDocumentType(document),
                employeeId,
                HttpContext.Connection.RemoteIpAddress?.ToString() ?? "",
                false,
                blindCopy,
                requestReadReceipt,
                requestDeliveryReceipt,
                new List<EmailAttachment>
                {
                    new(System.IO.Path.GetFileName(attachment.FilePath), "application/pdf", System.IO.File.ReadAllBytes(attachment.FilePath))
                }));
            // The document is marked as sent only when the mail service reports success; a failed
            // send leaves it unchanged and passes on the service's message.
            if (result.Success)
            {
                store.MarkDocumentSent(documentId, employeeId, recipient, subject);
                // Line breaks in the blind-copy field are shown as ", ". "\r\n" is replaced first
                // so it becomes one separator, for example "a@x\r\nb@y" becomes "a@x, b@y".
                var blindCopyNote = string.IsNullOrWhiteSpace(blindCopy)
                    ? ""
                    : $" Blindkopie: {blindCopy.Replace("\r\n", ", ").Replace("\n", ", ").Replace("\r", ", ")}.";
                return EmailSendResultResponse(true, $"Beleg wurde per SMTP an {recipient} gesendet.{blindCopyNote} {result.Message}");
            }

            return EmailSendResultResponse(false, result.Message);
        }
        catch (Exception exception)
        {
            return EmailSendResultResponse(false, "E-Mail-Versand wurde abgebrochen: " + exception.Message);
        }
    }

    /// <summary>
    /// Cancels through the store and returns to the list with the document selected; this handler
    /// sets no message of its own.
    /// </summary>
    public IActionResult OnPostCancel([FromServices] EvtetecStore store, Guid documentId, string? note, string? returnUrl)
    {
        store.CancelDocument(documentId, note);
        return Redirect(SelectedReturnUrl(returnUrl, documentId));
    }

    /// <summary>
    /// Creates a follow-up document of targetType from the source and logs start, refusal, success
    /// and errors under the "Documents.FollowDocument" category.
    /// </summary>
    public IActionResult OnPostClone(
        [FromServices] EvtetecStore store,
        [FromServices] ILoggerFactory loggerFactory,
        Guid documentId,
        string targetType,
        string? returnUrl)
    {
        var logger = loggerFactory.CreateLogger("Documents.FollowDocument");
        var data = store.Load();
        var source = data.Documents.FirstOrDefault(x => x.Id == documentId);
        // A blank target type defaults to an invoice.
        var normalizedTargetType = string.IsNullOrWhiteSpace(targetType) ? "Rechnung" : targetType.Trim();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        // The tenant is taken from the source when it exists, otherwise from the request, so the
        // start log line has a value even for an unknown id.
        var tenantId = source?.TenantId ?? EvtetecStore.CurrentTenantId(data, Request);
        logger.LogInformation(
            "Folgebeleg-Erzeugung gestartet: SourceDocumentId={SourceDocumentId}, SourceType={SourceType}, TargetType={TargetType}, TenantId={TenantId}, EmployeeId={EmployeeId}",
            documentId,
            source?.Type ?? "<nicht gefunden>",
            normalizedTargetType,
            tenantId,
            employeeId);

        try
        {
            if (source is null)
            {
                TempData["DocumentWarning"] = "Der Ausgangsbeleg wurde nicht gefunden. Die Rechnung konnte nicht erstellt werden.";
                logger.LogWarning("Folgebeleg-Erzeugung abgebrochen: Ausgangsbeleg {SourceDocumentId} wurde nicht gefunden.", documentId);
                return Redirect(SelectedReturnUrl(returnUrl, documentId));
            }

            // The employee must have access to the source's tenant before any business rule is
            // checked.
            if (!EvtetecStore.EmployeeCanAccessTenant(data, employeeId, source.TenantId))
            {
                TempData["DocumentWarning"] = "Keine Berechtigung für die Firma dieses Ausgangsbelegs.";
                logger.LogWarning(
                    "Folgebeleg-Erzeugung verweigert: EmployeeId={EmployeeId}, TenantId={TenantId}, SourceDocumentId={SourceDocumentId}",
                    employeeId,
                    source.TenantId,
                    source.Id);
                return Redirect(SelectedReturnUrl(returnUrl, documentId));
            }

            // Repeats the CanCloneAs rules on the server, so a form posted for a disallowed
            // combination is refused here.
            if (!CanCloneAs(data, source, normalizedTargetType))
            {
                TempData["DocumentWarning"] = $"Aus {EvtetecStore.OutputDocumentType(source)} {source.Number} kann kein Beleg vom Typ {normalizedTargetType} erstellt werden.";
                logger.LogWarning(
                    "Folgebeleg-Erzeugung fachlich nicht erlaubt: SourceDocumentId={SourceDocumentId}, SourceType={SourceType}, TargetType={TargetType}",
                    source.Id,
                    source.Type,
                    normalizedTargetType);
                return Redirect(SelectedReturnUrl(returnUrl, documentId));
            }

            var document = store.CloneDocument(documentId, normalizedTargetType);
            TempData["DocumentMessage"] = $"{EvtetecStore.OutputDocumentType(document)} {document.Number} wurde aus {EvtetecStore.OutputDocumentType(source)} {source.Number} erstellt.";
            logger.LogInformation(
                "Folgebeleg-Erzeugung erfolgreich: SourceDocumentId={SourceDocumentId}, TargetDocumentId={TargetDocumentId}, TargetType={TargetType}",
                source.Id,
                document.Id,
                document.Type);
            // Returns to the list with the new document selected under its own type label.
            return Redirect(DocumentsReturnUrl(document));
        }
        catch (Exception exception)
        {
            TempData["DocumentWarning"] = "Die Rechnung konnte nicht erstellt werden. Bitte erneut versuchen oder das Fehlerprotokoll prüfen.";
            logger.LogError(
                exception,
                "Fehler bei Folgebeleg-Erzeugung: SourceDocumentId={SourceDocumentId}, TargetType={TargetType}, TenantId={TenantId}, EmployeeId={EmployeeId}",
                documentId,
                normalizedTargetType,
                tenantId,
                employeeId);
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }
    }

    /// <summary>
    /// Copies an existing document into a new one of the same type and opens it in the editor. If
    /// the feature flag is off, the source is missing or the store rejects it as a template, the
    /// handler only redirects back and sets no message.
    /// </summary>
    public IActionResult OnPostUseAsTemplate([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        var data = store.Load();
        var source = data.Documents.FirstOrDefault(x => x.Id == documentId);
        if (!data.AdvancedFeatures.DuplicateDocumentFromExistingEnabled || source is null || !EvtetecStore.CanUseAsDocumentTemplate(source))
        {
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }

        var document = store.CreateDocumentFromTemplate(documentId, source.Type, EvtetecStore.CurrentEmployeeId(data, Request));
        TempData["DocumentMessage"] = $"Neue {EvtetecStore.OutputDocumentType(document)} wurde aus {EvtetecStore.OutputDocumentType(source)} {source.Number} vorbereitet.";
        // The editor receives a list URL that selects the new document, so leaving the editor
        // lands on it.
        return RedirectToPage("/DocumentEdit", new { id = document.Id, returnUrl = DocumentsReturnUrl(document) });
    }

    /// <summary>
    /// Only a non-canceled invoice with an open amount above zero can get a reminder; anything else
    /// just redirects back.
    /// </summary>
    public IActionResult OnPostCreateReminder([FromServices] EvtetecStore store, Guid documentId, string reminderType, string? returnUrl, bool allowBeforeDue)
    {
        var data = store.Load();
        var source = data.Documents.FirstOrDefault(x => x.Id == documentId);
        if (source is null || !source.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || EvtetecStore.OpenAmount(data, source) <= 0 || EvtetecStore.IsCanceledDocument(source))
        {
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }

        try
        {
            // A blank reminderType defaults to "Zahlungserinnerung". allowBeforeDue is passed on
            // to the store.
            var document = store.CreatePaymentReminder(documentId, string.IsNullOrWhiteSpace(reminderType) ? "Zahlungserinnerung" : reminderType, allowBeforeDue);
            // Opens the new reminder in the editor, with a return URL pointing at the source
            // invoice rather than the reminder.
            return RedirectToPage("/DocumentEdit", new { id = document.Id, returnUrl = DocumentsReturnUrl(source) });
        }
        catch (InvalidOperationException exception)
        {
            TempData["DocumentWarning"] = exception.Message;
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }
    }

    /// <summary>
    /// Builds a payment confirmation for a non-canceled invoice from its latest recorded payment,
    /// then opens it in the editor.
    /// </summary>
    public IActionResult OnPostCreatePaymentConfirmation([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        var data = store.Load();
        var source = data.Documents.FirstOrDefault(x => x.Id == documentId);
        // The newest payment by date wins, and on equal dates the larger amount does: for 100 and
        // 250 on the same day, 250 is used. No payment means no confirmation.
        var payment = source is null
            ? null
            : data.Payments
                .Where(x => x.DocumentId == source.Id)
                .OrderByDescending(x => x.Date)
                .ThenByDescending(x => x.Amount)
                .FirstOrDefault();
        if (source is null || payment is null || !source.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || EvtetecStore.IsCanceledDocument(source))
        {
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }

        var document = store.CreatePaymentConfirmation(payment.Id, EvtetecStore.CurrentEmployeeId(data, Request));
        return RedirectToPage("/DocumentEdit", new { id = document.Id, returnUrl = DocumentsReturnUrl(source) });
    }
}
