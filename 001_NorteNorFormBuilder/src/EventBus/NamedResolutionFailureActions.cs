namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    ///     When a named type resolution is attempted, this enum defines what action to take if the named type cannot be found.
    /// </summary>
    public enum NamedResolutionFailureActions
    {
        /// <summary>
        ///     Tries to resolve the unnamed, non-specific, type registrations; if the unnamed type cannot be resolved return null.
        /// </summary>
        AttemptUnnamedResolution = 0,

        /// <summary>
        ///     Throw a DependencyResolutionException.
        /// </summary>
        Fail = 1
    }
}
