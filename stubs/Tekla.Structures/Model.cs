// Stand-in for Tekla Structures' Open API (namespace Tekla.Structures.Model): the running Tekla,
// with one open model held in memory for the process. Only the members that the plug-in calls,
// plus GetUserProperty and Connection.GetAttribute to read results back. Not Tekla's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>The model that is open in the stand-in; null while none is.</summary>
    internal sealed class OpenModel(string name, string path)
    {
        internal static OpenModel Current { get; set; }

        internal string Name { get; } = name;
        internal string Path { get; } = path;
        internal Dictionary<Guid, ModelObject> Objects { get; } = new();

        internal static bool Holds(ModelObject modelObject) =>
            modelObject != null && Current?.Objects.ContainsKey(modelObject.Identifier.GUID) == true;
    }

    /// <summary>Name and folder of the open model.</summary>
    public class ModelInfo
    {
        public string ModelName { get; set; } = string.Empty;
        public string ModelPath { get; set; } = string.Empty;
    }

    /// <summary>A connection to the open model; every instance talks to the same one.</summary>
    public class Model
    {
        public bool GetConnectionStatus() => OpenModel.Current != null;

        public ModelInfo GetInfo() => OpenModel.Current is { } model
            ? new ModelInfo { ModelName = model.Name + ".db1", ModelPath = model.Path }
            : new ModelInfo();

        /// <summary>Text that is not a GUID gives the empty identifier, which selects nothing.</summary>
        public Identifier GetIdentifierByGUID(string guid) => new(Guid.TryParse(guid, out var parsed) ? parsed : Guid.Empty);

        /// <summary>The open model's object with that GUID, or null.</summary>
        public ModelObject SelectModelObject(Identifier id) =>
            OpenModel.Current != null && OpenModel.Current.Objects.TryGetValue(id.GUID, out var found) ? found : null;

        public ModelObjectSelector GetModelObjectSelector() => new();

        /// <summary>The stand-in keeps every change at once; true while a model is open.</summary>
        public bool CommitChanges() => GetConnectionStatus();
    }

    /// <summary>Opens models.</summary>
    public class ModelHandler
    {
        /// <summary>Creates the folder and opens a new empty model with that name in it.</summary>
        public bool CreateNewSingleUserModel(string modelName, string modelPath, string template)
        {
            Directory.CreateDirectory(modelPath);
            OpenModel.Current = new OpenModel(modelName, modelPath);
            return true;
        }
    }

    /// <summary>Selects objects of the open model.</summary>
    public class ModelObjectSelector
    {
        private static readonly Dictionary<ModelObject.ModelObjectEnum, Type> Types = new()
        {
            [ModelObject.ModelObjectEnum.CONNECTION] = typeof(Connection),
        };

        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type) => GetAllObjectsWithType(Types[type]);

        public ModelObjectEnumerator GetAllObjectsWithType(params Type[] types) => new(
            (OpenModel.Current?.Objects.Values ?? Enumerable.Empty<ModelObject>()).Where(o => types.Any(t => t.IsInstanceOfType(o))));
    }

    /// <summary>A snapshot of selected objects.</summary>
    public class ModelObjectEnumerator
    {
        private readonly List<ModelObject> _objects;
        private int _index = -1;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> objects)
        {
            _objects = objects.ToList();
        }

        public ModelObject Current => _objects[_index];

        public bool MoveNext() => ++_index < _objects.Count;

        public int GetSize() => _objects.Count;
    }

    /// <summary>An object of the model, with its user-defined attributes (UDAs).</summary>
    public abstract class ModelObject
    {
        private readonly Dictionary<string, string> _userProperties = new();

        public enum ModelObjectEnum
        {
            CONNECTION,
        }

        /// <summary>The empty GUID until the object is inserted.</summary>
        public Identifier Identifier { get; set; } = new(Guid.Empty);

        /// <summary>Gives the object a new GUID and adds it to the open model; false while none is open.</summary>
        public virtual bool Insert()
        {
            if (OpenModel.Current == null) return false;
            Identifier = new Identifier(Guid.NewGuid());
            OpenModel.Current.Objects[Identifier.GUID] = this;
            return true;
        }

        public bool Modify() => OpenModel.Holds(this);

        /// <summary>Takes the object out of the open model.</summary>
        public bool Delete() => OpenModel.Holds(this) && OpenModel.Current.Objects.Remove(Identifier.GUID);

        public bool SetUserProperty(string name, string value)
        {
            _userProperties[name] = value;
            return true;
        }

        public bool GetUserProperty(string name, ref string value)
        {
            if (!_userProperties.TryGetValue(name, out var stored)) return false;
            value = stored;
            return true;
        }
    }

    /// <summary>A straight beam or column between two points.</summary>
    public class Beam(Beam.BeamTypeEnum beamType) : ModelObject
    {
        public enum BeamTypeEnum
        {
            BEAM,
            COLUMN,
        }

        internal BeamTypeEnum BeamType { get; } = beamType;

        public Point StartPoint { get; set; } = new(0, 0, 0);
        public Point EndPoint { get; set; } = new(0, 0, 0);
        public string Name { get; set; } = string.Empty;
        public Profile Profile { get; set; } = new();
        public Material Material { get; set; } = new();
        public Position Position { get; set; } = new();
        public Offset StartPointOffset { get; set; } = new();
        public Offset EndPointOffset { get; set; } = new();
    }

    /// <summary>A beam along a polyline.</summary>
    public class PolyBeam : ModelObject
    {
    }

    /// <summary>A curved beam.</summary>
    public class SpiralBeam : ModelObject
    {
    }

    public class Profile
    {
        public string ProfileString { get; set; } = string.Empty;
    }

    public class Material
    {
        public string MaterialString { get; set; } = string.Empty;
    }

    /// <summary>Where a part lies around its reference line.</summary>
    public class Position
    {
        public enum DepthEnum
        {
            MIDDLE,
            FRONT,
            BEHIND,
        }

        public enum PlaneEnum
        {
            MIDDLE,
            LEFT,
            RIGHT,
        }

        public enum RotationEnum
        {
            FRONT,
            TOP,
            BACK,
            BELOW,
        }

        public DepthEnum Depth { get; set; }
        public double DepthOffset { get; set; }
        public PlaneEnum Plane { get; set; }
        public double PlaneOffset { get; set; }
        public RotationEnum Rotation { get; set; }
        public double RotationOffset { get; set; }
    }

    /// <summary>Offset of a part's end from its reference point.</summary>
    public class Offset
    {
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Dz { get; set; }
    }

    /// <summary>A connection component joining a primary member to its secondaries.</summary>
    public class Connection : ModelObject
    {
        private readonly Dictionary<string, object> _attributes = new();
        private ModelObject _primary;
        private readonly List<ModelObject> _secondaries = new();

        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public string Code { get; set; } = string.Empty;
        public int Class { get; set; }

        public bool SetPrimaryObject(ModelObject primary)
        {
            _primary = primary;
            return true;
        }

        public bool SetSecondaryObject(ModelObject secondary)
        {
            _secondaries.Clear();
            _secondaries.Add(secondary);
            return true;
        }

        public ModelObject GetPrimaryObject() => _primary;

        public ArrayList GetSecondaryObjects() => new(_secondaries);

        public bool SetAttribute(string name, int value) => SetAnyAttribute(name, value);
        public bool SetAttribute(string name, double value) => SetAnyAttribute(name, value);
        public bool SetAttribute(string name, string value) => SetAnyAttribute(name, value);

        public bool GetAttribute(string name, ref int value) => GetAnyAttribute(name, ref value);
        public bool GetAttribute(string name, ref double value) => GetAnyAttribute(name, ref value);
        public bool GetAttribute(string name, ref string value) => GetAnyAttribute(name, ref value);

        /// <summary>Fails unless the primary and the secondaries are objects of the open model.</summary>
        public override bool Insert() =>
            OpenModel.Holds(_primary) && _secondaries.Count > 0 && _secondaries.All(OpenModel.Holds) && base.Insert();

        private bool SetAnyAttribute(string name, object value)
        {
            _attributes[name] = value;
            return true;
        }

        private bool GetAnyAttribute<T>(string name, ref T value)
        {
            if (!(_attributes.TryGetValue(name, out var stored) && stored is T typed)) return false;
            value = typed;
            return true;
        }
    }
}
