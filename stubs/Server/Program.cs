// Stand-in for A4 Office Server: takes the uploads that Office.View sends and answers with a link.
// It keeps each document in memory under a new id; the browser editor itself is not here.
// Start: dotnet run --project stubs/Server -- http://127.0.0.1:5080 (A4OFFICE_SERVER_TOKEN holds the accepted token)
using System.Collections.Concurrent;

var app = WebApplication.Create();
var token = Environment.GetEnvironmentVariable("A4OFFICE_SERVER_TOKEN");
var documents = new ConcurrentDictionary<string, byte[]>();
string[] mediaTypes = [
    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
    "application/vnd.ms-excel.sheet.macroEnabled.12",
    "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
    "application/vnd.ms-word.document.macroEnabled.12",
    "application/vnd.openxmlformats-officedocument.presentationml.presentation",
];

app.MapPost("/sdk/v1/documents", async (HttpRequest request) => {
    if (string.IsNullOrEmpty(token) || request.Headers.Authorization != "Bearer " + token) {
        return Results.Unauthorized();
    }
    if (!mediaTypes.Contains(request.ContentType)) {
        return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
    }
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var id = Guid.NewGuid().ToString("N");
    documents[id] = body.ToArray();
    var editorUrl = $"{request.Scheme}://{request.Host}/editor/{id}";
    return Results.Created(editorUrl, new { documentId = id, editorUrl, expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToString("o") });
});

app.Run(args[0]);
