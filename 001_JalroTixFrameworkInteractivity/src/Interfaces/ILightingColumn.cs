namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a LightingColumn feature
    /// </summary>
    public interface ILightingColumn : IFeature
    {
    }
}
