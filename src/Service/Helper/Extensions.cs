/*
 * Blank-string checks as extension methods; null, empty and whitespace-only strings all count as
 * blank.
 */
namespace TalveTro.Service.Helper
{
    public static class Extensions
    {
        public static bool IsStringNullorEmptyorWhitespace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsStringNotNullorEmptyorWhitespace(this string value) => !string.IsNullOrWhiteSpace(value);
    }
}
