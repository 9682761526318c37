// A stand-in for the Google Sheets v4 REST API: the values append, get and update calls on one
// spreadsheet, with no sign-in, its rows kept in memory.
using System.Net;
using System.Text.Json;

namespace RenraTo.Stubs
{
    /// <summary>
    /// A stand-in for Google Sheets. Serves http://127.0.0.1:{port}/v4/spreadsheets/{id}/values/{range}
    /// for one spreadsheet: GET reads the range, PUT writes it from its first cell, POST
    /// {range}:append adds the rows under the last row. Ranges are A1 ranges ("Sheet1!A:H",
    /// "Sheet1!A1:H1"); bodies and answers are value ranges ({"values":[[…],…]}).
    /// Usage: GoogleSheets PORT SPREADSHEET_ID, then GoogleSheets:BaseUrl is http://127.0.0.1:PORT.
    /// </summary>
    public sealed class GoogleSheets : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _spreadsheetId;
        private readonly Dictionary<string, List<List<string>>> _sheets = new();

        public GoogleSheets(int port, string spreadsheetId)
        {
            _spreadsheetId = spreadsheetId;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = ServeAsync();
        }

        public static async Task Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: GoogleSheets PORT SPREADSHEET_ID");
                Environment.ExitCode = 2;
                return;
            }
            using var sheets = new GoogleSheets(port, args[1]);
            Console.WriteLine($"Google Sheets stand-in on http://127.0.0.1:{port} (Ctrl+C stops it)");
            await Task.Delay(Timeout.Infinite);
        }

        public void Dispose() => _listener.Close();

        // One request at a time, until the listener is closed.
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                using var response = context.Response;
                object? answer;
                try { answer = Answer(context.Request); }
                catch (Exception) { response.StatusCode = 400; continue; }
                if (answer == null)
                {
                    response.StatusCode = 404;
                    continue;
                }
                response.ContentType = "application/json; charset=utf-8";
                await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer));
            }
        }

        private object? Answer(HttpListenerRequest request)
        {
            var prefix = $"/v4/spreadsheets/{Uri.EscapeDataString(_spreadsheetId)}/values/";
            var path = request.RawUrl!.Split('?')[0];
            if (!path.StartsWith(prefix))
                return null;
            var range = path[prefix.Length..];
            var append = range.EndsWith(":append");
            range = Uri.UnescapeDataString(append ? range[..^":append".Length] : range);

            var bang = range.LastIndexOf('!');
            var sheet = bang < 0 ? "Sheet1" : range[..bang].Trim('\'');
            var cells = range[(bang + 1)..].Split(':');
            var (fromCol, fromRow) = Cell(cells[0]);
            var (toCol, toRow) = Cell(cells[^1]);
            if (!_sheets.TryGetValue(sheet, out var rows))
                _sheets[sheet] = rows = new List<List<string>>();

            switch (request.HttpMethod)
            {
                case "GET":
                    var values = rows.Skip(fromRow ?? 0).Take((toRow ?? int.MaxValue - 1) - (fromRow ?? 0) + 1)
                        .Select(r => r.Skip(fromCol).Take(toCol - fromCol + 1).ToList()).ToList();
                    values.ForEach(r => { while (r.Count > 0 && r[^1] == "") r.RemoveAt(r.Count - 1); });
                    while (values.Count > 0 && values[^1].Count == 0) values.RemoveAt(values.Count - 1);
                    // As the real API does, an empty range has no "values".
                    return values.Count == 0
                        ? new { range, majorDimension = "ROWS" }
                        : new { range, majorDimension = "ROWS", values };
                case "PUT" when !append:
                    return new { spreadsheetId = _spreadsheetId, updatedRows = Write(rows, fromRow ?? 0, fromCol, request) };
                case "POST" when append:
                    return new { spreadsheetId = _spreadsheetId, updates = new { updatedRows = Write(rows, rows.Count, fromCol, request) } };
                default:
                    return null;
            }
        }

        // Writes the body's rows from the given row and column on; gives the number of rows written.
        private static int Write(List<List<string>> rows, int row, int col, HttpListenerRequest request)
        {
            using var body = JsonDocument.Parse(request.InputStream);
            var values = body.RootElement.GetProperty("values").EnumerateArray().ToList();
            for (var i = 0; i < values.Count; i++)
            {
                while (rows.Count <= row + i) rows.Add(new List<string>());
                var cellsOut = rows[row + i];
                var j = col;
                foreach (var value in values[i].EnumerateArray())
                {
                    while (cellsOut.Count <= j) cellsOut.Add("");
                    cellsOut[j++] = value.ToString();
                }
            }
            return values.Count;
        }

        // An A1 cell or column ("B3", "H") as its 0-based column and row; no row for a column.
        private static (int Col, int? Row) Cell(string a1)
        {
            int col = 0, i = 0;
            for (; i < a1.Length && char.IsLetter(a1[i]); i++)
                col = col * 26 + char.ToUpperInvariant(a1[i]) - 'A' + 1;
            return (col - 1, i < a1.Length ? int.Parse(a1[i..]) - 1 : null);
        }
    }
}
