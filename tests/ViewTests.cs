using Xunit;

namespace A4Office.Tests;

[Collection("environment")]
public class ViewTests(ServerFixture server) : IClassFixture<ServerFixture> {
    [Fact]
    public void ViewWithoutServerTellsHowToGetOne() {
        // With no server URL, View answers server-required instead of uploading, and report.xlsx
        // need not exist.
        Environment.SetEnvironmentVariable("A4OFFICE_SERVER_URL", null);
        var result = Office.View("report.xlsx");
        Assert.Equal("server-required", result.Kind);
        Assert.Equal("Скачайте комплект «Сервер A4»", result.Command);
        Assert.Equal("https://tech.ixvovex.ru/server.html", result.ProductUrl);
        Assert.Contains("report.xlsx", result.Message);
    }

    [Fact]
    public void ViewUploadsToTheServer() {
        var result = Office.View(Files.Copy("deck.pptx"), server.Url, ServerFixture.Token);
        Assert.Equal("editor", result.Kind);
        Assert.Contains(result.DocumentId!, result.EditorUrl);
        // The upload answer carries an expiry that must lie in the future.
        Assert.True(DateTimeOffset.Parse(result.ExpiresAt!) > DateTimeOffset.UtcNow);
    }

    [Fact]
    public void ViewUploadsToTheServerFromTheEnvironment() {
        Environment.SetEnvironmentVariable("A4OFFICE_SERVER_URL", server.Url);
        Environment.SetEnvironmentVariable("A4OFFICE_SERVER_TOKEN", ServerFixture.Token);
        try {
            Assert.Equal("editor", Office.View(Files.Copy("text.docx")).Kind);
        } finally {
            Environment.SetEnvironmentVariable("A4OFFICE_SERVER_URL", null);
            Environment.SetEnvironmentVariable("A4OFFICE_SERVER_TOKEN", null);
        }
    }

    [Fact]
    public void ViewReportsWhyAnUploadFailed() {
        var book = Files.Copy("book.xlsx");
        string Code(string path, string url, string token) => Assert.Throws<ServerContractException>(() => Office.View(path, url, token)).Code;
        Assert.Equal("server-http-401", Code(book, server.Url, "wrong"));
        Assert.Equal("server-token-missing", Code(book, server.Url, ""));
        Assert.Equal("file-not-found", Code(book + ".missing.docx", server.Url, ServerFixture.Token));
        // Nothing is expected to listen on port 1, so the connection fails.
        Assert.Equal("server-unavailable", Code(book, "http://127.0.0.1:1", ServerFixture.Token));
        // An unsupported extension throws OfficeException, not ServerContractException.
        Assert.Equal("View does not support .txt", Assert.Throws<OfficeException>(() => Office.View("notes.txt", server.Url, ServerFixture.Token)).Message);
    }
}
