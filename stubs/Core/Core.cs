// Stand-in for the maker's native engine cores (libsheet_core, libdoc_core, libslide_core): one
// NativeAOT library exporting the f1 (sheet), a4 (document) and p2 (slide) functions that
// src/Api.cs imports. Workbooks run on ClosedXML, documents and presentations on DocumentFormat.OpenXml.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

namespace A4Office.Stubs;

[StructLayout(LayoutKind.Sequential)] public struct Buffer { public nint Data; public nuint Len; }

public static class Exports {
    [UnmanagedCallersOnly(EntryPoint = "f1_session_new")] public static nint F1New() => Core.New(Sheet.Create);
    [UnmanagedCallersOnly(EntryPoint = "f1_session_open")] public static nint F1Open(nint data, nuint len, nint name, nuint nameLen) => Core.Open(data, len, name, nameLen, bytes => new Sheet(new XLWorkbook(new MemoryStream(bytes))));
    [UnmanagedCallersOnly(EntryPoint = "f1_session_handshake")] public static Buffer F1Handshake(nint session) => Core.Handshake(session);
    [UnmanagedCallersOnly(EntryPoint = "f1_session_execute_json")] public static Buffer F1Execute(nint session, nint request, nuint len) => Core.Execute(session, request, len);
    [UnmanagedCallersOnly(EntryPoint = "f1_session_save")] public static Buffer F1Save(nint session) => Core.Save(session);
    [UnmanagedCallersOnly(EntryPoint = "f1_last_error")] public static Buffer F1LastError() => Core.LastError();
    [UnmanagedCallersOnly(EntryPoint = "f1_buffer_free")] public static void F1BufferFree(Buffer buffer) => Marshal.FreeHGlobal(buffer.Data);
    [UnmanagedCallersOnly(EntryPoint = "f1_session_free")] public static void F1Free(nint session) => Core.Free(session);

    [UnmanagedCallersOnly(EntryPoint = "a4_session_new")] public static nint A4New() => Core.New(Doc.Create);
    [UnmanagedCallersOnly(EntryPoint = "a4_session_open")] public static nint A4Open(nint data, nuint len, nint name, nuint nameLen) => Core.Open(data, len, name, nameLen, bytes => new Doc(bytes));
    [UnmanagedCallersOnly(EntryPoint = "a4_session_handshake")] public static Buffer A4Handshake(nint session) => Core.Handshake(session);
    [UnmanagedCallersOnly(EntryPoint = "a4_session_execute_json")] public static Buffer A4Execute(nint session, nint request, nuint len) => Core.Execute(session, request, len);
    [UnmanagedCallersOnly(EntryPoint = "a4_session_save")] public static Buffer A4Save(nint session) => Core.Save(session);
    [UnmanagedCallersOnly(EntryPoint = "a4_last_error")] public static Buffer A4LastError() => Core.LastError();
    [UnmanagedCallersOnly(EntryPoint = "a4_buffer_free")] public static void A4BufferFree(Buffer buffer) => Marshal.FreeHGlobal(buffer.Data);
    [UnmanagedCallersOnly(EntryPoint = "a4_session_free")] public static void A4Free(nint session) => Core.Free(session);

    [UnmanagedCallersOnly(EntryPoint = "p2_session_new")] public static nint P2New() => Core.New(Deck.Create);
    [UnmanagedCallersOnly(EntryPoint = "p2_session_open")] public static nint P2Open(nint data, nuint len, nint name, nuint nameLen) => Core.Open(data, len, name, nameLen, bytes => new Deck(bytes));
    [UnmanagedCallersOnly(EntryPoint = "p2_session_handshake")] public static Buffer P2Handshake(nint session) => Core.Handshake(session);
    [UnmanagedCallersOnly(EntryPoint = "p2_session_execute_json")] public static Buffer P2Execute(nint session, nint request, nuint len) => Core.Execute(session, request, len);
    [UnmanagedCallersOnly(EntryPoint = "p2_session_save")] public static Buffer P2Save(nint session) => Core.Save(session);
    [UnmanagedCallersOnly(EntryPoint = "p2_last_error")] public static Buffer P2LastError() => Core.LastError();
    [UnmanagedCallersOnly(EntryPoint = "p2_buffer_free")] public static void P2BufferFree(Buffer buffer) => Marshal.FreeHGlobal(buffer.Data);
    [UnmanagedCallersOnly(EntryPoint = "p2_session_free")] public static void P2Free(nint session) => Core.Free(session);
}

/// <summary>One open file. A request it cannot carry out throws, and the answer says so with "ok": false.</summary>
public abstract class Core {
    private static readonly ConcurrentDictionary<nint, Core> Sessions = new();
    private static long _next;
    [ThreadStatic] private static string? _error;

    public abstract string Handshake();
    public abstract JsonObject Run(JsonNode request);
    public abstract byte[] Save();

    /// <summary>The bytes of a package built on a new stream; the package is closed so that it writes them all.</summary>
    private protected static byte[] Build<T>(Func<MemoryStream, T> create, Action<T> fill) where T : OpenXmlPackage {
        var stream = new MemoryStream();
        using (var package = create(stream)) {
            fill(package);
        }
        return stream.ToArray();
    }

