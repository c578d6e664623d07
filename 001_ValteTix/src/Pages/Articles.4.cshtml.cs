/*
 * Writes HTML fragments for the article page through Razor's Write and WriteLiteral: option
 * labels, and the hidden fields and buttons of the small forms for restoring revisions, reordering
 * or removing components, and handling article images. The form helpers all build their hidden
 * fields with WriteHiddenInput and write only the fields and the button, not the form element that
 * surrounds them. Each helper runs synchronously and returns a task that has already completed.
 */
using System;
using System.Threading.Tasks;
using ValteTix.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

internal sealed partial class Pages_Articles : Page
{
    /// <summary>
    /// Writes one hidden input. The name goes out verbatim through WriteLiteral, while the value
    /// goes through Write, which HTML-encodes it. When the value is null, the value attribute is
    /// left out entirely, so the browser submits the field as an empty string.
    /// </summary>
    private void WriteHiddenInput(string name, object? value)
    {
        WriteLiteral("\n<input type=\"hidden\" name=\"");
        WriteLiteral(name);
        WriteLiteral("\"");
        if (value is not null)
        {
            WriteLiteral(" value=\"");
            Write(value);
            WriteLiteral("\"");
        }
        WriteLiteral(">");
    }

    private Task WriteTypeOption(string typeOption)
    {
        Write(typeOption);
        return Task.CompletedTask;
    }

    private Task WriteRevisionRestoreForm(RecordRevision revision, Article editArticle)
    {
        // The revision and the article id let the handler know which stored state to restore onto
        // which article.
        WriteHiddenInput("revisionId", revision.Id);
        WriteHiddenInput("articleId", editArticle.Id);
        WriteLiteral("\n<div><strong>");
        // Formats the date as day.month.four-digit year, followed by the time on a 24-hour clock.
        Write(revision.CreatedAt.ToString("dd.MM.yyyy HH:mm"));
        WriteLiteral("</strong></div>\n<div class=\"muted small\">");
        Write(revision.Summary);
        WriteLiteral(" · ");
        Write(revision.EmployeeName);
        WriteLiteral("</div>\n<button class=\"btn btn-sm btn-outline-secondary mt-2\">Diesen Stand wiederherstellen</button>\n");
        return Task.CompletedTask;
    }

    private Task WriteSupplierOption(Supplier supplier)
    {
        Write(supplier.Name);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true only when the supplier's Id equals the movement's SupplierId.
    /// </summary>
    private static bool IsMovementSupplier(Supplier supplier, StockMovement movement) =>
        supplier.Id == movement.SupplierId;

    private Task WriteSaleDocumentLabel(Document document)
    {
        Write(document.Type);
        WriteLiteral(" ");
        Write(document.Number);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The format "0.##" drops trailing zeros and keeps at most two decimals. For example, 19 is
    /// written as "19%" and 7.50 as "7.5%".
    /// </summary>
    private Task WriteTaxRateOption(decimal rate)
    {
        Write(rate.ToString("0.##"));
        WriteLiteral("%");
        return Task.CompletedTask;
    }

    /// <summary>
    /// This form, the move-down form and the remove form all post the same parentArticleId,
    /// componentId and returnUrl fields. Only the direction field and the button differ: the
    /// move-up form sends -1, the move-down form sends 1, and the remove form sends no direction at
    /// all.
    /// </summary>
    private Task WriteComponentMoveUpForm(Article editArticle, Guid componentId, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("parentArticleId", editArticle.Id);
        WriteHiddenInput("componentId", componentId);
        WriteLiteral("\n<input type=\"hidden\" name=\"direction\" value=\"-1\">");
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-outline-secondary\">Hoch</button>\n");
        return Task.CompletedTask;
    }

    private Task WriteComponentMoveDownForm(Article editArticle, Guid componentId, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("parentArticleId", editArticle.Id);
        WriteHiddenInput("componentId", componentId);
        WriteLiteral("\n<input type=\"hidden\" name=\"direction\" value=\"1\">");
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-outline-secondary\">Runter</button>\n");
        return Task.CompletedTask;
    }

    private Task WriteComponentRemoveForm(Article editArticle, Guid componentId, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("parentArticleId", editArticle.Id);
        WriteHiddenInput("componentId", componentId);
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-outline-danger\">Entfernen</button>\n");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds "Number - Name" and then appends suffixes. For an inactive candidate that would
    /// create a cycle, the label becomes "Number - Name (archiviert/inaktiv) - Kreisbezug". An
    /// active candidate that would not create a cycle gets no suffix.
    /// </summary>
    private Task WriteComponentCandidateOption(Article candidate, bool wouldCycle)
    {
        Write(candidate.Number);
        WriteLiteral(" - ");
        Write(candidate.Name);
        Write(candidate.Active ? "" : " (archiviert/inaktiv)");
        Write(wouldCycle ? " - Kreisbezug" : "");
        return Task.CompletedTask;
    }

    private Task WriteImageMainPhotoForm(Article editArticle, string? image, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("articleId", editArticle.Id);
        WriteHiddenInput("imagePath", image);
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-sm btn-outline-secondary w-100\"");
        // The button is disabled when this image is already the article's main photo. The two
        // paths are compared with ordinal string equality, so two nulls also count as a match.
        if (editArticle.ImagePath == image)
        {
            WriteLiteral(" disabled=\"disabled\"");
        }
        WriteLiteral(">Hauptfoto</button>\n");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The image helpers identify each image by its path rather than by an id. Moving up sends
    /// direction -1 and moving down sends direction 1, just as in the component forms.
    /// </summary>
    private Task WriteImageMoveUpForm(Article editArticle, string? image, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("articleId", editArticle.Id);
        WriteHiddenInput("imagePath", image);
        WriteLiteral("\n<input type=\"hidden\" name=\"direction\" value=\"-1\">");
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-sm btn-outline-secondary w-100\">Hoch</button>\n");
        return Task.CompletedTask;
    }

    private Task WriteImageMoveDownForm(Article editArticle, string? image, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("articleId", editArticle.Id);
        WriteHiddenInput("imagePath", image);
        WriteLiteral("\n<input type=\"hidden\" name=\"direction\" value=\"1\">");
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-sm btn-outline-secondary w-100\">Runter</button>\n");
        return Task.CompletedTask;
    }

    private Task WriteImageDeleteForm(Article editArticle, string? image, string? articleWorkspaceReturnUrl)
    {
        WriteHiddenInput("articleId", editArticle.Id);
        WriteHiddenInput("imagePath", image);
        WriteHiddenInput("returnUrl", articleWorkspaceReturnUrl);
        WriteLiteral("\n<button class=\"btn btn-sm btn-outline-danger w-100\">Löschen</button>\n");
        return Task.CompletedTask;
    }
}
