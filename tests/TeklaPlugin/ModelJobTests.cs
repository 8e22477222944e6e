/*
 * Tests the model job service and its helpers on the in-memory Tekla model. It covers IFC export,
 * building a new dated model from a stick-model CSV file or from project text, the active model's
 * name and steel member count, and deploying the UDA definition and custom component into the
 * model folder. Results are read back through Model.GetInfo, the inserted Beam objects, the
 * written files and the shared error list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Tekla.Structures.Model;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.TeklaPlugin.Helpers;
using Xunit;
using static WELROVO.BIM.Tests.TeklaPlugin.StandInModel;

namespace WELROVO.BIM.Tests.TeklaPlugin
{
    public class ModelJobTests
    {
        /// <summary>
        /// Date suffix expected in the names and folders of new models, in yyyyMMdd form.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
        private static readonly IfcExportOptions EntireModel = new() { ExportType = IfcExportTypeEnum.EntireModel };

        private readonly List<ErrorResult> _errors = new();

        /// <summary>
        /// g-1 fills every column, with lower-case front and below and a psets cell whose JSON
        /// quotes are doubled inside CSV quotes. g-2 has a blank name, a lower-case ifccolumn type,
        /// a non-standard profile with dimensions, and blank position and assembly columns.
        /// </summary>
        private const string PartsCsv =
            "part_guid,name,element_type,profile,is_standard_profile,profile_dimensions,material,start_x,start_y,start_z,end_x,end_y,end_z," +
            "at_depth,at_depth_os,on_plane,on_plane_os,rotation,rotation_os,start_dx,end_dx,start_dy,end_dy,start_dz,end_dz,assembly_id,assembly_name,psets\n" +
            "g-1,B1,IfcBeam,W8X10,true,,A992,0,0,3000,6000,0,3000,front,12.5,LEFT,7,below,3,1,2,3,4,5,6,A-1,Frame,\"{\"\"Pset\"\":1}\"\n" +
            "g-2,,ifccolumn,PL10*200,false,PL12*250,S355,0,0,0,0,0,3000,,0,,0,,0,0,0,0,0,0,0,,,\n";

        [Fact]
        public async Task ExportIfcWritesTheModelsPartsToTheGivenPath()
        {
            Open();
            InsertBeam(0, 0, 0, 6000, 0, 0);
            InsertBeam(0, 0, 0, 0, 6000, 0);

            // A null first argument still yields a path. The export writes one IFCBEAM entity line
            // per inserted beam, so two beams give two lines.
            string path = await Service(_errors).ExportIfc(null, EntireModel);

            Assert.Equal(2, File.ReadAllLines(path).Count(l => l.Contains("=IFCBEAM(")));
            Assert.Empty(_errors);
        }

        [Fact]
        public async Task ExportIfcWithoutAnOpenModelGivesNoPath()
        {
            Close();

            // With no model open the export returns the empty string and reports IfcExportFailed
            // exactly once.
            Assert.Equal(string.Empty, await Service(_errors).ExportIfc(null, EntireModel));

            Assert.Equal(ErrorType.IfcExportFailed, Assert.Single(_errors).Type);
        }

        [Fact]
        public async Task StickModelCsvBecomesANewDatedModelBesideTheFile()
        {
            string folder = Open();
            string csvPath = Path.Combine(folder, "frame.csv");
            File.WriteAllText(csvPath, PartsCsv);

            // frame.csv gives a model named frame_ plus the date, in a folder of that name beside
            // the file. GetInfo appends .db1 to the name, hence the expected frame_yyyyMMdd.db1.
            Assert.True(await Service(_errors).ImportStickModelCsv(csvPath));

            var info = new Model().GetInfo();
            Assert.Equal($"frame_{Today}.db1", info.ModelName);
            Assert.Equal(Path.Combine(folder, $"frame_{Today}"), info.ModelPath);
            var beams = All<Beam>();
            Assert.Equal(2, beams.Count);

            var beam = beams.Single(b => b.Name == "B1");
            Assert.Equal(("W8X10", "A992", 6000.0, 3000.0), (beam.Profile.ProfileString, beam.Material.MaterialString, beam.EndPoint.X, beam.EndPoint.Z));
            // Position words are matched without regard to case, so front becomes FRONT and below
            // becomes BELOW, and the _os columns become the offsets.
            Assert.Equal((Position.DepthEnum.FRONT, 12.5, Position.PlaneEnum.LEFT, 7.0, Position.RotationEnum.BELOW, 3.0),
                (beam.Position.Depth, beam.Position.DepthOffset, beam.Position.Plane, beam.Position.PlaneOffset, beam.Position.Rotation, beam.Position.RotationOffset));
            // The start_ columns go to the start offset (1, 3, 5) and the end_ columns to the end
            // offset (2, 4, 6), untangling the interleaved column order.
            Assert.Equal((1.0, 3.0, 5.0), (beam.StartPointOffset.Dx, beam.StartPointOffset.Dy, beam.StartPointOffset.Dz));
            Assert.Equal((2.0, 4.0, 6.0), (beam.EndPointOffset.Dx, beam.EndPointOffset.Dy, beam.EndPointOffset.Dz));
            // Columns with no Beam property are kept as CSV_ UDAs, and the psets cell arrives with
            // its CSV quoting removed.
            Assert.Equal(("g-1", "A-1", "Frame", "{\"Pset\":1}"),
                (Uda(beam, "CSV_GUID"), Uda(beam, "CSV_ASSEMBLY_ID"), Uda(beam, "CSV_ASSEMBLY_NAME"), Uda(beam, "CSV_PSETS")));

            // A blank name falls back to the part's type; a non-standard profile takes its dimensions.
            var column = beams.Single(b => b.Name == "COLUMN");
            Assert.Equal("PL12*250", column.Profile.ProfileString);
            // Blank position columns fall back to MIDDLE, MIDDLE and TOP, and a blank assembly id
            // writes no UDA at all.
            Assert.Equal((Position.DepthEnum.MIDDLE, Position.PlaneEnum.MIDDLE, Position.RotationEnum.TOP),
                (column.Position.Depth, column.Position.Plane, column.Position.Rotation));
            Assert.Null(Uda(column, "CSV_ASSEMBLY_ID"));
            Assert.Empty(_errors);
        }

        [Fact]
        public async Task EmptyStickModelCsvFails()
        {
            string folder = Open();
            string csvPath = Path.Combine(folder, "empty.csv");
            File.WriteAllText(csvPath, string.Empty);

            // An empty file fails with one ImportFailed error before any dated model folder is
            // created.
            Assert.False(await Service(_errors).ImportStickModelCsv(csvPath));

            Assert.Equal(ErrorType.ImportFailed, Assert.Single(_errors).Type);
            Assert.False(Directory.Exists(Path.Combine(folder, $"empty_{Today}")));
        }

        [Fact]
        public async Task ProjectPartsBecomeANewModelUnderTheDocumentsFolder()
        {
            // The slash in Hall/7 is dropped, giving Hall7 plus the date, under a folder in the
            // user's personal documents.
            string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ObneTix Stick Models", $"Hall7_{Today}");
            try
            {
                Assert.True(await Service(_errors).ImportStickModelFromProject(PartsCsv, "Hall/7"));

                Assert.Equal(expected, new Model().GetInfo().ModelPath);
                Assert.Equal(2, All<Beam>().Count);
            }
            finally
            {
                // Runs in finally so that a failing assertion still leaves no model folder behind.
                if (Directory.Exists(expected)) Directory.Delete(expected, true);
            }
        }

        [Fact]
        public async Task ProjectPartsThatCantBeParsedAreSavedForInspection()
        {
            // A fresh GUID makes each run's text unique, so the matching temp file found below
            // belongs to this run.
            string text = $"part_guid,start_x\n{Guid.NewGuid()},not-a-number\n";

            Assert.False(await Service(_errors).ImportStickModelFromProject(text, "Hall"));

            Assert.Equal(ErrorType.ImportFailed, Assert.Single(_errors).Type);
            // Text that cannot be parsed is saved to a temp file matching this pattern, and the
            // file is identified by its exact content.
            Assert.Contains(Directory.GetFiles(Path.GetTempPath(), "obnetix-parts-download-*.csv"), f => File.ReadAllText(f) == text);
        }

        [Fact]
        public async Task ActiveModelNameAndSteelMemberCount()
        {
            Open("Hall");
            var girder = InsertBeam(0, 0, 0, 6000, 0, 0);
            var beam = InsertBeam(3000, 0, 0, 3000, 6000, 0);
            // The PolyBeam counts as a steel member along with both beams, while the Connection
            // does not, which gives 3.
            Assert.True(new PolyBeam().Insert());
            var connection = new Connection();
            connection.SetPrimaryObject(girder);
            connection.SetSecondaryObject(beam);
            Assert.True(connection.Insert());
            var service = Service(_errors);

            Assert.Equal("Hall", service.GetActiveModelName());
            Assert.Equal(3, await service.GetSteelMemberCount());
        }

        [Fact]
        public void UdaDefinitionIsCopiedOnceAndTheCustomComponentImported()
        {
            string folder = Open();
            var model = new Model();

            // The first call writes the .inp containing the END1 status UDA. After the file is
            // edited, a second call leaves it as it is, so an existing file is not overwritten.
            UdaDefinitionDeployer.EnsureInModelFolder(model);
            string inp = Path.Combine(folder, "objects_ObneTix.inp");
            Assert.Contains("P_CONAISTATUSEND1", File.ReadAllText(inp));
            File.WriteAllText(inp, "edited");
            UdaDefinitionDeployer.EnsureInModelFolder(model);
            Assert.Equal("edited", File.ReadAllText(inp));

            // The importer places the placeholder component's .uel file in the same model folder.
            CustomComponentImporter.EnsureImported(model);
            Assert.True(File.Exists(Path.Combine(folder, "ObneTix Unpredicted Connection.uel")));
        }
    }
}
