/*
 * Converts a BrateLio table style into a snapshot for callers outside the assembly. The snapshot
 * holds the table's name, description and colour, three text styles for title, header and rows,
 * and three line styles for internal borders, outer border and background. Each sub-style is read
 * through null-conditional access, so a missing source sub-style still gives a non-null TextStyle
 * or LineStyle whose copied properties are null. Values are assigned once at construction, and the
 * setters are internal, so only this assembly can change them afterwards.
 */
using BrateLio.KTS_SpatialObjects;
using JalroTix.Framework.Interactivity.Interfaces;

namespace JalroTix.Framework.Interactivity.Core
{
  public class TableStyle : IBaseStyle
  {
    #region Constructors

    /// <summary>
    /// A null ts throws NullReferenceException on the first read. The table's colour comes from
    /// ColourPropertyGrid, the same source member used for every sub-style's Color.
    /// </summary>
    internal TableStyle(BrateLio.KTS_SpatialObjects.TableStyle ts)
    {
      Name = ts.Name;
      Description = ts.Description;
      Color = ts.ColourPropertyGrid;
      // The title margins come from the table itself, not from its title text style, so they are
      // filled even when TitleTextStyle is null. The header and row styles follow the same pattern
      // with their own margin pairs.
      TitleStyle = new TextStyle
      {
        Name = ts.TitleTextStyle?.Name,
        Description = ts.TitleTextStyle?.Description,
        Color = ts.TitleTextStyle?.ColourPropertyGrid,
        FontName = ts.TitleTextStyle?.Font,
        IsSystemFont = ts.TitleTextStyle?.IsSystemFont,
        Height = ts.TitleTextStyle?.Height,
        WidthScale = ts.TitleTextStyle?.WidthScale,
        LineSpacing = ts.TitleTextStyle?.LineSpacing,
        HorizontalMargin = ts.HorizontalTitleMargin,
        VerticalMargin = ts.VerticleTitleMargin,
      };
      HeaderStyle = new TextStyle
      {
        Name = ts.HeadingTextStyle?.Name,
        Description = ts.HeadingTextStyle?.Description,
        Color = ts.HeadingTextStyle?.ColourPropertyGrid,
        FontName = ts.HeadingTextStyle?.Font,
        IsSystemFont = ts.HeadingTextStyle?.IsSystemFont,
        Height = ts.HeadingTextStyle?.Height,
        WidthScale = ts.HeadingTextStyle?.WidthScale,
        LineSpacing = ts.HeadingTextStyle?.LineSpacing,
        HorizontalMargin = ts.HorizontalHeaderMargin,
        VerticalMargin = ts.VerticleHeaderMargin
      };
      RowStyle = new TextStyle
      {
        Name = ts.RowTextStyle?.Name,
        Description = ts.RowTextStyle?.Description,
        Color = ts.RowTextStyle?.ColourPropertyGrid,
        FontName = ts.RowTextStyle?.Font,
        IsSystemFont = ts.RowTextStyle?.IsSystemFont,
        Height = ts.RowTextStyle?.Height,
        WidthScale = ts.RowTextStyle?.WidthScale,
        LineSpacing = ts.RowTextStyle?.LineSpacing,
        HorizontalMargin = ts.HorizontalDataMargin,
        VerticalMargin = ts.VerticleDataMargin
      };
      // LinetypePattern is the string form of the source LineType. It is null when either the
      // border style or its LineType is absent.
      InternalBorderStyle = new LineStyle
      {
        Name = ts.InternalBorderStyle?.Name,
        Description = ts.InternalBorderStyle?.Description,
        Color = ts.InternalBorderStyle?.ColourPropertyGrid,
        LinetypePattern = ts.InternalBorderStyle?.LineType?.ToString(),
        Width = ts.InternalBorderStyle?.Width
      };
      BorderStyle = new LineStyle
      {
        Name = ts.BorderStyle?.Name,
        Description = ts.BorderStyle?.Description,
        Color = ts.BorderStyle?.ColourPropertyGrid,
        LinetypePattern = ts.BorderStyle?.LineType?.ToString(),
        Width = ts.BorderStyle?.Width
      };
      BackgroundStyle = new LineStyle
      {
        Name = ts.BackgroundStyle?.Name,
        Description = ts.BackgroundStyle?.Description,
        Color = ts.BackgroundStyle?.ColourPropertyGrid,
        LinetypePattern = ts.BackgroundStyle?.LineType?.ToString(),
        Width = ts.BackgroundStyle?.Width
      };
    }
    #endregion

    #region Properties

    public string Name { get; internal set; }
    public string Description { get; internal set; }
    public string Color { get; internal set; }
    public TextStyle TitleStyle { get; internal set; }
    public TextStyle HeaderStyle { get; internal set; }
    public TextStyle RowStyle { get; internal set; }
    public LineStyle BorderStyle { get; internal set; }
    public LineStyle InternalBorderStyle { get; internal set; }
    public LineStyle BackgroundStyle { get; internal set; }

    #endregion
  }
  /// <summary>
  /// Holder of line properties. Its internal constructor means instances are created only inside
  /// this assembly, as TableStyle does.
  /// </summary>
  public class LineStyle : IBaseStyle
  {
    #region Constructors

    internal LineStyle() { }

    #endregion

    #region Properties

    public string Name { get; internal set; }
    public string Description { get; internal set; }
    public string Color { get; internal set; }
    public string LinetypePattern { get; internal set; }
    public double? Width { get; internal set; }

    #endregion
  }
  /// <summary>
  /// Holder of text properties filled by TableStyle. The margins belong to the table section the
  /// style was built for, not to the font itself.
  /// </summary>
  public class TextStyle : IBaseStyle
  {
    #region Constructors

    internal TextStyle() { }

    #endregion

    #region Properties

    public string Name { get; internal set; }
    public string Description { get; internal set; }
    public string Color { get; internal set; }
    public string FontName { get; internal set; }
    public bool? IsSystemFont { get; internal set; }
    /// <summary>
    /// The TableStyle constructor never assigns Bold, Italic or Underline, so on the styles it
    /// builds these stay null.
    /// </summary>
    public bool? Bold { get; internal set; }
    public bool? Italic { get; internal set; }
    public bool? Underline { get; internal set; }
    public double? Height { get; internal set; }
    public double? WidthScale { get; internal set; }
    public double? LineSpacing { get; internal set; }
    public double? HorizontalMargin { get; internal set; }
    public double? VerticalMargin { get; internal set; }

    #endregion
  }
}
