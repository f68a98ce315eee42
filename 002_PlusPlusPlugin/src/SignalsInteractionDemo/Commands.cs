using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;

namespace SignalsInteractionDemo
{
    public static class Commands
    {
        private static readonly string[] CommandNames = {
                "TestEnumerateAll",
                "TestEnumerateSelected",
                "TestDistanceTo",
                "TestListProperties",
                "TestAddHasRemovePhysicalConnection",
                "TestCustomDescriptorExpression",
                "TestSetProperty",
                "TestLength",
                "TestPolesConnectedByCable",
                "TestConnectionsAtPoint",
                "TestGetLatestChanges",
                "TestPhysicallyConnectedCables"
            };

        static Commands()
        {
            var loaded = false;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name.Equals("Framework.Interactivity"))
                {
                    loaded = true;

                    break;
                }
            }

            if (!loaded)
            {
                try
                {
                    AppDomain.CurrentDomain.Load("Framework.Interactivity, version=1.0.0.0, culture=neutral, publicKeyToken=null");
                }
                catch
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCould not load Framework.Interactivity");
                }
            }
        }

        [CommandMethod("SignalsInteractionDemo", CommandFlags.Modal)]
        public static void SignalsInteractionDemo()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            if (doc != null)
            {
                doc.Editor.WriteMessage("\nUse the following commands to test Framework.Interactivity:");

                foreach (var command in CommandNames)
                {
                    doc.Editor.WriteMessage($"\n{command}");
                }
            }
        }

        [CommandMethod("TestEnumerateAll", CommandFlags.Modal)]
        public static void TestEnumerateAll()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var features = new Interaction().GetAllFeatures();

            EnumerateFeatures(features);
        }

        [CommandMethod("TestEnumerateSelected", CommandFlags.Modal)]
        public static void TestEnumerateSelected()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select Keysoft Framework Features"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                EnumerateFeatures(features);
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestGetLatestChanges", CommandFlags.Modal)]
        public static void TestGetLatestChanges()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select Keysoft Framework Features"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                if (features.Count() == 0)
                {
                    doc.Editor.WriteMessage("\nNo Features to update with latest changes");

                    return;
                }

                foreach (var feature in features)
                {
                    feature.GetLatestChanges();
                }

                doc.Editor.WriteMessage($"\n{features.Count()} Feature{(features.Count() != 1 ? "s" : string.Empty)} updated");
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestPhysicallyConnectedCables", CommandFlags.Modal)]
        public static void TestPhysicallyConnectedCables()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select one or more Poles"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var poles = new Interaction().GetAllFeatures<Pole>(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                if (poles.Count() == 0)
                {
                    doc.Editor.WriteMessage($"\nNo Poles selected");

                    return;
                }

                foreach (var pole in poles)
                {
                    doc.Editor.WriteMessage($"\nPole {{ Id: '{pole.Id}' }}:");

                    var cables = pole.GetPhysicallyConnectedCables();

                    if (cables.Count() > 0)
                    {
                        doc.Editor.WriteMessage($"\nList of physically connected Cables:");

                        foreach (var cable in cables)
                        {
                            doc.Editor.WriteMessage($"\nCable {{ Id: '{cable.Id}' }}");
                        }
                    }
                    else
                    {
                        doc.Editor.WriteMessage("\nNo Cables connected");
                    }

                    doc.Editor.WriteMessage("\n");
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestDistanceTo", CommandFlags.Modal)]
        public static void TestDistanceTo()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select one or more Cables"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var cables = new Interaction().GetAllFeatures<Cable>(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                if (cables.Count() == 0)
                {
                    doc.Editor.WriteMessage($"\nNo Cables selected");

                    return;
                }

                foreach (var cable in cables)
                {
                    doc.Editor.WriteMessage($"\nCable {{ Id: '{cable.Id}' }}:");

                    if (cable.Vertices.Length != 0)
                    {
                        var distance = cable.DistanceTo(new int[] { 0, cable.Vertices.Length - 1 });

                        doc.Editor.WriteMessage($"\nDistance between the first and the last vertex measured via intermediate vertices is '{distance}'");
                    }
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestListProperties", CommandFlags.Modal)]
        public static void TestListProperties()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select Keysoft Framework Features"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                foreach (var feature in features)
                {
                    doc.Editor.WriteMessage($"\nList of Properties for {feature.GetType().Name} {{ Id: '{feature.Id}' }}:");

                    foreach (var property in feature.Properties)
                    {
                        doc.Editor.WriteMessage($"\nProperty {{ Name: '{property.Name}', Alias: '{property.Alias}', Value: '{property.Value}' }}");
                    }

                    doc.Editor.WriteMessage("\n");
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestAddHasRemovePhysicalConnection", CommandFlags.Modal)]
        public static void TestAddHasRemovePhysicalConnection()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select directly and/or indirectly connected Keysoft Framework Features"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                Feature previousFeature = null;

                foreach (var feature in features)
                {
                    if (previousFeature == null)
                    {
                        previousFeature = feature;

                        continue;
                    }
                    else
                    {
                        if (!(previousFeature.HasPhysicalConnectionWithEquipment(feature)))
                        {
                            previousFeature.AddPhysicalConnectionWithEquipment(feature);

                            if (previousFeature.HasPhysicalConnectionWithEquipment(feature))
                            {
                                doc.Editor.WriteMessage($"\n{previousFeature.GetType().Name} {{ Id: '{previousFeature.Id}' }} and {feature.GetType().Name} {{ Id: '{feature.Id}' }} are now physically connected");
                            }
                        }

                        previousFeature = feature;

                        doc.Editor.WriteMessage("\n");
                    }
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestCustomDescriptorExpression", CommandFlags.Modal)]
        public static void TestCustomDescriptorExpression()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select Keysoft Framework Features"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                foreach (var feature in features)
                {
                    var stringBuilder = new StringBuilder();

                    doc.Editor.WriteMessage($"\nList of first three Properties for {feature.GetType().Name} {{ Id: '{feature.Id}' }}:");

                    foreach (var property in feature.Properties.Take(3))
                    {
                        doc.Editor.WriteMessage($"\nProperty {{ Name: '{property.Name}', Alias: '{property.Alias}', Value: '{property.Value}' }}");

                        stringBuilder.Append($"{(stringBuilder.Length > 0 ? ", " : string.Empty)}{{{{{property.Name}}}}}");
                    }

                    feature.CustomDescriptorExpression = stringBuilder.ToString();

                    string customDescriptor;

                    try
                    {
                        customDescriptor = feature.GetCustomDescriptor();
                    }
                    catch
                    {
                        customDescriptor = "Expression could not be evaluated";
                    }

                    doc.Editor.WriteMessage($"\nCustom Descriptor for this Feature is: '{customDescriptor}'");

                    doc.Editor.WriteMessage("\n");
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestSetProperty", CommandFlags.Modal)]
        public static void TestSetProperty()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select Keysoft Framework Features"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                foreach (var feature in features)
                {
                    doc.Editor.WriteMessage($"\nSetting a Property on {feature.GetType().Name} {{ Id: '{feature.Id}' }}:");

                    var property = feature.Properties.FirstOrDefault(prop => prop.Value is string);

                    if (property == null)
                    {
                        doc.Editor.WriteMessage($"\nCould not find a Property with a value of type System.String");

                        doc.Editor.WriteMessage("\n");

                        continue;
                    }

                    doc.Editor.WriteMessage($"\nValue of the Property '{property.Name}' before changing: '{property.Value}'");

                    property.Value = Path.GetRandomFileName();

                    property.Commit();

                    doc.Editor.WriteMessage($"\nValue of the Property '{property.Name}' after changing: '{property.Value}'");

                    doc.Editor.WriteMessage("\n");
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestLength", CommandFlags.Modal)]
        public static void TestLength()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select a single Duct and Poles connected to this Duct"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var duct = new Interaction().GetAllFeatures<Duct>(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value))
                    .FirstOrDefault();

                if (duct == null)
                {
                    doc.Editor.WriteMessage($"\nNo Duct selected");

                    return;
                }

                var poles = duct.DirectlyConnectedTo<Pole>();

                if (poles.Count() == 0)
                {
                    doc.Editor.WriteMessage($"\nThe selected Duct is not directly connected to any Poles");

                    return;
                }

                var indices = new List<int>();

                foreach (var pole in poles)
                {
                    var connectionPoint = pole.GetConnectionPoints(duct).FirstOrDefault(point => duct.Vertices.Contains(point));

                    if (connectionPoint != default(Point3D))
                    {
                        indices.Add(Array.IndexOf(duct.Vertices, connectionPoint));
                    }
                }

                indices.Sort();

                var length = duct.DistanceTo(indices.ToArray());

                doc.Editor.WriteMessage($"\nLength between outer Poles connected via the selected Duct is '{length}'");
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestPolesConnectedByCable", CommandFlags.Modal)]
        public static void TestPolesConnectedByCable()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select a single Cable and a number of Poles to check whether they are connected via the Cable"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var features = new Interaction().GetAllFeatures(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                if (features.Count() > 0)
                {
                    Cable cable;

                    try
                    {
                        cable = (Cable)features.Single(feature => feature is Cable);
                    }
                    catch
                    {
                        doc.Editor.WriteMessage($"\nYou must select a single Cable");

                        return;
                    }

                    var poles = features.Where(feature => feature is Pole);

                    if (poles.Count() == 0)
                    {
                        doc.Editor.WriteMessage($"\nPlease select at least one Pole");

                        return;
                    }

                    var ducts = cable.DirectlyConnectedTo<Duct>();

                    if (ducts.Count() == 0)
                    {
                        doc.Editor.WriteMessage($"\nPoles are not connected by the Cable (Cable is not in a Duct connecting Poles)");

                        return;
                    }

                    if (poles.All(pole =>
                    {
                        return ducts.Any(duct =>
                        {
                            var connectionPoint = pole.GetConnectionPoints(duct).FirstOrDefault();

                            return connectionPoint != default(Point3D) && duct.GetConnectionPoints(cable).Contains(connectionPoint, new CustomPoint3DEqualityComparer());
                        });
                    }))
                    {
                        doc.Editor.WriteMessage($"\nCable is connected to all selected Poles via {ducts.Count().ToString()} Duct{(ducts.Count() == 1 ? string.Empty : "s")}");

                        return;
                    }
                    else
                    {
                        doc.Editor.WriteMessage($"\nCable is not connected to all selected Poles");

                        return;
                    }
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        [CommandMethod("TestConnectionsAtPoint", CommandFlags.Modal)]
        public static void TestConnectionsAtPoint()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            var selectionOptions = new PromptSelectionOptions()
            {
                MessageForAdding = "Select one or more Cables and/or Ducts"
            };

            var selectionResult = doc.Editor.GetSelection(selectionOptions);

            if (selectionResult.Status == PromptStatus.OK)
            {
                var polylines = new Interaction().GetAllFeatures<Polyline>(selectionResult.Value.GetObjectIds().Select(objectId => objectId.Handle.Value));

                if (polylines.Count() == 0)
                {
                    doc.Editor.WriteMessage($"\nInvalid selection set");

                    return;
                }

                foreach (var polyline in polylines)
                {
                    foreach (var vertex in polyline.Vertices)
                    {
                        doc.Editor.WriteMessage($"\nList of direct connections at {{ X: '{vertex.X.ToString("0.0000")}', Y: '{vertex.Y.ToString("0.0000")}', Z: '{vertex.Z.ToString("0.0000")}' }}:");

                        var connectedFeatures = polyline.ConnectedAtPoint(vertex, new CustomPoint3DEqualityComparer());

                        if (connectedFeatures.Count() > 0)
                        {
                            foreach (var connectedFeature in connectedFeatures)
                            {
                                doc.Editor.WriteMessage($"\nConnection between {polyline.GetType().Name} and {connectedFeature.GetType().Name}");
                            }
                        }
                        else
                        {
                            doc.Editor.WriteMessage($"\nNone");
                        }
                    }
                }
            }
            else
            {
                doc.Editor.WriteMessage("\nUser aborted");
            }
        }

        private static void EnumerateFeatures(IEnumerable<Feature> features)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            foreach (var feature in features)
            {
                var numberOfConnectedFeatures = feature.ConnectedTo().Count();
                var connectedFeatures = feature.DirectlyConnectedTo();
                var numberOfDirectlyConnectedFeatures = connectedFeatures.Count();
                doc.Editor.WriteMessage($"\nFound {feature.GetType().Name} {{ Alias: '{feature.Alias}', Id: '{feature.Id}', Northing: '{(feature.BasePoint.HasValue ? feature.BasePoint.Value.Y.ToString("0.0000") : "None")}', Easting: '{(feature.BasePoint.HasValue ? feature.BasePoint.Value.X.ToString("0.0000") : "None")}' }} with {(numberOfConnectedFeatures == 0 ? "no" : numberOfConnectedFeatures.ToString())} connected feature{(numberOfConnectedFeatures != 1 ? "s" : string.Empty)} ({(numberOfDirectlyConnectedFeatures == 0 ? "no" : numberOfDirectlyConnectedFeatures.ToString())} directly connected feature{(numberOfDirectlyConnectedFeatures != 1 ? "s" : string.Empty)})");

                if (numberOfDirectlyConnectedFeatures > 0)
                {
                    doc.Editor.WriteMessage($"\nList of direct connection points:");

                    foreach (var connectedFeature in connectedFeatures)
                    {
                        foreach (var connectionPoint in feature.GetConnectionPoints(connectedFeature))
                        {
                            doc.Editor.WriteMessage($"\nConnection between {feature.GetType().Name} and {connectedFeature.GetType().Name} at {{ X: '{connectionPoint.X.ToString("0.0000")}', Y: '{connectionPoint.Y.ToString("0.0000")}', Z: '{connectionPoint.Z.ToString("0.0000")}' }}");
                        }
                    }
                }

                doc.Editor.WriteMessage("\n");
            }
        }

        public class CustomPoint3DEqualityComparer : IEqualityComparer<Point3D>
        {
            public bool Equals(Point3D pt1, Point3D pt2)
            {
                var epsilon = 0.0001;

                return Math.Abs(pt1.X - pt2.X) <= epsilon && Math.Abs(pt1.Y - pt2.Y) <= epsilon && Math.Abs(pt1.Z - pt2.Z) <= epsilon;
            }

            public int GetHashCode(Point3D pt)
            {
                unchecked
                {
                    var hash = 17;

                    hash = hash * 23 + pt.X.GetHashCode();
                    hash = hash * 23 + pt.Y.GetHashCode();
                    hash = hash * 23 + pt.Z.GetHashCode();

                    return hash;
                }
            }
        }
    }
}
