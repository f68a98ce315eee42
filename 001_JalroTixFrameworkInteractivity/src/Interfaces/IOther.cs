namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a feature of any other kind
    /// </summary>
    public interface IOther : IFeature
    {
    }
}