    internal static nint New(Func<Core> create) => Guard(() => Add(create()), 0);

    internal static nint Open(nint data, nuint len, nint name, nuint nameLen, Func<byte[], Core> open) => Guard(() => {
        var file = Encoding.UTF8.GetString(Read(name, nameLen));
        try {
            return Add(open(Read(data, len)));
        } catch (Exception error) {
            throw new InvalidDataException($"cannot read {file}: {error.Message}");
        }
    }, 0);

    internal static Buffer Handshake(nint session) => Guard(() => Give(Sessions[session].Handshake()), default);

    internal static Buffer Execute(nint session, nint request, nuint len) => Guard(() => {
        var core = Sessions[session];
        var node = JsonNode.Parse(Read(request, len)) ?? throw new InvalidDataException("request is empty");
        JsonObject answer;
        try {
            answer = core.Run(node);
            answer["ok"] = true;
        } catch (Exception error) {
            answer = new JsonObject { ["ok"] = false, ["error"] = error.Message };
        }
        return Give(answer.ToJsonString());
    }, default);

    internal static Buffer Save(nint session) => Guard(() => Give(Sessions[session].Save()), default);

    internal static Buffer LastError() => Give(_error ?? "");

    internal static void Free(nint session) {
        if (Sessions.TryRemove(session, out var core)) {
            (core as IDisposable)?.Dispose();
        }
    }

    private static nint Add(Core core) {
        var handle = (nint)Interlocked.Increment(ref _next);
        Sessions[handle] = core;
        return handle;
    }

    private static T Guard<T>(Func<T> action, T failed) {
        try {
            var result = action();
            _error = "";
            return result;
        } catch (Exception error) {
            _error = error is KeyNotFoundException ? "unknown session" : error.Message;
            return failed;
        }
    }

    private static byte[] Read(nint data, nuint len) {
        var bytes = new byte[checked((int)len)];
        if (bytes.Length > 0) {
            Marshal.Copy(data, bytes, 0, bytes.Length);
        }
        return bytes;
    }

    private static Buffer Give(string text) => Give(Encoding.UTF8.GetBytes(text));

    private static Buffer Give(byte[] data) {
        if (data.Length == 0) {
            return default;
        }
        var buffer = new Buffer { Data = Marshal.AllocHGlobal(data.Length), Len = (nuint)data.Length };
        Marshal.Copy(data, 0, buffer.Data, data.Length);
        return buffer;
    }
}

public sealed class Sheet(XLWorkbook book) : Core, IDisposable {
    private readonly string _subsetId = Guid.NewGuid().ToString("N");

    public static Sheet Create() {
        var book = new XLWorkbook();
        book.AddWorksheet();
        return new Sheet(book);
    }

    private static string Key(IXLWorksheet sheet) => "sheet" + sheet.Position;

    private static JsonObject Entry(IXLWorksheet sheet) => new() { ["name"] = sheet.Name, ["path"] = Key(sheet) };

    public override string Handshake() => new JsonObject {
        ["subsetId"] = _subsetId,
        ["workbookSheets"] = new JsonArray(book.Worksheets.Select(s => (JsonNode?)Entry(s)).ToArray()),
        ["activeSheet"] = Entry(book.Worksheets.FirstOrDefault(s => s.TabActive) ?? book.Worksheet(1)),
    }.ToJsonString();

    public override JsonObject Run(JsonNode request) {
        if ((string?)request["subsetId"] != _subsetId) {
            throw new InvalidOperationException("unknown subsetId");
        }
        switch ((string?)request["command"] ?? (string?)request["op"]) {
            case "apply_cell_edits":
                foreach (var edit in request["edits"]!.AsArray()) {
                    Edit(Cell(edit!), (string)edit!["kind"]!, (string)edit["value"]!);
                }
                return new JsonObject();
            case "read_cell_details":
                var cell = Cell(request);
                var value = cell.Value;
                return new JsonObject {
                    ["payload"] = new JsonObject {
                        ["cell"] = new JsonObject {
                            ["cellKey"] = $"{Key(cell.Worksheet)}!{cell.Address}",
                            ["displayValue"] = value.IsBlank ? null : value.IsNumber ? JsonValue.Create(value.GetNumber()) : JsonValue.Create(cell.GetFormattedString()),
                        },
                    },
                };
            case "calculate":
                book.RecalculateAllFormulas();
                return new JsonObject();
            default:
                throw new InvalidOperationException("unknown request");
        }
    }

    private IXLCell Cell(JsonNode at) {
        var key = (string?)at["sheetStableKey"];
        var sheet = book.Worksheets.FirstOrDefault(s => Key(s) == key) ?? throw new InvalidOperationException("unknown sheet key " + key);
        return sheet.Cell((int)at["row"]! + 1, (int)at["column"]! + 1);
    }

