/*
 * Four options, numbered implicitly from None = 0 to NewIdOneByOne = 3.
 */
namespace lorvenor.fenvavo.data.access
{
    public enum FileReplaceType
    {
        None,
        ReplaceAll,
        IgnoreAll,
        NewIdOneByOne
    }
}
