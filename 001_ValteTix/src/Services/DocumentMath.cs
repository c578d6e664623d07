using ValteTix.Models;

namespace ValteTix.Services;

public static class DocumentMath
{
    /// <summary>
    /// Net, VAT and gross of one position; a small-business tenant charges no VAT.
    /// </summary>
    public static (decimal Net, decimal Vat, decimal Gross) GetInvoiceLine(Tenant? tenant, DocumentItem item)
    {
        var vat = tenant?.SmallBusinessMode == true ? 0m : item.VatTotal;
        return (item.NetTotal, vat, item.NetTotal + vat);
    }
}
