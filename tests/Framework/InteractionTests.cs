using System.IO;
using System.Linq;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using EngineStandIn;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using JalroTix.Framework.Interactivity.Tools;
using System.Windows.Media.Media3D;
using Xunit;

namespace Tests.Framework
{
    public class InteractionTests : EngineTest
    {
        [Fact]
        public void LicenceRefusesAnUnmarkedAssembly()
        {
            // The assertion needs ThrowIfLicenceNotValid to throw LicenceException for the xunit
            // assembly, which the licence check must refuse.
            Assert.Throws<LicenceException>(() => LicenceManager.ThrowIfLicenceNotValid(typeof(FactAttribute).Assembly));
        }

        [Fact]
        public void GetAllFeaturesWrapsEachEngineKind()
        {
            // Order matters. Each kind gets handle index + 1, and the expected wrapper names below
            // are compared position by position.
            var kinds = new[] { "SFPole", "SFSignal", "SFCabling", "SFDucting", "SFDuctBox", "SFController", "SFPushButton", "SFDetectorLoop", "SFLoop", "SFIntergreen", "SFSlot",
                "SFSignalEquipment", "SFRoadMarking", "SFLightsCabling", "SFLightingEquipment", "SFLightingSupplyPoint", "SFLightingDisplayGrid", "SFLightingColumn",
                "SFLightingBracket", "SFLightingLuminaire", "SFComplex", "SFUnknown" };
            Track(DrawingFile.Parse("{\"features\":[" + string.Join(",", kinds.Select((k, i) => $"{{\"kind\":\"{k}\",\"handle\":{i + 1}}}")) + "]}"));

            // Two kinds share one wrapper: SFCabling and SFLightsCabling both come back as Cable.
            // SFUnknown falls back to Other.
            Assert.Equal(new[] { "Pole", "Signal", "Cable", "Duct", "DuctBox", "Controller", "PushButton", "DetectorLoop", "Loop", "Intergreen", "Slot",
                "Equipment", "RoadMarking", "Cable", "LightingEquipment", "LightingSupplyPoint", "LightingGrid", "LightingColumn",
                "LightingBracket", "LightingLuminaire", "Complex", "Other" }, Interaction.GetAllFeatures().Select(f => f.GetType().Name));
        }

        [Fact]
        public void GetAllFeaturesFiltersByTypeAndHandles()
        {
            Assert.Equal(new long[] { 103 }, Interaction.GetAllFeatures<Cable>().Select(f => f.Handle));
            // A requested handle that is absent (999) is dropped, not reported. Results come in
            // store order (104 before 105), not in the order asked.
            Assert.Equal(new long[] { 104, 105 }, Interaction.GetAllFeatures(new long[] { 105, 999, 104 }).Select(f => f.Handle));
            // Type and handle filters combine, so only the Signal among 104 and 105 remains.
            var signal = Interaction.GetAllFeatures<Signal>(new long[] { 105, 104 }).Single();
            Assert.Equal("Type 091", signal.Alias);
            // The filtered call returns the same instance as the full listing, so wrappers are
            // reused rather than rebuilt per query.
            Assert.Same(signal, Interaction.GetAllFeatures().ElementAt(5));
        }

        [Fact]
        public void StepsThroughTheStoreInOrder()
        {
            var first = Get<Controller>(100);
            // Store order runs from 100 first to 107 last. Stepping off either end gives null
            // rather than wrapping round.
            Assert.Equal(107, Interaction.GetLastInsertedFeature().Handle);
            Assert.Equal(101, Interaction.GetNextFeature(first).Handle);
            Assert.Same(first, Interaction.GetPrevFeature(Get<Duct>(101)));
            Assert.Null(Interaction.GetPrevFeature(first));
            Assert.Null(Interaction.GetNextFeature(Interaction.GetLastInsertedFeature()));
        }

