namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Controller feature
    /// </summary>
    public interface IController : IFeature
    {
    }
}
