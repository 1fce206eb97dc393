/*
 * Owns one native session handle. Open and Create obtain it through the engine's cached Api;
 * Execute sends UTF-8 JSON and returns the UTF-8 reply; Save returns the document bytes. Dispose
 * frees the handle once. Every call goes through Live, so use after Dispose throws. An empty reply
 * from the core counts as failure, and the message comes from the core's last error.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace A4Office;

public sealed class Session : IDisposable {
    private readonly Api _api;
    /// <summary>
    /// Zero means closed; Dispose sets it, and Live checks it.
    /// </summary>
    private IntPtr _handle;

    public Engine Engine { get; }

    private Session(Engine engine, Api api, IntPtr handle) {
        Engine = engine;
        _api = api;
        _handle = handle;
    }

    public static Session Open(Engine engine, byte[] data, string name) {
        var api = Api.For(engine);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        // Pinning keeps the arrays in place while the core reads them; both pins are released in
        // finally once open returns.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var nameHandle = GCHandle.Alloc(nameBytes, GCHandleType.Pinned);
        try {
            // Empty arrays are passed as a zero pointer with length zero.
            var handle = api.Open(
                data.Length == 0 ? IntPtr.Zero : dataHandle.AddrOfPinnedObject(),
                (nuint)data.Length,
                nameBytes.Length == 0 ? IntPtr.Zero : nameHandle.AddrOfPinnedObject(),
                (nuint)nameBytes.Length);
            // A zero handle means the core refused; its last error text becomes the message.
            if (handle == IntPtr.Zero) {
                var failure = api.Exception("document did not open");
                // Marks that the core refused to open the document.
                failure.Data["sdk.refused"] = true;
                throw failure;
            }
            return new Session(engine, api, handle);
        } finally {
            dataHandle.Free();
            nameHandle.Free();
        }
    }

    /// <summary>
    /// Starts an empty document session for the engine instead of opening bytes.
    /// </summary>
    public static Session Create(Engine engine) {
        var api = Api.For(engine);
        var handle = api.New();
        if (handle == IntPtr.Zero) {
            throw api.Exception("session was not created");
        }
        return new Session(engine, api, handle);
    }

    /// <summary>
    /// Unlike Execute, an empty reply here yields "" instead of throwing.
    /// </summary>
    public string Handshake() => Encoding.UTF8.GetString(_api.Take(_api.Handshake(Live())));

    public string Execute(string request) {
        var bytes = Encoding.UTF8.GetBytes(request);
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        byte[] answer;
        try {
            answer = _api.Take(_api.Execute(Live(), handle.AddrOfPinnedObject(), (nuint)bytes.Length));
        } finally {
            handle.Free();
        }
        // A zero-length reply means the core refused the request.
        return answer.Length == 0
            ? throw _api.Exception("request was refused")
            : Encoding.UTF8.GetString(answer);
    }

    public byte[] Save() {
        var data = _api.Take(_api.Save(Live()));
        return data.Length == 0 ? throw _api.Exception("nothing to save") : data;
    }

    /// <summary>
    /// Safe to call repeatedly; the handle is freed only while it is non-zero.
    /// </summary>
    public void Dispose() {
        if (_handle != IntPtr.Zero) {
            _api.Free(_handle);
            _handle = IntPtr.Zero;
        }
    }

    private IntPtr Live() => _handle == IntPtr.Zero ? throw new OfficeException("session is closed") : _handle;
}