        [Fact]
        public void WithoutAnOpenEngineNothingIsFound()
        {
            // With the engine closed, every query returns empty, null or false instead of
            // throwing.
            StreetFeatureEngineManager.Instance.Close(Engine);

            Assert.Empty(Interaction.GetAllFeatures());
            Assert.Empty(Interaction.GetAllFeatures(new long[] { 100 }));
            Assert.Null(Interaction.GetLastInsertedFeature());
            Assert.False(Interaction.TryReadTableStyles(out var styles));
            // On failure the out value is null, not an empty list.
            Assert.Null(styles);
            Assert.False(Interaction.TryLoadDataExportTemplate("any.txt"));
        }

        [Fact]
        public void TryReadTableStylesCopiesEveryTableStyle()
        {
            var table = new BrateLio.KTS_SpatialObjects.TableStyle
            {
                Name = "Schedule", ColourPropertyGrid = "Red", VerticleTitleMargin = 1.5, HorizontalDataMargin = 2,
                TitleTextStyle = new SFTextStyle { Name = "Title", Font = "Arial", Height = 3.5 },
                BorderStyle = new SFLineStyle { LineType = "Dashed", Width = 0.25 }
            };
            Engine.EntityStyleStore.Add(table.ID, table);
            var line = new SFLineStyle { Name = "Plain" };
            // A non-table style sits in the same store and must be skipped, which is why Single
            // holds below.
            Engine.EntityStyleStore.Add(line.ID, line);

            Assert.True(Interaction.TryReadTableStyles(out var styles));
            var style = styles.Single();
            Assert.Equal(("Schedule", "Red"), (style.Name, style.Color));
            // VerticleTitleMargin feeds TitleStyle.VerticalMargin, and ColourPropertyGrid feeds
            // Color.
            Assert.Equal(("Arial", 3.5, 1.5), (style.TitleStyle.FontName, style.TitleStyle.Height, style.TitleStyle.VerticalMargin));
            Assert.Equal(("Dashed", 0.25), (style.BorderStyle.LinetypePattern, style.BorderStyle.Width));
            // The row style gets no name from the table, but HorizontalDataMargin still reaches
            // its HorizontalMargin.
            Assert.Null(style.RowStyle.Name);
            Assert.Equal(2, style.RowStyle.HorizontalMargin);
        }

        [Fact]
        public void TryCreateDynamicLabelFollowsTheFeature()
        {
            var controller = Get<Controller>(100);

            // Each double-braced tag is replaced by the property value: SITE_NAME "A1" and TYPE
            // "001" give "A1 (001)".
            Assert.True(Interaction.TryCreateDynamicLabel(controller, new Point3D(0, 0, 0), new Point3D(2, 2, 0), "{{SITE_NAME}} ({{TYPE}})"));
            // A null feature is refused without adding an annotation, so Single below still sees
            // one label.
            Assert.False(Interaction.TryCreateDynamicLabel(null, new Point3D(0, 0, 0), new Point3D(2, 2, 0), ""));
            var label = Engine.Annotations.Single();
            Assert.Equal("A1 (001)", label.Text);
            Assert.Equal(controller.featureRef.Target.GeometryID, label.GeometryID);

            // The label text follows the committed property without being recreated.
            controller.Properties.Single(p => p.Name == "SITE_NAME").Value = "B2";
            controller.Commit();
            Assert.Equal("B2 (001)", label.Text);
        }

        [Fact]
        public void TryLoadDataExportTemplateReplacesOrAdds()
        {
            var path = Path.GetTempFileName();
            // The blank line is skipped, so only two names are read.
            File.WriteAllText(path, "SITE_NAME\n\nTYPE\n");
            Engine.DataExportAttributes.Add("OLD");

            // By default the names are appended after existing entries. Passing false replaces
            // them.
            Assert.True(Interaction.TryLoadDataExportTemplate(path));
            Assert.Equal(new[] { "OLD", "SITE_NAME", "TYPE" }, Engine.DataExportAttributes);
            Assert.True(Interaction.TryLoadDataExportTemplate(path, false));
            Assert.Equal(new[] { "SITE_NAME", "TYPE" }, Engine.DataExportAttributes);
            File.Delete(path);
            // A missing file returns false rather than throwing.
            Assert.False(Interaction.TryLoadDataExportTemplate(path));
        }
    }
}
