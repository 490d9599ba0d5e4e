namespace MeltaLio.Common.Messaging.Info.Cluster
{
    /// <summary>
    /// Part of SmartCluster
    /// </summary>
    public enum EnumSeedAction
    {
        /// <summary>
        /// Start is 0. Appending new actions keeps the existing values.
        /// </summary>
        Start,
        Stop,
        Close
    }
}
