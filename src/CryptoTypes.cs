/// <summary>
/// Declares a choice between hex and Base32 encoding, and constant message texts for errors and
/// trace warnings.
/// </summary>
enum EncodingKind
{
    Hex,
    Base32,
}

internal static class ExceptionMessages
{
    public const string ErrorPlatformNotSupported = "RSA keys are not supported on this platform.";
}

internal static class TraceMessages
{
    public const string WarningCannotDelete = "Cannot delete {1}: {0}";

    public const string Warning = "Warning";
}
