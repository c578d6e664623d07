// The request check the archive handlers call.
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc;

namespace ValteTix.Pages;

internal sealed partial class Pages_Documents
{
    /// <summary>The page's script marks its background posts with "X-A4W-Async: 1".</summary>
    private bool IsAjaxRequest() => new DocumentRequestScope { page = this }.IsAsyncRequest();
}
