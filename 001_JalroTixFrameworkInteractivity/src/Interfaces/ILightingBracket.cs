namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a LightingBracket feature
    /// </summary>
    public interface ILightingBracket : IFeature
    {
    }
}
