/*
 * Extension forms of string.IsNullOrEmpty; a null string counts as empty.
 */
namespace TorroZo;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string? value) => !string.IsNullOrEmpty(value);
}
