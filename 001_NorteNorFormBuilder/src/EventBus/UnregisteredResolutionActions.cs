namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    /// When an unregistered type resolution is attempted, this enum is used to define the behavior of the container.
    /// </summary>
    public enum UnregisteredResolutionActions
    {
        /// <summary>
        /// Attempt to resolve the requested type by any means possible.
        /// </summary>
        AttemptResolve,
        /// <summary>
        /// Throw an exception, preventing resolution of the type.
        /// </summary>
        Fail,
        /// <summary>
        /// Attempt to resolve the requested type, but if it is a non-generic only succeed if it is already registered.
        /// </summary>
        GenericsOnly
    }
}
