using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using Newtonsoft.Json;
using Xunit;
using CustomDescriptorUsage = BrateLio.StreetFeatureEngineDomain.StreetFeature.CustomDescriptorUsage;
using Direction = JalroTix.Framework.Interactivity.Enums.Direction;
using GripType = JalroTix.Framework.Interactivity.Enums.GripType;

namespace Tests.Framework
{
    public class FeatureTests : EngineTest
    {
        private static readonly Point3D Origin = new Point3D(0, 0, 0);

        /// <summary>
        /// Throws if the name is absent or appears twice.
        /// </summary>
        private static Property Prop(Feature feature, string name) => feature.Properties.Single(p => p.Name == name);

        [Fact]
        public void PropertiesHoldAttributesThenParameters()
        {
            var properties = Get<Controller>(100).Properties;

            // Attributes come first, then parameters, each keeping its own value type: STOOL is an
            // int and ROTATION a double.
            Assert.Equal(new[] { "SITE_NAME", "STOOL", "PASSIVELY_SAFE", "ROTATION", "TYPE", "USE_CUSTOM_DESCRIPTOR" }, properties.Select(p => p.Name));
            Assert.Equal(new object[] { "A1", 0, false, 90.0, "001", CustomDescriptorUsage.UseDefaultNameOnly }, properties.Select(p => p.Value));
            Assert.Equal(new[] { typeof(string), typeof(int), typeof(bool), typeof(double), typeof(string), typeof(CustomDescriptorUsage) }, properties.Select(p => p.ValueType));
            Assert.Equal(("Site name", "Rotation"), (properties[0].Alias, properties[3].Alias));
        }

        [Fact]
        public void CommitWritesEditsAndRedraws()
        {
            var controller = Get<Controller>(100);
            Prop(controller, "SITE_NAME").Value = "B2";
            Prop(controller, "ROTATION").Value = 45.0;
            Assert.True(controller.IsDirty);

            controller.Commit();

            // ROTATION 45.0 is written as "45". Two edits committed together give one redraw.
            Assert.Equal("B2 45", controller.GetCustomDescriptor("{{SITE_NAME}} {{ROTATION}}"));
            Assert.Equal(1, Engine.RedrawCount);
            // The engine feature is clean after the commit but still records both changed names,
            // in edit order.
            Assert.False(controller.featureRef.Target.IsDirty);
            Assert.Equal(new[] { "SITE_NAME", "ROTATION" }, controller.featureRef.Target.ChangedProperties);
            controller.GetLatestChanges();
            Assert.Equal("B2", Prop(controller, "SITE_NAME").Value);
            Assert.False(controller.IsDirty);
        }

        [Fact]
        public void GetLatestChangesTellsBoundViewsTheEditIsDiscarded()
        {
            var property = Prop(Get<Controller>(100), "SITE_NAME");
            property.Value = "B2";
            var raised = new List<string>();
            property.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            property.GetLatestChanges();

            Assert.Equal(("A1", false), (property.Value, property.IsDirty));
            // Views are told of Value before IsDirty.
            Assert.Equal(new[] { "Value", "IsDirty" }, raised);
        }

        [Fact]
        public void PropertyCommitTakesAnIntForTheDescriptorEnum()
        {
            var property = Prop(Get<Controller>(100), "USE_CUSTOM_DESCRIPTOR");
            // 2 is the third enum member, UseCustomDescriptorOnly (0 UseDefaultNameOnly, 1
            // UseBoth).
            property.Value = 2;
            property.Commit();
            property.GetLatestChanges();

            Assert.Equal(CustomDescriptorUsage.UseCustomDescriptorOnly, property.Value);
            Assert.False(property.IsDirty);
        }

        [Fact]
        public void PropertyCommitOfTheWrongTypeLeavesTheValue()
        {
            var property = Prop(Get<Controller>(100), "PASSIVELY_SAFE");
            // A string for a bool property is dropped on commit, so the value stays false.
            property.Value = "yes";
            property.Commit();
            property.GetLatestChanges();

            Assert.Equal(false, property.Value);
        }

        [Fact]
        public void ConnectedToWalksTheNetwork()
        {
            var controller = Get<Controller>(100);

            // Six features are reachable from the controller, and only 101 and 103 directly. 107
            // has no links.
            Assert.Equal(new long[] { 101, 102, 103, 104, 105, 106 }, controller.ConnectedTo().Select(f => f.Handle).OrderBy(h => h));
            Assert.Equal(new long[] { 101, 103 }, controller.DirectlyConnectedTo().Select(f => f.Handle).OrderBy(h => h));
            Assert.Equal(101, controller.DirectlyConnectedTo<Duct>().Single().Handle);
            Assert.Equal(105, controller.ConnectedTo<Signal>().Single().Handle);
            Assert.Empty(Get<Equipment>(107).ConnectedTo());
        }

