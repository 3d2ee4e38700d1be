namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    /// When an implemented type is registered multiple times, this enum is used to define the behavior of the container.
    /// </summary>
    public enum DuplicateImplementationActions
    {
        /// <summary>
        /// Only register the first TypeFrom/TypeTo registration pair, ignore all others.
        /// </summary>
        RegisterSingle = 0,
        /// <summary>
        /// Register all requests.
        /// </summary>
        RegisterMultiple = 1,
        /// <summary>
        /// Throw an exception, prevent registration of the multiple implementation
        /// </summary>
        Fail = 2
    }
}
