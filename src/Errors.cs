/*
 * Exception hierarchy: OfficeException is the base; LicenseQuotaException is chosen when the
 * core's error mentions the license quota.
 */
namespace A4Office;

public class OfficeException : Exception {
    public OfficeException(string message) : base(message) { }
    public OfficeException(string message, Exception inner) : base(message, inner) { }
}

public sealed class LicenseQuotaException : OfficeException {
    public LicenseQuotaException(string message) : base(message) { }
}

public sealed class A4OfficeException : OfficeException {
    public A4OfficeException(string message) : base(message) { }
}
