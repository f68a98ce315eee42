namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Duct feature
    /// </summary>
    public interface IDuct : IPolyline
    {
    }
}
