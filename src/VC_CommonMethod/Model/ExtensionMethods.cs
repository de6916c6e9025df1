/*
 * String extension that is true for null or empty text only.
 */
namespace VC_CommonMethod.Model
{
    public static class ExtensionMethods
    {
        public static bool IsNull(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