    private static void Edit(IXLCell cell, string kind, string value) {
        if (kind == "formula") {
            cell.FormulaA1 = value;
            return;
        }
        cell.Value = kind switch {
            "number" => double.Parse(value, CultureInfo.InvariantCulture),
            "text" or "empty-string" => value,
            "clear-to-blank" => Blank.Value,
            _ => throw new InvalidOperationException("unknown edit kind " + kind),
        };
    }

    public override byte[] Save() {
        var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    public void Dispose() => book.Dispose();
}

public sealed class Doc(byte[] bytes) : Core {
    private readonly Body _body = WordprocessingDocument.Open(new MemoryStream(bytes), false).MainDocumentPart?.Document?.Body
        ?? throw new InvalidDataException("it has no document body");

    public static Doc Create() => new(Build(
        stream => WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document),
        document => document.AddMainDocumentPart().Document = new Document(new Body())));

    public override string Handshake() => new JsonObject { ["engine"] = "a4" }.ToJsonString();

    public override JsonObject Run(JsonNode request) => (string?)request["cmd"] == "model"
        ? new JsonObject { ["result"] = new JsonObject { ["body"] = new JsonObject { ["blocks"] = Blocks(_body) } } }
        : throw new InvalidOperationException("unknown request");

    /// <summary>A paragraph gives its text; a table gives rows of cells, each with its own blocks.</summary>
    private static JsonArray Blocks(OpenXmlElement parent) => new(parent.Elements().Select(element => element switch {
        Paragraph paragraph => new JsonObject { ["text"] = paragraph.InnerText },
        Table table => new JsonObject {
            ["rows"] = new JsonArray(table.Elements<TableRow>().Select(row => (JsonNode?)new JsonObject {
                ["cells"] = new JsonArray(row.Elements<TableCell>().Select(cell => (JsonNode?)new JsonObject { ["blocks"] = Blocks(cell) }).ToArray()),
            }).ToArray()),
        },
        _ => null,
    }).Where(block => block != null).ToArray<JsonNode?>());

    public override byte[] Save() => bytes;
}

public sealed class Deck : Core, IDisposable {
    private MemoryStream _stream = new();
    private PresentationDocument _document;

    public Deck(byte[] bytes) => _document = Load(bytes);

    private PresentationPart Part => _document.PresentationPart!;

    public static Deck Create() => new(Build(
        stream => PresentationDocument.Create(stream, PresentationDocumentType.Presentation),
        document => document.AddPresentationPart().Presentation = new Presentation(
            new SlideIdList(), new SlideSize { Cx = 12192000, Cy = 6858000 }, new NotesSize { Cx = 6858000, Cy = 9144000 })));

    private PresentationDocument Load(byte[] bytes) {
        _stream = new MemoryStream();
        _stream.Write(bytes);
        var document = PresentationDocument.Open(_stream, true);
        return document.PresentationPart?.Presentation != null ? document : throw new InvalidDataException("it has no presentation");
    }

    public override string Handshake() => new JsonObject { ["engine"] = "p2" }.ToJsonString();

    private IEnumerable<SlideId> Slides => Part.Presentation!.SlideIdList?.Elements<SlideId>() ?? [];

    public override JsonObject Run(JsonNode request) {
        switch ((string?)request["op"]) {
            case "deck_snapshot":
                return new JsonObject {
                    ["deck"] = new JsonObject { ["slides"] = new JsonArray(Slides.Select(s => (JsonNode?)new JsonObject { ["id"] = s.Id!.Value }).ToArray()) },
                };
            case "slide_add":
                AddSlide();
                return new JsonObject();
            default:
                throw new InvalidOperationException("unknown request");
        }
    }

    private void AddSlide() {
        var part = Part;
        var last = Slides.LastOrDefault();
        var master = part.SlideMasterParts.FirstOrDefault();
        var layout = last != null
            ? ((SlidePart)part.GetPartById(last.RelationshipId!)).SlideLayoutPart
            : master?.SlideMaster?.SlideLayoutIdList?.Elements<SlideLayoutId>().Select(id => (SlideLayoutPart)master.GetPartById(id.RelationshipId!)).FirstOrDefault();
        if (layout == null) {
            throw new InvalidOperationException("deck has no slide layout");
        }
        var slide = part.AddNewPart<SlidePart>();
        slide.Slide = new Slide(
            new CommonSlideData(new ShapeTree(
                new NonVisualGroupShapeProperties(new NonVisualDrawingProperties { Id = 1, Name = "" }, new NonVisualGroupShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
                new GroupShapeProperties())),
            new ColorMapOverride(new A.MasterColorMapping()));
        slide.AddPart(layout);
        var list = part.Presentation!.SlideIdList ??= new SlideIdList();
        list.Append(new SlideId { Id = Slides.Select(s => s.Id!.Value).DefaultIfEmpty(255u).Max() + 1, RelationshipId = part.GetIdOfPart(slide) });
    }

    /// <summary>Closing the package writes it out whole; it is then opened again on those bytes.</summary>
    public override byte[] Save() {
        _document.Dispose();
        var bytes = _stream.ToArray();
        _document = Load(bytes);
        return bytes;
    }

    public void Dispose() => _document.Dispose();
}
