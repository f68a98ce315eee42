namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Slot feature
    /// </summary>
    public interface ISlot : IFeature
    {
    }
}
