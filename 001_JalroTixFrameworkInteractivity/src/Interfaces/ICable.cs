namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Cable feature
    /// </summary>
    public interface ICable : IPolyline
    {
    }
}
