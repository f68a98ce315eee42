namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a LightingEquipment feature
    /// </summary>
    public interface ILightingEquipment : IFeature
    {
    }
}
