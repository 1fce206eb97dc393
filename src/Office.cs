/*
 * Public entry points over the native cores and an optional HTTP server. View either uploads a
 * file to a configured server and returns the editor link from its JSON reply, or, with no server
 * URL, returns instructions for getting the server. Text opens a DOCX or DOCM through the document
 * core, runs the model command and flattens its text fields into lines. Worksheet turns A1
 * addresses into zero-based row and column and sends cell edit and read commands through its
 * workbook's session. Server failures raise ServerContractException with a machine-readable Code;
 * local read failures raise OfficeException with readable messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace A4Office;

/// <summary>
/// Kind "server-required" fills Command, ProductUrl and Message; Kind "editor" leaves those empty
/// and fills the three optional fields.
/// </summary>
public sealed record ViewResult(
    string Kind,
    string Command,
    string ProductUrl,
    string Message,
    string? DocumentId = null,
    string? EditorUrl = null,
    string? ExpiresAt = null);

/// <summary>
/// Code values raised in this file are server-token-missing, file-not-found, server-unavailable,
/// server-invalid-response and server-http- followed by the status number.
/// </summary>
public sealed class ServerContractException : OfficeException {
    public string Code { get; }

    public ServerContractException(string code, string message) : base(message) {
        Code = code;
    }
}

public static partial class Office {
    private const string DisplayName = "A4 Office";
    private const string ServerEnvironment = "A4OFFICE_SERVER_URL";
    private const string ServerTokenEnvironment = "A4OFFICE_SERVER_TOKEN";
    private const string ProductUrl = "https://tech.ixvovex.ru/server.html";
    private const string SheetCommand = "Скачайте комплект «Сервер A4»";
    private const string DocumentCommand = "Скачайте комплект «Сервер A4»";
    /// <summary>
    /// One client is shared by every upload; requests go through its synchronous Send.
    /// </summary>
    private static readonly HttpClient ServerClient = new();

    /// <summary>
    /// Single throws if the CoreVersion metadata attribute is absent or repeated; only a null value
    /// becomes "unknown".
    /// </summary>
    public static string CoreVersion() =>
        typeof(Office).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "CoreVersion")
            .Value ?? "unknown";

    /// <summary>Opens a document in the browser through the configured server, or tells how to get the server.</summary>
    public static ViewResult View(string path) {
        // A blank URL counts as unset. A missing token is passed on as null and rejected by the
        // other overload.
        var url = Environment.GetEnvironmentVariable(ServerEnvironment);
        if (!string.IsNullOrWhiteSpace(url)) {
            return View(path, url, Environment.GetEnvironmentVariable(ServerTokenEnvironment));
        }
        var extension = Path.GetExtension(path);
        // GetExtension keeps the dot and the match ignores case. This list only chooses the
        // command text shown to the user.
        var spreadsheet = new[] { ".xlsx", ".xlsm", ".xlsb", ".xls", ".ods", ".csv" }.Contains(extension, StringComparer.OrdinalIgnoreCase);
        var command = spreadsheet ? SheetCommand : DocumentCommand;
        return new ViewResult(
            "server-required",
            command,
            ProductUrl,
            $"To show {path} to people and edit it in a browser, use {DisplayName} Server: {command}. {ProductUrl}");
    }

    /// <summary>Uploads a document and returns a browser link.</summary>
    public static ViewResult View(string path, string serverUrl, string serverToken) {
        // The token is checked before the file is read, so nothing is read or sent without one.
        if (string.IsNullOrWhiteSpace(serverToken)) {
            throw new ServerContractException("server-token-missing", "A4OFFICE_SERVER_TOKEN is not configured");
        }
        // The extension is lower-cased first, so ".DOCX" maps too. Any other extension, including
        // .xls or .csv, throws a plain OfficeException before any I/O.
        var mediaType = Path.GetExtension(path).ToLowerInvariant() switch {
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.12",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".docm" => "application/vnd.ms-word.document.macroEnabled.12",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            _ => throw new OfficeException("View does not support " + Path.GetExtension(path)),
        };
        byte[] document;
        // Only a missing file or folder maps to file-not-found; other read errors propagate
        // unchanged.
        try {
            document = File.ReadAllBytes(path);
        } catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException) {
            throw new ServerContractException("file-not-found", "local file not found: " + path);
        }
        // Trailing slashes are trimmed so a base URL ending in '/' does not produce a double slash
        // before the endpoint path.
        using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl.TrimEnd('/') + "/sdk/v1/documents");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", serverToken);
        request.Content = new ByteArrayContent(document);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        using var response = SendToServer(request);
        // Only 201 Created counts as success; a 200 reply, for example, raises code
        // "server-http-200".
        if (response.StatusCode != HttpStatusCode.Created) {
            throw new ServerContractException(
                "server-http-" + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "A4 Office Server refused the document");
        }
        var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        JsonDocument parsed;
        try {
            parsed = JsonDocument.Parse(json);
        } catch (JsonException) {
            throw new ServerContractException("server-invalid-response", "A4 Office Server returned invalid JSON");
        }
        using (parsed) {
            var root = parsed.RootElement;
            // Accepts only a present string property that is not blank; anything else is treated
            // as an incomplete link.
            string Required(string name) {
                if (!root.TryGetProperty(name, out var value)
                    || value.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(value.GetString())) {
                    throw new ServerContractException("server-invalid-response", "A4 Office Server returned an incomplete document link");
                }
                return value.GetString()!;
            }
            // Checked before Required because TryGetProperty throws InvalidOperationException on a
            // non-object element.
            if (root.ValueKind != JsonValueKind.Object) {
                throw new ServerContractException("server-invalid-response", "A4 Office Server returned an incomplete document link");
            }
            // Fields are read in this order, so the first bad one decides the exception, and all
            // three are required.
            return new ViewResult("editor", "", "", "", Required("documentId"), Required("editorUrl"), Required("expiresAt"));
        }
    }

    /// <summary>
    /// HttpClient reports timeouts as TaskCanceledException, an OperationCanceledException, so
    /// timeouts also become server-unavailable.
    /// </summary>
    private static HttpResponseMessage SendToServer(HttpRequestMessage request) {
        try {
            return ServerClient.Send(request);
        } catch (Exception failure) when (failure is HttpRequestException or OperationCanceledException) {
            throw new ServerContractException("server-unavailable", "A4 Office Server is unavailable");
        }
    }

    /// <summary>
    /// Maps common read failures to readable messages; the low 16 bits of HResult being 32 or 33
    /// are the Windows sharing and lock violation codes. Other IOExceptions propagate unchanged.
    /// </summary>
    internal static byte[] ReadSource(string path) {
        try {
            return File.ReadAllBytes(path);
        } catch (FileNotFoundException error) {
            throw new OfficeException("file not found: " + path, error);
        } catch (DirectoryNotFoundException error) {
            throw new OfficeException("file not found: " + path, error);
        } catch (UnauthorizedAccessException error) {
            throw new OfficeException("no permission to read " + path, error);
        } catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33) {
            throw new OfficeException("file is in use by another program: " + path + "; close it there and try again", error);
        }
    }

    /// <summary>
    /// Only the file name, not the folder, is passed to the core as the document name.
    /// </summary>
    internal static Session OpenSource(Engine engine, string path) => Session.Open(engine, ReadSource(path), Path.GetFileName(path));

    public static Workbook OpenWorkbook(string path) => Workbook.Open(path);

    public static Presentation OpenPresentation(string path) => Presentation.Open(path);

    /// <summary>Body text of a document, one text entry per line.</summary>
    public static string Text(string path) {
        var extension = Path.GetExtension(path);
        // The extension is checked before any file access.
        if (!new[] { ".docx", ".docm" }.Contains(extension, StringComparer.OrdinalIgnoreCase)) {
            throw new OfficeException("Text supports DOCX and DOCM");
        }
        using var session = OpenSource(Engine.Document, path);
        // The session is disposed when Text returns, after the model JSON has been read.
        var model = JsonNode.Parse(session.Execute("{\"id\":1,\"cmd\":\"model\"}"));
        if (model is null) {
            throw new OfficeException("document returned empty JSON");
        }
        // A missing or false "ok" is a refusal.
        if (model["ok"]?.GetValue<bool>() != true) {
            throw new OfficeException("document text was refused");
        }
        var result = new List<string>();
        // If any step of the result, body or blocks path is missing, CollectText receives null,
        // adds nothing, and the result is an empty string.
        CollectText(model["result"]?["body"]?["blocks"], result);
        return string.Join('\n', result);
    }

    /// <summary>
    /// Depth-first walk. An object with a string "text" contributes that string and its other
    /// members are skipped; other objects and arrays recurse in order. Non-text scalars are
    /// ignored. Example: [{"text":"A"},{"runs":[{"text":"B"}]}] yields "A" then "B".
    /// </summary>
    private static void CollectText(JsonNode? node, List<string> result) {
        switch (node) {
            case JsonObject obj:
                if (obj["text"] is JsonValue value && value.TryGetValue<string>(out var text) && text is not null) {
                    result.Add(text);
                    return;
                }
                foreach (var pair in obj) {
                    CollectText(pair.Value, result);
                }
                break;
            case JsonArray array:
                foreach (var item in array) {
                    CollectText(item, result);
                }
                break;
        }
    }
}

public sealed class Worksheet {
    /// <summary>
    /// Column letters followed by a row number without a leading zero, so "A0" and "A01" are
    /// rejected.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AddressPattern =
        new(@"^([A-Za-z]+)([1-9][0-9]*)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly Workbook _workbook;

    public string Name { get; }

    /// <summary>Stable key of the sheet; the core addresses cells by it.</summary>
    public string Key { get; }

    /// <summary>
    /// Created by Workbook; Key, not Name, identifies the sheet in core requests.
    /// </summary>
    internal Worksheet(Workbook workbook, string name, string key) {
        _workbook = workbook;
        Name = name;
        Key = key;
    }

    /// <summary>
    /// Columns are bijective base 26: "AB12" gives A=1, then 1*26+2=28 for B, and after subtracting
    /// one from each, row 11 and column 27.
    /// </summary>
    private static (int Row, int Column) Address(string address) {
        var match = AddressPattern.Match(address);
        if (!match.Success) {
            throw new OfficeException("invalid cell address " + address + "; use A1 form");
        }
        var column = 0;
        var letters = match.Groups[1].Value.ToUpperInvariant();
        foreach (var letter in letters) {
            column = column * 26 + (letter - 'A' + 1);
        }
        return (int.Parse(match.Groups[2].Value) - 1, column - 1);
    }

    /// <summary>Writes a number, a string or null; strings starting with = are formulas.</summary>
    public Worksheet Set(string address, object? value) {
        var (row, column) = Address(address);
        // Numbers use invariant culture, so 1.5 is sent as "1.5". An empty string is a distinct
        // kind from null. A leading '=' makes a formula. Other types, such as bool, throw.
        var (kind, edited) = value switch {
            null => ("clear-to-blank", ""),
            int or long or float or double or decimal =>
                ("number", Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!),
            string text when text.Length == 0 => ("empty-string", ""),
            string text => text.StartsWith("=") ? ("formula", text) : ("text", text),
            _ => throw new OfficeException("cell value must be a number, string or null"),
        };
        // The selection is the single written cell; Workbook supplies the subset id shared by all
        // its sheets.
        var request = new {
            command = "apply_cell_edits",
            subsetId = _workbook.SubsetId,
            edits = new[] { new { kind, sheetStableKey = Key, row, column, value = edited } },
            selection = new { row, column, rowCount = 1, columnCount = 1 },
            to = (string?)null,
        };
        Workbook.Checked(_workbook.Session.Execute(JsonSerializer.Serialize(request)), "write " + Name + "!" + address);
        return this;
    }

    /// <summary>Reads an evaluated value: double for numbers, string for text and formula output, null when empty.</summary>
    public object? Get(string address) {
        var (row, column) = Address(address);
        var request = new {
            command = "read_cell_details",
            subsetId = _workbook.SubsetId,
            sheetStableKey = Key,
            row,
            column,
            selection = new { row, column, rowCount = 1, columnCount = 1 },
            to = (string?)null,
        };
        // The label names the sheet and address so a refused read says which cell failed.
        var response = Workbook.Checked(_workbook.Session.Execute(JsonSerializer.Serialize(request)), "read " + Name + "!" + address);
        // The text before the last '!' of cellKey must equal this sheet's Key; "s2!x" matches key
        // "s2". A missing key gives "" and always fails.
        var cellKey = response["payload"]?["cell"]?["cellKey"]?.ToString() ?? "";
        var at = cellKey.LastIndexOf('!');
        var actual = at < 0 ? "" : cellKey[..at];
        if (actual != Key) {
            throw new OfficeException(
                $"core answered with a cell of sheet {(actual.Length == 0 ? "?" : actual)} instead of {Name}; update the package to 2026.4.4 or later");
        }
        var value = response["payload"]?["cell"]?["displayValue"];
        if (value is null) {
            return null;
        }
        // A JSON number is returned as double directly.
        if (value is JsonValue json && json.TryGetValue<double>(out var real)) {
            return real;
        }
        // Numbers may arrive as strings; convert those to double.
        var text = value.ToString();
        // Parsing uses invariant culture, so "1.5" becomes 1.5 while "1,5" stays a string.
        return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numeric)
            ? numeric
            : text;
    }
}
