/*
 * Mutable value type holding a drawing position and a scale factor. Offsets are multiplied by
 * Scale before they are added. Because it is a struct, calling these methods on a copy leaves the
 * original unchanged.
 */
namespace PlusPlusPlugin;

public struct DrawingCursor
{
    public DrawingCursor(double x, double y, double scale)
    {
        X = x;
        Y = y;
        Scale = scale;
    }

    public DrawingCursor(DrawingCursor existingCursor)
    {
        this.X = existingCursor.X;
        this.Y = existingCursor.Y;
        this.Scale = existingCursor.Scale;
    }

    public double X;
    public double Y;
    public double Scale;

    /// <summary>
    /// Example: with Scale 2 and X 10, AddXScaled(5) sets X to 20.
    /// </summary>
    public void AddXScaled(double xLengthVector)
    {
        X += xLengthVector * Scale;
    }

    public void AddYScaled(double yLengthVector)
    {
        Y += yLengthVector * Scale;
    }

    public double ScaleLength(double length)
    {
        return length * Scale;
    }
}
