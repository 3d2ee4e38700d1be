namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    /// Identifies one subscription; pass it to Unsubscribe.
    /// </summary>
    public sealed class TinyMessageSubscriptionToken
    {
    }
}