        [Fact]
        public void ConnectionsAreFoundAtTheirPoints()
        {
            var controller = Get<Controller>(100);
            var duct = Get<Duct>(101);
            var ductBox = Get<DuctBox>(102);

            Assert.Same(duct, controller.ConnectedAtPoint(Origin).Single());
            Assert.Same(controller, duct.ConnectedAtPoint(Origin).Single());
            // (3.1, 10) is 0.1 away from the connection point (3, 10). It misses with exact
            // comparison and matches within Near's 0.5 tolerance.
            Assert.Empty(duct.ConnectedAtPoint<DuctBox>(new Point3D(3.1, 10, 0)));
            Assert.Same(ductBox, duct.ConnectedAtPoint<DuctBox>(new Point3D(3.1, 10, 0), new Near()).Single());
            Assert.Equal(new[] { new Point3D(3, 10, 0) }, ductBox.GetConnectionPoints(duct));
            Assert.True(duct.IsConnectionAtPointBidirectional(controller, Origin));
            Assert.False(duct.IsConnectionAtPointBidirectional(ductBox, new Point3D(3, 10, 0)));
            Assert.Equal(controller.Id, duct.GetConnectionOwnerAtPoint(controller, Origin));
            // The controller owns the connection whichever side asks.
            Assert.Equal(controller.Id, controller.GetConnectionOwnerAtPoint(duct, Origin));
            // The controller and the duct are not connected at (3, 10), so there is no owner.
            Assert.Null(controller.GetConnectionOwnerAtPoint(duct, new Point3D(3, 10, 0)));
        }

        [Fact]
        public void DistanceToMeasuresFromTheBasePoint()
        {
            // From base point (0, 0) to (3, 4) is sqrt(9 + 16) = 5. The duct has no base point, so
            // it gives NaN.
            Assert.Equal(5, Get<Controller>(100).DistanceTo(new Point3D(3, 4, 0)));
            Assert.True(double.IsNaN(Get<Duct>(101).DistanceTo(Origin)));
        }

        [Fact]
        public void PhysicalConnectionsAreAddedBothWaysAndRemoved()
        {
            var signal = Get<Signal>(105);
            var detector = Get<Equipment>(107);

            Assert.True(signal.AddPhysicalConnectionWithEquipment(detector, "Feed", 1, 2, Direction.In));
            // The same link added twice is refused.
            Assert.False(signal.AddPhysicalConnectionWithEquipment(detector, "Feed", 1, 2, Direction.In));
            Assert.False(signal.AddPhysicalConnectionWithEquipment(null));
            Assert.True(signal.HasPhysicalConnectionWithEquipment(detector));
            // The mirror on the detector swaps the vertex indices (1, 2 becomes 2, 1) and turns In
            // into Out.
            Assert.True(detector.HasPhysicalConnectionWithEquipment(pci => pci.ConnectedObjectId == signal.Id && pci.ConnectionTag == "Feed"
                && pci.ConnectedObjectsVertexIndex == 2 && pci.VertexIndex == 1 && pci.ConnectionDirection == Direction.Out));
            Assert.Contains(detector, signal.ConnectedTo());

            // Removing from the detector's side also removes the signal's half.
            Assert.True(detector.RemovePhysicalConnectionWithEquipment(pci => pci.ConnectionTag == "Feed"));
            Assert.False(signal.HasPhysicalConnectionWithEquipment(detector));
            Assert.False(signal.RemovePhysicalConnectionWithEquipment(detector));
            // Two infos with equal fields count as one, so equality and hashing go by value.
            Assert.Single(new HashSet<PhysicalConnectionInfo> { new PhysicalConnectionInfo("a", "Feed", 1, 2), new PhysicalConnectionInfo("a", "Feed", 1, 2) });
        }

        [Fact]
        public void PhysicallyConnectedEquipmentIsFoundThroughCabling()
        {
            var controller = Get<Controller>(100);
            var cable = Get<Cable>(103);
            var pole = Get<Pole>(104);

            // The cable comes before the pole, which is reached through the cable.
            Assert.Equal(new Feature[] { cable, pole }, controller.GetPhysicallyConnectedEquipment<Feature>());
            var supply = controller.GetPhysicallyConnectedEquipment<Feature>(pci => pci.ConnectionTag == "Supply").Single();
            Assert.Same(cable, supply.Key);
            Assert.Equal(new PhysicalConnectionInfo(cable.Id, "Supply", 0, -1, Direction.Out), supply.Value.Single());
            var viaCable = controller.GetPhysicallyConnectedEquipment<Pole>(pci => true).Single();
            // The pole is listed with the cable's link to it, not with a link of the controller's.
            Assert.Equal(new PhysicalConnectionInfo(pole.Id, "", -1, 3), viaCable.Value.Single());
        }

        [Fact]
        public void CustomDescriptorFillsTokensFromValues()
        {
            var controller = Get<Controller>(100);
            Assert.Equal("P+ Controller", controller.GetCustomDescriptor());

            controller.CustomDescriptorExpression = "{{SITE_NAME}} / {{Rotation}}";

            Assert.Equal("{{SITE_NAME}} / {{Rotation}}", controller.CustomDescriptorExpression);
            // {{Rotation}} matches through the alias, and 90.0 is written as "90".
            Assert.Equal("A1 / 90", controller.GetCustomDescriptor());
            Assert.Equal("Type 001", controller.GetCustomDescriptor("Type {{TYPE}}"));
            // A whitespace-only expression gives an empty string, not the fallback name.
            Assert.Equal("", controller.GetCustomDescriptor(" "));
        }

