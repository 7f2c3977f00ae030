/*
 * Holds the JSON media type string as a constant.
 */
namespace Oblatix.ManicTime.Shared.Http;

public static class MediaTypes
{
    public const string ApplicationJson = "application/json";
}
