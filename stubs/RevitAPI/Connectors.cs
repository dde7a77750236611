// Part of the Revit stand-in (stubs/RevitAPI): duct connectors on planar faces, turning elements, MEP enums.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType
    {
        UndefinedSystemType = 0,
        SupplyAir = 1,
        ReturnAir = 2,
        ExhaustAir = 3,
    }
}

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType
    {
        Invalid = -1,
        Round = 0,
        Rectangular = 1,
        Oval = 2,
    }

    public enum FlowDirectionType
    {
        Bidirectional = 0,
        In = 1,
        Out = 2,
    }

    public enum FlowConfigurationType
    {
        Calculated = 0,
        Preset = 1,
        System = 2,
    }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0,
        SupplyAir = 1,
        ReturnAir = 2,
        ExhaustAir = 3,
        OtherAir = 4,
    }

    /// <summary>
    /// Конектор повітропроводу на плоскій грані: початок у центрі ваги петлі, Z — за зовнішньою нормаллю
    /// грані, X — уздовж першого ребра петлі, Y = Z × X.
    /// </summary>
    public class ConnectorElement : Element
    {
        private Transform _system;

        private ConnectorElement(ConnectorProfileType shape, DuctSystemType systemType, Transform coordinateSystem)
        {
            Shape = shape;
            SystemClassification = Classification(systemType);
            _system = coordinateSystem;
            if (shape == ConnectorProfileType.Round)
            {
                AddParameter(BuiltInParameter.CONNECTOR_DIAMETER, StorageType.Double);
                AddParameter(BuiltInParameter.CONNECTOR_RADIUS, StorageType.Double);
            }
            else
            {
                AddParameter(BuiltInParameter.CONNECTOR_WIDTH, StorageType.Double);
                AddParameter(BuiltInParameter.CONNECTOR_HEIGHT, StorageType.Double);
            }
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
        public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType systemType, ConnectorProfileType profileType, Reference planarFace)
        {
            return Create(document, systemType, profileType, planarFace, null);
        }

        /// <summary>Конектор на петлі грані, якій належить edge.</summary>
        public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType systemType, ConnectorProfileType profileType, Reference planarFace, Edge edge)
        {
            if (edge == null)
            {
                throw new ArgumentNullException(nameof(edge));
            }
            return Create(document, systemType, profileType, planarFace, edge);
        }

        private static ConnectorElement Create(Document document, DuctSystemType systemType, ConnectorProfileType profileType, Reference planarFace, Edge edge)
        {
            if (planarFace == null)
            {
                throw new ArgumentNullException(nameof(planarFace));
            }
            PlanarFace face = planarFace.Face as PlanarFace ?? throw new Autodesk.Revit.Exceptions.ArgumentException("посилання не на плоску грань");
            if (profileType != ConnectorProfileType.Round && profileType != ConnectorProfileType.Rectangular && profileType != ConnectorProfileType.Oval)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("форма конектора " + profileType + " не годиться");
            }
            EdgeArray loop = edge == null
                ? face.EdgeLoops[0]
                : face.EdgeLoops.FirstOrDefault(l => l.Any(e => Same(e, edge))) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("ребро не належить петлі цієї грані");
            List<Curve> curves = loop.Select(e => e.AsCurve()).ToList();
            Areas.Loop(curves, face.Origin, face.XVector, face.YVector, out XYZ centre);
            XYZ z = face.FaceNormal;
            XYZ x = curves[0].StartTangent;
            XYZ y = z.CrossProduct(x);
            ConnectorElement connector = document.Add(new ConnectorElement(profileType, systemType, new Transform(centre, x, y, z)));
            return connector;
        }

        /// <summary>Повертає конектор перетворенням rotation (зміна документа).</summary>
        internal void Turn(Transform rotation)
        {
            Transform old = _system;
            Document.Change(() => _system = old);
            _system = rotation * old;
        }

        private double Value(BuiltInParameter id) => get_Parameter(id)?.AsDouble() ?? 0;

        private static bool Same(Edge a, Edge b)
        {
            Curve p = a.AsCurve(), q = b.AsCurve();
            return ReferenceEquals(a, b) || (p.GetType() == q.GetType() && p.At(0).IsAlmostEqualTo(q.At(0), 1e-9) && p.At(0.5).IsAlmostEqualTo(q.At(0.5), 1e-9) && p.At(1).IsAlmostEqualTo(q.At(1), 1e-9));
        }

        private static MEPSystemClassification Classification(DuctSystemType type)
        {
            switch (type)
            {
                case DuctSystemType.SupplyAir: return MEPSystemClassification.SupplyAir;
                case DuctSystemType.ReturnAir: return MEPSystemClassification.ReturnAir;
                case DuctSystemType.ExhaustAir: return MEPSystemClassification.ExhaustAir;
                default: return MEPSystemClassification.UndefinedSystemClassification;
            }
        }
    }

    public static class ElementTransformUtils
    {
        /// <summary>Повертає елемент на angle навколо осі axis (праворуч відносно її напрямку). Стенд-ін повертає конектори.</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            if (document == null || elementToRotate == null || axis == null)
            {
                throw new ArgumentNullException(document == null ? nameof(document) : elementToRotate == null ? nameof(elementToRotate) : nameof(axis));
            }
            if (!(document.GetElement(elementToRotate) is ConnectorElement connector))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("елемент " + elementToRotate.IntegerValue + " не можна повернути");
            }
            connector.Turn(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }
    }
}
