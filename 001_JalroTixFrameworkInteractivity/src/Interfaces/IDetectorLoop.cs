namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a DetectorLoop feature
    /// </summary>
    public interface IDetectorLoop : IFeature
    {
    }
}
