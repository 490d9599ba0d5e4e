namespace MeltaLio.Common.User.Enums
{
    /// <summary>
    /// Key signifying what action the user is performing.
    /// </summary>
    public enum EnumUserActivityKey
    {
        /// <summary>
        /// Values are explicit so a stored activity record keeps its meaning.
        /// </summary>
        Login = 0,
        Logout = 1
    }
}
