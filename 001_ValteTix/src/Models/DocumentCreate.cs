namespace ValteTix.Models.Models;

/// <summary>
/// The sender details of a user's documents (table document_owner_settings), frozen as JSON with
/// each document that DocumentCreate saves.
/// </summary>
public sealed class DocumentOwnerSettings
{
    public string OwnerName { get; set; } = "";
    public string? OwnerCompany { get; set; }
    public string? OwnerStreet { get; set; }
    public string? OwnerCity { get; set; }
    public string? OwnerZip { get; set; }
    public string? OwnerTaxNumber { get; set; }
    public string? OwnerVatId { get; set; }
    public string? OwnerBankName { get; set; }
    public string? OwnerIban { get; set; }
    public string? OwnerEmail { get; set; }
    public string? OwnerPhone { get; set; }
    public string? OwnerRegistrationCourt { get; set; }
    public string? OwnerLogo { get; set; }
    public decimal DefaultTaxRate { get; set; }
}

/// <summary>
/// A position as the DocumentCreate form sends it (table business_document_positions). Tax and
/// total follow from quantity, unit price and tax rate, unrounded like the document's totals.
/// </summary>
public sealed class DocumentPosition
{
    public string PositionType { get; set; } = "item";
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount => Quantity * UnitPrice * (TaxRate / 100);
    public decimal Total => Quantity * UnitPrice + TaxAmount;
}
