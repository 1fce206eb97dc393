using A4Office;

var path = args[0];
using (var book = Office.OpenWorkbook(path)) {
    var sheet = book.Sheet(book.SheetNames.First());
    sheet.Set("A1", 12).Set("A2", 30).Set("A3", "=A1+A2");
    book.Recalculate();
    Console.WriteLine($"A3 = {sheet.Get("A3")}");
    book.Save();
}
// Runs after Save, so the file viewed holds the edited cells.
var view = Office.View(path);
Console.WriteLine(view.Kind == "editor" ? $"editor: {view.EditorUrl}" : view.Message);
