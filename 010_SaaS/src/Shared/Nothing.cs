/*
 * The Option case with no value and no reason attached.
 */
namespace SaaS.Shared
{
    public class Nothing<T> : Option<T>
    {
        public override bool HasValue => false;
    }
}
