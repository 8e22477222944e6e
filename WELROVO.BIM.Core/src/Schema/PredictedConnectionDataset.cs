using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace WELROVO.BIM.Core.Schema
{
    /// <summary>
    /// A predicted connection dataset: member-pair connections keyed by id, the definitions and
    /// attribute groups they refer to, and optionally the same pairs grouped by definition.
    /// A member missing from the JSON stays null.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PredictedConnectionDataset
    {
        public Dictionary<string, Connection> Connections { get; set; }
        public Dictionary<string, ConnectionDefinition> Definitions { get; set; }

        /// <summary>Read from "cx_attribute_groups", the key that <see cref="ConnectionDataSetSanitizer"/> cleans.</summary>
        [JsonProperty("cx_attribute_groups")]
        public Dictionary<string, AttributeGroup> AttributeGroups { get; set; }

        public GroupedConnectionDataset GroupedConnectionDataset { get; set; }
    }

    /// <summary>One predicted connection between a primary and a secondary member.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class Connection
    {
        public string PrimaryGuid { get; set; }
        public string SecondaryGuid { get; set; }
        public string DefinitionId { get; set; }
        public string AttributeGroupId { get; set; }

        /// <summary>Read from the status name, for example "Predicted" or "REJECTED".</summary>
        public ObneTixStatusEnum? CxStatus { get; set; }
    }

    /// <summary>The connection component to insert and the framing condition it serves.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ConnectionDefinition
    {
        public JsonValue Name { get; set; }
        public JsonValue Number { get; set; }
        public JsonValue Code { get; set; }
        public JsonValue Class { get; set; }
        public JsonValue FramingCondition { get; set; }
        public JsonValue FramingConditionCategory { get; set; }
    }

    /// <summary>A typed value, the {"type": ..., "value": ...} shape of the datasets.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class JsonValue
    {
        public string Type { get; set; }
        public JToken Value { get; set; }
    }

    /// <summary>Connection attributes by name, and the QA check log written as UDAs.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AttributeGroup
    {
        public Dictionary<string, JsonValue> Parameters { get; set; }
        public Dictionary<string, object> QaCheckLog { get; set; }
    }

    /// <summary>The dataset's connections grouped by definition and attribute group.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class GroupedConnectionDataset
    {
        public List<ConnectionGroup> Groups { get; set; }
    }

    /// <summary>Connections that share one definition and one attribute group.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ConnectionGroup
    {
        public string DefinitionHash { get; set; }
        public string AttributeGroupHash { get; set; }
        public ConnectionDefinition Definition { get; set; }
        public AttributeGroup AttributeGroup { get; set; }
        public List<Connection> Connections { get; set; }
    }

    /// <summary>Status of a dataset connection.</summary>
    public enum ObneTixStatusEnum
    {
        Predicted,
        New,
        NoCommonParent,
        REJECTED,
        NEW_GENERATED,
        EXISTING_APPROVED,
        EXISTING_DIMS_UPDATED,
    }
}
