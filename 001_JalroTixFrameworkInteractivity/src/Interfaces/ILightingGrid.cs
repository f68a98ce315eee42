namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a LightingGrid feature
    /// </summary>
    public interface ILightingGrid : IFeature
    {
    }
}
