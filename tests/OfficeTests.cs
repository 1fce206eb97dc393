/*
 * Checks that the core version comes from the build, and that Text and OpenWorkbook fail with
 * exact messages.
 */
using Xunit;

namespace A4Office.Tests;

public class OfficeTests {
    [Fact]
    public void CoreVersionComesFromTheBuild() => Assert.Equal("2026.4.4", Office.CoreVersion());

    [Fact]
    public void TextRejectsOtherFormatsBeforeReading() =>
        Assert.Equal("Text supports DOCX and DOCM", Assert.Throws<OfficeException>(() => Office.Text("missing.txt")).Message);

    [Fact]
    public void OpenWorkbookNamesAMissingFile() {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        Assert.Equal("file not found: " + path, Assert.Throws<OfficeException>(() => Office.OpenWorkbook(path)).Message);
    }
}
