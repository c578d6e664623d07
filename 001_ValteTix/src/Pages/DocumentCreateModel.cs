/*
 * Razor page model for creating a business document. OnGet checks the requested type against
 * twelve known names, picks a heading and prefills the client name. OnPostAsync loads the user's
 * owner settings, parses line items from posted JSON, numbers the document and computes net, tax
 * and gross totals. It then writes a business_documents row, a document_registry row and one row
 * per position, all over one SQLite connection. Finally it sends a JSON payload to the PDF service
 * and redirects to /DocumentView with the id that service returns.
 */
using System.Security.Claims;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

/// <summary>
/// Both handlers need a signed-in user, but GetUserId still checks authentication and can return
/// null.
/// </summary>
[Authorize]
public class DocumentCreateModel : PageModel
{
    private readonly IDocumentPdfService _pdf;
    private readonly IDbConnectionFactory _dbFactory;

    public string DocType { get; set; } = "";
    public string DocTypeLabel { get; set; } = "";
    public string PrefillClient { get; set; } = "";
    /// <summary>
    /// Units and TaxRates start as one-element defaults ("Stk" and 19), and nothing in this class
    /// changes them.
    /// </summary>
    public List<string> Units { get; set; } = new() { "Stk" };
    public List<decimal> TaxRates { get; set; } = new() { 19m };

    public DocumentCreateModel(IDocumentPdfService pdf, IDbConnectionFactory dbFactory)
    {
        _pdf = pdf;
        _dbFactory = dbFactory;
    }

    public void OnGet(string type, string? clientName)
    {
        // The links on /Documents send the type as the program spells it ("Rechnung").
        type = type?.ToLowerInvariant() ?? "";
        // Lowercasing comes before the check, so "Mahnung" becomes "mahnung" and is accepted,
        // while a missing or unknown value such as "xyz" falls back to "angebot".
        DocType = type is "angebot" or "rechnung" or "mahnung" or "auftragsbestaetigung" or "gutschrift" or "lieferschein" or "stornorechnung" or "zahlungserinnerung" or "proformarechnung" or "teilrechnung" or "schlussrechnung" or "abschlagsrechnung" ? type : "angebot";
        DocTypeLabel = DocType switch
        {
            "angebot" => "Angebot erstellen",
            "rechnung" => "Rechnung erstellen",
            "mahnung" => "Mahnung erstellen",
            "auftragsbestaetigung" => "Auftragsbestätigung erstellen",
            "gutschrift" => "Gutschrift erstellen",
            "lieferschein" => "Lieferschein erstellen",
            "stornorechnung" => "Stornorechnung erstellen",
            "zahlungserinnerung" => "Zahlungserinnerung erstellen",
            "proformarechnung" => "Proformarechnung erstellen",
            "teilrechnung" => "Teilrechnung erstellen",
            "schlussrechnung" => "Schlussrechnung erstellen",
            "abschlagsrechnung" => "Abschlagsrechnung erstellen",
            _ => "Dokument erstellen"
        };
        // A missing clientName becomes an empty string, so the page always has a non-null prefill.
        PrefillClient = clientName ?? "";
    }

