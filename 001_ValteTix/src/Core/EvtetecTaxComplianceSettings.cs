namespace ValteTix.Core;

/// <summary>
/// Tax-compliance switches of the Settings page, kept in the one data set (EvtetecData.TaxCompliance).
/// </summary>
public sealed record EvtetecTaxComplianceSettings(
    bool GobdLoggingEnabled = true,
    bool LockInvoicesAfterFinalization = true,
    bool UseCancellationCorrectionWorkflow = true,
    bool EInvoiceEnabled = true,
    string DefaultEInvoiceFormat = EvtetecTaxComplianceSettings.FormatPdf,
    bool DatevExportEnabled = true,
    string ExportBehavior = EvtetecTaxComplianceSettings.ExportBrowserDownload,
    string ExportDirectory = "")
{
    public const string FormatPdf = "PDF";
    public const string ExportBrowserDownload = "Browser";
}
