namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Loop feature
    /// </summary>
    public interface ILoop : IFeature
    {
    }
}
