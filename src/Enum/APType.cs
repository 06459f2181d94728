/*
 * Model codes numbered from 1, so zero matches no member.
 */
namespace eStation.Common.Enum
{
    public enum APType
    {
        AP04 = 1,
        AP04DEV = 2,
        AP05 = 3,
        AP05PTL = 4,
        AP06 = 5,
        AP05DEV = 6,
    }
}
