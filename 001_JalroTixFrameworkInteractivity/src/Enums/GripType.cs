/*
 * Kinds of grip that IFeature.Grips pairs with a 3D position.
 */
namespace JalroTix.Framework.Interactivity.Enums
{
    public enum GripType
    {
        Custom,
        Dimension,
        Rotation,
        BasePoint,
        MidPoint
    }
}
