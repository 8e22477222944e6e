/*
 * Tests the connection job service on the in-memory Tekla model: importing individual and grouped
 * datasets, rejecting duplicates, removal, validation, and status counts. The constructor inserts
 * three members whose shared points decide which end UDA each connection marks. Each test builds
 * its service through the StandInModel helpers with the shared error list. It then reads back the
 * inserted Connection objects, their typed attributes and the status and framing UDAs on the
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tekla.Structures.Model;
using WELROVO.BIM.Core.Data;
using Xunit;
using static WELROVO.BIM.Tests.TeklaPlugin.StandInModel;

namespace WELROVO.BIM.Tests.TeklaPlugin
{
    public class ConnectionJobTests
    {
        /// <summary>
        /// Collects the ErrorResult values the service reports; tests assert its exact contents, so
        /// any extra error fails them.
        /// </summary>
        private readonly List<ErrorResult> _errors = new();
        private readonly Beam _girder;
        private readonly Beam _beam;
        private readonly Beam _column;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from these freshly
        /// inserted members.
        /// </summary>
        public ConnectionJobTests()
        {
            Open();
            // The girder runs along Y at X 6000 from -3000 to 3000. The beam ends at (6000, 0, 0)
            // on it, and the column starts at (6000, 3000, 0), the girder's end point.
            _girder = InsertBeam(6000, -3000, 0, 6000, 3000, 0);
            // The beam meets the girder at its end point (END2).
            _beam = InsertBeam(0, 0, 0, 6000, 0, 0);
            // The column rises from the girder's end point: END1 on the column, END2 on the girder.
            _column = InsertBeam(6000, 3000, 0, 6000, 3000, 4000);
        }

        /// <summary>
        /// d1 carries name, number, code and class with framing condition CX-BGS. d2 leaves code
        /// and class out and uses CX-CCS under the Splice category.
        /// </summary>
        private const string Definitions = @"
            ""definitions"": {
                ""d1"": { ""name"": { ""value"": ""Shear plate"" }, ""number"": { ""value"": 146 }, ""code"": { ""value"": ""SP"" },
                          ""class"": { ""value"": 99 }, ""framing_condition"": { ""value"": ""CX-BGS"" },
                          ""framing_condition_category"": { ""value"": ""Beam to girder"" } },
                ""d2"": { ""name"": { ""value"": ""Splice"" }, ""number"": { ""value"": 77 },
                          ""framing_condition"": { ""value"": ""CX-CCS"" }, ""framing_condition_category"": { ""value"": ""Splice"" } } }";

        /// <summary>
        /// Attribute group with one double, one Integer and one string parameter, plus a QA log
        /// written as UDAs on the connection. The numeric QA_SCORE 7 is read back as the text "7".
        /// </summary>
        private const string Parameters = @"{
                ""parameters"": { ""tpl"": { ""type"": ""double"", ""value"": 10.5 }, ""nb"": { ""type"": ""Integer"", ""value"": 3 },
                                  ""mat"": { ""type"": ""string"", ""value"": ""S355"" } },
                ""qa_check_log"": { ""QA_RESULT"": ""pass"", ""QA_SCORE"": 7 } }";

        /// <summary>
        /// Builds one connection entry from the members' GUIDs, which exist only after InsertBeam,
        /// with attribute group a1 for every pair.
        /// </summary>
        private string Pair(Beam primary, Beam secondary, string definition, string status) =>
            $@"{{ ""primary_guid"": ""{primary.Identifier.GUID}"", ""secondary_guid"": ""{secondary.Identifier.GUID}"",
                 ""definition_id"": ""{definition}"", ""attribute_group_id"": ""a1"", ""cx_status"": ""{status}"" }}";

        /// <summary>
        /// c1 joins girder and beam under d1 with status Predicted. c2 joins girder and column
        /// under d2 with status New, which the import turns into the placeholder component.
        /// </summary>
        private string IndividualDataset() => $@"{{
            ""connections"": {{ ""c1"": {Pair(_girder, _beam, "d1", "Predicted")}, ""c2"": {Pair(_girder, _column, "d2", "New")} }},
            {Definitions},
            ""cx_attribute_groups"": {{ ""a1"": {Parameters} }} }}";

        [Fact]
        public async Task ImportInsertsEachConnectionWithItsDefinitionAttributesAndEndStatus()
        {
            var service = Service(_errors);

            Assert.True(await service.Import(IndividualDataset()));

            // The connection on the beam takes d1's four identity fields and all three parameters,
            // each readable through its own typed GetAttribute overload.
            var predicted = ConnectionOn(_beam);
            Assert.Same(_girder, predicted.GetPrimaryObject());
            Assert.Equal(("Shear plate", 146, "SP", 99), (predicted.Name, predicted.Number, predicted.Code, predicted.Class));
            double tpl = 0; int nb = 0; string mat = null;
            Assert.True(predicted.GetAttribute("tpl", ref tpl) && predicted.GetAttribute("nb", ref nb) && predicted.GetAttribute("mat", ref mat));
            Assert.Equal((10.5, 3, "S355"), (tpl, nb, mat));
            Assert.Equal("pass", Uda(predicted, "QA_RESULT"));
            Assert.Equal("7", Uda(predicted, "QA_SCORE"));
            // Status and category are written only to the beam's END2, because its end point is
            // the shared point; END1 stays unset, so Uda gives null.
            Assert.Equal("Predicted", Uda(_beam, "P_CONAISTATUSEND2"));
            Assert.Equal("Beam to girder", Uda(_beam, "P_CONAIFRAMCONEND2"));
            Assert.Null(Uda(_beam, "P_CONAISTATUSEND1"));

            // New gets the placeholder and no parameters, but still its QA log; CX-CCS marks the
            // primary's end too.
            var placeholder = ConnectionOn(_column);
            // The placeholder identity: number -1, code 9999 and class 0. None of a1's parameters
            // are set, yet the QA log still reaches the connection.
            Assert.Equal(("ObneTix Unpredicted Connection", -1, "9999", 0),
                (placeholder.Name, placeholder.Number, placeholder.Code, placeholder.Class));
            Assert.False(placeholder.GetAttribute("tpl", ref tpl));
            Assert.Equal("pass", Uda(placeholder, "QA_RESULT"));
            Assert.Equal("New", Uda(_column, "P_CONAISTATUSEND1"));
            Assert.Equal("New", Uda(_girder, "P_CONAISTATUSEND2"));
            Assert.Equal("Splice", Uda(_girder, "P_CONAIFRAMCONEND2"));
            Assert.Null(Uda(_girder, "P_CONAISTATUSEND1"));
            Assert.Empty(_errors);
        }

        [Fact]
        public async Task ImportingTheSameDatasetAgainReportsTheDuplicates()
        {
            var service = Service(_errors);
            Assert.True(await service.Import(IndividualDataset()));

            // Importing the same pairs again fails and reports a single DuplicateConnections error
            // that counts both pairs, while the model keeps only the first two connections.
            Assert.False(await service.Import(IndividualDataset()));

            Assert.Equal(2, All<Connection>().Count);
            var error = Assert.Single(_errors);
            Assert.Equal((ErrorType.DuplicateConnections, 2), (error.Type, error.Count));
        }

        [Fact]
        public async Task GroupedImportAppliesTheGroupsDefinitionAndAttributes()
        {
            // Grouped form: the top-level connections and definitions are empty, and the group's
            // inline definition and attribute group serve both connections listed in it.
            string dataset = $@"{{ ""connections"": {{}}, ""definitions"": {{}},
                ""grouped_connection_dataset"": {{ ""groups"": [ {{
                    ""definition_hash"": ""d1"", ""attribute_group_hash"": ""a1"",
                    ""definition"": {{ ""name"": {{ ""value"": ""Clip angle"" }}, ""number"": {{ ""value"": 141 }},
                                      ""framing_condition"": {{ ""value"": ""CX-BBS"" }}, ""framing_condition_category"": {{ ""value"": ""Beam to beam"" }} }},
                    ""attribute_group"": {Parameters},
                    ""connections"": [ {Pair(_girder, _beam, "d1", "EXISTING_APPROVED")}, {Pair(_girder, _column, "d1", "NoCommonParent")} ] }} ] }} }}";

            Assert.True(await Service(_errors).Import(dataset));

            // EXISTING_APPROVED gets the group's definition and parameters, while NoCommonParent
            // below gets the placeholder without them.
            var approved = ConnectionOn(_beam);
            Assert.Equal(("Clip angle", 141), (approved.Name, approved.Number));
            string mat = null;
            Assert.True(approved.GetAttribute("mat", ref mat));
            Assert.Equal("pass", Uda(approved, "QA_RESULT"));
            Assert.Equal("EXISTING_APPROVED", Uda(_beam, "P_CONAISTATUSEND2"));
            // With CX-BBS the primary's END1 also receives the framing category.
            Assert.Equal("Beam to beam", Uda(_girder, "P_CONAIFRAMCONEND1"));

            var placeholder = ConnectionOn(_column);
            Assert.Equal(-1, placeholder.Number);
            Assert.False(placeholder.GetAttribute("mat", ref mat));
            Assert.Equal("NoCommonParent", Uda(_column, "P_CONAISTATUSEND1"));
        }

        [Fact]
        public async Task ImportWithoutAnOpenModelFails()
        {
            // With no model open the import returns false and reports exactly one ImportFailed
            // error rather than throwing.
            Close();

            Assert.False(await Service(_errors).Import(IndividualDataset()));

            Assert.Equal(ErrorType.ImportFailed, Assert.Single(_errors).Type);
        }

        [Fact]
        public async Task RemoveDeletesTheDatasetsConnectionsAndClearsTheirEnds()
        {
            var service = Service(_errors);
            Assert.True(await service.Import(IndividualDataset()));
            // A connection that is not in the dataset, on another beam, must survive the removal.
            var other = InsertBeam(0, 3000, 0, 6000, 3000, 0);
            var foreign = new Connection();
            foreign.SetPrimaryObject(_girder);
            foreign.SetSecondaryObject(other);
            Assert.True(foreign.Insert());

            // Removal matches the pairs whatever the case of the dataset's GUIDs.
            string dataset = new[] { _girder, _beam, _column }.Select(b => b.Identifier.GUID.ToString())
                .Aggregate(IndividualDataset(), (text, guid) => text.Replace(guid, guid.ToUpperInvariant()));

            // RemoveAppliedConnections returns the number deleted, 2 here. The end UDAs of the
            // removed pairs are set to the empty string, not left unset, which is why the asserts
            // below expect "" rather than null.
            Assert.Equal(2, await service.RemoveAppliedConnections(dataset));

            Assert.Same(foreign, Assert.Single(All<Connection>()));
            Assert.Equal(string.Empty, Uda(_beam, "P_CONAISTATUSEND2"));
            Assert.Equal(string.Empty, Uda(_column, "P_CONAIFRAMCONEND1"));
            Assert.Equal(string.Empty, Uda(_girder, "P_CONAISTATUSEND2"));
        }

        [Fact]
        public async Task ValidateJsonNeedsOnePairInTheModel()
        {
            var service = Service(_errors);
            // Replacing both secondaries' GUIDs with random ones leaves no pair in the model, so
            // that dataset fails while the unchanged one, which has matching pairs, passes.
            string missing = IndividualDataset().Replace(_beam.Identifier.GUID.ToString(), Guid.NewGuid().ToString())
                .Replace(_column.Identifier.GUID.ToString(), Guid.NewGuid().ToString());

            Assert.True(await service.ValidateJson(IndividualDataset()));
            Assert.False(await service.ValidateJson(missing));
            Assert.False(await service.ValidateJson("{ not json"));

            // Failed validation and unparsable text report different error types, recorded in call
            // order.
            Assert.Equal(new[] { ErrorType.ValidationFailed, ErrorType.ParseData }, _errors.Select(e => e.Type).ToArray());
        }

        [Fact]
        public void CountsAndStatisticsFollowTheStatuses()
        {
            var service = Service(_errors);
            // Each of the five statuses appears once. GetConnectionsCount counts entries whatever
            // their status, giving 5, while the other three numbers depend on how statuses are
            // grouped.
            string dataset = @"{ ""connections"": {
                ""1"": { ""cx_status"": ""REJECTED"" }, ""2"": { ""cx_status"": ""NEW_GENERATED"" },
                ""3"": { ""cx_status"": ""EXISTING_APPROVED"" }, ""4"": { ""cx_status"": ""EXISTING_DIMS_UPDATED"" },
                ""5"": { ""cx_status"": ""Predicted"" } } }";

            Assert.Equal(5, service.GetConnectionsCount(dataset));
            Assert.Equal(new ConnectionStatistics(5, 1, 1, 2), service.GetConnectionStatistics(dataset));
            // A top-level JSON array is not a dataset, so the count gives 0 and the statistics
            // give Empty. Across both calls only one ParseData error is expected.
            Assert.Equal(0, service.GetConnectionsCount("[1]"));
            Assert.Equal(ConnectionStatistics.Empty, service.GetConnectionStatistics("[1]"));
            Assert.Equal(ErrorType.ParseData, Assert.Single(_errors).Type);
        }
    }
}
