/*
 * Read-only text identifying a style: its name, description and color.
 */
namespace JalroTix.Framework.Interactivity.Interfaces
{
    public interface IBaseStyle
    {
        string Name { get; }
        string Description { get; }
        string Color { get; }
    }
}
