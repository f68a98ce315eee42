namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Complex feature
    /// </summary>
    public interface IComplex : IFeature
    {
    }
}
