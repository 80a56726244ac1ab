/*
 * The values are explicit, so Male maps to 1 and Female to 0 whatever the member order.
 */
namespace lorvenor.fenvavo.data.access
{
    public enum Gender
    {
        Male = 1,
        Female = 0
    }
}
