/*
 * Lists documents for the signed-in user with search, status and archive filtering, and computes
 * each document's outstanding amount from recorded payments. OnGetAsync first loads the archive
 * file map, which decides whether a document is open or archived. It then builds the payment
 * history and remaining amounts, applies the status filter, then applies either the customer
 * portal filter or the search, and finally fills the lookup dictionaries. The view helpers read
 * those lists and dictionaries, so they only give meaningful results after OnGetAsync has run.
 * Search matching uses weighted scores summed over many document fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;

namespace ValteTix.Pages;

[Authorize]
public partial class DocumentsModel(AppDbContext db) : PageModel
{
    public List<Document> Documents { get; set; } = [];
    public List<Document> AllDocuments { get; set; } = [];
    public List<Document> OpenDocuments { get; set; } = [];
    public List<Document> ArchivedDocuments { get; set; } = [];
    public List<Document> VisibleDocuments { get; set; } = [];
    public List<Customer> Customers { get; set; } = [];
    /// <summary>
    /// Keyed by document number, ignoring case. A document counts as archived exactly when its
    /// number is a key here, and every open-versus-archived split on this page tests that.
    /// </summary>
    public Dictionary<string, string> ArchivedFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, string> EmployeeNames { get; set; } = [];
    /// <summary>
    /// Maps a customer number to the id of the user linked to that customer.
    /// </summary>
    public Dictionary<int, int> CustomerPortalUsers { get; set; } = [];
    public Dictionary<int, BankTransaction> PaymentBankTransactions { get; set; } = [];
    public List<Payment> DocumentPaymentHistory { get; set; } = [];
    /// <summary>
    /// Holds one payment per trimmed document number, ignoring case; because the history is sorted
    /// newest id first, this is the payment with the highest Id.
    /// </summary>
    public Dictionary<string, Payment> DocumentPaymentHistoryByNumber { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remaining amount per document number, computed before the status filter runs so it covers
    /// every loaded document.
    /// </summary>
    public Dictionary<string, decimal> PaymentedRemainingAmounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DocumentActionLog> DocumentActionLogs { get; set; } = [];
    /// <summary>
    /// The first ten entries of DocumentActionLogs, in the order they were read.
    /// </summary>
    public List<DocumentActionLog> ActionLogs { get; set; } = [];
    public List<string> DocumentTypes { get; set; } = ["Angebot", "Auftrag", "Lieferschein", "Aufmaß", "Rechnung"];
    public List<string> PaymentTypes { get; set; } = [];
    /// <summary>
    /// Either "document" or "customer"; "customer" switches matching to IsDocumentForCustomer and
    /// also fills Customers with search hits.
    /// </summary>
    public string SearchScope { get; set; } = "document";
    public string SearchQuery { get; set; } = "";
    public string StatusQuery { get; set; } = "";
    /// <summary>
    /// Set when a customer portal filter is active; it then overrides whatever search the request
    /// carried.
    /// </summary>
    public DocumentCustomerFilter? CustomerFilter { get; private set; }
    public bool HideArchived { get; set; }
    /// <summary>
    /// A null number is looked up as "", so it is archived only if the map holds an empty key.
    /// </summary>
    public bool IsArchivedDocument(Document document) => ArchivedFiles.ContainsKey(document.Number ?? "");

    /// <summary>
    /// The order of steps matters: remaining amounts need the payment history, the status filter
    /// must run before search, and bank transactions are looked up from the payment history.
    /// </summary>
    public async Task OnGetAsync(string? search, string? searchScope, string? statusQuery, bool hideArchived = false)
    {
        SetLayout();
        SearchQuery = (search ?? "").Trim();
        SearchScope = AppDbContext.NormalizeDocumentSearchScope(searchScope);
        StatusQuery = NormalizeDocumentStatus(statusQuery);
        HideArchived = hideArchived;

        // AsEnumerable runs both filters in memory, so every document row is loaded and checked
        // against the dictionary.
        ArchivedFiles = db.ListarchiveFiles();
        ArchivedDocuments = db.Documents.AsEnumerable()
            .Where(d => ArchivedFiles.ContainsKey(d.Number))
            .OrderByDescending(d => d.Date)
            .ToList();

        OpenDocuments = db.Documents.AsEnumerable()
            .Where(d => !ArchivedFiles.ContainsKey(d.Number))
            .OrderByDescending(d => d.Date)
            .ToList();

        // Open documents come first and archived ones after, each group sorted newest date first.
        AllDocuments = [.. OpenDocuments, .. ArchivedDocuments];
        LoadDocumentPaymentHistory();
        // Runs before ApplyStatusFilter, so amounts exist even for documents that the status
        // filter later removes.
        PaymentedRemainingAmounts = CalculatePaymentedRemainingAmounts(AllDocuments);
        // Narrows all three lists, so the search, the customer filter and archive visibility only
        // see documents with a matching status.
        ApplyStatusFilter();

        CustomerFilter = db.ReadCustomerPortalDocumentFilter();

        // The portal filter rewrites scope and query so the page shows the customer number as the
        // active customer search.
        if (CustomerFilter != null)
        {
            SearchScope = "customer";
            SearchQuery = CustomerFilter.CustomerNumber;
            Documents = AllDocuments.Where(d => db.IsDocumentVisibleForCustomerNumber(d, CustomerFilter.CustomerNumber)).ToList();
            Customers = [];
        }
        else
        {
            // An empty query keeps AllDocuments itself rather than a filtered copy.
            Documents = SearchQuery != ""
                ? AllDocuments.Where(d => SearchScope == "customer" ? IsDocumentForCustomer(d, SearchQuery) : IsDocumentMatch(d, SearchQuery)).ToList()
                : AllDocuments;
            Customers = SearchScope == "customer"
                ? db.SearchCustomersForDocuments(SearchQuery)
                : [];
        }

        // VisibleDocuments is built from the status-filtered lists and does not depend on the
        // search result in Documents.
        ApplyArchiveVisibility();
        PaymentTypes = AppDbContext.PaymentTypes;
        LoadEmployeeNames();
        LoadCustomerPortalUsers();
        // Must follow LoadDocumentPaymentHistory, because it collects its ids from
        // DocumentPaymentHistory.
        LoadPaymentBankTransactions();
        DocumentActionLogs = db.ReadDocumentActionLog();
        ActionLogs = DocumentActionLogs.Take(10).ToList();
    }

    /// <summary>
    /// StatusQuery arrives already normalized. Unknown values match everything, and "Überfällig" is
    /// decided by expiration date rather than by stored status. Example: a stored status of
    /// "closed" normalizes to "Bezahlt", so it is kept by the "Bezahlt" filter.
    /// </summary>
    private void ApplyStatusFilter()
    {
        if (StatusQuery == "")
            return;

        static bool IsStatus(Document d, string status) =>
            string.Equals(NormalizeDocumentStatus(d.Status), status, StringComparison.OrdinalIgnoreCase);

        bool MatchesStatus(Document d) => StatusQuery switch
        {
            "Offen" => IsStatus(d, "Offen"),
            "Storniert" => IsStatus(d, "Storniert"),
            "Teilbezahlt" => IsStatus(d, "Teilbezahlt"),
            "Bezahlt" => IsStatus(d, "Bezahlt"),
            "Überfällig" => IsOverdueDocument(d),
            _ => true,
        };

        AllDocuments = AllDocuments.Where(MatchesStatus).ToList();
        OpenDocuments = OpenDocuments.Where(MatchesStatus).ToList();
        ArchivedDocuments = ArchivedDocuments.Where(MatchesStatus).ToList();
    }

    private void ApplyArchiveVisibility()
    {
        // Copies the list, so later changes to VisibleDocuments leave OpenDocuments and
        // AllDocuments untouched.
        VisibleDocuments = HideArchived ? [.. OpenDocuments] : [.. AllDocuments];
    }

    /// <summary>
    /// A document is batchable only while it is open, meaning its status is none of Storniert,
    /// Bezahlt, Teilbezahlt or Geschlossen.
    /// </summary>
    public bool CanBatchDocument(Document document) => IsOpenDocument(document);

    public int BatchDisplayCount => VisibleDocuments.Count(CanBatchDocument);

    public bool CanMarkCustomerAsPaid(Document document) => IsOpenDocument(document);

    /// <summary>
    /// Cancelling and deleting also require HasPaymentHistory to be false for the document.
    /// </summary>
    public bool CanCancelDocument(Document document) => IsOpenDocument(document) && !HasPaymentHistory(document);

    public bool CanDeleteDocument(Document document) => IsOpenDocument(document) && !HasPaymentHistory(document);

    /// <summary>
    /// When the number has no precomputed entry, the amount is computed with no payments and no
    /// method map, so only the status fallbacks or the gross amount apply.
    /// </summary>
    public decimal GetPaymentedRemainingAmount(Document document)
    {
        return PaymentedRemainingAmounts.TryGetValue(document.Number, out var remainingAmount)
            ? remainingAmount
            : CalculateDocumentRemainingAmount(document, [], new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A tolerance of 0.004 treats sub-half-cent remainders as zero. Example: Brutto 100 and
    /// remaining 40 give paid 60, so "Teilbezahlt". Remaining 100 gives paid 0, so "Offen".
    /// Remaining -5 from an overpayment gives "Bezahlt".
    /// </summary>
    public string GetPaymentedRemainingStatus(Document document)
    {
        if (string.Equals(document.Status, "Storniert", StringComparison.OrdinalIgnoreCase))
            return "Storniert";

        var remainingAmount = GetPaymentedRemainingAmount(document);
        if (remainingAmount <= 0.004m)
            return "Bezahlt";

        var paidAmount = (document.Brutto ?? 0m) - remainingAmount;
        return paidAmount > 0.004m ? "Teilbezahlt" : "Offen";
    }

    /// <summary>
    /// A null status passes every comparison, so a document without a status counts as open.
    /// </summary>
    private static bool IsOpenDocument(Document document) => !string.Equals(document.Status, "Storniert", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(document.Status, "Bezahlt", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(document.Status, "Teilbezahlt", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(document.Status, "Geschlossen", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the two print variants are renamed; every other handler name passes through unchanged,
    /// which covers all callers in this class.
    /// </summary>
    private static string GetPageHandlerName(string handler) => handler switch
    {
        "PrintEmail" => "Print",
        "PrintDownload" => "Print",
        _ => handler,
    };

    public string GetPreviewUrl(Document document)
    {
        // Archived documents are served by the ArchivedPreview handler and all others by
        // DocumentPreview.
        var handler = GetPageHandlerName(IsArchivedDocument(document) ? "ArchivedPreview" : "DocumentPreview");
        return Url.Page("/Documents", handler, new { number = document.Number })!;
    }

    public string GetPrintDialogUrl(Document document)
    {
        var handler = GetPageHandlerName(IsArchivedDocument(document) ? "ArchivedPrint" : "DocumentPrint");
        return Url.Page("/Documents", handler, new { number = document.Number })!;
    }

    public string GetPrintDirectUrl(Document document)
    {
        var handler = GetPageHandlerName(IsArchivedDocument(document) ? "ArchivedPrint" : "DocumentPrint");
        // Same target as the print dialog URL, plus autoPrint=1 in the route values.
        return Url.Page("/Documents", handler, new { number = document.Number, autoPrint = 1 })!;
    }

    public string GetDownloadDirectUrl(Document document)
    {
        var handler = GetPageHandlerName(IsArchivedDocument(document) ? "ArchivedPrint" : "DocumentPrint");
        // Same target as the print dialog URL, plus autoDownload=1 in the route values.
        return Url.Page("/Documents", handler, new { number = document.Number, autoDownload = 1 })!;
    }

    /// <summary>
    /// Always uses ArchivedPreview, whether or not the document is archived.
    /// </summary>
    public string GetArchivedPdfUrl(Document document) => Url.Page("/Documents", "ArchivedPreview", new { number = document.Number })!;

    public string GetEmployeeName(Document document)
    {
        // Shows "-" when no employee is set or when the id has no loaded name.
        return document.Employee.HasValue && EmployeeNames.TryGetValue(document.Employee.Value, out var employeeName)
            ? employeeName
            : "-";
    }

    public int? GetCustomerPortalUserId(Document document)
    {
        return CustomerPortalUsers.TryGetValue(document.Customer, out var userId)
            ? userId
            : null;
    }

    public bool IsUsableCustomerEmail(string? email) => !string.IsNullOrWhiteSpace(email)
        && !email.Contains("@mustermail", StringComparison.OrdinalIgnoreCase);

    public string GetPaymentAmount(string? type, decimal amount) => db.FormatPaymentAmount(type, amount);

    public string GetPaymentAmount(Payment payment) => db.FormatPaymentAmount(payment.Type, payment.Amount);

    public string GetPaymentedRemainingLabel(Document document) => $"{GetPaymentedRemainingStatus(document)}: {FormatCurrency(GetPaymentedRemainingAmount(document))}";

    /// <summary>
    /// Returns the first entry in the order DocumentActionLogs was read whose action is not
    /// "Öffnet"; the sibling methods below pick by the "Öffnet" action or by a given action
    /// instead.
    /// </summary>
    public DocumentActionLog? FindLatestLog(Document? document) => document == null ? null : DocumentActionLogs.FirstOrDefault(l => l.DocumentNumber == document.Number && !string.Equals(l.Action, "Öffnet", StringComparison.OrdinalIgnoreCase));

    public DocumentActionLog? FindLatestOpenLog(Document? document) => document == null ? null : DocumentActionLogs.FirstOrDefault(l => l.DocumentNumber == document.Number && string.Equals(l.Action, "Öffnet", StringComparison.OrdinalIgnoreCase));

    public DocumentActionLog? FindLatestLogByAction(Document? document, string action) => document == null ? null : DocumentActionLogs.FirstOrDefault(l => l.DocumentNumber == document.Number && string.Equals(l.Action, action, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null time renders as "-", otherwise as day.month.year hours:minutes.
    /// </summary>
    public string FormatLogTime(DateTime? time) => time?.ToString("dd.MM.yyyy HH:mm") ?? "-";

    /// <summary>
    /// With an empty query only open documents count; with a query, documents that match it count
    /// if they are archived or open.
    /// </summary>
    public bool HasVisibleDocuments(Customer customer, string? searchQuery)
    {
        var query = (searchQuery ?? "").Trim();
        return query == "" ? HasVisibleOpenDocuments(customer) : HasVisibleMatchingDocuments(customer, query);
    }

    /// <summary>
    /// An empty query uses IsDocumentVisibleForCustomer over all documents. A non-empty query uses
    /// IsDocumentForCustomer, restricted to archived or open documents.
    /// </summary>
    public List<Document> GetVisibleDocumentsForHistory(Customer customer, string? searchQuery)
    {
        var query = (searchQuery ?? "").Trim();
        return query == ""
            ? AllDocuments.Where(d => db.IsDocumentVisibleForCustomer(d, customer)).ToList()
            : AllDocuments.Where(d => db.IsDocumentForCustomer(d, customer) && (ArchivedFiles.ContainsKey(d.Number ?? "") || IsOpenDocument(d))).ToList();
    }

    private bool HasVisibleOpenDocuments(Customer customer)
    {
        return OpenDocuments.Any(d => db.IsDocumentVisibleForCustomer(d, customer));
    }

    private bool HasVisibleMatchingDocuments(Customer customer, string query)
    {
        return AllDocuments.Any(d => db.IsDocumentForCustomer(d, customer) && IsDocumentMatch(d, query) && (ArchivedFiles.ContainsKey(d.Number ?? "") || IsOpenDocument(d)));
    }

    public string Preview(string? html)
    {
        // Each tag is replaced by a space before entities are decoded. Example: "<p>A&amp;B</p>"
        // becomes " A&B ", then "A&B" after trimming.
        var text = System.Text.RegularExpressions.Regex.Replace(html ?? "", @"<[^>]*>", " ");
        return System.Web.HttpUtility.HtmlDecode(text).Replace("\r\n", " ").Replace("\n", " ").Trim();
    }

    private void LoadEmployeeNames()
    {
        // Name and forename are joined with a space and trimmed; ToDictionary requires each
        // employee id to occur once.
        EmployeeNames = db.Employees
            .ToList()
            .ToDictionary(e => e.Id, e => $"{e.Name} {e.Forename}".Trim());
    }

    private void LoadCustomerPortalUsers()
    {
        // Users without a customer number are skipped, and each customer number may belong to only
        // one user, or ToDictionary throws.
        CustomerPortalUsers = db.Users
            .AsEnumerable()
            .Where(u => u.CustomerNumber != null)
            .ToDictionary(u => u.CustomerNumber!.Value, u => u.Id);
    }

    private void LoadDocumentPaymentHistory()
    {
        // Sorting by descending Id makes First() in the grouping below pick the payment with the
        // highest Id.
        DocumentPaymentHistory = db.Payments
            .ToList()
            .OrderByDescending(p => p.Id)
            .ToList();

        // Payments with a blank document number are left out, and the keys are trimmed.
        DocumentPaymentHistoryByNumber = DocumentPaymentHistory
            .Where(p => !string.IsNullOrWhiteSpace(p.DocumentNumber))
            .GroupBy(p => p.DocumentNumber!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    private void LoadPaymentBankTransactions()
    {
        var paymentTransactionIds = DocumentPaymentHistory
            .Where(p => p.BankTransactionId.HasValue)
            .Select(p => p.BankTransactionId!.Value)
            .Distinct()
            .ToList();

        // Skips the database query when no payment references a bank transaction.
        if (paymentTransactionIds.Count == 0)
        {
            PaymentBankTransactions = [];
            return;
        }

        PaymentBankTransactions = db.BankTransactions
            .Where(t => paymentTransactionIds.Contains(t.Id))
            .ToDictionary(t => t.Id);
    }

    private Dictionary<string, decimal> CalculatePaymentedRemainingAmounts(List<Document> documents)
    {
        // When several methods share a type, ignoring case, the first one loaded supplies the
        // Increase factor.
        var paymentMethods = db.Paymentmethods
            .ToList()
            .DistinctBy(m => m.Type, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(m => m.Type, m => m.Increase, StringComparer.OrdinalIgnoreCase);

        // Keyed by document number, ignoring case; two documents whose numbers differ only in case
        // would make ToDictionary throw.
        return documents.ToDictionary(
            d => d.Number,
            d => CalculateDocumentRemainingAmount(d, DocumentPaymentHistory, paymentMethods),
            StringComparer.OrdinalIgnoreCase);
    }

    private decimal CalculateDocumentRemainingAmount(Document document, List<Payment> payments, Dictionary<string, decimal> paymentMethods)
    {
        var documentPayments = payments
            .Where(p => string.Equals(p.DocumentNumber, document.Number, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var progressStatus = (document.PaymentProgressStatus ?? "").Trim().ToLowerInvariant();
        var status = (document.Status ?? "").Trim().ToLowerInvariant();
        // A document closed by status or progress status with no payment rows owes nothing.
        var closedWithoutInferredPayment = (progressStatus == "closed" || status is "geschlossen" or "closed")
            && documentPayments.Count == 0;
        if (closedWithoutInferredPayment)
            return 0m;

        // Credits and refunds subtract, so payments that cancel out also reach the fallbacks
        // below.
        var already = documentPayments.Sum(p => GetSignedPaymentInfluence(p, paymentMethods));
        // The status fallbacks apply only when the payments net to zero, which includes having
        // none. A part payment with no record of its amount leaves the gross open.
        if (already == 0m)
        {
            if (progressStatus == "closed" || status is "bezahlt" or "paid" or "geschlossen" or "closed")
                return 0m;
            if (progressStatus == "partially_paid" || status is "teilbezahlt" or "partial_paid" or "partially_paid")
                return document.Brutto ?? 0m;
        }

        // Example: Brutto 119.00 with an incoming payment of 100 and a credit note of 19 gives
        // already 81, leaving 38. A result of 0.003 is reported as 0.
        var remainingAmount = (document.Brutto ?? 0m) - already;
        return Math.Abs(remainingAmount) < 0.004m ? 0m : remainingAmount;
    }

    /// <summary>
    /// Outgoing, credit, refund and debit entries always count negative, whatever sign is stored.
    /// Other types take the sign of their configured Increase, defaulting to 1 for an unknown type,
    /// and a zero Increase counts as positive. Example: amount -50 with Increase -1 gives -50; with
    /// Increase 0 it gives +50.
    /// </summary>
    private static decimal GetSignedPaymentInfluence(Payment payment, Dictionary<string, decimal> paymentMethods)
    {
        var amount = payment.Amount ?? 0m;
        var movement = (payment.Movement ?? "").Trim();
        var type = payment.Type ?? "";

        if (movement.Contains("Ausgang", StringComparison.OrdinalIgnoreCase)
            || movement.Contains("Gutschrift", StringComparison.OrdinalIgnoreCase)
            || movement.Contains("Rückzahlung", StringComparison.OrdinalIgnoreCase)
            || movement.Contains("Sollbuchung", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Gutschrift", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Rückzahlung", StringComparison.OrdinalIgnoreCase))
        {
            return -Math.Abs(amount);
        }

        var increase = paymentMethods.TryGetValue(type, out var configuredIncrease) ? configuredIncrease : 1m;
        var sign = Math.Sign(increase);
        return sign == 0m ? Math.Abs(amount) : Math.Abs(amount) * sign;
    }

    /// <summary>
    /// Each AddScore call adds a fixed weight, whether or not the field matches, plus one point for
    /// each query word found in the source. It also raises maxScore by the number of query words. A
    /// document matches when its score exceeds 100 and the percentage score/maxScore*100-1 exceeds
    /// the stripped query length. Example: a score of 300 against a maxScore of 60 gives 499.
    /// </summary>
    private bool IsDocumentMatch(Document document, string query)
    {
        if (query == "") return true;
        var searched = ApplicationCaseExtensions.GlobalSearched(query);
        // The starting score comes from AppDbContext.CanSearch applied to the document number.
        double score = AppDbContext.CanSearch(document.Number);
        static double ComputeScore(string source, string searched)
        {
            double currentCount = 0;
            foreach (var item in searched.Split(' '))
                currentCount += source.GlobalIndexesOf(item).Count > 0 ? 1 : 0;
            return currentCount;
        }
        double maxScore = 0;

        // Called without a source, it adds only the weight and the word count to maxScore, with no
        // match points.
        void AddScore(int newScore = 100, string? source = null)
        {
            score += newScore;
            maxScore += searched.Split(' ').Length;
            if (source != null)
                score += ComputeScore(source, searched);
        }
        AddScore();
        AddScore(50, document.Type);
        AddScore(25, document.Template);
        // Each line item adds three calls, so documents with many items accumulate more weight and
        // more maxScore.
        foreach (var item in document.ItemList ?? [])
        {
            AddScore();
            AddScore(25, item.ItemNumber);
            AddScore(25, item.Name);
        }
        AddScore(25, document.Status);
        AddScore(25, document.EmployeeName);
        // Dates are scored only when set, once per format in Customer.DateFormats, so a match in
        // any format adds points.
        if (document.Date != DateOnly.MinValue)
        {
            AddScore();
            foreach (var match in Customer.DateFormats)
                AddScore(25, document.Date.ToString(match));
        }
        AddScore(25, document.Note);
        AddScore();
        AddScore(25, document.CustomerNumber);
        AddScore(25, document.CustomerName);
        AddScore(25, document.CustomerContact);
        AddScore(25, document.CustomerZip);
        AddScore(25, document.CustomerPlace);
        AddScore(25, document.CustomerCountry);
        AddScore(25, document.CustomerEmail);
        AddScore(25, document.CustomerPhoneNumbers);
        AddScore(25, document.CustomerNote);
        AddScore();
        AddScore(25, document.MyNumber);
        AddScore(25, document.MyName);
        AddScore(25, document.MyStreet);
        AddScore(25, document.MyZip);
        AddScore(25, document.MyPlace);
        AddScore(25, document.MyCountry);
        AddScore(25, document.MyPhoneNumbers);
        AddScore(25, document.MyTax);
        AddScore();
        if (document.ExpirationDate.HasValue && document.ExpirationDate.Value != DateOnly.MinValue)
        {
            AddScore();
            foreach (var match in Customer.DateFormats)
                AddScore(25, document.ExpirationDate.Value.ToString(match));
        }
        AddScore(25, document.DunningNote);
        AddScore(25, document.Subject);
        AddScore(25, document.Preamble);
        AddScore(25, document.Postscript);
        AddScore();
        // Amounts are scored as fixed four-decimal strings, with null treated as 0.
        AddScore(25, (document.Discount ?? 0m).ToString("F4"));
        AddScore(25, (document.Netto ?? 0m).ToString("F4"));
        AddScore(25, (document.Brutto ?? 0m).ToString("F4"));
        // These extra terms are scored only when the status is "bezahlt", ignoring case.
        if (document.Status?.ToLowerInvariant() == "bezahlt")
        {
            AddScore();
            AddScore(25, "Bezahlt");
            AddScore(25, "Закрыто");
        }
        if (document.ReminderDate.HasValue && document.ReminderDate.Value != DateOnly.MinValue)
        {
            AddScore();
            foreach (var match in Customer.DateFormats)
                AddScore(25, document.ReminderDate.Value.ToString(match));
        }
        if (document.LastReminderDate.HasValue && document.LastReminderDate.Value != DateOnly.MinValue)
        {
            AddScore();
            foreach (var match in Customer.DateFormats)
                AddScore(25, document.LastReminderDate.Value.ToString(match));
        }
        AddScore();
        AddScore(25, (document.ReminderCount ?? 0).ToString());
        // Reason is skipped when null; otherwise it is scored as given and once more with one
        // phrase replaced.
        if (document.Reason != null)
        {
            AddScore();
            AddScore(25, document.Reason.ToString());
            AddScore(25, document.Reason.Replace("Ввода нет", "Kein Zugang!"));
        }
        AddScore(25, document.EmailArchiveStatus);
        if (document.ArchivedEmailDate.HasValue && document.ArchivedEmailDate.Value != DateTime.MinValue)
        {
            AddScore();
            foreach (var match in Customer.DateFormats)
                AddScore(25, document.ArchivedEmailDate.Value.ToString(match));
        }
        // A score of 100 or less is rejected before the ratio is computed.
        if (score <= 100) return false;
        bool result = (score / maxScore) * 100 - 1 > searched.GlobalStrip().Length;
        return result;
    }

    /// <summary>
    /// Scores only the customer and sender address fields, with a weight of 50, and passes both the
    /// query and each field through GlobalStrip before comparing. Unlike IsDocumentMatch, an empty
    /// query never matches, and the total score must also exceed maxScore.
    /// </summary>
    private bool IsDocumentForCustomer(Document document, string query)
    {
        if (query == "") return false;
        var searched = ApplicationCaseExtensions.GlobalSearched(query.GlobalStrip());
        double score = 0;
        static double ComputeScore(string source, string searched)
        {
            double currentCount = 0;
            foreach (var item in searched.Split(' '))
                currentCount += source.GlobalIndexesOf(item).Count > 0 ? 1 : 0;
            return currentCount;
        }
        double maxScore = 0;

        void AddScore(int newScore = 50, string? source = null)
        {
            score += newScore;
            maxScore += searched.Split(' ').Length;
            if (source != null)
                score += ComputeScore(source.GlobalStrip(), searched);
        }
        AddScore();
        AddScore(50, document.CustomerNumber);
        AddScore(50, document.CustomerName);
        AddScore(50, document.CustomerContact);
        AddScore(50, document.CustomerZip);
        AddScore(50, document.CustomerPlace);
        AddScore(50, document.CustomerCountry);
        AddScore(50, document.CustomerEmail);
        AddScore(50, document.CustomerPhoneNumbers);
        AddScore(50, document.CustomerNote);
        AddScore();
        AddScore(50, document.MyNumber);
        AddScore(50, document.MyName);
        AddScore(50, document.MyStreet);
        AddScore(50, document.MyZip);
        AddScore(50, document.MyPlace);
        AddScore(50, document.MyCountry);
        AddScore(50, document.MyPhoneNumbers);
        AddScore(50, document.MyTax);
        // A score of 50 or less is rejected before the ratio test.
        if (score <= 50) return false;
        bool result = score > maxScore && (score / maxScore) * 100 - 1 > searched.GlobalStrip().Length;
        return result;
    }

    /// <summary>
    /// Reruns OnGetAsync with the current search, scope and status, and the override when one is
    /// given, then sets HideArchived to the value that was used.
    /// </summary>
    private void ReloadDocuments(bool? hideArchivedOverride = null)
    {
        var hideArchived = hideArchivedOverride ?? HideArchived;
        OnGetAsync(SearchQuery, SearchScope, StatusQuery, hideArchived);
        HideArchived = hideArchived;
    }

    /// <summary>
    /// Maps English and German spellings, in any case, to German labels, and "closed" and
    /// "geschlossen" both become "Bezahlt". Unknown values come back trimmed with their case kept.
    /// Example: " PAID " gives "Bezahlt", and "Entwurf" stays "Entwurf".
    /// </summary>
    private static string NormalizeDocumentStatus(string? status)
    {
        var value = (status ?? "").Trim();
        return value.ToLowerInvariant() switch
        {
            "" => "",
            "pending" or "offen" => "Offen",
            "cancelled" or "canceled" or "storniert" => "Storniert",
            "partially_paid" or "partial_paid" or "teilbezahlt" => "Teilbezahlt",
            "paid" or "closed" or "geschlossen" or "bezahlt" => "Bezahlt",
            "overdue" or "überfällig" or "ueberfaellig" => "Überfällig",
            _ => value,
        };
    }

    /// <summary>
    /// A document is overdue only when its normalized status is neither Bezahlt nor Storniert, it
    /// has an Expiration date, and that date is strictly before today on the local clock.
    /// </summary>
    private static bool IsOverdueDocument(Document document)
    {
        var status = NormalizeDocumentStatus(document.Status);
        return !string.Equals(status, "Bezahlt", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "Storniert", StringComparison.OrdinalIgnoreCase)
            && document.Expiration is { } expiration
            && expiration < DateOnly.FromDateTime(DateTime.Today);
    }
}
