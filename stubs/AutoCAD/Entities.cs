// Stands in for AutoCAD's entities (acdbmgd) here: each keeps what is set on it and nothing computes geometry, so
// transforms and offsets change nothing, lengths and measurements read 0, areas and extents throw (as for no geometry).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// HatchPatternType, HatchStyle and HatchLoopTypes hold one member each in this stub, while
    /// AutoCAD's enums also offer other pattern types, styles and loop types.
    /// </summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1,
        LineWeight000 = 0,
        LineWeight005 = 5,
        LineWeight009 = 9,
        LineWeight013 = 13,
        LineWeight015 = 15,
        LineWeight018 = 18,
        LineWeight020 = 20,
        LineWeight025 = 25,
        LineWeight030 = 30,
        LineWeight035 = 35,
        LineWeight040 = 40,
        LineWeight050 = 50,
        LineWeight053 = 53,
        LineWeight060 = 60,
        LineWeight070 = 70,
        LineWeight080 = 80,
        LineWeight090 = 90,
        LineWeight100 = 100,
        LineWeight106 = 106,
        LineWeight120 = 120,
        LineWeight140 = 140,
        LineWeight158 = 158,
        LineWeight200 = 200,
        LineWeight211 = 211
    }

    public enum HatchPatternType
    {
        PreDefined = 1
    }

    public enum HatchStyle
    {
        Normal = 0
    }

    public enum HatchLoopTypes
    {
        Default = 0
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }

        public Point3d MaxPoint { get; private set; }

        public void AddExtents(Extents3d src)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, src.MinPoint.X), Math.Min(MinPoint.Y, src.MinPoint.Y), Math.Min(MinPoint.Z, src.MinPoint.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, src.MaxPoint.X), Math.Max(MaxPoint.Y, src.MaxPoint.Y), Math.Max(MaxPoint.Z, src.MaxPoint.Z));
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public string Linetype { get; set; } = "ByLayer";

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public double LinetypeScale { get; set; } = 1.0;

        public Extents3d GeometricExtents => throw new InvalidOperationException("eNullExtents");

        public void SetPropertiesFrom(Entity entity)
        {
            Layer = entity.Layer;
            Color = entity.Color;
            Linetype = entity.Linetype;
            LineWeight = entity.LineWeight;
            LinetypeScale = entity.LinetypeScale;
        }

        /// <summary>Moves nothing here.</summary>
        public void TransformBy(Matrix3d transform)
        {
        }
    }

    public abstract class Curve : Entity
    {
        public bool Closed { get; internal set; }

        /// <summary>The origin but on a line: only a line keeps its end points here.</summary>
        public virtual Point3d StartPoint => default;

        public virtual Point3d EndPoint => default;

        public double StartParam => 0;

        public double EndParam => 0;

        public double Area => throw new InvalidOperationException("eNotApplicable");

        public double GetDistanceAtParameter(double param) => throw new InvalidOperationException("eNotApplicable");

        /// <summary>The origin: no point on the curve is found here.</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => default;

        /// <summary>No offset is made here, so the collection is empty.</summary>
        public DBObjectCollection GetOffsetCurves(double offsetDist) => new DBObjectCollection();
    }

    public class Line : Curve
    {
        private readonly Point3d _startPoint, _endPoint;

        public Line(Point3d startPoint, Point3d endPoint)
        {
            _startPoint = startPoint;
            _endPoint = endPoint;
        }

        public override Point3d StartPoint => _startPoint;

        public override Point3d EndPoint => _endPoint;

        public double Length => 0;
    }

    public class Circle : Curve
    {
        /// <summary>
        /// The normal is dropped in this stub, unlike AutoCAD's Circle, which keeps it as its
        /// Normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Radius = radius;
            Closed = true;
        }

        public Point3d Center { get; }

        public double Radius { get; }
    }

    public class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center { get; }

        public double Radius { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }

        public double Length => 0;
    }

    public class Polyline : Curve
    {
        private List<Point2d> _vertices;

        public Polyline(int vertices)
        {
            _vertices = new List<Point2d>(vertices);
        }

        public new bool Closed
        {
            get => base.Closed;
            set => base.Closed = value;
        }

        public int NumberOfVertices => _vertices.Count;

        public double Length => 0;

        /// <summary>Keeps the point only: bulges and widths are not kept here.</summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, pt);

        public Point3d GetPoint3dAt(int value) => new Point3d(_vertices[value].X, _vertices[value].Y, 0);

        internal override DBObject Copy()
        {
            var copy = (Polyline)base.Copy();
            copy._vertices = new List<Point2d>(_vertices);
            return copy;
        }
    }

    public class Polyline3d : Curve, IEnumerable
    {
        internal Polyline3d()
        {
        }

        /// <summary>No vertices are made here.</summary>
        public IEnumerator GetEnumerator() => Enumerable.Empty<ObjectId>().GetEnumerator();
    }

    public abstract class Vertex : Entity
    {
    }

    public class PolylineVertex3d : Vertex
    {
        internal PolylineVertex3d()
        {
        }

        public Point3d Position { get; }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }

        public double Height { get; set; }

        public double Rotation { get; set; }

        public string TextString { get; set; } = "";

        public ObjectId TextStyleId { get; set; }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }

        public string Prompt { get; set; }

        public bool Constant { get; set; }

        public bool Invisible { get; set; }

        public bool Preset { get; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; }

        public bool IsConstant { get; private set; }

        /// <summary>Copies the definition's values; the transform is not applied here.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attdef, Matrix3d blockTransform)
        {
            Tag = attdef.Tag;
            TextString = attdef.TextString;
            Position = attdef.Position;
            Height = attdef.Height;
            Rotation = attdef.Rotation;
            IsConstant = attdef.Constant;
        }
    }

    public class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        private readonly List<ObjectId> _attributes = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public int Count => DBObject.Live(_attributes).Count;

        public ObjectId AppendAttribute(AttributeReference attributeReference)
        {
            _attributes.Add(_owner.Own(attributeReference));
            return attributeReference.ObjectId;
        }

        public IEnumerator GetEnumerator() => DBObject.Live(_attributes).GetEnumerator();
    }

    public class MText : Entity
    {
        public Point3d Location { get; set; }

        public double TextHeight { get; set; }

        public double Width { get; set; }

        public double Rotation { get; set; }

        public string Contents { get; set; } = "";

        /// <summary>The contents as they are: formatting codes are not removed here.</summary>
        public string Text => Contents;

        public ObjectId TextStyleId { get; set; }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockId = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        internal ObjectId BlockId { get; }

        public string Name => ((BlockTableRecord)BlockId.Target).Name;

        /// <summary>
        /// Read-only in this stub, while AutoCAD lets a block reference's Position be set.
        /// </summary>
        public Point3d Position { get; }

        public double Rotation { get; set; }

        public Scale3d ScaleFactors { get; set; } = new Scale3d(1.0);

        /// <summary>
        /// Always a default Matrix3d here, not the transform that AutoCAD builds from position,
        /// rotation and scale factors.
        /// </summary>
        public Matrix3d BlockTransform => default;

        public AttributeCollection AttributeCollection { get; private set; }

        /// <summary>A copy without attributes; Database.DeepCloneObjects copies them into it.</summary>
        internal override DBObject Copy()
        {
            var copy = (BlockReference)base.Copy();
            copy.AttributeCollection = new AttributeCollection(copy);
            return copy;
        }
    }

    public abstract class Dimension : Entity
    {
        internal Dimension(string dimensionText)
        {
            DimensionText = dimensionText;
        }

        public string DimensionText { get; }

        public double Measurement => 0;
    }

    public class AlignedDimension : Dimension
    {
        /// <summary>
        /// The extension-line points, dimension-line point and style are dropped in this stub,
        /// while AutoCAD's AlignedDimension keeps them as properties.
        /// </summary>
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
            : base(dimText)
        {
        }
    }

    public class RotatedDimension : Dimension
    {
        /// <summary>
        /// The rotation and points are dropped as well, unlike AutoCAD's RotatedDimension.
        /// </summary>
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
            : base(dimText)
        {
        }
    }

    public class Hatch : Entity
    {
        public string PatternName { get; private set; }

        public double PatternScale { get; set; } = 1.0;

        public double PatternAngle { get; set; }

        public bool Associative { get; set; }

        public HatchStyle HatchStyle { get; set; }

        public double Area => throw new InvalidOperationException("eNotApplicable");

        /// <summary>
        /// The pattern type is ignored here, while AutoCAD keeps it as the hatch's PatternType.
        /// </summary>
        public void SetHatchPattern(HatchPatternType patternType, string patternName) => PatternName = patternName;

        /// <summary>Keeps no loop here.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
        }

        /// <summary>Fills nothing here.</summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
        }
    }

    public class Viewport : Entity
    {
        internal readonly HashSet<ObjectId> FrozenLayers = new HashSet<ObjectId>();

        internal Viewport()
        {
        }

        /// <summary>
        /// Always 0 in this stub, since nothing assigns it.
        /// </summary>
        public int Number { get; }

        public bool On { get; set; }

        public bool Locked { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public Point3d CenterPoint { get; set; }

        public Point2d ViewCenter { get; set; }

        /// <summary>
        /// Always 0 and read-only in this stub, while AutoCAD lets the view height be set.
        /// </summary>
        public double ViewHeight { get; }

        public double CustomScale { get; set; } = 1.0;

        public void FreezeLayersInViewport(IEnumerator layerIds)
        {
            while (layerIds.MoveNext())
                FrozenLayers.Add((ObjectId)layerIds.Current);
        }

        public void ThawLayersInViewport(IEnumerator layerIds)
        {
            while (layerIds.MoveNext())
                FrozenLayers.Remove((ObjectId)layerIds.Current);
        }
    }
}
