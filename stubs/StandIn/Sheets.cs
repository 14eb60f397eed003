// Local stand-in for the Google Sheets v4 REST service and Google's OAuth token endpoint, on
// http://127.0.0.1:8085/. Spreadsheets live in the JSON file named by the first argument.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

static partial class Program
{
    static string statePath;
    static JsonObject state;

    static void Main(string[] args)
    {
        statePath = args[0];
        state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath)).AsObject() : new JsonObject();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:8085/");
        http.Start();
        var tds = new TcpListener(IPAddress.Loopback, 1433);
        tds.Start();
        new Thread(() => { while (true) { var client = tds.AcceptTcpClient(); new Thread(() => Session(client)).Start(); } }).Start();
        while (true)
        {
            var context = http.GetContext();
            JsonNode reply;
            try { reply = Handle(context.Request); }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                reply = new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = e.Message, ["status"] = "INVALID_ARGUMENT" } };
            }
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.ToJsonString()));
            context.Response.Close();
        }
    }

    static JsonNode Handle(HttpListenerRequest request)
    {
        Stream input = request.InputStream;
        if (request.Headers["Content-Encoding"] == "gzip") input = new GZipStream(input, CompressionMode.Decompress);
        string body = new StreamReader(input).ReadToEnd();
        string path = request.RawUrl.Split('?')[0];
        // The service-account JWT grant; a sign-in service, so the signature is not checked.
        if (path == "/token") return new JsonObject { ["access_token"] = "local-" + Guid.NewGuid(), ["token_type"] = "Bearer", ["expires_in"] = 3600 };
        var m = Regex.Match(path, "^/v4/spreadsheets/([^/:]+)(:batchUpdate)?(?:/values/([^/:]+)(:append)?)?$");
        if (!m.Success) throw new Exception("Unknown path " + path);
        string id = Uri.UnescapeDataString(m.Groups[1].Value);
        var sheets = (state[id] ??= new JsonObject { ["sheets"] = new JsonArray() })["sheets"].AsArray();
        if (m.Groups[3].Success)
            return Values(sheets, request.HttpMethod, Uri.UnescapeDataString(m.Groups[3].Value), m.Groups[4].Success, body);
        if (m.Groups[2].Success) return BatchUpdate(id, JsonNode.Parse(body)["requests"].AsArray());
        return new JsonObject { ["spreadsheetId"] = id, ["sheets"] = new JsonArray(sheets.Select(s => (JsonNode)new JsonObject { ["properties"] = s["properties"].DeepClone() }).ToArray()) };
    }

    // Applies all requests to a copy, so that a failing request leaves the spreadsheet as it was.
    static JsonNode BatchUpdate(string id, JsonArray requests)
    {
        var sheets = state[id]["sheets"].DeepClone().AsArray();
        foreach (var request in requests)
        {
            if (request["addSheet"] is JsonNode add)
            {
                var properties = add["properties"].DeepClone().AsObject();
                if (Find(sheets, (string)properties["title"]) != null)
                    throw new Exception($"A sheet with the name \"{properties["title"]}\" already exists.");
                properties["sheetId"] ??= sheets.Select(s => (int)s["properties"]["sheetId"]).DefaultIfEmpty(0).Max() + 1;
                properties["index"] = sheets.Count;
                properties["gridProperties"] ??= new JsonObject { ["rowCount"] = 1000, ["columnCount"] = 26 };
                sheets.Add(new JsonObject { ["properties"] = properties, ["values"] = new JsonArray(), ["boldRows"] = new JsonArray() });
            }
            else if (request["deleteSheet"] is JsonNode delete)
                sheets.Remove(ById(sheets, delete["sheetId"]));
            else if (request["updateSheetProperties"] is JsonNode update)
            {
                var given = update["properties"];
                var target = ById(sheets, given["sheetId"])["properties"];
                foreach (string field in ((string)update["fields"]).Split(','))
                {
                    var names = field.Trim().Split('.');
                    JsonNode from = given, to = target;
                    foreach (var name in names[..^1])
                    {
                        from = from?[name];
                        to = to[name] ??= new JsonObject();
                    }
                    to[names[^1]] = from?[names[^1]]?.DeepClone();
                }
            }
            else if (request["repeatCell"] is JsonNode repeat)
            {
                var range = repeat["range"];
                var boldRows = ById(sheets, range["sheetId"])["boldRows"].AsArray();
                bool bold = (bool?)repeat["cell"]?["userEnteredFormat"]?["textFormat"]?["bold"] ?? false;
                int end = (int?)range["endRowIndex"] ?? 1000;
                for (int row = (int?)range["startRowIndex"] ?? 0; row < end; row++)
                {
                    boldRows.Remove(boldRows.FirstOrDefault(r => (int)r == row));
                    if (bold) boldRows.Add(row);
                }
            }
            else throw new Exception("Unsupported request " + request.ToJsonString());
        }
        state[id]["sheets"] = sheets;
        Save();
        return new JsonObject { ["spreadsheetId"] = id };
    }

    // A1 ranges as Program.cs builds them: "'Title'!A1:Z1", "'Title'!A1", "'Title'!A:Z".
    // A title with spaces or special characters must be single-quoted.
    static JsonNode Values(JsonArray sheets, string method, string range, bool append, string body)
    {
        int bang = range.LastIndexOf('!');
        string title = bang < 0 ? range : range[..bang];
        title = Regex.IsMatch(title, "^'.+'$") ? title[1..^1].Replace("''", "'") : Regex.IsMatch(title, @"^\w+$") ? title : null;
        var sheet = Find(sheets, title) ?? throw new Exception("Unable to parse range: " + range);
        var a1 = Regex.Match(bang < 0 ? "" : range[(bang + 1)..], @"^([A-Z]*)(\d*)(?::([A-Z]*)(\d*))?$");
        int col = Column(a1.Groups[1].Value, 0), row = a1.Groups[2].Value == "" ? 0 : int.Parse(a1.Groups[2].Value) - 1;
        int lastCol = a1.Groups[3].Success ? Column(a1.Groups[3].Value, int.MaxValue) : a1.Groups[1].Value == "" ? int.MaxValue : col;
        int lastRow = a1.Groups[4].Value != "" ? int.Parse(a1.Groups[4].Value) - 1 : a1.Groups[3].Success || a1.Groups[2].Value == "" ? int.MaxValue : row;
        var rows = sheet["values"].AsArray();
        var reply = new JsonObject { ["range"] = range, ["majorDimension"] = "ROWS" };
        if (method == "GET")
        {
            var found = rows.Skip(row).Take(lastRow == int.MaxValue ? int.MaxValue : lastRow - row + 1)
                .Select(r => r.AsArray().Skip(col).Take(lastCol == int.MaxValue ? int.MaxValue : lastCol - col + 1).Select(v => v?.DeepClone()).ToArray()).ToList();
            while (found.Count > 0 && !HoldsData(found[^1])) found.RemoveAt(found.Count - 1);
            if (found.Count > 0) reply["values"] = new JsonArray(found.Select(r => (JsonNode)new JsonArray(r)).ToArray());
            return reply;
        }
        var values = JsonNode.Parse(body)["values"].AsArray();
        if (append)
            for (int r = rows.Count - 1; r >= row; r--)
                if (HoldsData(rows[r].AsArray())) { row = r + 1; break; }
        for (int i = 0; i < values.Count; i++)
        {
            while (rows.Count <= row + i) rows.Add(new JsonArray());
            var cells = rows[row + i].AsArray();
            for (int j = 0; j < values[i].AsArray().Count; j++)
            {
                while (cells.Count <= col + j) cells.Add("");
                cells[col + j] = values[i][j]?.DeepClone();
            }
        }
        Save();
        reply["updatedRows"] = values.Count;
        return reply;
    }

    static bool HoldsData(IEnumerable<JsonNode> cells) => cells.Any(v => v != null && v.ToJsonString() != "\"\"");

    static int Column(string letters, int none) => letters == "" ? none : letters.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1;

    static JsonNode Find(JsonArray sheets, string title) =>
        sheets.FirstOrDefault(s => string.Equals((string)s["properties"]["title"], title, StringComparison.OrdinalIgnoreCase));

    static JsonNode ById(JsonArray sheets, JsonNode sheetId) =>
        sheets.FirstOrDefault(s => (int)s["properties"]["sheetId"] == (int?)sheetId) ?? throw new Exception($"No grid with id: {sheetId}");

    static void Save() => File.WriteAllText(statePath, state.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
}
