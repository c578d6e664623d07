namespace ValteTix.Pages;

/// <summary>
/// Addresses of pages that more than one page leads to.
/// </summary>
public static class AppPageRoutes
{
    /// <summary>
    /// The document editor every document type shares (offer, order, invoice, ...): the editor
    /// handler of /DocumentEdit, which changes the document's header and positions in the data set.
    /// The template id is carried along; the editor here opens the document by its id.
    /// </summary>
    public static string DocumentEditor(Guid id, Guid? templateId)
        => $"/DocumentEdit?handler=Editor&id={id}" + (templateId.HasValue ? $"&templateId={templateId.Value}" : "");
}
