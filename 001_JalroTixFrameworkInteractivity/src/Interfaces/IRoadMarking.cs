namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a RoadMarking feature
    /// </summary>
    public interface IRoadMarking : IFeature
    {
    }
}
