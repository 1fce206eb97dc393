/*
 * Wraps engine sessions for spreadsheet and slide files. Each Open call gets a Session from
 * Office.OpenSource, and the constructor reads its handshake JSON, disposing the session if that
 * fails. Commands are serialized to JSON and sent through the session's Execute. Replies pass
 * through Workbook.Checked, which throws unless they carry "ok": true. Save writes the session's
 * bytes to a given path, or over the source file when none is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace A4Office;
public enum Engine { Sheet, Document, Presentation }

public sealed class Workbook : IDisposable
{
    public string Source { get; } private readonly Dictionary<string, string> _sheets = new(StringComparer.Ordinal);
    private Workbook(Session session, string source)
    {
        // The catch disposes the session and rethrows, so a failed handshake does not leave the
        // session open with no Workbook to own it.
        Session = session; Source = source; try { var h = JsonNode.Parse(session.Handshake()) ?? throw new OfficeException("workbook handshake is empty");
        SubsetId = h["subsetId"]?.GetValue<string>() ?? throw new OfficeException("workbook handshake has no subsetId");
        // Entries missing a name or a path are skipped, and a repeated name keeps the last path.
        if (h["workbookSheets"] is JsonArray arr) foreach (var it in arr) if (it?["name"] != null && it["path"] != null) _sheets[it["name"]!.ToString()] = it["path"]!.ToString();
        // The activeSheet entry is used only when the workbookSheets list gave no usable sheets.
        if (_sheets.Count == 0) { var a = h["activeSheet"]; if (a != null) _sheets[a["name"]!.ToString()] = a["path"]!.ToString(); } } catch { session.Dispose(); throw; }
    }
    internal Session Session { get; }
    internal string SubsetId { get; }
    public static Workbook Open(string path) => new(Office.OpenSource(Engine.Sheet, path), path);
    public IEnumerable<string> SheetNames => _sheets.Keys;
    /// <summary>
    /// Lookup is ordinal and therefore case-sensitive, and the error lists the known names.
    /// </summary>
    public Worksheet Sheet(string name) { if (!_sheets.TryGetValue(name, out var p)) throw new OfficeException($"sheet {name} not found; available: {string.Join(", ", _sheets.Keys)}"); return new Worksheet(this, name, p); }
    public Workbook Recalculate() { _ = Checked(Session.Execute(JsonSerializer.Serialize(new { op = "calculate", subsetId = SubsetId, target = new { spreadsheet = "workbook" }, args = (object?)null, actor = (string?)null, })), "recalculate workbook"); return this; }
    public string Save(string? path = null) { var target = path ?? Source; File.WriteAllBytes(target, Session.Save()); return target; }
    public void Dispose() => Session.Dispose();
    /// <summary>
    /// A missing or false "ok" field counts as a refusal, and the parsed reply is returned so
    /// callers can read its other fields.
    /// </summary>
    internal static JsonNode Checked(string text, string action) { var n = JsonNode.Parse(text) ?? throw new OfficeException($"{action}: empty JSON"); if (n["ok"]?.GetValue<bool>() != true) throw new OfficeException($"{action} was refused"); return n; }
}
public sealed class Presentation : IDisposable
{
    public string Source { get; } private readonly Session _session; private int _requestId; private const string SlideEngine = "p2";
    private Presentation(Session session, string source) { _session = session; Source = source; try { var h = JsonNode.Parse(session.Handshake())!; if (h["engine"]?.ToString() != SlideEngine) throw new OfficeException("presentation handshake is incompatible"); } catch { session.Dispose(); throw; } }
    public static Presentation Open(string path) => new(Office.OpenSource(Engine.Presentation, path), path);
    /// <summary>
    /// The counter is incremented before each send, so the first request carries id 1.
    /// </summary>
    private JsonNode Execute(string operation, object? parameters = null) { var req = new Dictionary<string, object?> { ["requestId"] = ++_requestId, ["op"] = operation }; if (parameters != null) req["params"] = parameters; return Workbook.Checked(_session.Execute(JsonSerializer.Serialize(req)), operation); }
    public Presentation AddSlide() { Execute("slide_add", new { }); return this; }
    /// <summary>
    /// Each read sends a fresh deck_snapshot request and yields 0 when the reply has no slides
    /// array.
    /// </summary>
    public int SlideCount => Execute("deck_snapshot")["deck"]?["slides"]?.AsArray().Count ?? 0;
    public string Save(string? path = null) { var t = path ?? Source; File.WriteAllBytes(t, _session.Save()); return t; }
    public void Dispose() => _session.Dispose();
}

[StructLayout(LayoutKind.Sequential)] internal struct Buffer { public IntPtr Data; public nuint Len; }
