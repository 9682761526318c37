using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.Configuration;
using RenraTo.Models;

namespace RenraTo.Services
{
    /// <summary>
    /// Keeps the feedback records in one sheet through the Sheets v4 REST API: one row per record,
    /// its fields in declaration order, under a header row. Settings come from the GoogleSheets
    /// section; with no CredentialsFile no Authorization header is sent. Never throws: a call that
    /// fails appends nothing and reads as no rows.
    /// </summary>
    public class GoogleSheetsService : IGoogleSheetsService
    {
        /// <summary>
        /// The column order A..H must match the row built in AppendAsync and the indexes read in
        /// ReadAsync. ReadRowsAsync recognises the header row only by its first cell, "TimeStemp".
        /// </summary>
        private static readonly string[] Headers =
            { "TimeStemp", "Customer_ID_Name", "Description", "Email", "Software_version", "Version", "Attachments", "Attachmentslink" };

        private readonly IHttpClientFactory _httpFactory;
        private readonly string _baseUrl;
        private readonly string _spreadsheetId;
        private readonly string _sheetName;
        private readonly string? _credentialsFile;
        private GoogleCredential? _credential;

        public GoogleSheetsService(IHttpClientFactory httpFactory, IConfiguration configuration)
        {
            _httpFactory = httpFactory;
            var section = configuration.GetSection("GoogleSheets");
            _baseUrl = (section["BaseUrl"] ?? "https://sheets.googleapis.com").TrimEnd('/');
            _spreadsheetId = section["SpreadsheetId"] ?? "";
            _sheetName = section["SheetName"] ?? "Sheet1";
            _credentialsFile = section["CredentialsFile"];
        }

        public Task AppendAsync(FeedbackRecord record, CancellationToken ct = default)
        {
            // Column G holds only the attachment file names joined by ", ", not their content. A
            // null link is stored as "" and ReadAsync turns "" back into null.
            var row = new[]
            {
                record.TimeStemp, record.Customer_ID_Name, record.Description, record.Email,
                record.Software_version, record.Version,
                string.Join(", ", record.Attachments.Select(a => a.FileName)),
                record.Attachmentslink ?? ""
            };
            // RAW stores the values as typed text, not parsed as numbers or formulas. The answer
            // is ignored, so a failed append looks the same as a successful one.
            return SendAsync(HttpMethod.Post, $"{Range("A:H")}:append?valueInputOption=RAW", new[] { row }, ct);
        }

        /// <summary>
        /// Paging happens after the whole A:H range is read, so every page reads the full sheet.
        /// Attachments are not rebuilt from column G.
        /// </summary>
        public async Task<IReadOnlyList<FeedbackRecord>> ReadAsync(int skip = 0, int take = 100, CancellationToken ct = default)
            => (await ReadRowsAsync(ct)).Skip(skip).Take(take).Select(r =>
            {
                // The Sheets API leaves out trailing empty cells, so a short row reads its missing
                // cells as "".
                string Cell(int i) => i < r.Count ? r[i] : "";
                return new FeedbackRecord
                {
                    TimeStemp = Cell(0),
                    Customer_ID_Name = Cell(1),
                    Description = Cell(2),
                    Email = Cell(3),
                    Software_version = Cell(4),
                    Version = Cell(5),
                    Attachmentslink = Cell(7) == "" ? null : Cell(7)
                };
            }).ToList();

        /// <summary>
        /// Counts record rows only, without the header. Gives 0 when the sheet cannot be read.
        /// </summary>
        public async Task<int> CountAsync(CancellationToken ct = default) => (await ReadRowsAsync(ct)).Count;

        /// <summary>
        /// PUT overwrites A1:H1, so seeding again leaves the sheet unchanged.
        /// </summary>
        public Task SeedHeadersAsync(CancellationToken ct = default)
            => SendAsync(HttpMethod.Put, $"{Range("A1:H1")}?valueInputOption=RAW", new[] { Headers }, ct);

        /// <summary>
        /// Sheet and cells are escaped together as one path segment. "Reports" with "A:H" becomes
        /// "Reports%21A%3AH".
        /// </summary>
        private string Range(string cells)
            => $"v4/spreadsheets/{Uri.EscapeDataString(_spreadsheetId)}/values/{Uri.EscapeDataString(_sheetName + "!" + cells)}";

        // The record rows, without the header row; none when the sheet can't be read.
        private async Task<List<List<string>>> ReadRowsAsync(CancellationToken ct)
        {
            var rows = new List<List<string>>();
            try
            {
                // A failed call gives null, which parses as "{}" and yields no rows.
                using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get, Range("A:H"), null, ct) ?? "{}");
                if (doc.RootElement.TryGetProperty("values", out var values))
                    rows = values.EnumerateArray().Select(r => r.EnumerateArray().Select(c => c.ToString()).ToList()).ToList();
            }
            catch (Exception)
            {
                // An answer that is not a value range reads as no rows.
            }
            // A sheet never seeded keeps its first row as a record.
            if (rows.Count > 0 && rows[0].FirstOrDefault() == Headers[0])
                rows.RemoveAt(0);
            return rows;
        }

        // The answer's body, or null when the call fails.
        private async Task<string?> SendAsync(HttpMethod method, string path, string[][]? values, CancellationToken ct)
        {
            try
            {
                using var request = new HttpRequestMessage(method, $"{_baseUrl}/{path}");
                // Only POST and PUT carry a body, wrapped as {"values": [...]}.
                if (values != null)
                    request.Content = new StringContent(JsonSerializer.Serialize(new { values }), Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(_credentialsFile))
                {
                    // The credential is loaded from the file on the first authorised call and
                    // reused after that.
                    _credential ??= GoogleCredential.FromServiceAccountCredential(
                            await CredentialFactory.FromFileAsync<ServiceAccountCredential>(_credentialsFile, ct))
                        .CreateScoped("https://www.googleapis.com/auth/spreadsheets");
                    var token = await ((ITokenAccess)_credential).GetAccessTokenForRequestAsync(cancellationToken: ct);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                using var response = await _httpFactory.CreateClient().SendAsync(request, ct);
                // A non-success status gives null, the same as an exception. Callers cannot tell
                // the two apart.
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(ct) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
