/*
 * Tests the schema layer: the sanitizer that strips arrays from connection datasets, the CsvHelper
 * map that reads steel frame rows, and the JSON reading of additional parameters. Each test feeds
 * literal text and checks the parsed values, so every expected number traces back to a column or
 * field of the input.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.TypeConversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WELROVO.BIM.Core.Schema;
using Xunit;

namespace WELROVO.BIM.Tests.Core
{
    public class SchemaTests
    {
        [Fact]
        public void SanitizerRemovesArraysFromAttributeGroupsOnly()
        {
            // Only arrays sitting directly inside a group of cx_attribute_groups are removed, so
            // g1's bolts goes. The nested parameters.rows, the group g2 that is itself an array,
            // and the tags under connections all stay.
            const string json = @"{
                ""connections"": { ""c1"": { ""tags"": [1, 2] } },
                ""cx_attribute_groups"": {
                    ""g1"": { ""bolts"": [1, 2], ""parameters"": { ""rows"": [3] }, ""name"": ""A"" },
                    ""g2"": [4]
                } }";

            var result = JObject.Parse(ConnectionDataSetSanitizer.RemoveArrayEntries(json));

            var group = (JObject)result["cx_attribute_groups"]["g1"];
            Assert.Null(group["bolts"]);
            Assert.Equal("A", (string)group["name"]);
            Assert.NotNull(group["parameters"]["rows"]);
            Assert.NotNull(result["cx_attribute_groups"]["g2"]);
            Assert.NotNull(result["connections"]["c1"]["tags"]);
        }

        [Fact]
        public void SanitizerGivesEmptyTextForMalformedInput()
        {
            // Both malformed JSON and null yield the empty string instead of throwing.
            Assert.Equal(string.Empty, ConnectionDataSetSanitizer.RemoveArrayEntries("{ not json"));
            Assert.Equal(string.Empty, ConnectionDataSetSanitizer.RemoveArrayEntries(null));
        }

        /// <summary>
        /// The header has 25 columns, and the test row below fills them one for one in this order.
        /// </summary>
        private const string CsvHeader = "part_guid,name,profile,profile_type,material,material_type,start_x,start_y,start_z,end_x,end_y,end_z," +
                                         "at_depth,at_depth_os,on_plane,on_plane_os,proj_rot,rotation,rotation_os," +
                                         "start_dx,end_dx,start_dy,end_dy,start_dz,end_dz";

        private static SteelFrameModel[] ReadFrame(string csvText)
        {
            using var csv = new CsvReader(new StringReader(csvText), CultureInfo.InvariantCulture);
            // The class map must be registered before GetRecords so that these snake_case headers
            // reach SteelFrameModel's properties.
            csv.Context.RegisterClassMap<SteelFrameModelMap>();
            return csv.GetRecords<SteelFrameModel>().ToArray();
        }

        [Fact]
        public void SteelFrameCsvRowsMapOntoTheModel()
        {
            // proj_rot is 90 and rotation_os is 3, so ProjectRotation and RotationOffset can be
            // told apart. SchemaVersion has no column, so the 1.0.0 checked below is filled
            // without being read.
            var rows = ReadFrame(CsvHeader + "\ng1,B1,W8X10,I,A992,STEEL,0,0,3000,6000,0,3000,FRONT,12.5,LEFT,7,90,TOP,3,1,2,3,4,5,6\n");

            var row = Assert.Single(rows);
            Assert.Equal("g1", row.PartGuid);
            Assert.Equal("W8X10", row.Profile);
            Assert.Equal(6000, row.EndX);
            Assert.Equal(12.5, row.AtDepthOffset);
            Assert.Equal(7, row.OnPlaneOffset);
            Assert.Equal(3, row.RotationOffset);
            Assert.Equal(90, row.ProjectRotation);
            Assert.Equal(6, row.EndDz);
            Assert.Equal("1.0.0", row.SchemaVersion);
        }

        [Fact]
        public void SteelFrameCsvWithTextInANumberColumnThrows()
        {
            // The word zero in start_x cannot convert to a number. Records are read inside the
            // lambda by ToArray, so CsvHelper's TypeConverterException surfaces there.
            Assert.Throws<TypeConverterException>(() =>
                ReadFrame(CsvHeader + "\ng1,B1,W8X10,I,A992,STEEL,zero,0,3000,6000,0,3000,FRONT,0,LEFT,0,0,TOP,0,0,0,0,0,0,0\n"));
        }

        /// <summary>
        /// The same two values arrive either wrapped in objects with type and value or as bare
        /// strings, and both forms must read alike.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""plate_material"": { ""type"": ""string"", ""value"": ""S355"" }, ""weld_type"": { ""type"": ""string"", ""value"": ""fillet"" } }")]
        [InlineData(@"{ ""plate_material"": ""S355"", ""weld_type"": ""fillet"" }")]
        public void AdditionalParametersReadWrappedAndBareValues(string json)
        {
            var parameters = JsonConvert.DeserializeObject<AdditionalParameters>(json);

            Assert.Equal("S355", parameters.PlateMaterial);
            Assert.Equal("fillet", parameters.WeldType);
        }
    }
}
