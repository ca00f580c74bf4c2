/*
 * A single name string, which SaveCodec also uses as its save header bytes.
 */
namespace lordaTix
{
    internal static class Identity { internal const string Value = "bridaza-DraveLio"; }
}
