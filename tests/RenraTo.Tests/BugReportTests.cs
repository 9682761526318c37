using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using RenraTo.Models;
using RenraTo.Services;
using RenraTo.Stubs;
using Xunit;

namespace RenraTo.Tests
{
    /// <summary>
    /// The bug report as BugReport sends it: the mail through SmtpEmailService to netDumbster,
    /// then the record through GoogleSheetsService to the Sheets stand-in.
    /// </summary>
    public class BugReportTests
    {
        private const string Name = "Camera 7 freezes";
        private const string Email = "reporter@example.com";
        private const string Description = "The picture stops\r\n\r\nafter a minute.";
        /// <summary>
        /// CRLF line endings as a mail body uses them. The body is still compared with
        /// ReplaceLineEndings below.
        /// </summary>
        private static readonly string BaseBody = $"Name: {Name}\r\nEmail: {Email}\r\nDescription:\r\n{Description}";

        private static EmailRequest Request() => new()
        {
            To = new List<string> { "sales@vendor.example" },
            Cc = new List<string> { "support@vendor.example" },
            Subject = Name,
            Body = BaseBody + "\r\n\r\nKind regards,\r\n-Contoso R&D Team\r\n",
            IsHtml = false,
            ReplyTo = Email
        };

        private static IConfiguration Settings(params (string Key, string Value)[] values)
            => new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))).Build();

        /// <summary>
        /// Empty credentials and no SSL match netDumbster's plain, unauthenticated loopback server.
        /// </summary>
        private static SmtpEmailService Mail(int port) => new(Settings(
            ("Smtp:Host", "127.0.0.1"), ("Smtp:Port", port.ToString()), ("Smtp:UserName", ""), ("Smtp:Password", ""), ("Smtp:EnableSsl", "false")));

        // A loopback port that nothing listens on now.
        private static int FreePort()
        {
            // Port 0 lets the OS choose. The listener stops at once, so the port is free, but
            // another process could take it before use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task SendWithFilesAsync_MailsTheReportWithItsAttachment()
        {
            using var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            var path = Path.Combine(TestEnvironment.DataHome, "screen.txt");
            File.WriteAllText(path, "frame 42 froze");
            var request = Request();
            // FormFile reads from fs when the mail is built, so the stream must stay open until
            // SendWithFilesAsync returns.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var files = new List<IFormFile>
            {
                new FormFile(fs, 0, fs.Length, name: "Attachments", fileName: Path.GetFileName(path))
                {
                    // FormFile's ContentType setter writes into Headers, which is null until set.
                    // Headers must therefore come first in the initializer.
                    Headers = new HeaderDictionary(),
                    ContentType = "text/plain"
                }
            };

            var (ok, error) = await Mail(server.Configuration.Port).SendWithFilesAsync(request, files);

            Assert.True(ok, error);
            // netDumbster keeps the raw message text, which MimeKit parses back.
            var sent = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(Assert.Single(server.ReceivedEmail).Data)));
            Assert.Equal("sales@vendor.example", Assert.Single(sent.To.Mailboxes).Address);
            Assert.Equal("support@vendor.example", Assert.Single(sent.Cc.Mailboxes).Address);
            Assert.Equal(Email, Assert.Single(sent.ReplyTo.Mailboxes).Address);
            Assert.Equal(Name, sent.Subject);
            // Line endings are normalised on both sides, so CRLF and LF from the transfer compare
            // equal.
            Assert.Equal(request.Body.ReplaceLineEndings(), sent.TextBody?.ReplaceLineEndings());
            var attachment = Assert.IsAssignableFrom<MimePart>(Assert.Single(sent.Attachments));
            Assert.Equal(("screen.txt", "text/plain"), (attachment.FileName, attachment.ContentType.MimeType));
            using var content = new MemoryStream();
            // DecodeTo undoes the transfer encoding before the content is compared.
            attachment.Content!.DecodeTo(content);
            Assert.Equal("frame 42 froze", Encoding.UTF8.GetString(content.ToArray()));
        }

        [Fact]
        public async Task SendWithFilesAsync_GivesFalseAndAMessageWithNoServer()
        {
            // Nothing listens on the port. The failure must come back as false with a message, not
            // as an exception.
            var (ok, error) = await Mail(FreePort()).SendWithFilesAsync(Request(), new List<IFormFile>());

            Assert.False(ok);
            Assert.NotEmpty(error);
        }

        [Fact]
        public async Task AppendAsync_KeepsTheRecordForReadAndCount()
        {
            var port = FreePort();
            using var stand_in = new GoogleSheets(port, "bug-reports");
            var sheets = new GoogleSheetsService(
                new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
                Settings(("GoogleSheets:BaseUrl", $"http://127.0.0.1:{port}"), ("GoogleSheets:SpreadsheetId", "bug-reports"),
                    ("GoogleSheets:SheetName", "Reports"), ("GoogleSheets:CredentialsFile", "")));
            var record = new FeedbackRecord
            {
                TimeStemp = $"FB-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                Customer_ID_Name = Name,
                Description = "The picture stops after a minute.",
                Email = Email,
                Software_version = "",
                Version = "",
                Attachments = new List<IFormFile> { new FormFile(Stream.Null, 0, 0, "Attachments", "screen.txt") }
            };

            // Seeding first lets ReadAsync drop the header, so the record is the only row.
            await sheets.SeedHeadersAsync();
            await sheets.AppendAsync(record);

            var read = Assert.Single(await sheets.ReadAsync());
            Assert.Equal(
                (record.TimeStemp, record.Customer_ID_Name, record.Description, record.Email, "", "", (string?)null),
                (read.TimeStemp, read.Customer_ID_Name, read.Description, read.Email, read.Software_version, read.Version, read.Attachmentslink));
            Assert.Equal(1, await sheets.CountAsync());
        }
    }
}
