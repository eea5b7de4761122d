/*
 * Pairs the two formatters AbstractAdapter registers per type: one for a single SQL literal, one
 * for a comma-joined list.
 */
namespace EntityFramework.Extensions
{
    class ValueWrapper
    {
        internal readonly System.Func<object, string> wrapSingle;
        internal readonly System.Func<object[], string> wrapArray;

        internal ValueWrapper(System.Func<object, string> wrapSingle, System.Func<object[], string> wrapArray)
        {
            this.wrapArray = wrapArray;
            this.wrapSingle = wrapSingle;
        }
    }
}
