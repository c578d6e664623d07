/*
 * Sends one e-mail over a raw SMTP connection and records every attempt in the store's mail log.
 * SendAsync checks the store's send gate, then calls SendSmtpAsync, which connects, optionally
 * wraps the stream in TLS, authenticates, and submits the message built by BuildMessage through an
 * SmtpSession. Whether the attempt is blocked, accepted or fails, the result is turned into a
 * German note that is both logged and returned, so callers never see an exception from the SMTP
 * exchange. Mail settings and the decrypted password come from the store's loaded data on each
 * call.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using ValteTix.Models;

namespace ValteTix.Services;

public sealed class EmailService
{
    private readonly EvtetecStore _store;

    public EmailService(EvtetecStore store)
    {
        _store = store;
    }

    /// <summary>
    /// The log shows the deduplicated To list joined by ", ", or the raw recipient text if
    /// splitting yields nothing. Each path writes exactly one log entry with status "Blockiert",
    /// "Akzeptiert" or "Fehler" and the elapsed milliseconds.
    /// </summary>
    public async Task<EmailSendResult> SendAsync(EmailSendRequest request)
    {
        var started = DateTime.UtcNow;
        var toRecipients = SplitRecipientList(request.Recipient);
        var blindCopyRecipients = SplitRecipientList(request.BlindCopyRecipient ?? "");
        var recipient = toRecipients.Count == 0 ? request.Recipient ?? "" : string.Join(", ", toRecipients);
        var subject = request.Subject ?? "";
        var purpose = request.Purpose ?? "";
        var ipAddress = request.IpAddress ?? "";
        var data = _store.Load();

        // The store decides whether mail may go out at all. When it refuses, no connection is
        // opened and its reason becomes the result text.
        if (!_store.CanSendMail(data, out var blockReason))
        {
            _store.AddMailLog(request.EmployeeId, recipient, subject, purpose, "Blockiert", blockReason, ipAddress, ElapsedMs(started));
            return new EmailSendResult(false, blockReason);
        }

        try
        {
            var outcome = await SendSmtpAsync(data.Mail, _store.DecryptMailPassword(data.Mail), request);
            var security = MailSecurityText(data.Mail);
            var blindCopyInfo = blindCopyRecipients.Count == 0 ? "" : " Blindkopie an " + string.Join(", ", blindCopyRecipients) + " wurde mit uebergeben.";
            var receiptInfo = BuildReceiptNote(outcome);
            var note = $"SMTP-Server hat die Nachricht akzeptiert ({data.Mail.SmtpHost}:{data.Mail.SmtpPort}, {security}).{blindCopyInfo}{receiptInfo} Zustellung im Postfach kann danach noch durch Provider, Spamfilter oder Alias-Regeln beeinflusst werden.";
            _store.AddMailLog(request.EmployeeId, recipient, subject, purpose, "Akzeptiert", note, ipAddress, ElapsedMs(started));
            return new EmailSendResult(true, note);
        }
        catch (Exception ex)
        {
            var note = BuildFailureMessage(data.Mail, ex);
            _store.AddMailLog(request.EmployeeId, recipient, subject, purpose, "Fehler", note, ipAddress, ElapsedMs(started));
            return new EmailSendResult(false, note);
        }
    }

    /// <summary>
    /// Address validation runs before connecting, so a malformed recipient fails without network
    /// traffic. The command order follows SMTP: greeting, EHLO, optional STARTTLS with a second
    /// EHLO, AUTH LOGIN, MAIL FROM, one RCPT per address, DATA, then QUIT.
    /// </summary>
    private static async Task<SmtpSendOutcome> SendSmtpAsync(MailSettings settings, string password, EmailSendRequest request)
    {
        if (string.IsNullOrWhiteSpace(settings.SmtpHost)) throw new InvalidOperationException("SMTP-Server fehlt.");
        if (string.IsNullOrWhiteSpace(settings.FromAddress)) throw new InvalidOperationException("Absenderadresse fehlt.");
        if (string.IsNullOrWhiteSpace(request.Recipient)) throw new InvalidOperationException("Empfaengeradresse fehlt.");
        var recipients = ParseRecipientList(request.Recipient);
        if (recipients.Count == 0) throw new InvalidOperationException("Empfaengeradresse fehlt.");

        // One 45-second token covers the connect, the TLS handshake and every read and write, so
        // the whole session shares one deadline.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(settings.SmtpHost, settings.SmtpPort, cts.Token);
        var network = tcp.GetStream();
        Stream stream = network;

        try
        {
            var mode = NormalizeMode(settings);
            if (mode == "SslOnConnect")
                stream = await WrapSslAsync(stream, settings, cts.Token);

            using var smtp = new SmtpSession(stream, cts.Token);
            await smtp.ExpectAsync(220);
            var ehloName = BuildEhloName(settings);
            var capabilities = await smtp.EhloAsync(ehloName);

            if (mode == "StartTls")
            {
                // After STARTTLS the session must read and write through the new TLS stream, and
                // the capabilities are requested again because servers may advertise different
                // extensions once encrypted.
                await smtp.CommandAsync("STARTTLS", 220);
                stream = await WrapSslAsync(stream, settings, cts.Token);
                smtp.ResetStream(stream);
                capabilities = await smtp.EhloAsync(ehloName);
            }

            if (!string.IsNullOrWhiteSpace(settings.UserName))
            {
                await smtp.CommandAsync("AUTH LOGIN", 334);
                await smtp.CommandAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.UserName)), 334);
                await smtp.CommandAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? "")), 235);
            }

            // DSN parameters are only added when the server lists DSN among its EHLO keywords,
            // which avoids a rejected MAIL FROM. RET=HDRS asks for headers only in the
            // notification.
            var requestDeliveryReceipt = request.RequestDeliveryReceipt && capabilities.Contains("DSN");
            await smtp.CommandAsync("MAIL FROM:<" + settings.FromAddress.Trim() + ">" + (requestDeliveryReceipt ? " RET=HDRS" : ""), 250);
            foreach (var toRecipient in recipients)
                await smtp.CommandAsync("RCPT TO:<" + toRecipient + ">" + (requestDeliveryReceipt ? " NOTIFY=SUCCESS,FAILURE,DELAY" : ""), 250, 251);
            // Blind-copy addresses get their own RCPT commands without NOTIFY and never appear in
            // the message headers.
            foreach (var bccRecipient in ParseRecipientList(request.BlindCopyRecipient))
                await smtp.CommandAsync("RCPT TO:<" + bccRecipient + ">", 250, 251);
            await smtp.CommandAsync("DATA", 354);
            // BuildMessage already ends with the lone "." line, so the following 250 acknowledges
            // the whole message.
            await smtp.WriteDataAsync(BuildMessage(settings, request));
            await smtp.ExpectAsync(250);
            await smtp.CommandAsync("QUIT", 221);
            // The third flag records that a delivery receipt was wanted but could not be requested
            // because DSN was not offered.
            return new SmtpSendOutcome(request.RequestReadReceipt, requestDeliveryReceipt, request.RequestDeliveryReceipt && !requestDeliveryReceipt);
        }
        finally
        {
            if (network is not null) await network.DisposeAsync();
        }
    }

    /// <summary>
    /// Certificate errors are accepted only when AllowInvalidCertificate is set; otherwise any
    /// policy error aborts the handshake. Only TLS 1.2 and 1.3 are offered, and online revocation
    /// checking is turned off together with certificate validation.
    /// </summary>
    private static async Task<SslStream> WrapSslAsync(Stream stream, MailSettings settings, CancellationToken cancellationToken)
    {
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false, userCertificateValidationCallback: (_, _, _, errors) =>
            settings.AllowInvalidCertificate || errors == SslPolicyErrors.None);

        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = settings.SmtpHost,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = settings.AllowInvalidCertificate ? X509RevocationMode.NoCheck : X509RevocationMode.Online
        }, cancellationToken);

        return ssl;
    }

    /// <summary>
    /// Builds the complete DATA payload including the terminating "." line. Without usable
    /// attachments the body is the single MIME part; otherwise a multipart/mixed message holds the
    /// body as first part and one base64 part per attachment.
    /// </summary>
    private static string BuildMessage(MailSettings settings, EmailSendRequest request)
    {
        var fromName = string.IsNullOrWhiteSpace(settings.FromName) ? "A4W Auftrag4Works" : settings.FromName.Trim();
        var recipients = ParseRecipientList(request.Recipient);
        var sb = new StringBuilder();
        sb.AppendLine($"From: {FormatMailboxHeader(settings.FromAddress, fromName)}");
        sb.AppendLine($"To: {FormatAddressHeader(recipients)}");
        sb.AppendLine($"Subject: {EncodeHeader(request.Subject ?? "")}");
        sb.AppendLine($"Date: {DateTimeOffset.Now:R}");
        sb.AppendLine($"Message-ID: <{Guid.NewGuid():N}@{BuildSenderDomain(settings)}>");
        AppendReceiptHeaders(sb, settings, request);
        sb.AppendLine("MIME-Version: 1.0");
        // Attachments with empty content are dropped, so a list of only empty files produces the
        // single-part form.
        var attachments = request.Attachments?.Where(x => x.Content.Length > 0).ToList() ?? [];
        if (attachments.Count == 0)
        {
            sb.AppendLine(request.IsHtml ? "Content-Type: text/html; charset=utf-8" : "Content-Type: text/plain; charset=utf-8");
            sb.AppendLine("Content-Transfer-Encoding: quoted-printable");
            sb.AppendLine();
            // Quoted-printable encoding runs first and dot-stuffing second, so soft-broken
            // continuation lines that start with "." are also doubled.
            sb.AppendLine(DotStuff(EncodeQuotedPrintable(request.Body ?? "")));
            sb.AppendLine(".");
            return sb.ToString();
        }

        var boundary = "a4w-" + Guid.NewGuid().ToString("N");
        sb.AppendLine($"Content-Type: multipart/mixed; boundary=\"{boundary}\"");
        sb.AppendLine();
        sb.AppendLine($"--{boundary}");
        sb.AppendLine(request.IsHtml ? "Content-Type: text/html; charset=utf-8" : "Content-Type: text/plain; charset=utf-8");
        sb.AppendLine("Content-Transfer-Encoding: quoted-printable");
        sb.AppendLine();
        sb.AppendLine(DotStuff(EncodeQuotedPrintable(request.Body ?? "")));
        foreach (var attachment in attachments)
        {
            sb.AppendLine($"--{boundary}");
            // Each file name is given twice: an ASCII-only quoted fallback and an RFC 2231 UTF-8
            // percent-encoded form for clients that support it.
            sb.AppendLine($"Content-Type: {SafeContentType(attachment.ContentType)}; name=\"{EncodeMimeParameterFallback(attachment.FileName)}\"; name*=UTF-8''{EncodeMimeParameterStar(attachment.FileName)}");
            sb.AppendLine("Content-Transfer-Encoding: base64");
            sb.AppendLine($"Content-Disposition: attachment; filename=\"{EncodeMimeParameterFallback(attachment.FileName)}\"; filename*=UTF-8''{EncodeMimeParameterStar(attachment.FileName)}");
            sb.AppendLine();
            sb.AppendLine(Convert.ToBase64String(attachment.Content, Base64FormattingOptions.InsertLineBreaks));
        }
        sb.AppendLine($"--{boundary}--");
        sb.AppendLine(".");
        return sb.ToString();
    }

    /// <summary>
    /// Doubles a leading "." on every line so no body line can be taken for the end-of-data marker;
    /// "." becomes ".." and ".x" becomes "..x". Line endings are unified to CRLF first.
    /// </summary>
    private static string DotStuff(string text)
    {
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return string.Join("\r\n", normalized.Split('\n').Select(line => line.StartsWith('.') ? "." + line : line));
    }

    private static List<string> SplitRecipientList(string? value)
    {
        return (value ?? "")
            .Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<string> ParseRecipientList(string? value)
    {
        var recipients = new List<string>();
        foreach (var item in SplitRecipientList(value))
        {
            System.Net.Mail.MailAddress parsed;
            try
            {
                parsed = new System.Net.Mail.MailAddress(item);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("Ungueltige Empfaengeradresse: " + item, ex);
            }

            if (!string.Equals(parsed.Address, item, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ungueltige Empfaengeradresse: " + item);
            if (!recipients.Contains(parsed.Address, StringComparer.OrdinalIgnoreCase))
                recipients.Add(parsed.Address);
        }

        return recipients;
    }

    private static string FormatAddressHeader(IReadOnlyList<string> recipients)
    {
        return recipients.Count == 0 ? "" : string.Join(", ", recipients.Select(x => "<" + x + ">"));
    }

    /// <summary>
    /// Disposition-Notification-To is only written when a read receipt is requested and a sender
    /// address exists.
    /// </summary>
    private static void AppendReceiptHeaders(StringBuilder headers, MailSettings settings, EmailSendRequest request)
    {
        var from = string.IsNullOrWhiteSpace(settings.FromAddress) ? "" : settings.FromAddress.Trim();
        if (string.IsNullOrWhiteSpace(from)) return;
        if (request.RequestReadReceipt)
            headers.AppendLine($"Disposition-Notification-To: <{from}>");
    }

    /// <summary>
    /// Produces a sentence fragment with a leading space for the log note, or "" when nothing was
    /// requested. For a read receipt plus DSN it reads " Lesebestaetigung und
    /// Uebertragungsbestaetigung per SMTP-DSN wurde angefordert."
    /// </summary>
    private static string BuildReceiptNote(SmtpSendOutcome outcome)
    {
        if (!outcome.ReadReceiptRequested && !outcome.DeliveryReceiptRequested && !outcome.DeliveryReceiptSkipped)
            return "";

        var requests = new List<string>();
        if (outcome.ReadReceiptRequested)
            requests.Add("Lesebestaetigung");
        if (outcome.DeliveryReceiptRequested)
            requests.Add("Uebertragungsbestaetigung per SMTP-DSN");

        var skipped = outcome.DeliveryReceiptSkipped ? " Uebertragungsbestaetigung wurde nicht angefordert, weil der SMTP-Server DSN nicht angeboten hat." : "";
        return requests.Count == 0
            ? skipped
            : " " + string.Join(" und ", requests) + " wurde angefordert." + skipped;
    }

    /// <summary>
    /// Any character above 127 turns the whole subject into one UTF-8 base64 encoded word; pure
    /// ASCII is kept as text with CR and LF removed so it stays on one header line.
    /// </summary>
    private static string EncodeHeader(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return value.Any(c => c > 127)
            ? "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?="
            : value.Replace("\r", "").Replace("\n", "");
    }

    private static string FormatMailboxHeader(string address, string displayName)
    {
        var safeAddress = (address ?? "").Replace("\r", "").Replace("\n", "").Trim();
        var safeDisplayName = EncodeDisplayName(displayName);
        return string.IsNullOrWhiteSpace(safeDisplayName)
            ? "<" + safeAddress + ">"
            : safeDisplayName + " <" + safeAddress + ">";
    }

    /// <summary>
    /// ASCII names become a quoted string with backslashes and quotes escaped; non-ASCII names
    /// become a base64 encoded word.
    /// </summary>
    private static string EncodeDisplayName(string value)
    {
        var safe = (value ?? "").Replace("\r", "").Replace("\n", "").Trim();
        if (string.IsNullOrWhiteSpace(safe)) return "";
        return safe.Any(c => c > 127)
            ? "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(safe)) + "?="
            : "\"" + safe.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Every character outside printable ASCII, plus quote and backslash, becomes "_", so "Bericht
    /// Ä.pdf" becomes "Bericht _.pdf".
    /// </summary>
    private static string EncodeMimeParameterFallback(string value)
    {
        var safe = SanitizeFileName(value);
        var sb = new StringBuilder(safe.Length);
        foreach (var c in safe)
            sb.Append(c >= ' ' && c <= '~' && c != '"' && c != '\\' ? c : '_');
        return sb.Length == 0 ? "anlage.bin" : sb.ToString();
    }

    /// <summary>
    /// Percent-encodes each UTF-8 byte except letters, digits, "-", "." and "_"; "Bericht Ä.pdf"
    /// becomes "Bericht%20%C3%84.pdf".
    /// </summary>
    private static string EncodeMimeParameterStar(string value)
    {
        var safe = SanitizeFileName(value);
        var bytes = Encoding.UTF8.GetBytes(safe);
        var sb = new StringBuilder(bytes.Length * 3);
        foreach (var b in bytes)
        {
            var c = (char)b;
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_')
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }

        return sb.Length == 0 ? "anlage.bin" : sb.ToString();
    }

    /// <summary>
    /// Removes path separators, quotes and line breaks. A name made only of those characters ends
    /// up empty, and the callers then fall back to "anlage.bin".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "anlage.bin"
            : value.Replace("\\", "").Replace("/", "").Replace("\"", "").Replace("\r", "").Replace("\n", "").Trim();
    }

    /// <summary>
    /// Line breaks are removed so the value cannot start a new header line; a blank type becomes
    /// application/octet-stream.
    /// </summary>
    private static string SafeContentType(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "application/octet-stream" : value.Replace("\r", "").Replace("\n", "");
    }

    private static string BuildEhloName(MailSettings settings)
    {
        return BuildSenderDomain(settings);
    }

    private static string BuildSenderDomain(MailSettings settings)
    {
        var from = settings.FromAddress?.Trim() ?? "";
        var at = from.LastIndexOf('@');
        var domain = at >= 0 && at < from.Length - 1 ? from[(at + 1)..] : "";
        if (string.IsNullOrWhiteSpace(domain))
            domain = settings.SmtpHost?.Trim() ?? "";

        var clean = domain.Trim(['<', '>', '[', ']']).ToLowerInvariant();
        var safe = new string(clean.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray()).Trim('.', '-');
        return string.IsNullOrWhiteSpace(safe) ? "localhost.localdomain" : safe;
    }

    private static string EncodeQuotedPrintable(string value)
    {
        var normalized = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        return string.Join("\r\n", normalized.Split('\n').Select(EncodeQuotedPrintableLine));
    }

    /// <summary>
    /// Encodes one logical line as UTF-8 quoted-printable. A soft break "=" is inserted before a
    /// token that would pass 73 characters, keeping encoded lines under 76; 80 plain letters become
    /// 73, "=", CRLF, then 7. A space or tab at the very end is encoded so it survives transport.
    /// </summary>
    private static string EncodeQuotedPrintableLine(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line);
        var sb = new StringBuilder();
        var linePos = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            var isLast = i == bytes.Length - 1;
            var token = IsQuotedPrintableSafe(b) && (!isLast || (b != (byte)' ' && b != (byte)'\t'))
                ? ((char)b).ToString()
                : "=" + b.ToString("X2");

            if (linePos + token.Length > 73)
            {
                sb.Append("=\r\n");
                linePos = 0;
            }

            sb.Append(token);
            linePos += token.Length;
        }

        return sb.ToString();
    }

    private static bool IsQuotedPrintableSafe(byte value)
    {
        // Allows tab, space and printable ASCII except "=" (61), which must always be escaped.
        return value is 9 or 32 || (value >= 33 && value <= 60) || (value >= 62 && value <= 126);
    }

    private static int ElapsedMs(DateTime started)
    {
        // Clamped to the range from 0 to int.MaxValue, so a clock change during the send cannot
        // give a negative or overflowing value.
        return (int)Math.Min(int.MaxValue, Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds));
    }

    /// <summary>
    /// An explicit SecurityMode wins, compared case-insensitively. Otherwise UseStartTls false
    /// means no encryption, and true means implicit TLS on port 465 and STARTTLS on any other port.
    /// </summary>
    private static string NormalizeMode(MailSettings settings)
    {
        if (string.Equals(settings.SecurityMode, "SslOnConnect", StringComparison.OrdinalIgnoreCase)) return "SslOnConnect";
        if (string.Equals(settings.SecurityMode, "None", StringComparison.OrdinalIgnoreCase)) return "None";
        if (string.Equals(settings.SecurityMode, "StartTls", StringComparison.OrdinalIgnoreCase)) return "StartTls";
        if (!settings.UseStartTls) return "None";
        return settings.SmtpPort == 465 ? "SslOnConnect" : "StartTls";
    }

    private static string MailSecurityText(MailSettings settings)
    {
        return NormalizeMode(settings) switch
        {
            "SslOnConnect" => settings.AllowInvalidCertificate ? "SMTPS/SSL sofort, Zertifikatsfehler akzeptiert" : "SMTPS/SSL sofort",
            "StartTls" => settings.AllowInvalidCertificate ? "STARTTLS, Zertifikatsfehler akzeptiert" : "STARTTLS",
            _ => "ohne Verschluesselung"
        };
    }

    /// <summary>
    /// Adds a hint only for the port 465 and 587 mode mismatches or a rejected certificate, checked
    /// in that order, so at most one hint is appended.
    /// </summary>
    private static string BuildFailureMessage(MailSettings settings, Exception ex)
    {
        var message = $"E-Mail konnte nicht gesendet werden: {ex.GetType().Name}: {ex.Message}";
        var mode = NormalizeMode(settings);
        if (settings.SmtpPort == 465 && mode != "SslOnConnect")
            return message + " Hinweis: Port 465 benoetigt meistens SSL/TLS sofort beim Verbinden. Bitte in den E-Mail-Einstellungen 'SSL/TLS sofort beim Verbinden' waehlen.";
        if (settings.SmtpPort == 587 && mode == "SslOnConnect")
            return message + " Hinweis: Port 587 nutzt meistens STARTTLS. Bitte alternativ 'STARTTLS / TLS nach Verbindungsaufbau' pruefen.";
        if (!settings.AllowInvalidCertificate && (ex is AuthenticationException || ex.InnerException is AuthenticationException))
            return message + " Hinweis: Der Mailserver oder dessen Zertifikat wurde nicht akzeptiert. Wenn es Ihr eigener Server ist, kann testweise 'Zertifikatsfehler akzeptieren' aktiviert werden.";
        return message;
    }

    /// <summary>
    /// Wraps one SMTP conversation on a stream. Each command is written and flushed, then its reply
    /// is read and checked against the accepted codes, raising SmtpTransportException on any other
    /// code.
    /// </summary>
    private sealed class SmtpSession : IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private Stream _stream;
        private StreamReader _reader;

        public SmtpSession(Stream stream, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _stream = stream;
            // The reader leaves the stream open so it can be replaced after STARTTLS without
            // closing the connection underneath.
            _reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        }

        public void ResetStream(Stream stream)
        {
            // The old reader may hold buffered plaintext bytes and is bound to the previous
            // stream, so it is discarded and a new one reads from the TLS stream.
            _reader.Dispose();
            _stream = stream;
            _reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        }

        public async Task CommandAsync(string command, params int[] expected)
        {
            var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            await _stream.WriteAsync(bytes, _cancellationToken);
            await _stream.FlushAsync(_cancellationToken);
            await ExpectAsync(expected);
        }

        public async Task<HashSet<string>> EhloAsync(string ehloName)
        {
            var bytes = Encoding.ASCII.GetBytes("EHLO " + ehloName + "\r\n");
            await _stream.WriteAsync(bytes, _cancellationToken);
            await _stream.FlushAsync(_cancellationToken);
            var response = await ReadResponseAsync();
            if (response.Code != 250) throw new SmtpTransportException($"SMTP-Antwort {response.Code}: {response.Text}");

            // The first line is the server's greeting, so capabilities start at the second line;
            // "250-DSN" gives "DSN" and "250 AUTH LOGIN PLAIN" gives "AUTH".
            return response.Lines.Skip(1).Select(ExtractCapability).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public async Task WriteDataAsync(string data)
        {
            // Normalizes every line ending to CRLF without doubling existing ones, so headers
            // appended with the platform newline are sent in SMTP form.
            var bytes = Encoding.UTF8.GetBytes(data.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
            await _stream.WriteAsync(bytes, _cancellationToken);
            await _stream.FlushAsync(_cancellationToken);
        }

        public async Task ExpectAsync(params int[] expected)
        {
            var response = await ReadResponseAsync();
            if (!expected.Contains(response.Code))
                throw new SmtpTransportException($"SMTP-Antwort {response.Code}: {response.Text}");
        }

        private static string ExtractCapability(string line)
        {
            var text = line.Length > 4 ? line[4..] : "";
            var space = text.IndexOf(' ');
            return (space < 0 ? text : text[..space]).Trim();
        }

        /// <summary>
        /// Reads lines while the fourth character is "-", the SMTP marker for a continued
        /// multi-line reply. The code is taken from the first three characters of the first line,
        /// and the text joins all lines for error messages.
        /// </summary>
        private async Task<(int Code, string Text, IReadOnlyList<string> Lines)> ReadResponseAsync()
        {
            var lines = new List<string>();
            string? line;
            do
            {
                line = await _reader.ReadLineAsync(_cancellationToken);
                if (line is null) throw new SmtpTransportException("SMTP-Verbindung wurde unerwartet geschlossen.");
                lines.Add(line);
            }
            while (line.Length >= 4 && line[3] == '-');

            var first = lines.FirstOrDefault() ?? "";
            if (first.Length < 3 || !int.TryParse(first[..3], out var code))
                throw new SmtpTransportException("SMTP-Antwort konnte nicht gelesen werden: " + string.Join(" ", lines));

            return (code, string.Join(" ", lines), lines);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }

    private sealed class SmtpTransportException : Exception
    {
        public SmtpTransportException(string message) : base(message)
        {
        }
    }
}
