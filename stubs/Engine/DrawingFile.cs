// Stand-in only, no engine counterpart: reads a drawing kept as plain JSON into a fresh engine and
// opens it, as the CAD side does when a drawing is opened. Format: see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry;
using BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry.Geometries;
using KSS_Parameters.Parameters;
using Newtonsoft.Json.Linq;

namespace EngineStandIn
{
    public static class DrawingFile
    {
        public static StreetFeatureEngine Load(string path) => Parse(File.ReadAllText(path));

        /// <summary>Builds a new engine from the drawing, registers it and makes it the one the user interface has open.</summary>
        public static StreetFeatureEngine Parse(string json)
        {
            var engine = new StreetFeatureEngine();
            var items = JObject.Parse(json)["features"]?.Cast<JObject>().ToList() ?? new List<JObject>();
            var byHandle = new Dictionary<long, SFStreetFeature>();
            foreach (var item in items)
            {
                var feature = Create((string)item["kind"]);
                feature.Alias = (string)item["alias"];
                feature.InsertionPoint = ToVertex(item["basePoint"]);
                feature.GeometryTree = Geometry(item["vertices"]?.Select(ToVertex).ToList(), feature.InsertionPoint);
                foreach (var property in List(item, "properties"))
                {
                    AddProperty(feature, property);
                }
                foreach (var louvre in List(item, "louvres"))
                {
                    (feature as SFSignal ?? throw new InvalidDataException($"Only an SFSignal has louvres (handle {item["handle"]})")).AttachLouvre((string)louvre);
                }
                long handle = (long)item["handle"];
                byHandle.Add(handle, feature);
                engine.AddFeature(feature, handle);
            }
            SFStreetFeature Find(JToken handle) => byHandle.TryGetValue((long)handle, out var f) ? f : throw new InvalidDataException($"No feature has handle {handle}");
            foreach (var item in items)
            {
                var feature = byHandle[(long)item["handle"]];
                foreach (var c in List(item, "connections"))
                {
                    feature.AddGroupMember(Find(c["to"]), ToVertex(c["at"]), (bool?)c["bidirectional"] ?? false);
                }
                foreach (var p in List(item, "physical"))
                {
                    feature.AddPhysicalConnectionWithEquipmentBothWays(Find(p["to"]), (string)p["tag"] ?? "", (int?)p["otherVertex"] ?? -1, (int?)p["vertex"] ?? -1,
                        (Direction)Enum.Parse(typeof(Direction), (string)p["direction"] ?? "TwoWay"));
                }
            }
            StreetFeatureEngineManager.Instance.Open(engine);
            return engine;
        }

        private static IEnumerable<JToken> List(JObject item, string name) => item[name] ?? new JArray();

        /// <summary>A known kind by class name, otherwise a plain feature.</summary>
        private static SFStreetFeature Create(string kind)
        {
            var type = kind == null ? null : typeof(SFStreetFeature).Assembly.GetType(typeof(SFStreetFeature).Namespace + "." + kind);
            return type != null && typeof(SFStreetFeature).IsAssignableFrom(type) ? (SFStreetFeature)Activator.CreateInstance(type) : new SFStreetFeature();
        }

        private static SFGeometry Geometry(List<Vertex> vertices, Vertex basePoint)
        {
            if (vertices == null)
            {
                return basePoint == null ? new SFGeometry() : new SFGPoint(new Point(basePoint));
            }
            var curve = new PolyCurve(vertices);
            Vertex first = vertices.FirstOrDefault(), last = vertices.LastOrDefault();
            bool closed = vertices.Count > 2 && first.X == last.X && first.Y == last.Y && first.Z == last.Z;
            return closed ? new SFGContainable(curve) : new SFGCurve(curve);
        }

        private static Vertex ToVertex(JToken point) =>
            point == null || point.Type == JTokenType.Null ? null : new Vertex((double)point[0], (double)point[1], point.Count() > 2 ? (double)point[2] : 0);

        private static void AddProperty(SFStreetFeature feature, JToken property)
        {
            string tag = (string)property["tag"], alias = (string)property["alias"] ?? tag, type = (string)property["type"] ?? "attribute";
            JToken value = property["value"];
            if (type == "attribute")
            {
                feature.Attributes.Add(new SFAttribute(tag, alias, (string)value));
                return;
            }
            PRMParameter parameter;
            switch (type)
            {
                case "string": parameter = new PRMStringParameter { Value = (string)value }; break;
                case "bool": parameter = new PRMBoolParameter { Value = (bool)value }; break;
                case "double": parameter = new PRMDoubleParameter { Value = (double)value }; break;
                case "int": parameter = new PRMIntegerParameter { Value = (int)value }; break;
                case "enum": parameter = new PRMEnumParameter<CustomDescriptorUsage> { Value = (CustomDescriptorUsage)Enum.Parse(typeof(CustomDescriptorUsage), (string)value) }; break;
                default: throw new InvalidDataException($"Unknown property type '{type}' of {tag}");
            }
            parameter.Name = (string)property["name"] ?? tag;
            parameter.Alias = alias;
            parameter.BIMTag = tag;
            feature.Parameters.Add(parameter);
        }
    }
}
