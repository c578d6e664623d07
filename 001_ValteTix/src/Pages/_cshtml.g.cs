#pragma warning disable 1591

namespace ValteTix.Pages
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    internal sealed partial class Pages_DocumentEdit : Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class rt
        {
            #pragma warning disable 1998
            internal async System.Threading.Tasks.Task RenderAutoSelectText()
            {
                gbx.WriteLiteral("Automatisch wählen");
            }

            internal async System.Threading.Tasks.Task RenderEditText()
            {
                gbx.WriteLiteral("Bearbeiten");
            }
            #pragma warning restore 1998
        }
    }
}
#pragma warning restore 1591
