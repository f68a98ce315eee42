namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a LightingSupplyPoint feature
    /// </summary>
    public interface ILightingSupplyPoint : IFeature
    {
    }
}
