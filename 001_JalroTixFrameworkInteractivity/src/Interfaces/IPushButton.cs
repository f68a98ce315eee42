namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a PushButton feature
    /// </summary>
    public interface IPushButton : IFeature
    {
    }
}
