namespace MeltaLio.Common.User.Enums
{
    /// <summary>
    /// The rank of the user, this is bit shifted so its easier to manipulate.  The larger the number
    /// the less power the user has.  A lot of methods in the UM will guarantee that the current /
    /// spawning user has enough power to perform a specific action (IE add / edit / delete / etc user remove / reset pass / etc container.)
    /// </summary>
    public enum EnumRoleRanking
    {
        /// <summary>
        /// A lower value means more power, so permission checks compare numerically.
        /// </summary>
        Host = 0,
        SystemAdmin = 1,
        Reseller = 2,
        Support = 3,
        Customer = 4
    }
}
