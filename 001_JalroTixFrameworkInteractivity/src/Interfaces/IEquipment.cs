namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents an Equipment feature
    /// </summary>
    public interface IEquipment : IFeature
    {
    }
}
