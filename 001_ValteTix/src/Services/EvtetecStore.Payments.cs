using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// Payment rules of /Payments: payment methods, the bank account, the reminder steps and booking.
/// </summary>
public sealed partial class EvtetecStore
{
    /// <summary>
    /// The payment methods offered when booking. No setting stores them, so every tenant has the
    /// two the account rules know (cash goes to "Kasse", a transfer to the bank).
    /// </summary>
    public static List<(string Name, bool Active)> PaymentMethodSettingsFor(EvtetecData data, Guid? tenantId)
        => [("Überweisung", true), ("Bar", true)];

    /// <summary>
    /// The bank the tenant's documents print (the company's without a tenant); null when neither
    /// bank name nor IBAN is set.
    /// </summary>
    public static (string Name, string Iban)? DefaultBankAccount(EvtetecData data, Guid? tenantId)
    {
        var tenant = FindTenant(data, tenantId);
        var (name, iban) = tenant is null ? (data.Company.BankName, data.Company.Iban) : (tenant.BankName, tenant.Iban);
        return string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(iban) ? null : (name, iban);
    }

    /// <summary>
    /// The reminder steps and the day after the due date from which each is due: a reminder can be
    /// made the day after the due date, each letter gives 7 days to pay (CreatePaymentReminder).
    /// </summary>
    public static List<(string Name, int AfterDueDays)> ReminderWorkflowSettingsFor(EvtetecData data, Guid? tenantId)
        => [("Zahlungserinnerung", 1), ("Mahnung 1", 8), ("Mahnung 2", 15)];

    /// <summary>
    /// Books a payment on an invoice; an invoice with nothing left open is then "Bezahlt". No
    /// amount or an unknown invoice is refused.
    /// </summary>
    public Payment BookPayment(Guid invoiceId, DateOnly date, string? method, string? account, decimal amount, Guid? employeeId)
    {
        var data = Load();
        var invoice = data.Documents.FirstOrDefault(x => x.Id == invoiceId && x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Rechnung wurde nicht gefunden.");
        if (amount <= 0)
            throw new InvalidOperationException("Bitte einen Betrag über 0 angeben.");

        var payment = new Payment
        {
            DocumentId = invoice.Id,
            EmployeeId = employeeId,
            Date = date,
            Amount = RoundMoney(amount),
            CurrencyCode = CurrencyFor(data, invoice.TenantId).Code,
            Method = method?.Trim() ?? "",
            Account = account?.Trim() ?? ""
        };
        data.Payments.Add(payment);
        if (!IsCanceledDocument(invoice) && OpenAmount(data, invoice) <= 0)
            invoice.Status = "Bezahlt";
        Save(data);
        return payment;
    }
}
