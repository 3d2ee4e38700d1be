namespace NorteNor.Modules.LicenseMVC
{
    /// <summary>
    /// 授权版本
    /// </summary>
    public enum VersionType
    {
        /// <summary>
        /// The values are explicit, so reordering the members does not change their numbers.
        /// </summary>
        Trial = 0,
        Standard = 1,
        Professional = 2,
        Enterprise = 3
    }
}
