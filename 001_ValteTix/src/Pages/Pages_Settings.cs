/*
 * Renders the "E-Mail & Sicherheit" block of the settings form as raw HTML into the page output:
 * mail-sending options, a provider-template picker, SMTP security mode, mail template texts, BCC
 * and receipt defaults, mail limits, and password-reset and two-factor settings.
 * WriteEmailSecuritySectionAsync alternates fixed markup with values from SettingsPageData, and it
 * routes each value through two helpers. WriteBoundAttribute adds an attribute only when there is
 * something to show. WriteOption emits one option element, optionally marked selected. The section
 * ends with two submit buttons that post the same fields, one of them to the TestMail handler.
 */
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
namespace ValteTix.Pages;

internal sealed partial class Pages_Settings : Page
{
    /// <summary>
    /// Writes everything synchronously and hands back an already completed task, so awaiting it
    /// adds no delay; it reads data.Mail and data.Security but changes neither.
    /// </summary>
    private Task WriteEmailSecuritySectionAsync(SettingsPageData data)
    {
        // Every checkbox here posts the value "true" only when it is ticked; an unticked box sends
        // nothing, so the receiving side has to treat a missing field as false.
        WriteLiteral("\n            <h2 class=\"h5\">E-Mail &amp; Sicherheit</h2>\n            <div class=\"muted mb-3\">E-Mail-Funktionen sind optional. Wenn sie deaktiviert sind, bleiben Passwort-Reset per Mail und späterer Belegversand ausgeblendet bzw. inaktiv.</div>\n            <label class=\"form-check mb-3\"><input class=\"form-check-input\" name=\"mailEnabled\" type=\"checkbox\" value=\"true\"");
        WriteBoundAttribute("checked", data.Mail.Enabled);
        WriteLiteral("> E-Mail-Funktionen aktivieren</label>\n            <div class=\"status-note mb-3\">\n                <label class=\"field-label\">Anbieter-Vorlage</label>\n                <div class=\"row g-2 align-items-end\">\n                    <div class=\"col-md-7\"><select class=\"form-select\" data-mail-provider-template>\n                        ");
        // The provider select has no name attribute, so the browser never posts the chosen
        // template with the form; no option is preselected because WriteOption is called without
        // the selected flag.
        WriteOption(__tagHelperAttribute_47.Value, "Keine Vorlage laden");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_57.Value, "IONOS / 1&amp;1");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_58.Value, "Gmail / Google Workspace");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_59.Value, "Microsoft 365 / Outlook.com");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_60.Value, "STRATO");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_61.Value, "WEB.DE");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_62.Value, "GMX");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_63.Value, "Freenet");
        WriteLiteral("\n                        ");
        WriteOption(__tagHelperAttribute_64.Value, "T-Online");
        WriteLiteral("\n                    </select></div>\n                    <div class=\"col-md-5\"><button class=\"btn btn-outline-secondary w-100\" type=\"button\" data-apply-mail-provider>Vorlage uebernehmen</button></div>\n                </div>\n                <div class=\"muted small mt-2\">Vorlagen setzen Server, Port und TLS. Benutzername, Passwort und Absenderadresse muessen weiterhin zur eigenen Mailbox passen.</div>\n            </div>\n            <div class=\"form-grid\">\n                <div><label class=\"field-label\">SMTP-Server</label><input class=\"form-control\" name=\"smtpHost\"");
        // Host and port go through WriteBoundAttribute, so a null host leaves the input without a
        // value attribute, while a numeric port, even 0, is always written because only null and
        // false are dropped.
        WriteBoundAttribute("value", data.Mail.SmtpHost);
        WriteLiteral(" placeholder=\"smtp.example.de\"></div>\n                <div><label class=\"field-label\">SMTP-Port</label><input class=\"form-control\" name=\"smtpPort\" type=\"number\" min=\"1\" max=\"65535\"");
        WriteBoundAttribute("value", data.Mail.SmtpPort);
        WriteLiteral("></div>\n                <div class=\"span-2\">\n                    <label class=\"field-label\">Sicherheit / Verschluesselung</label>\n                    <select class=\"form-select\" name=\"securityMode\" data-mail-security-mode>\n                        ");
        // The saved SecurityMode string decides the selection when it is set; only when it is
        // blank do the UseStartTls flag and the port decide. For example, blank mode, UseStartTls
        // true and port 587 selects this STARTTLS option, while the same with port 465 selects the
        // next one.
        WriteOption(__tagHelperAttribute_65.Value, "STARTTLS / TLS nach Verbindungsaufbau, meist Port 587",
            data.Mail.SecurityMode == "StartTls" || (string.IsNullOrWhiteSpace(data.Mail.SecurityMode) && data.Mail.UseStartTls && data.Mail.SmtpPort != 465));
        WriteLiteral("\n                        ");
        // Mirrors the STARTTLS condition with the port test flipped, so a blank mode with
        // UseStartTls true selects exactly one of the two TLS options.
        WriteOption(__tagHelperAttribute_66.Value, "SSL/TLS sofort beim Verbinden, meist Port 465",
            data.Mail.SecurityMode == "SslOnConnect" || (string.IsNullOrWhiteSpace(data.Mail.SecurityMode) && data.Mail.UseStartTls && data.Mail.SmtpPort == 465));
        WriteLiteral("\n                        ");
        // A blank mode with UseStartTls false lands here. A SecurityMode that is not blank and
        // matches none of the three strings selects nothing, and the browser then shows the first
        // option.
        WriteOption(__tagHelperAttribute_67.Value, "Keine Verschluesselung",
            data.Mail.SecurityMode == "None" || (!data.Mail.UseStartTls && string.IsNullOrWhiteSpace(data.Mail.SecurityMode)));
        // The hidden useStartTls field always posts "true" no matter which security mode is
        // picked.
        WriteLiteral("\n                    </select>\n                    <input type=\"hidden\" name=\"useStartTls\" value=\"true\" data-mail-use-tls-hidden>\n                </div>\n                <div class=\"span-2 status-note settings-cert-note\">\n                    <label class=\"form-check mb-1\">\n                        <input class=\"form-check-input\" name=\"allowInvalidCertificate\" type=\"checkbox\" value=\"true\"");
        WriteBoundAttribute("checked", data.Mail.AllowInvalidCertificate);
        WriteLiteral(">\n                        <strong>Zertifikatsfehler akzeptieren</strong>\n                    </label>\n                    <div class=\"muted small\">Nur aktivieren, wenn es der eigene Mailserver ist und der Versand sonst wegen Zertifikatspruefung scheitert. Fuer oeffentliche Anbieter sollte diese Option ausgeschaltet bleiben.</div>\n                </div>\n                <div><label class=\"field-label\">SMTP-Benutzer</label><input class=\"form-control\" name=\"userName\"");
        WriteBoundAttribute("value", data.Mail.UserName);
        // The password input is never prefilled, so the stored SMTP password is not written into
        // the page.
        WriteLiteral(" autocomplete=\"off\"></div>\n                <div>\n                    <label class=\"field-label\">SMTP-Passwort</label>\n                    <input class=\"form-control\" name=\"password\" type=\"password\" autocomplete=\"new-password\" placeholder=\"Leer lassen, um geschützt gespeichertes Passwort zu behalten\">\n                    <div class=\"muted small mt-1\">Das Passwort wird lokal geschützt gespeichert und nicht mehr als Klartext in der Datenbank abgelegt.</div>\n                </div>\n                <div><label class=\"field-label\">Absenderadresse</label><input class=\"form-control\" name=\"fromAddress\"");
        WriteBoundAttribute("value", data.Mail.FromAddress);
        WriteLiteral(" placeholder=\"buero@example.de\"></div>\n                <div><label class=\"field-label\">Absendername</label><input class=\"form-control\" name=\"fromName\"");
        WriteBoundAttribute("value", data.Mail.FromName);
        WriteLiteral(" placeholder=\"A4W Auftrag4Works\"></div>\n                <div class=\"wide mail-template-edit-card\">\n                    <h3 class=\"h6 mb-1\">E-Mail-Anschreiben und Versandvorlagen</h3>\n                    <div class=\"muted small mb-2\">Diese Firmenvorlage gilt für den Belegversand, solange beim jeweiligen Kunden kein eigenes Anschreiben hinterlegt ist.</div>\n                    <label class=\"field-label\">Beleg-E-Mail Betreffvorlage</label>\n                    <input class=\"form-control\" name=\"documentEmailSubjectTemplate\"");
        WriteBoundAttribute("value", data.Mail.DocumentEmailSubjectTemplate);
        // The placeholder shows the default subject from EvtetecStore; if that call returned null
        // the placeholder attribute would simply be left out.
        WriteBoundAttribute("placeholder", EvtetecStore.DefaultDocumentEmailSubjectTemplate());
        WriteLiteral(">\n                    <div class=\"muted small mt-1\">Platzhalter: {{DocumentType}}, {{DocumentNumber}}, {{CustomerName}}, {{CompanyName}}.</div>\n                    <label class=\"field-label\">Beleg-E-Mail Textvorlage</label>\n                    <textarea class=\"form-control\" name=\"documentEmailBodyTemplate\" rows=\"11\">");
        // The body template goes through Write rather than WriteLiteral, so it is HTML-encoded and
        // markup in the saved text cannot break out of the textarea.
        Write(data.Mail.DocumentEmailBodyTemplate);
        WriteLiteral("</textarea>\n                    <div class=\"muted small mt-1\">Platzhalter: {{Greeting}}, {{DocumentArticle}}, {{DocumentLabel}}, {{PdfNote}}, {{DocumentDate}}, {{AmountLine}}, {{DueDateLine}}, {{GrossTotal}}, {{OpenAmount}}, {{CustomerContact}}, {{CompanyName}}, {{SenderLines}}, {{EmployeeName}}.</div>\n                </div>\n                <label class=\"form-check wide\">\n                    <input class=\"form-check-input\" name=\"blindCopyEnabled\" type=\"checkbox\" value=\"true\"");
        WriteBoundAttribute("checked", data.Mail.BlindCopyEnabled);
        WriteLiteral(">\n                    Beleg- und Test-E-Mails standardmaessig als Blindkopie mitsenden\n                </label>\n                <div class=\"wide\">\n                    <label class=\"field-label\">Blindkopie-Adressen</label>\n                    <textarea class=\"form-control\" name=\"blindCopyAddress\" rows=\"3\" placeholder=\"kontrolle@example.de&#10;buchhaltung@example.de\">");
        // The saved BCC list is encoded into the textarea as it is, keeping whatever line breaks
        // or separators it was stored with.
        Write(data.Mail.BlindCopyAddress);
        WriteLiteral("</textarea>\n                    <div class=\"muted small mt-1\">Eine Adresse pro Zeile, alternativ mit Komma oder Semikolon trennen. BCC ist fuer Kunden nicht sichtbar und kann im Versanddialog je Mail angepasst werden.</div>\n                </div>\n                <label class=\"form-check wide\">\n                    <input class=\"form-check-input\" name=\"requestReadReceiptByDefault\" type=\"checkbox\" value=\"true\"");
        WriteBoundAttribute("checked", data.Mail.RequestReadReceiptByDefault);
        WriteLiteral(">\n                    Lesebestaetigung standardmaessig anfordern\n                </label>\n                <label class=\"form-check wide\">\n                    <input class=\"form-check-input\" name=\"requestDeliveryReceiptByDefault\" type=\"checkbox\" value=\"true\"");
        WriteBoundAttribute("checked", data.Mail.RequestDeliveryReceiptByDefault);
        WriteLiteral(">\n                    Uebertragungsbestaetigung standardmaessig anfordern\n                    <div class=\"muted small mt-1\">Bestaetigungen werden nur angefordert. Ob eine Rueckmeldung kommt, entscheidet der empfangende Mailserver oder Mailclient.</div>\n                </label>\n                <div><label class=\"field-label\">Max. Mails pro Stunde</label><input class=\"form-control\" name=\"maxMailsPerHour\" type=\"number\" min=\"1\" max=\"1000\"");
        WriteBoundAttribute("value", data.Mail.MaxMailsPerHour);
        WriteLiteral("></div>\n                <div><label class=\"field-label\">Mailprotokoll Monate</label><input class=\"form-control\" name=\"mailLogRetentionMonths\" type=\"number\" min=\"1\" max=\"120\"");
        WriteBoundAttribute("value", data.Mail.LogRetentionMonths);
        WriteLiteral("></div>\n                <div><label class=\"field-label\">Max. Mailprotokolleinträge</label><input class=\"form-control\" name=\"maxMailLogEntries\" type=\"number\" min=\"100\" max=\"100000\"");
        WriteBoundAttribute("value", data.Mail.MaxLogEntries);
        WriteLiteral("></div>\n                <div class=\"wide\">\n                    <label class=\"field-label\">Empfaengeradresse fuer Testmail</label>\n                    <input class=\"form-control\" name=\"testRecipient\"");
        // The test recipient starts out as the sender address, so a test mail goes to the own
        // mailbox unless the user types another address.
        WriteBoundAttribute("value", data.Mail.FromAddress);
        WriteLiteral(" placeholder=\"adresse@example.de\">\n                    <div class=\"muted small mt-1\">Nur fuer den Button \"Einstellungen speichern und Testmail senden\". Tragen Sie hier die Adresse ein, an die die Testmail geschickt werden soll.</div>\n                </div>\n                <label class=\"form-check wide\"><input class=\"form-check-input\" name=\"passwordResetEnabled\" type=\"checkbox\" value=\"true\"");
        // From here the fields come from data.Security instead of data.Mail, but they still belong
        // to the same form and are posted with it.
        WriteBoundAttribute("checked", data.Security.PasswordResetEnabled);
        WriteLiteral("> Passwort vergessen per E-Mail erlauben</label>\n                <div><label class=\"field-label\">Reset-Link gültig Minuten</label><input class=\"form-control\" name=\"passwordResetTokenMinutes\" type=\"number\" min=\"5\" max=\"240\"");
        WriteBoundAttribute("value", data.Security.PasswordResetTokenMinutes);
        WriteLiteral("></div>\n                <div><label class=\"field-label\">Reset-Anfragen pro Stunde/IP</label><input class=\"form-control\" name=\"passwordResetRequestsPerHour\" type=\"number\" min=\"1\" max=\"50\"");
        WriteBoundAttribute("value", data.Security.PasswordResetRequestsPerHour);
        WriteLiteral("></div>\n                <label class=\"form-check wide\">\n                    <input class=\"form-check-input\" name=\"twoFactorAvailable\" type=\"checkbox\" value=\"true\"");
        WriteBoundAttribute("checked", data.Security.TwoFactorAvailable);
        // Both buttons submit the same form; the second one overrides the target with formaction
        // so the identical field set reaches the TestMail handler instead of the default one.
        WriteLiteral(">\n                    Zwei-Faktor-Anmeldung per E-Mail-Code erlauben\n                    <div class=\"muted small mt-1\">Nach korrektem Passwort sendet A4W einen 6-stelligen Code an die Mitarbeiter-E-Mail. Pro Mitarbeiter in der Mitarbeiterpflege aktivierbar.</div>\n                </label>\n            </div>\n            <div class=\"status-note mt-3\">Sicherheitsstandard: Reset-Links und Zwei-Faktor-Codes werden nur gehasht gespeichert, laufen zeitlich ab und verraten beim Anfordern nicht, ob ein Benutzer existiert.</div>\n            <div class=\"d-flex gap-2 flex-wrap mt-3\">\n                <button class=\"btn btn-primary\">E-Mail &amp; Sicherheit speichern</button>\n                <button class=\"btn btn-outline-primary\" type=\"submit\" formaction=\"?handler=TestMail\">Einstellungen speichern und Testmail senden</button>\n            </div>\n        ");
        return Task.CompletedTask;
    }

    // Razor rules for a single bound attribute value: null or false drops the attribute, true repeats its name.
    private void WriteBoundAttribute(string name, object? value)
    {
        // "value is false" only matches a boxed bool false, so unticked checkboxes lose their
        // attribute; an empty string or a zero number still produces an attribute.
        if (value is null || value is false) return;
        WriteLiteral(" " + name + "=\"");
        // A true flag is written in the repeated-name form, so a ticked checkbox gets
        // checked="checked".
        if (value is true) WriteLiteral(name);
        else Write(value);
        // Closes the quote opened above; the leading space written before the name keeps the
        // attribute apart from whatever came before it.
        WriteLiteral("\"");
    }

    /// <summary>
    /// The option value is HTML-encoded through Write, but the visible text goes out through
    /// WriteLiteral unencoded. That is why the provider labels carry "&amp;amp;" already escaped,
    /// and why callers must pass text that is already valid HTML.
    /// </summary>
    private void WriteOption(object? value, string text, bool selected = false)
    {
        WriteLiteral("<option value=\"");
        Write(value);
        WriteLiteral("\"");
        // The attribute is written only when selected is true; callers that leave out the argument
        // get an option that is not preselected.
        if (selected) WriteLiteral(" selected=\"selected\"");
        WriteLiteral(">");
        WriteLiteral(text);
        WriteLiteral("</option>");
    }
}
