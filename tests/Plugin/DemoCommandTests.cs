using System.Linq;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Features;
using JalroTix.Framework.Interactivity.Tools;
using Xunit;

namespace Tests.Plugin
{
    public class DemoCommandTests : HostTest
    {
        public DemoCommandTests() : base("demo.json") { }

        [Fact]
        public void SignalsInteractionDemoListsTheTestCommands()
        {
            var output = Run("signalsinteractiondemo");
            Assert.DoesNotContain("Could not load", output);
            // Command names are listed one per line, in this order.
            Assert.Contains("\nTestEnumerateAll\nTestEnumerateSelected", output);
            Assert.Contains("\nTestPhysicallyConnectedCables", output);
        }

        [Fact]
        public void UnlicensedTestCommandsEndInLicenceException()
        {
            Licensed(false);
            // Unlicensed commands let LicenceException escape Run rather than reporting it.
            Assert.Throws<LicenceException>(() => Run("TestEnumerateAll"));
        }

        [Fact]
        public void TestEnumerateAllAndSelected()
        {
            Assert.Contains("Found Duct { Alias: 'Cable Plus', Id: '", Run("TestEnumerateAll"));
            var output = Run("TestEnumerateSelected", "202");
            Assert.Contains("Found Pole { Alias: 'Pole', Id: '", output);
            // Coordinates print to four decimals, and Northing is shown before Easting.
            Assert.Contains("Northing: '0.0000', Easting: '10.0000' } with 4 connected features (2 directly connected features)", output);
            Assert.Contains("Connection between Pole and Duct at { X: '10.0000', Y: '0.0000', Z: '0.0000' }", output);
            // An empty selection counts as the user aborting.
            Assert.Contains("User aborted", Run("TestEnumerateSelected", ""));
        }

        [Fact]
        public void TestGetLatestChanges()
        {
            Assert.Contains("2 Features updated", Run("TestGetLatestChanges", "202 205"));
            // An unknown handle gives nothing to update rather than an error.
            Assert.Contains("No Features to update", Run("TestGetLatestChanges", "999"));
        }

        [Fact]
        public void TestPhysicallyConnectedCables()
        {
            var output = Run("TestPhysicallyConnectedCables", "202 203");
            Assert.Contains("List of physically connected Cables:\nCable { Id: '", output);
            // One of the two selected poles has no cables and is reported separately.
            Assert.Contains("No Cables connected", output);
            Assert.Contains("No Poles selected", Run("TestPhysicallyConnectedCables", "205"));
        }

        [Fact]
        public void TestDistanceTo()
        {
            Assert.Contains("measured via intermediate vertices is '20'", Run("TestDistanceTo", "204"));
            Assert.Contains("No Cables selected", Run("TestDistanceTo", "202"));
        }

        [Fact]
        public void TestListProperties()
        {
            var output = Run("TestListProperties", "200");
            Assert.Contains("List of Properties for Controller", output);
            Assert.Contains("Property { Name: 'SITE_NAME', Alias: 'Site name', Value: 'Demo' }", output);
            Assert.Contains("Property { Name: 'STOOL', Alias: 'Stool', Value: '0' }", output);
        }

        [Fact]
        public void TestAddHasRemovePhysicalConnection()
        {
            Assert.Contains("Pole { Id: '", Run("TestAddHasRemovePhysicalConnection", "203 205"));
            // A fresh Interaction sees the connection, so the command left it in the drawing.
            var pole = new Interaction().GetAllFeatures<Pole>(new long[] { 203 }).Single();
            Assert.True(pole.HasPhysicalConnectionWithEquipment(F(205)));
        }

        [Fact]
        public void TestCustomDescriptorExpression()
        {
            Assert.Contains("Custom Descriptor for this Feature is: 'Demo, 0, True'", Run("TestCustomDescriptorExpression", "200"));
        }

        [Fact]
        public void TestSetProperty()
        {
            var output = Run("TestSetProperty", "200 202");
            Assert.Contains("Value of the Property 'SITE_NAME' before changing: 'Demo'", output);
            // The second selection holds no string property to change, and says so instead of
            // failing.
            Assert.Contains("Could not find a Property with a value of type System.String", output);
            var value = Get(200, "SITE_NAME");
            Assert.Contains($"after changing: '{value}'", output);
            Assert.NotEqual("Demo", value);
        }

        [Fact]
        public void TestLength()
        {
            Assert.Contains("Length between outer Poles connected via the selected Duct is '10'", Run("TestLength", "201 202 203"));
            Assert.Contains("No Duct selected", Run("TestLength", "202"));
        }

        [Fact]
        public void TestPolesConnectedByCable()
        {
            Assert.Contains("Cable is connected to all selected Poles via 1 Duct", Run("TestPolesConnectedByCable", "204 202 203"));
            Assert.Contains("You must select a single Cable", Run("TestPolesConnectedByCable", "202"));
        }

        [Fact]
        public void TestConnectionsAtPoint()
        {
            var output = Run("TestConnectionsAtPoint", "201");
            Assert.Contains("List of direct connections at { X: '0.0000', Y: '0.0000', Z: '0.0000' }:\nConnection between Duct and Controller", output);
            // At X 20 the duct meets both the pole and the cable.
            Assert.Contains("X: '20.0000', Y: '0.0000', Z: '0.0000' }:\nConnection between Duct and Pole\nConnection between Duct and Cable", output);
            Assert.Contains("Invalid selection set", Run("TestConnectionsAtPoint", "205"));
        }
    }
}
