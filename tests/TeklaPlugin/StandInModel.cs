using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.TeklaPlugin;
using Xunit;

// Every test works on the stand-in's one open model, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELROVO.BIM.Tests.TeklaPlugin
{
    /// <summary>Opens stand-in models and reads results back for the plug-in tests.</summary>
    internal static class StandInModel
    {
        /// <summary>Opens a new empty model in a fresh temp folder and gives that folder.</summary>
        public static string Open(string name = "Test")
        {
            string folder = Path.Combine(Path.GetTempPath(), "welrovo-bim-tests", Guid.NewGuid().ToString("N"));
            Assert.True(new ModelHandler().CreateNewSingleUserModel(name, folder, ""));
            return folder;
        }

        public static void Close() => OpenModel.Current = null;

        public static Beam InsertBeam(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            var beam = new Beam(Beam.BeamTypeEnum.BEAM) { StartPoint = new Point(x1, y1, z1), EndPoint = new Point(x2, y2, z2) };
            Assert.True(beam.Insert());
            return beam;
        }

        public static List<T> All<T>() where T : ModelObject
        {
            var objects = new Model().GetModelObjectSelector().GetAllObjectsWithType(typeof(T));
            var list = new List<T>();
            while (objects.MoveNext()) list.Add((T)objects.Current);
            return list;
        }

        public static Connection ConnectionOn(ModelObject secondary) =>
            All<Connection>().Single(c => c.GetSecondaryObjects().Contains(secondary));

        public static string Uda(ModelObject modelObject, string name)
        {
            string value = null;
            modelObject.GetUserProperty(name, ref value);
            return value;
        }

        /// <summary>A service as Host.Start's container creates it, with its error reports collected.</summary>
        public static TeklaBimService Service(List<ErrorResult> errors)
        {
            var service = new TeklaBimService();
            service.OnError = errors.Add;
            return service;
        }
    }
}
