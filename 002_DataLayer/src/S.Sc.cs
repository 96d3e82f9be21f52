/*
 * Sc returns its input text unchanged, null included.
 */
namespace DataLayer
{
    public partial class S
    {
        public static string Sc(string text)
        {
            return text;
        }
    }
}
