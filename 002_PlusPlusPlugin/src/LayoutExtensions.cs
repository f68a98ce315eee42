using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Layout helpers for the node sheets: create and select a layout, set its plotter and paper,
    /// clear its viewports and find its printable area.
    /// </summary>
    public static class LayoutExtensions
    {
        /// <summary>
        /// Reuses the layout of that name when it exists. Selecting it makes its paper space the
        /// current space.
        /// </summary>
        public static ObjectId CreateAndMakeLayoutCurrent(this LayoutManager lm, string name, bool select = true)
        {
            ObjectId id = lm.GetLayoutId(name);
            if (!id.IsValid)
            {
                id = lm.CreateLayout(name);
            }

            if (select)
            {
                lm.CurrentLayout = name;
            }

            return id;
        }

        /// <summary>
        /// The device is set first because the media names depend on it. The layout must be open
        /// for write.
        /// </summary>
        public static void SetPlotSettings(this Layout lay, string device, string canonicalMedia, string styleSheet, PlotRotation rotation)
        {
            using (PlotSettings ps = new PlotSettings(false))
            {
                ps.CopyFrom(lay);

                PlotSettingsValidator psv = PlotSettingsValidator.Current;
                psv.SetPlotConfigurationName(ps, device, null);
                psv.SetCanonicalMediaName(ps, canonicalMedia);
                psv.SetCurrentStyleSheet(ps, styleSheet);
                psv.SetPlotRotation(ps, rotation);

                lay.CopyFrom(ps);
            }
        }

        public static void RemoveViewports(this Layout lay, Transaction tr)
        {
            foreach (ObjectId id in lay.GetViewports())
            {
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
            }
        }

        /// <summary>
        /// The printable area in layout units: the paper less its margins, both given in
        /// millimetres. For ISO A4 portrait with 5 mm margins it runs from (5, 5) to (205, 292).
        /// </summary>
        public static Extents2d GetMaximumExtents(this Layout lay)
        {
            double factor = lay.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0;
            Point2d size = lay.PlotPaperSize;
            Extents2d margins = lay.PlotPaperMargins;
            Point2d min = new Point2d(margins.MinPoint.X / factor, margins.MinPoint.Y / factor);
            Point2d max = new Point2d((size.X - margins.MaxPoint.X) / factor, (size.Y - margins.MaxPoint.Y) / factor);

            // A quarter turn swaps the paper's width and height on the layout.
            if (lay.PlotRotation == PlotRotation.Degrees090 || lay.PlotRotation == PlotRotation.Degrees270)
            {
                min = new Point2d(min.Y, min.X);
                max = new Point2d(max.Y, max.X);
            }

            return new Extents2d(min, max);
        }
    }
}
