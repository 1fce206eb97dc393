/*
 * Loads the native core for each Engine value and keeps the resulting Api in a concurrent
 * dictionary, so later sessions reuse it. Construction copies the settings into the native
 * environment first, then loads the library and binds eight exports as cdecl delegates. Each
 * export name is an engine prefix plus a shared suffix. Take copies a buffer that the core returns
 * into a managed array and then hands it back to buffer_free. Error and Exception turn the core's
 * last error text into an exception.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace A4Office;

internal sealed class Api {
    /// <summary>
    /// Used only on non-Windows systems, by SetCore; an overwrite of 1 replaces any existing value.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    /// <summary>
    /// GetOrAdd may run the factory more than once when callers race on the same engine, but only
    /// one Api is stored and returned to all of them.
    /// </summary>
    private static readonly ConcurrentDictionary<Engine, Api> Loaded = new();
    internal readonly NewFn New;
    internal readonly OpenFn Open;
    internal readonly SessionFn Handshake;
    internal readonly SessionFn Save;
    internal readonly ExecuteFn Execute;
    internal readonly ErrorFn LastError;
    internal readonly BufferFreeFn BufferFree;
    internal readonly FreeFn Free;

    internal static Api For(Engine engine) => Loaded.GetOrAdd(engine, e => new Api(e));

    private Api(Engine engine) {
        // Any engine other than Sheet or Document falls to the slide prefix; for example, Sheet's
        // session_new resolves to f1_session_new in sheet_core.
        var (prefix, library) = engine switch {
            Engine.Sheet => ("f1", "sheet_core"),
            Engine.Document => ("a4", "doc_core"),
            _ => ("p2", "slide_core"),
        };
        // Runs before the library is loaded, so the native environment already holds these values
        // before any core code runs.
        ApplyBrandEnvironment();
        var handle = LoadLibrary(library);
        New = Import<NewFn>("session_new");
        Open = Import<OpenFn>("session_open");
        Handshake = Import<SessionFn>("session_handshake");
        Execute = Import<ExecuteFn>("session_execute_json");
        Save = Import<SessionFn>("session_save");
        LastError = Import<ErrorFn>("last_error");
        BufferFree = Import<BufferFreeFn>("buffer_free");
        Free = Import<FreeFn>("session_free");
        // NativeLibrary.GetExport throws when an export is missing, so a core lacking any one of
        // the eight functions fails construction.
        T Import<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, $"{prefix}_{name}"));
    }

    /// <summary>Passes the A4OFFICE_* settings to the core and fills in the brand defaults.</summary>
    internal static void ApplyBrandEnvironment() {
        const string maker = "A4OFFICE_";
        // These three are copied only when set and non-empty; otherwise the core sees whatever the
        // native environment already has.
        foreach (var suffix in new[] { "LICENSE", "LICENSE_FILE", "STATE_DIR" }) {
            var value = Environment.GetEnvironmentVariable(maker + suffix);
            if (!string.IsNullOrEmpty(value)) {
                SetCore(maker + suffix, value);
            }
        }
        var language = Environment.GetEnvironmentVariable("A4OFFICE_LANGUAGE");
        // The language is always written, defaulting to "ru" when it is unset or empty.
        SetCore(maker + "LANGUAGE", string.IsNullOrEmpty(language) ? "ru" : language);
        // Brand defaults are written only where the variable is unset or empty, so a caller's own
        // value is kept.
        foreach (var (name, value) in new[] {
            (maker + "BRAND_NAME", "A4 Office"),
            (maker + "BRAND_URL", "https://tech.ixvovex.ru"),
            ("FASTDOC_FONT_WAREHOUSE", "https://dl.ixvovex.ru/fonts/release/v1/"),
        }) {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) {
                SetCore(name, value);
            }
        }
    }

    private static void SetCore(string name, string value) {
        Environment.SetEnvironmentVariable(name, value);
        // On POSIX .NET only overwrites its own emulated block, so setenv is called as well
        // to put the value into the native environment the core reads.
        if (!OperatingSystem.IsWindows() && SetEnv(name, value, 1) != 0) {
            // The exception propagates out of the Api constructor, so no Api is cached for that
            // engine.
            throw new OfficeException("cannot set native environment");
        }
    }

    /// <summary>
    /// An unset A4OFFICE_SDK_LIB uses the default search next to the assembly; any set value, even
    /// an empty one, is combined with the platform file name, so Document on Linux with /opt/sdk
    /// loads /opt/sdk/libdoc_core.so.
    /// </summary>
    private static IntPtr LoadLibrary(string library) {
        var path = Environment.GetEnvironmentVariable("A4OFFICE_SDK_LIB");
        if (path is null) {
            return NativeLibrary.Load(library, typeof(Api).Assembly, DllImportSearchPath.SafeDirectories);
        }
        var file = OperatingSystem.IsWindows() ? library + ".dll"
            : OperatingSystem.IsMacOS() ? $"lib{library}.dylib" : $"lib{library}.so";
        return NativeLibrary.Load(Path.GetFullPath(Path.Combine(path, file)));
    }

    /// <summary>
    /// A zero Data pointer yields an empty array without calling buffer_free. Session treats an
    /// empty result as a refusal. An oversized Len throws OverflowException, and the buffer is
    /// still freed in finally.
    /// </summary>
    internal byte[] Take(Buffer buffer) {
        if (buffer.Data == IntPtr.Zero) {
            return Array.Empty<byte>();
        }
        try {
            var data = new byte[checked((int)buffer.Len)];
            Marshal.Copy(buffer.Data, data, 0, data.Length);
            return data;
        } finally {
            BufferFree(buffer);
        }
    }

    /// <summary>
    /// Returns an empty string when the core reports no error buffer.
    /// </summary>
    internal string Error() {
        return Encoding.UTF8.GetString(Take(LastError()));
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so Session.Open can tag it before throwing.
    /// The fallback replaces blank core text. The quota check is an ordinal substring match.
    /// </summary>
    internal OfficeException Exception(string fallback) {
        var text = Error();
        if (string.IsNullOrWhiteSpace(text)) {
            text = fallback;
        }
        return text.Contains("license-quota-exhausted", StringComparison.Ordinal)
            ? new LicenseQuotaException(text)
            : new OfficeException(text);
    }

    /// <summary>
    /// Buffer is passed and returned by value; its Data and Len fields are what Take reads.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr NewFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr OpenFn(IntPtr data, nuint len, IntPtr name, nuint nameLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Buffer SessionFn(IntPtr session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Buffer ExecuteFn(IntPtr session, IntPtr request, nuint len);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Buffer ErrorFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void BufferFreeFn(Buffer buffer);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FreeFn(IntPtr session);
}
