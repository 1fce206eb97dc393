using Xunit;

namespace A4Office.Tests;

public class CoreTests {
    [Fact]
    public void WorkbookKeepsValuesOnAnotherSheet() {
        var path = Files.Copy("book.xlsx");
        using (var book = Office.OpenWorkbook(path)) {
            Assert.Equal(["Summary", "Data"], book.SheetNames);
            var data = book.Sheet("Data").Set("A1", 4).Set("B2", 2.5).Set("C3", "total").Set("D4", "=A1*B2");
            book.Recalculate();
            // Numbers come back as double, so the int 4 reads back as 4.0.
            Assert.Equal(4.0, data.Get("A1"));
            Assert.Equal("total", data.Get("C3"));
            // After Recalculate, D4 = A1*B2 = 4 × 2.5 = 10.
            Assert.Equal(10.0, data.Get("D4"));
            // A cell that was never written reads as null.
            Assert.Null(data.Get("E5"));
            book.Save();
        }
        using var reopened = Office.OpenWorkbook(path);
        var sheet = reopened.Sheet("Data");
        Assert.Equal(2.5, sheet.Get("B2"));
        Assert.Equal("total", sheet.Get("C3"));
        Assert.Equal(10.0, sheet.Get("D4"));
        // Edits to the Data sheet leave Summary untouched.
        Assert.Null(reopened.Sheet("Summary").Get("A1"));
    }

    [Fact]
    public void WorkbookRejectsUnknownSheetsAddressesAndValues() {
        using var book = Office.OpenWorkbook(Files.Copy("book.xlsx"));
        Assert.Equal("sheet Totals not found; available: Summary, Data", Assert.Throws<OfficeException>(() => book.Sheet("Totals")).Message);
        var sheet = book.Sheet("Summary");
        // Rows start at 1, so A0 is refused; only the start of the message is fixed.
        Assert.StartsWith("invalid cell address A0", Assert.Throws<OfficeException>(() => sheet.Set("A0", 1)).Message);
        Assert.Equal("cell value must be a number, string or null", Assert.Throws<OfficeException>(() => sheet.Set("A1", true)).Message);
    }

    [Fact]
    public void PresentationKeepsAnAddedSlide() {
        var path = Files.Copy("deck.pptx");
        using (var deck = Office.OpenPresentation(path)) {
            Assert.Equal(1, deck.SlideCount);
            // AddSlide returns the deck, so Save chains after it, and the count must be 2 after
            // reopening.
            deck.AddSlide().Save();
        }
        using var reopened = Office.OpenPresentation(path);
        Assert.Equal(2, reopened.SlideCount);
    }

    [Fact]
    public void TextGivesParagraphsAndTableCellsLineByLine() =>
        Assert.Equal("First line\nA1 cell\nB1 cell\nA2 cell\nB2 cell\nLast line", Office.Text(Files.Copy("text.docx")));

    [Fact]
    public void SessionReportsTheCoresRefusals() {
        // Bytes that are not a package are refused at open, flagged by sdk.refused, and the
        // message names the file.
        var refused = Assert.Throws<OfficeException>(() => Session.Open(Engine.Document, "plain text"u8.ToArray(), "notes.docx"));
        Assert.Equal(true, refused.Data["sdk.refused"]);
        Assert.Contains("notes.docx", refused.Message);
        var session = Session.Create(Engine.Sheet);
        var notJson = Assert.Throws<OfficeException>(() => session.Execute("not json"));
        // Malformed JSON gives its own message rather than the generic refusal.
        Assert.NotEqual("request was refused", notJson.Message);
        session.Dispose();
        Assert.Equal("session is closed", Assert.Throws<OfficeException>(() => session.Save()).Message);
    }
}
