namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    ///     Marker interface for TinyMessage messages
    /// </summary>
    /// <remarks>
    ///     You should inherit from this interface when defining your own messages
    /// </remarks>
    public interface ITinyMessage
    {
        /// <summary>
        ///     Sender of the message, or null if not supported by the message implementation.
        /// </summary>
        object Sender { get; }
    }
}