        [Fact]
        public void InvokeCommandRunsTheKnownCommands()
        {
            var duct = Get<Duct>(101);
            var controller = Get<Controller>(100);

            // The extents are the min and max corners of the vertices (0,0), (3,4), (3,10).
            Assert.Equal(Points((0, 0), (3, 10)), JsonConvert.DeserializeObject<Point3D[]>((string)duct.InvokeCommand("GetExtents", false)));
            Assert.Equal(duct.Vertices, JsonConvert.DeserializeObject<Point3D[]>((string)duct.InvokeCommand("GetClickablePoints")));
            Assert.Equal(false, duct.InvokeCommand("IsGripEditing"));
            // Grip editing is reported once the engine's grip-edited id is this feature.
            Engine.GEDI_UserInteraction.GripEditedFeatureID = duct.featureId;
            Assert.Equal(true, duct.InvokeCommand("IsGripEditing"));

            Assert.Null(controller.InvokeCommand("SetInternalValue", "ROTATION", "45"));
            // "45" is stored as a double and read back as "45.0".
            Assert.Equal("45.0", controller.InvokeCommand("GetInternalValue", "ROTATION"));
            Assert.Contains("{\"Alias\":\"Rotation\",\"Name\":\"ROTATION\",\"Type\":\"PRMDoubleParameter\"}", (string)controller.InvokeCommand("GetInternalProperties"));
        }

        [Fact]
        public void InvokeCommandRejectsUnknownCommandsAndNames()
        {
            var controller = Get<Controller>(100);

            // GetExtents needs its argument. Without it, it throws.
            Assert.Throws<InvalidOperationException>(() => controller.InvokeCommand("GetExtents"));
            Assert.Throws<ArgumentOutOfRangeException>(() => controller.InvokeCommand("SetInternalValue", "SITE_NAME", "\"B2\""));
        }

        [Fact]
        public void GripsAndBasePointComeFromTheGeometry()
        {
            var controller = Get<Controller>(100);
            var duct = Get<Duct>(101);

            Assert.Equal(new[] { Tuple.Create(GripType.BasePoint, Origin) }, controller.Grips);
            Assert.Equal(Origin, controller.BasePoint);
            // Base point, custom and midpoint grips, one for each of the three vertices.
            Assert.Equal("BasePoint Custom MidPoint", string.Join(" ", duct.Grips.Select(g => g.Item1)));
            Assert.Equal(duct.Vertices, duct.Grips.Select(g => g.Item2));
            Assert.Null(duct.BasePoint);
        }

        [Fact]
        public void ClosingTheEngineEndsTheFeature()
        {
            var controller = Get<Controller>(100);
            Assert.True(controller.IsAlive);

            BrateLio.StreetFeatureEngineDomain.SFEngine.StreetFeatureEngineManager.Instance.Close(Engine);

            // After the close the feature is dead: it has no connections and a commit throws.
            Assert.False(controller.IsAlive);
            Assert.Empty(controller.ConnectedTo());
            Assert.Throws<InvalidOperationException>(() => controller.Commit());
        }

        [Fact]
        public void PolylineMeasuresAlongItsVertices()
        {
            var duct = Get<Duct>(101);

            Assert.Equal(Points((0, 0), (3, 4), (3, 10)), duct.Vertices);
            // Segments of 5 and 6 give 11. Index order does not matter, and index 3 is past the
            // three vertices.
            Assert.Equal(11, duct.DistanceTo(0, 2));
            Assert.Equal(6, duct.DistanceTo(2, 1));
            Assert.Equal(11, duct.Length);
            Assert.Throws<ArgumentOutOfRangeException>(() => duct.DistanceTo(0, 3));
        }

        [Fact]
        public void PoleListsItsPhysicallyConnectedCables()
        {
            var pole = Get<Pole>(104);
            var cable = Get<Cable>(103);
            Assert.Same(cable, pole.GetPhysicallyConnectedCables().Single());

            // Removing the link from the pole side clears the pole's cable list.
            pole.RemovePhysicalConnectionWithEquipment(cable);

            Assert.Empty(pole.GetPhysicallyConnectedCables());
        }

        [Fact]
        public void SignalReportsItsLouvres()
        {
            var signal = Get<Signal>(105);

            Assert.Equal((2, "Type A"), (signal.NumberOfLouvres, signal.LouvreType));
        }

        private static Point3D[] Points(params (double X, double Y)[] points) => points.Select(p => new Point3D(p.X, p.Y, 0)).ToArray();

        private class Near : IEqualityComparer<Point3D>
        {
            public bool Equals(Point3D a, Point3D b) => Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5 && Math.Abs(a.Z - b.Z) < 0.5;
            /// <summary>
            /// A constant hash puts every point in one bucket so Equals decides. A hash built from
            /// coordinates would separate points that lie within tolerance.
            /// </summary>
            public int GetHashCode(Point3D p) => 0;
        }
    }
}
