// Part of the Revit stand-in (stubs/RevitAPI): duct connectors on planar faces, turning elements, MEP enums.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3 }
}

namespace Autodesk.Revit.DB
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;

    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum FlowDirectionType { Bidirectional = 0, In = 1, Out = 2 }
    public enum FlowConfigurationType { Calculated = 0, Preset = 1, System = 2 }
    /// <summary>
    /// Only air classifications exist here, so Enum.Parse of any other system name fails. Revit's
    /// MEPSystemClassification also has piping and electrical members.
    /// </summary>
    public enum MEPSystemClassification { UndefinedSystemClassification = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, OtherAir = 4 }

    /// <summary>Конектор повітропроводу на плоскій грані: початок у центрі ваги петлі, Z — за зовнішньою нормаллю грані, X — уздовж першого ребра петлі, Y = Z × X.</summary>
    public class ConnectorElement : Element
    {
        private Transform _system;

        private ConnectorElement(ConnectorProfileType shape, DuctSystemType systemType, Transform coordinateSystem)
        {
            Shape = shape;
            SystemClassification = systemType == DuctSystemType.SupplyAir ? MEPSystemClassification.SupplyAir
                : systemType == DuctSystemType.ReturnAir ? MEPSystemClassification.ReturnAir
                : systemType == DuctSystemType.ExhaustAir ? MEPSystemClassification.ExhaustAir : MEPSystemClassification.UndefinedSystemClassification;
            _system = coordinateSystem;
            bool round = shape == ConnectorProfileType.Round;
            AddParameter(round ? BuiltInParameter.CONNECTOR_DIAMETER : BuiltInParameter.CONNECTOR_WIDTH, StorageType.Double);
            AddParameter(round ? BuiltInParameter.CONNECTOR_RADIUS : BuiltInParameter.CONNECTOR_HEIGHT, StorageType.Double);
            AddParameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM, StorageType.Integer);
            AddParameter(BuiltInParameter.RBS_DUCT_FLOW_CONFIGURATION_PARAM, StorageType.Integer);
            AddParameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM, StorageType.Double);
        }

        public ConnectorProfileType Shape { get; }
        public MEPSystemClassification SystemClassification { get; }
        public XYZ Origin => _system.Origin;
        public XYZ Direction => _system.BasisZ;
        public Transform CoordinateSystem => new Transform(_system);
        public double Width => Value(BuiltInParameter.CONNECTOR_WIDTH);
        public double Height => Value(BuiltInParameter.CONNECTOR_HEIGHT);
        public double Radius => Value(BuiltInParameter.CONNECTOR_RADIUS);

        /// <summary>Конектор на зовнішній петлі грані.</summary>
        public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType systemType, ConnectorProfileType profileType, Reference planarFace) =>
            Create(document, systemType, profileType, planarFace, null);

        /// <summary>Конектор на тій петлі грані, якій належить edge.</summary>
        public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType systemType, ConnectorProfileType profileType, Reference planarFace, Edge edge) =>
            Create(document, systemType, profileType, planarFace, edge ?? throw new ArgumentNullException(nameof(edge)));

        private static ConnectorElement Create(Document document, DuctSystemType systemType, ConnectorProfileType profileType, Reference planarFace, Edge edge)
        {
            PlanarFace face = (planarFace ?? throw new ArgumentNullException(nameof(planarFace))).Face as PlanarFace ?? throw new RevitArgument("посилання не на плоску грань");
            if (profileType == ConnectorProfileType.Invalid) throw new RevitArgument("форма конектора не задана");
            EdgeArray loop = edge == null ? face.EdgeLoops[0]
                : face.EdgeLoops.FirstOrDefault(l => l.Any(e => Same(e, edge))) ?? throw new RevitArgument("ребро не належить петлі цієї грані");
            List<Curve> curves = loop.Select(e => e.AsCurve()).ToList();
            Areas.Loop(curves, face.Origin, face.XVector, face.YVector, out XYZ centre);
            XYZ z = face.FaceNormal, x = curves[0].StartTangent;
            return document.Add(new ConnectorElement(profileType, systemType, new Transform(centre, x, z.CrossProduct(x), z)));
        }

        /// <summary>Повертає конектор перетворенням rotation (зміна документа).</summary>
        internal void Turn(Transform rotation)
        {
            Transform old = _system;
            Document.Change(() => _system = old);
            _system = rotation * old;
        }

        /// <summary>Діаметр і радіус круглого конектора узгоджені: задання одного задає й другий.</summary>
        internal override void OnParameterSet(Parameter parameter)
        {
            bool diameter = parameter.Id == BuiltInParameter.CONNECTOR_DIAMETER;
            if (!diameter && parameter.Id != BuiltInParameter.CONNECTOR_RADIUS) return;
            Parameter other = get_Parameter(diameter ? BuiltInParameter.CONNECTOR_RADIUS : BuiltInParameter.CONNECTOR_DIAMETER);
            double value = diameter ? parameter.AsDouble() / 2 : parameter.AsDouble() * 2;
            if (Math.Abs(other.AsDouble() - value) > 1e-12) other.Set(value);
        }

        private double Value(BuiltInParameter id) => get_Parameter(id)?.AsDouble() ?? 0;

        /// <summary>Те саме ребро або ребро з тією самою кривою.</summary>
        private static bool Same(Edge a, Edge b)
        {
            Curve p = a.AsCurve(), q = b.AsCurve();
            return ReferenceEquals(a, b) || p.GetType() == q.GetType() && new[] { 0, 0.5, 1 }.All(t => p.At(t).IsAlmostEqualTo(q.At(t), 1e-9));
        }
    }

    public static class ElementTransformUtils
    {
        /// <summary>Повертає елемент на angle навколо axis (права рука); стенд-ін повертає конектори.</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            if (document == null || elementToRotate == null || axis == null) throw new ArgumentNullException(document == null ? nameof(document) : elementToRotate == null ? nameof(elementToRotate) : nameof(axis));
            // Any element but a connector throws here. Revit's RotateElement also rotates other
            // rotatable elements, such as family instances and ducts.
            if (!(document.GetElement(elementToRotate) is ConnectorElement connector)) throw new RevitArgument("елемент " + elementToRotate.IntegerValue + " стенд-ін повернути не вміє");
            connector.Turn(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }
    }
}