    public async Task<IActionResult> OnPostAsync(
        [FromForm] string doc_type,
        [FromForm] string client_name,
        [FromForm] string? client_company,
        [FromForm] string? client_street,
        [FromForm] string? client_city,
        [FromForm] string? client_email,
        [FromForm] string? our_reference,
        [FromForm] string? payment_terms,
        [FromForm] string? notes,
        [FromForm] string? positions_json)
    {
        var userId = GetUserId();
        var owner = new Models.Models.DocumentOwnerSettings();
        // This one connection is shared by the settings query, GenerateDocNumber and every insert,
        // and is disposed only when the handler returns, after the PDF call.
        await using var conn = await _dbFactory.OpenAsync();
        await using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
            "select owner_name, owner_company, owner_street, owner_city, owner_zip, owner_tax_number, owner_vat_id, owner_bank_name, owner_iban, owner_email, owner_phone, owner_registration_court, owner_logo, default_tax_rate from document_owner_settings where user_id = $uid", conn))
        {
            cmd.Parameters.AddWithValue("$uid", userId);
            await using var r = await cmd.ExecuteReaderAsync();
            // With no settings row, owner keeps the defaults of a freshly constructed
            // DocumentOwnerSettings, and that object is still serialized into the snapshot.
            if (await r.ReadAsync())
            {
                // owner_name is read without a null check, unlike the other columns; a NULL
                // default_tax_rate becomes 19.00.
                owner.OwnerName = r.GetString(0);
                owner.OwnerCompany = r.IsDBNull(1) ? null : r.GetString(1);
                owner.OwnerStreet = r.IsDBNull(2) ? null : r.GetString(2);
                owner.OwnerCity = r.IsDBNull(3) ? null : r.GetString(3);
                owner.OwnerZip = r.IsDBNull(4) ? null : r.GetString(4);
                owner.OwnerTaxNumber = r.IsDBNull(5) ? null : r.GetString(5);
                owner.OwnerVatId = r.IsDBNull(6) ? null : r.GetString(6);
                owner.OwnerBankName = r.IsDBNull(7) ? null : r.GetString(7);
                owner.OwnerIban = r.IsDBNull(8) ? null : r.GetString(8);
                owner.OwnerEmail = r.IsDBNull(9) ? null : r.GetString(9);
                owner.OwnerPhone = r.IsDBNull(10) ? null : r.GetString(10);
                owner.OwnerRegistrationCourt = r.IsDBNull(11) ? null : r.GetString(11);
                owner.OwnerLogo = r.IsDBNull(12) ? null : r.GetString(12);
                owner.DefaultTaxRate = r.IsDBNull(13) ? 19.00m : r.GetDecimal(13);
            }
        }

        // Empty, malformed or positions-less JSON gives an empty list, so the document is still
        // saved with zero totals.
        var positions = ParsePositions(positions_json) ?? new List<Models.Models.DocumentPosition>();

        // The number is generated before the registry insert below, so the registry count it uses
        // does not include this new document.
        var docNumber = await GenerateDocNumber(conn, userId, doc_type);

        // Tax is summed per line at that line's own rate, e.g. 2 × 10 at 19% plus 1 × 5 at 7%
        // gives subtotal 25, tax 3.80 + 0.35 = 4.15, total 29.15.
        var subtotal = positions.Sum(p => p.Quantity * p.UnitPrice);
        var taxTotal = positions.Sum(p => p.Quantity * p.UnitPrice * (p.TaxRate / 100));
        var total = subtotal + taxTotal;

        // New documents are stored with status 'draft' and SQLite's date('now'), and the returning
        // clause yields the new document_id for the dependent inserts.
        await using (var icmd = new Microsoft.Data.Sqlite.SqliteCommand(
            @"insert into business_documents (doc_type, doc_number, client_name, client_company, client_street, client_city, client_email, our_reference, payment_terms, notes, subtotal, tax_amount, total, status, document_date, owner_snapshot, created_by_user_id)
              values ($t, $n, $c, $co, $s, $ci, $e, $r, $p, $no, $sub, $tax, $tot, 'draft', date('now'), $own, $uid) returning document_id;",
            conn))
        {
            icmd.Parameters.AddWithValue("$t", doc_type);
            // docNumber is null when the user has no number settings for this type, and then NULL
            // is stored.
            icmd.Parameters.AddWithValue("$n", (object?)docNumber ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$c", client_name);
            icmd.Parameters.AddWithValue("$co", (object?)client_company ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$s", (object?)client_street ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$ci", (object?)client_city ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$e", (object?)client_email ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$r", (object?)our_reference ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$p", (object?)payment_terms ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$no", (object?)notes ?? DBNull.Value);
            icmd.Parameters.AddWithValue("$sub", subtotal);
            icmd.Parameters.AddWithValue("$tax", taxTotal);
            icmd.Parameters.AddWithValue("$tot", total);
            // The owner details are copied into the row as JSON, so later edits to the settings do
            // not change this document's stored sender data.
            icmd.Parameters.AddWithValue("$own", System.Text.Json.JsonSerializer.Serialize(owner));
            icmd.Parameters.AddWithValue("$uid", userId);
            var docId = Convert.ToInt32(await icmd.ExecuteScalarAsync());

                // The registry row repeats the totals, with taxTotal as vat_amount and subtotal as
                // net_amount, and it is the table GenerateDocNumber counts.
                await using (var reg = new Microsoft.Data.Sqlite.SqliteCommand(
                    @"insert into document_registry (document_id, doc_number, doc_type, total, status, client_name, document_date, created_by_user_id, vat_amount, net_amount, registry_date)
                      values ($did, $num, $type, $total, 'draft', $client, date('now'), $uid, $vat, $net, date('now'));", conn))
                {
                    reg.Parameters.AddWithValue("$did", docId);
                    reg.Parameters.AddWithValue("$num", (object?)docNumber ?? DBNull.Value);
                    reg.Parameters.AddWithValue("$type", doc_type);
                    reg.Parameters.AddWithValue("$total", total);
                    reg.Parameters.AddWithValue("$client", client_name);
                    reg.Parameters.AddWithValue("$uid", userId);
                    reg.Parameters.AddWithValue("$vat", taxTotal);
                    reg.Parameters.AddWithValue("$net", subtotal);
                    await reg.ExecuteNonQueryAsync();
                }

                // posOrder counts from 0 in the order the positions were submitted, so they can be
                // read back in that order.
                int posOrder = 0;
                foreach (var p in positions)
            {
                await using var pcmd = new Microsoft.Data.Sqlite.SqliteCommand(
                    @"insert into business_document_positions (document_id, position_type, description, quantity, unit, unit_price, tax_rate, pos_order)
                      values ($did, $pt, $d, $q, $u, $up, $tr, $o);", conn);
                pcmd.Parameters.AddWithValue("$did", docId);
                pcmd.Parameters.AddWithValue("$pt", p.PositionType);
                pcmd.Parameters.AddWithValue("$d", p.Description);
                pcmd.Parameters.AddWithValue("$q", p.Quantity);
                pcmd.Parameters.AddWithValue("$u", (object?)p.Unit ?? DBNull.Value);
                pcmd.Parameters.AddWithValue("$up", p.UnitPrice);
                pcmd.Parameters.AddWithValue("$tr", p.TaxRate);
                pcmd.Parameters.AddWithValue("$o", posOrder++);
                await pcmd.ExecuteNonQueryAsync();
            }
        }

        // The redirect id is the DocumentId returned by the PDF service, not docId from the insert
        // above; the payload carries the owner, client fields, positions and the three totals.
        return RedirectToPage("/DocumentView", new { id = (await _pdf.CreateDocumentAsync(System.Text.Json.JsonSerializer.Serialize(new { owner, docNumber, doc_type, client_name, client_company, client_street, client_city, client_email, our_reference, payment_terms, notes, positions = positions.Select(p => new { p.PositionType, p.Description, p.Quantity, p.Unit, p.UnitPrice, p.TaxRate, p.TaxAmount, p.Total }).ToList(), Total = total, SubTotal = subtotal, TaxAmount = taxTotal }))).DocumentId });
    }

    /// <summary>
    /// Reads the user's template and counter format for the document type and passes a counter to
    /// DocumentNumberGenerator.Generate.
    /// </summary>
    private async static Task<string?> GenerateDocNumber(Microsoft.Data.Sqlite.SqliteConnection conn, string userId, string docType)
    {
        await using var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
            "select template, counter_format from document_number_settings where user_id = $uid and doc_type = $type limit 1", conn);
        cmd.Parameters.AddWithValue("$uid", userId);
        cmd.Parameters.AddWithValue("$type", docType);
        await using var r = await cmd.ExecuteReaderAsync();
        // Without a settings row for this user and type there is no number, and null goes back to
        // the caller.
        if (!await r.ReadAsync()) return null;

        var template = r.GetString(0);
        var format = r.GetString(1);

        var counter = 0;
        var now = DateTime.Now;
        // periodText serves only as a flag: for "YYYY", "YY" or "MM" the counter is computed, and
        // for any other format it stays 0.
        var periodText = format switch
        {
            "YYYY" => now.ToString("yyyy"),
            "YY" => now.ToString("yy"),
            "MM" => now.ToString("MM"),
            _ => ""
        };
        if (!string.IsNullOrEmpty(periodText))
        {
            await using var c = new Microsoft.Data.Sqlite.SqliteCommand(
                "select count(*) from document_registry where created_by_user_id = $uid and doc_type = $type", conn);
            c.Parameters.AddWithValue("$uid", userId);
            c.Parameters.AddWithValue("$type", docType);
            var res = await c.ExecuteScalarAsync();
            // The counter counts all registry rows for this user and type, with no date filter;
            // with 4 existing rows it becomes 5.
            counter = (res is long l ? (int)l : 0) + 1;
        }

        return Services.DocumentNumberGenerator.Generate(template, counter);
    }

    private List<Models.Models.DocumentPosition>? ParsePositions(string? json)
    {
        // Null, empty or whitespace input gives null, which the caller turns into an empty list.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Any exception, such as malformed JSON, a non-array "positions" or a non-numeric
        // quantity, is caught and gives null, so one bad element drops the whole list.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // The JSON must be an object with a "positions" property; without one, null is
            // returned.
            if (!doc.RootElement.TryGetProperty("positions", out var arr)) return null;
            var list = new List<Models.Models.DocumentPosition>();
            foreach (var el in arr.EnumerateArray())
            {
                // Missing fields take defaults: type "item", description "", quantity 0, unit
                // null, unit price 0 and tax rate 19, so a bare {} becomes a zero-value item.
                list.Add(new Models.Models.DocumentPosition
                {
                    PositionType = el.TryGetProperty("type", out var pt) ? pt.GetString() ?? "item" : "item",
                    Description = el.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                    Quantity = el.TryGetProperty("quantity", out var q) ? q.GetDecimal() : 0,
                    Unit = el.TryGetProperty("unit", out var u) ? u.GetString() : null,
                    UnitPrice = el.TryGetProperty("unit_price", out var up) ? up.GetDecimal() : 0,
                    TaxRate = el.TryGetProperty("tax_rate", out var tr) ? tr.GetDecimal() : 19,
                });
            }
            return list;
        }
        catch { return null; }
    }

    private string? GetUserId()
    {
        // Returns null when no user is authenticated, and also when the user has no NameIdentifier
        // claim.
        if (!(User?.Identity?.IsAuthenticated ?? false)) return null;
        return User!.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
    }
}
