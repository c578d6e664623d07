using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// The PDFs of /ProjectEdit: order, delivery note and receipt. Each is laid out as a document of the
/// program (EvtetecStore.BuildDocumentHtml) and printed through the one HTML-to-PDF path; a PDF that
/// cannot be made throws with the renderer's message.
/// </summary>
public sealed class PdfService
{
    /// <summary>The given articles as an order (one piece each) for the given customer.</summary>
    public byte[] CreateOrderPdf(EvtetecData data, Customer customer, Project project, IEnumerable<Article> articles)
        => Render(data, customer, new Document { Type = "Auftrag", Number = project.ProjectNumber, CustomerId = customer.Id, Items = articles.Select(x => new DocumentItem
        {
            ArticleId = x.Id, ArticleNumber = x.Number, Text = x.Name, ExtraInfo = x.Description, Quantity = 1, Unit = x.Unit, NetPrice = x.NetPrice, VatRate = x.VatRate, PositionType = x.PositionType
        }).ToList() });

    /// <summary>The project's positions that are not optional as "Auftrag" or "Lieferschein".</summary>
    public byte[] CreateOrderPdf(EvtetecData data, Customer? customer, Project project, string type)
        => Render(data, customer, new Document { Type = type, Number = project.ProjectNumber, CustomerId = customer?.Id ?? Guid.Empty, Items = EvtetecStore.ProjectDocumentItems(data, project) });

    /// <summary>A receipt for the invoice: its positions and the gross amount as received.</summary>
    public byte[] CreateReceiptPdf(EvtetecData data, Document invoice)
    {
        var small = EvtetecStore.FindTenant(data, invoice.TenantId)?.SmallBusinessMode ?? data.Company.SmallBusinessMode;
        var gross = EvtetecStore.CalculateTotals(invoice, small).Gross;
        return Render(data, data.Customers.FirstOrDefault(x => x.Id == invoice.CustomerId), new Document
        {
            Type = "Quittung", Number = invoice.Number, TenantId = invoice.TenantId, CustomerId = invoice.CustomerId, Items = invoice.Items,
            PaymentTerms = new PaymentTerms { Text = $"Betrag von {EvtetecStore.Money(data, gross, invoice.TenantId)} zu Rechnung {invoice.Number} dankend erhalten." }
        });
    }

    private static byte[] Render(EvtetecData data, Customer? customer, Document document)
    {
        var page = new EvtetecData { Company = data.Company, Tenants = data.Tenants, Customers = customer is null ? new() : new() { customer } };
        if (!TryBuildPdf(EvtetecStore.BuildDocumentHtml(page, document), out var pdf, out var message))
            throw new InvalidOperationException(message);
        return pdf;
    }
}
