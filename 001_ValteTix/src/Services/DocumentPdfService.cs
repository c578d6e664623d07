using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using ValteTix.Models;

namespace ValteTix.Services;

public interface IDocumentPdfService
{
    Task<DocumentPdfResult> CreateDocumentAsync(string json);
}

public sealed record DocumentPdfResult(Guid DocumentId);

/// <summary>
/// Makes the document that DocumentCreate sends as JSON a document of the data set, in the
/// request's tenant, as a draft: its PDF is archived (and an invoice locked) by "PDF-Ablage" on /Documents.
/// </summary>
public sealed class DocumentPdfService(EvtetecStore store, IHttpContextAccessor http) : IDocumentPdfService
{
    /// <summary>
    /// The customer is the one of that name in the tenant, else a new one from the client fields
    /// (the company, when given, is the name and the client its contact person). The type takes
    /// the program's spelling ("rechnung" becomes "Rechnung"); without a number from the user's
    /// template the document gets the next number of its type.
    /// </summary>
    public Task<DocumentPdfResult> CreateDocumentAsync(string json)
    {
        var source = JsonNode.Parse(json)!;
        string Text(string name) => ((string?)source[name])?.Trim() ?? "";
        var data = store.Load();
        var request = http.HttpContext!.Request;
        var tenantId = EvtetecStore.CurrentTenantId(data, request);
        var (client, company) = (Text("client_name"), Text("client_company"));
        var name = company.Length > 0 ? company : client;
        var customer = data.Customers.FirstOrDefault(x => x.TenantId == tenantId && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (customer is null)
        {
            customer = new Customer { Number = data.Customers.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1, TenantId = tenantId, Name = name, ContactPerson = company.Length > 0 ? client : "", Street = Text("client_street"), City = Text("client_city"), Email = Text("client_email") };
            data.Customers.Add(customer);
        }

        var type = EvtetecStore.OutputDocumentType(new Document { Type = Text("doc_type") });
        var today = DateOnly.FromDateTime(DateTime.Today);
        var document = new Document
        {
            Type = type,
            Number = (string?)source["docNumber"] ?? EvtetecStore.NextDocumentNumber(data, type, today),
            Status = "Entwurf",
            TenantId = tenantId,
            CustomerId = customer.Id,
            EmployeeId = EvtetecStore.CurrentEmployeeId(data, request),
            Date = today,
            PaymentTerms = new PaymentTerms { Text = Text("payment_terms") },
            OurReference = Text("our_reference"),
            Notes = Text("notes"),
            Items = source["positions"]!.AsArray().Select(x => new DocumentItem
            {
                Text = (string?)x!["Description"] ?? "",
                Quantity = (decimal)x["Quantity"]!,
                Unit = (string?)x["Unit"] ?? "",
                NetPrice = (decimal)x["UnitPrice"]!,
                VatRate = (decimal)x["TaxRate"]!
            }).ToList()
        };
        document.DueDate = today.AddDays(document.PaymentTerms.DueDays);
        data.Documents.Add(document);
        store.Save(data);
        return Task.FromResult(new DocumentPdfResult(document.Id));
    }
}
