namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a DuctBox feature
    /// </summary>
    public interface IDuctBox : IEquipment
    {
    }
}
