/*
 * Sends email reports over SMTP with MailKit, turning an EmailRequest into a MIME message and
 * optionally attaching uploaded files. SendAsync and SendWithFilesAsync read the same Smtp
 * settings from configuration and call BuildMessage. They then connect, authenticate when a user
 * name is set, send and disconnect, folding every exception into a (false, message) result.
 * BuildMessage copies the caller's files, adds today's renraTo log from a fixed folder when it
 * exists, and puts base64 attachments from the request ahead of the uploads. FindOnvifLogPath
 * searches ready drives for renraTo.log under a folder named by build:productName and keeps the
 * hit in a static field shared by every instance.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using RenraTo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTo.Services
{
    /// <summary>
    /// Each send opens and closes its own SmtpClient, so no connection state is kept between calls.
    /// </summary>
    public class SmtpEmailService : IEmailService
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Static, so a path found by FindOnvifLogPath is reused by every instance for as long as
        /// that file exists.
        /// </summary>
        private static string? _cachedOnvifLogPath;

        public SmtpEmailService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Sends with no uploaded files, so the only attachments are those in request.Attachments
        /// plus the daily log BuildMessage may add. Ok is true only after the message is sent and
        /// the connection closed; on success Error holds a confirmation text, not an error.
        /// </summary>
        public async Task<(bool Ok, string Error)> SendAsync(EmailRequest request, CancellationToken ct = default)
        {
            try
            {
                // Each setting falls back to its default when its key is absent.
                string Host = _configuration.GetValue("Smtp:Host", "smtp.gmail.com")!;
                int Port = _configuration.GetValue("Smtp:Port", 587);
                var UserName = _configuration.GetValue("Smtp:UserName", "bugreports@mediaplayer.example");          // e.g. yourmail@gmail.com
                var Password = _configuration.GetValue("Smtp:Password", "<SMTP_APP_PASSWORD>");          // Gmail App Password if 2FA on
                bool EnableSsl = _configuration.GetValue("Smtp:EnableSsl", true);

                // The message is built before connecting, so a malformed address or bad base64
                // attachment fails without opening a network connection.
                var email = BuildMessage(request, null, ct);

                // Timeout is in milliseconds and applies to each network operation of the client.
                using var smtp = new SmtpClient
                {
                    Timeout = 15000 // 15s
                };
                // Port 465 expects TLS from the first byte, and any other port upgrades a plain
                // connection with STARTTLS. For example, EnableSsl true with port 587 gives
                // StartTls, while EnableSsl false gives None whatever the port.
                var socket = EnableSsl
                    ? (Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls)
                    : SecureSocketOptions.None;

                await smtp.ConnectAsync(Host, Port, socket, ct);
                // A blank user name skips the login and the message is sent unauthenticated.
                if (!string.IsNullOrWhiteSpace(UserName))
                {
                    await smtp.AuthenticateAsync(UserName, Password, ct);
                }

                await smtp.SendAsync(email, ct);
                // Passing true sends QUIT before the socket is closed.
                await smtp.DisconnectAsync(true, ct);

                return (true, "Report Submitted Successfully.");
            }
            catch (Exception ex)
            {
                // Any failure, whether from connecting, logging in, parsing or cancellation, comes
                // back as its message instead of being thrown.
                return (false,ex.Message);
            }
        }

        /// <summary>
        /// Same flow as SendAsync, but the given uploads are attached as well. Files may be null.
        /// </summary>
        public async Task<(bool Ok, string Error)> SendWithFilesAsync(EmailRequest request, IList<IFormFile>? files, CancellationToken ct = default)
        {
            try
            {
                string Host = _configuration.GetValue("Smtp:Host", "smtp.gmail.com")!;
                int Port = _configuration.GetValue("Smtp:Port", 587);
                var UserName = _configuration.GetValue("Smtp:UserName", "bugreports@mediaplayer.example");          // e.g. yourmail@gmail.com
                var Password = _configuration.GetValue("Smtp:Password", "<SMTP_APP_PASSWORD>");          // Gmail App Password if 2FA on
                bool EnableSsl = _configuration.GetValue("Smtp:EnableSsl", true);

                var email = BuildMessage(request, files, ct);

                using var smtp = new SmtpClient
                {
                    Timeout = 15000 // 15s
                };
                var socket = EnableSsl
                    ? (Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls)
                    : SecureSocketOptions.None;

                await smtp.ConnectAsync(Host, Port, socket, ct);
                if (!string.IsNullOrWhiteSpace(UserName))
                {
                    await smtp.AuthenticateAsync(UserName, Password, ct);
                }

                await smtp.SendAsync(email, ct);
                await smtp.DisconnectAsync(true, ct);

                return (true, "Report Submitted Successfully.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from address parsing or base64 decoding are not caught here and reach the
        /// send methods' catch blocks.
        /// </summary>
        private MimeMessage BuildMessage(EmailRequest request, IList<IFormFile>? files, CancellationToken ct)
        {
            // Prepare extra files list (copy to avoid mutating caller list)
            var extraFiles = files != null ? new List<IFormFile>(files) : new List<IFormFile>();

            // Prepare renraTo log as an additional attachment if found
            string basePath = @"C:\ProgramData\onvif camera service\ONVIF Camera Services\Logs";
            // The name carries the local date, so only today's log is attached and older ones are
            // ignored.
            string logFileName = $"renraTo_{DateTime.Now:yyyy-MM-dd}.log";
            string logFilePath = Path.Combine(basePath, logFileName);
            // A missing log is not an error; the message is simply built without it.
            if (File.Exists(logFilePath))
            {
                // FileShare.ReadWrite lets the log be read while another process still has it open
                // for writing.
                using var stream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The content is copied into memory because the FileStream is disposed when this
                // block ends, but the FormFile is read later in the attachment loop.
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;

                // Wrapping the log as an IFormFile sends it through the same attachment loop as
                // the uploads. Offset 0 and length ms.Length cover the whole copy.
                var formFile = new FormFile(ms, 0, ms.Length, "renraToLog", Path.GetFileName(logFilePath))
                {
                    Headers = new HeaderDictionary(),
                    ContentType = "application/octet-stream",
                    ContentDisposition = "form-data; name=\"renraToLog\"; filename=\"" + Path.GetFileName(logFilePath) + "\""
                };
                formFile.Headers["Content-Type"] = formFile.ContentType;
                formFile.Headers["Content-Disposition"] = formFile.ContentDisposition;

                // Added to the copy, so the caller's list is left unchanged.
                extraFiles.Add(formFile);
            }

            var senderDisplayName = "SMP Bug Report";
            var fromAddress = "bugreports@mediaplayer.example";

            var email = new MimeMessage();
            email.From.Add(new MailboxAddress(senderDisplayName, fromAddress));
            // A null To list gives no recipients. Blank entries are skipped in To, Cc and Bcc
            // alike.
            foreach (var to in (request.To ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)))
                email.To.Add(MailboxAddress.Parse(to));
            if (request.Cc != null)
            {
                foreach (var cc in request.Cc.Where(s => !string.IsNullOrWhiteSpace(s)))
                    email.Cc.Add(MailboxAddress.Parse(cc));
            }
            if (request.Bcc != null)
            {
                foreach (var bcc in request.Bcc.Where(s => !string.IsNullOrWhiteSpace(s)))
                    email.Bcc.Add(MailboxAddress.Parse(bcc));
            }
            if (!string.IsNullOrWhiteSpace(request.ReplyTo))
                email.ReplyTo.Add(MailboxAddress.Parse(request.ReplyTo));

            email.Subject = request.Subject;

            // Exactly one of the two bodies is set, chosen by IsHtml.
            var builder = new BodyBuilder
            {
                HtmlBody = request.IsHtml ? request.Body : null,
                TextBody = request.IsHtml ? null : request.Body
            };

            // Add JSON attachments from request.Attachments (base64 encoded)
            if (request.Attachments != null)
            {
                // Request attachments are added before the uploads, so they come first in the
                // message.
                foreach (var att in request.Attachments)
                {
                    // Invalid base64 throws a FormatException here, which the send methods report
                    // as a failed result.
                    var bytes = Convert.FromBase64String(att.Base64);
                    // A blank content type falls back to application/octet-stream;
                    // ContentType.Parse still throws on a malformed one.
                    var contentType = string.IsNullOrWhiteSpace(att.ContentType) ? "application/octet-stream" : att.ContentType;
                    builder.Attachments.Add(att.FileName, bytes, ContentType.Parse(contentType));
                }
            }

            // Add form-upload attachments (IFormFile) if any
            var provider = new FileExtensionContentTypeProvider();
            foreach (var file in extraFiles)
            {
                // Null and zero-length files are skipped, so an empty log file is not attached.
                if (file == null || file.Length <= 0) continue;
                using var stream = file.OpenReadStream();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                var bytes = ms.ToArray();

                // Determine content type
                string contentType;
                // Reading ContentType is guarded, so a file without usable headers falls through
                // to the extension lookup instead of aborting the whole message.
                try
                {
                    contentType = file.ContentType; // may be null or empty
                }
                catch { contentType = null; }

                if (string.IsNullOrWhiteSpace(contentType))
                {
                    // Guesses the type from the extension; for example, report.png gives
                    // image/png. An unknown or missing extension ends at application/octet-stream.
                    if (!provider.TryGetContentType(file.FileName ?? string.Empty, out contentType))
                    {
                        contentType = "application/octet-stream";
                    }
                }

                // An upload without a name is attached as attachment.bin.
                var fileName = string.IsNullOrWhiteSpace(file.FileName) ? "attachment.bin" : file.FileName;
                builder.Attachments.Add(fileName, bytes, ContentType.Parse(contentType));
            }

            email.Body = builder.ToMessageBody();
            return email;
        }
        /// <summary>
        /// Returns the path of renraTo.log inside a folder named by build:productName, or null when
        /// cancelled or not found. It first looks directly under each drive root, then
        /// breadth-first through every folder, and caches the first match.
        /// </summary>
        private string? FindOnvifLogPath(CancellationToken ct)
        {
            var productName = _configuration["build:productName"];
            var logFileName = "renraTo.log";
            // Use cached value if still valid
            if (!string.IsNullOrEmpty(_cachedOnvifLogPath) && File.Exists(_cachedOnvifLogPath))
            {
                // The cached path is used only while the file still exists; otherwise the whole
                // search runs again.
                return _cachedOnvifLogPath;
            }

            // Drives are tried in the order GetDrives returns them, and the first match on any
            // drive ends the search.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (ct.IsCancellationRequested)
                    return null;

                if (!drive.IsReady)
                    continue;

                var rootPath = drive.RootDirectory.FullName;

                // 1. Check common location first
                try
                {
                    // A null productName makes Path.Combine throw, and the catch passes on to the
                    // full scan, where no folder name can then match.
                    var commonPath = Path.Combine(rootPath, productName, logFileName);
                    if (File.Exists(commonPath))
                    {
                        _cachedOnvifLogPath = commonPath;
                        return _cachedOnvifLogPath;
                    }
                }
                catch
                {
                    // ignore and fall through to full scan
                }

                // 2. Full, non-recursive BFS scan
                var queue = new Queue<string>();
                // The queue holds folders that were found but not yet listed, so the tree is
                // walked level by level without recursion.
                queue.Enqueue(rootPath);

                while (queue.Count > 0)
                {
                    if (ct.IsCancellationRequested)
                        return null;

                    var currentDir = queue.Dequeue();

                    // Skip reparse points (junctions, symlinks)
                    try
                    {
                        // Junctions and symbolic links are not followed, which stops a link back
                        // to a parent from making the scan loop. If the attributes cannot be read,
                        // the folder is still listed.
                        if ((File.GetAttributes(currentDir) & FileAttributes.ReparsePoint) != 0)
                            continue;
                    }
                    catch
                    {
                        // ignore
                    }

                    IEnumerable<string> subDirs;
                    try
                    {
                        // A folder that cannot be listed is skipped along with everything below
                        // it.
                        subDirs = Directory.EnumerateDirectories(currentDir);
                    }
                    catch
                    {
                        continue; // ACLs, temporary EOPNOTSUPP, etc.
                    }

                    foreach (var subDir in subDirs)
                    {
                        if (ct.IsCancellationRequested)
                            return null;

                        string name;
                        try
                        {
                            // Trailing separators are trimmed first so GetFileName returns the
                            // last folder name instead of an empty string.
                            name = Path.GetFileName(subDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        }
                        catch
                        {
                            continue;
                        }

                        // Check if current folder matches productName
                        if (name.Equals(productName, StringComparison.OrdinalIgnoreCase))
                        {
                            // A folder with the right name but no log in it is still queued below
                            // and searched further.
                            var candidate = Path.Combine(subDir, logFileName);
                            if (File.Exists(candidate))
                            {
                                _cachedOnvifLogPath = candidate;
                                return _cachedOnvifLogPath;
                            }
                        }

                        // Every subfolder is queued, matching ones included, so deeper folders
                        // with the same name are reached too.
                        queue.Enqueue(subDir);
                    }
                }
            }

            // Reached after every ready drive has been scanned without a match.
            return null;
        }
    }
}
