namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents an Intergreen feature
    /// </summary>
    public interface IIntergreen : IFeature
    {
    }
}
