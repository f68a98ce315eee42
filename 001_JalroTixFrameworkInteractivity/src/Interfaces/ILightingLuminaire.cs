namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a LightingLuminaire feature
    /// </summary>
    public interface ILightingLuminaire : IFeature
    {
    }
}
