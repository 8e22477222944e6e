/*
 * Applies predicted steel connections from a JSON dataset to the Tekla model, and can remove them
 * again. Applying first indexes every existing model connection by its primary and secondary
 * GUIDs. Dataset pairs that are already connected only get end-status UDAs on their members and
 * are dropped from the dataset. What remains goes through the grouped import when groups are left,
 * and otherwise through the individual import. Each import builds a Connection from its
 * definition, sets attributes and QA-log user properties, inserts it, and marks the member ends.
 * The END1/END2 UDA to mark is chosen by geometry, and both public methods commit the model once
 * at the end and report progress through the events.
 */
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Schema;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;
using Connection = Tekla.Structures.Model.Connection;

namespace WELROVO.BIM.TeklaPlugin.Handlers
{
    /// <summary>
    /// Holds one model and logger for its lifetime. Subscribe the callback and events before
    /// calling ApplyConnectionsFromJson or RemoveConnectionsFromJson, because they are raised
    /// synchronously inside those calls.
    /// </summary>
    public class SteelConnectionHandler
    {
        /// <summary>
        /// Every lookup, insert, modify and commit goes through this model, which the constructor
        /// guarantees is non-null.
        /// </summary>
        private readonly Model _teklaModel;
        private readonly ILogger _logger;
        /// <summary>
        /// Receives the number of dataset pairs that already had a model connection. When it fires,
        /// ApplyConnectionsFromJson returns false whatever the import result was.
        /// </summary>
        public Action<int> DuplicateConnections { get; set; }
        /// <summary>
        /// Raised once per connection that reaches Insert, with a success or failure message.
        /// Removal never raises it.
        /// </summary>
        public event Action<string> ProgressUpdated;
        /// <summary>
        /// Arguments are (done, total, message). Each run starts with (0, total) and ends with
        /// (total, total). Connections skipped before their progress call raise nothing, so the
        /// done value can jump.
        /// </summary>
        public event Action<int, int, string> ProgressAdvanced;

        /// <summary>
        /// FramingCondition values for which the primary member's end also receives status UDAs, as
        /// well as the secondary's. List.Contains compares them exactly and case-sensitively.
        /// </summary>
        private List<string> _framingConditionsWithPrimaryUda = new List<string>()
        {
            "CX-CCS",
            "CX-BBS",
        };

        public SteelConnectionHandler(Model model)
        {
            // A null model throws here, so no other member has to check _teklaModel.
            _teklaModel = model ?? throw new ArgumentNullException(nameof(model));
            _logger = LogProvider.GetLogger(typeof(SteelConnectionHandler));
            _logger.Information("SteelConnectionHandler initialized.");
        }

        /// <summary>
        /// Returns true only when the chosen import path returns true and no already-connected pair
        /// was found. Model changes are committed in every case that reaches the end, including
        /// failures.
        /// </summary>
        public bool ApplyConnectionsFromJson(string jsonText)
        {
            _logger.Information("Starting applying steel connections...");
            bool result = false;

            _logger.Debug("Deserializing connection data...");
            var data = JsonConvert.DeserializeObject<PredictedConnectionDataset>(jsonText);
            _logger.Information($"Successfully deserialized {data?.Connections.Count} steel connections and {data?.Definitions.Count} definitions.");

            // Enumerates every connection in the model once to build the index of existing member
            // pairs.
            var allConnectionObjects = _teklaModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.CONNECTION);

            // Keys are the primary GUID text followed directly by the secondary GUID text, with no
            // separator. Dataset keys are built the same way from the raw JSON strings, so a match
            // needs the dataset to write GUIDs in exactly the text form Guid.ToString produces.
            HashSet<string> existingHashSet = new HashSet<string>();

            // Match by the member pair exactly as the model stores it.
            while (allConnectionObjects.MoveNext())
            {
                // Objects that are not Connection become null here. The null-conditionals then add
                // nothing for them.
                var connection = allConnectionObjects.Current as Connection;

                // A connection with several secondaries adds one key per secondary, each starting
                // with the same primary GUID.
                string guid = connection?.GetPrimaryObject()?.Identifier.GUID.ToString() ?? string.Empty;
                connection?.GetSecondaryObjects().ToArray().Select(o => ((ModelObject)o).Identifier.GUID.ToString()).ToList().ForEach(s =>
                {
                    string hash =  guid + s;
                    existingHashSet.Add(hash);
                });

            }

            // In the ungrouped case this counts matches in Connections. When groups exist, only
            // matches found inside groups are counted.
            int duplicateCount = 0;

            if (data?.Connections != null)
            {
                List<string> keysToRemove = new List<string>();

                // For each dataset pair already connected in the model, the member-end UDAs are
                // refreshed instead of creating a second connection. The pair's key is then queued
                // for removal so the import below skips it.
                foreach (var connectionIdHash in data.Connections)
                {
                    string primaryGuid = connectionIdHash.Value.PrimaryGuid ?? string.Empty;
                    string secondaryGuid = connectionIdHash.Value.SecondaryGuid ?? string.Empty;
                    string hash = primaryGuid + secondaryGuid;

                    if (existingHashSet.Contains(hash))
                    {
                        // With groups present, counting is left to the group pass so that this
                        // pass adds nothing.
                        if (data?.GroupedConnectionDataset?.Groups == null || data.GroupedConnectionDataset.Groups.Count == 0)
                        { 
                            duplicateCount++; 
                        }

                        ModelObject primary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(connectionIdHash.Value.PrimaryGuid));
                        ModelObject secondary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(connectionIdHash.Value.SecondaryGuid));

                        // A pair whose definition is missing is not queued. It stays in
                        // data.Connections and takes no UDA update here.
                        if (!data.Definitions.TryGetValue(connectionIdHash.Value.DefinitionId, out var def))
                        {
                            _logger.Warning($"Skipping steel connection {connectionIdHash.Value.PrimaryGuid} - definition not found.");
                            continue;
                        }

                        // The secondary end is always updated. The primary end is updated only for
                        // framing conditions in _framingConditionsWithPrimaryUda.
                        ApplyConnectionStatusToSecondaryEnd(primary, secondary, 
                            connectionIdHash.Value.CxStatus, 
                            def?.FramingConditionCategory?.Value?.ToString());

                        if (_framingConditionsWithPrimaryUda.Contains((string)def?.FramingCondition?.Value))
                        {
                            ApplyConnectionStatusToPrimaryEnd(primary, secondary, 
                                connectionIdHash.Value.CxStatus, 
                                def?.FramingConditionCategory?.Value?.ToString());
                        }

                        keysToRemove.Add(connectionIdHash.Key);
                    }
                }
                
                // Keys are collected first and removed afterwards, so the dictionary is not
                // changed while it is being enumerated.
                foreach (var key in keysToRemove)
                {
                    data.Connections.Remove(key);
                }
            }

            // The group pass matches pairs the same way, but every match is counted here.
            if (data?.GroupedConnectionDataset?.Groups != null)
            {
                List<string> toRemove = new List<string>();
                foreach (var group in data.GroupedConnectionDataset.Groups)
                {
                    foreach (var conn in group.Connections)
                    {
                        string primaryGuid = conn.PrimaryGuid ?? string.Empty;
                        string secondaryGuid = conn.SecondaryGuid ?? string.Empty;
                        string hash = primaryGuid + secondaryGuid;

                        if (existingHashSet.Contains(hash))
                        {
                            duplicateCount++;

                            ModelObject primary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(conn.PrimaryGuid));
                            ModelObject secondary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(conn.SecondaryGuid));

                            if (!data.Definitions.TryGetValue(conn.DefinitionId, out var def))
                            {
                                _logger.Warning($"Skipping steel connection {conn.PrimaryGuid} - definition not found.");
                                continue;
                            }

                            ApplyConnectionStatusToSecondaryEnd(primary, secondary, 
                                conn.CxStatus, 
                                def?.FramingConditionCategory?.Value?.ToString());

                            if (_framingConditionsWithPrimaryUda.Contains((string)def?.FramingCondition?.Value))
                            {
                                ApplyConnectionStatusToPrimaryEnd(primary, secondary, 
                                    conn.CxStatus, 
                                    def?.FramingConditionCategory?.Value?.ToString());
                            }

                            // String interpolation turns a null GUID into empty text, so this key
                            // equals the hash tested above.
                            toRemove.Add($"{conn.PrimaryGuid}{conn.SecondaryGuid}");
                        }
                    }
                }
                
                foreach (var group in toRemove)
                {
                    // A whole group is dropped if any one of its connections matched. Its other,
                    // unmatched connections are therefore not imported either.
                    data.GroupedConnectionDataset.Groups.RemoveAll(g => g.Connections.Any(c => toRemove.Contains($"{c.PrimaryGuid}{c.SecondaryGuid}")));
                }
            }

            // The grouped path runs when at least one group is left after the removals, and then
            // data.Connections is not imported at all. For example, with two groups of which one
            // held a duplicate, the remaining group is imported and the individual entries are
            // ignored.
            if (data?.GroupedConnectionDataset?.Groups != null && data.GroupedConnectionDataset.Groups.Count > 0)
            {
                _logger.Information("Grouped steel connection dataset detected. Using grouped import.");
                result = ApplyGroupedConnections(data);
            }
            else
            {
                _logger.Information("No grouped dataset found. Using individual import.");
                result = ApplyIndividualConnections(data);
            }

            // This commits even when the import failed or duplicates were found. UDA updates on
            // duplicate pairs and connections inserted before a failure therefore persist.
            _teklaModel.CommitChanges();
            _logger.Information($"Applying steel connections completed. Model changes committed.");

            // Duplicates override the import result: the callback fires and false is returned even
            // if every remaining connection was inserted.
            if (duplicateCount > 0)
            {
                DuplicateConnections?.Invoke(duplicateCount);
                return false;
            }

            return result;
        }

        // ---------------------------------------------------------------------
        // Removal
        // ---------------------------------------------------------------------

        public int RemoveConnectionsFromJson(string jsonText)
        {
            // Returns the number of model connections actually deleted. Targets come only from
            // data.Connections, so pairs listed only inside groups are not considered.
            _logger.Information("Starting removal of previously applied steel connections...");

            var data = JsonConvert.DeserializeObject<PredictedConnectionDataset>(jsonText);
            var targets = BuildRemovalTargets(data);

            // An empty target set returns before any progress event or commit.
            if (targets.Count == 0)
            {
                _logger.Information("Dataset contains no member pairs; nothing to remove.");
                return 0;
            }

            // All candidates are gathered before anything is deleted, so no deletion happens while
            // the model enumerator is still running.
            var victims = new List<(Connection connection, ModelObject primary, List<ModelObject> secondaries)>();

            var allConnectionObjects = _teklaModel.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.CONNECTION);
            while (allConnectionObjects.MoveNext())
            {
                if (!(allConnectionObjects.Current is Connection connection))
                    continue;

                var primary = connection.GetPrimaryObject();
                if (primary == null)
                    continue;

                string primaryGuid = primary.Identifier.GUID.ToString();
                List<ModelObject> secondaries = connection.GetSecondaryObjects().OfType<ModelObject>().ToList();

                // A connection without secondaries can never match, because it has no member pair
                // to test.
                if (secondaries.Count == 0)
                    continue;

                // A connection belongs to the dataset only if every one of its member pairs does.
                bool belongsToDataset = secondaries.All(s =>
                    targets.ContainsKey(MemberPairKey(primaryGuid, s.Identifier.GUID.ToString())));

                // For example, a connection on P with secondaries S1 and S2 is kept when the
                // dataset lists only P|S1.
                if (belongsToDataset)
                    victims.Add((connection, primary, secondaries));
            }

            int total = victims.Count;
            _logger.Information($"Found {total} previously applied steel connection(s) to remove.");
            // total is the number of matching connections, not the number of dataset pairs.
            ProgressAdvanced?.Invoke(0, total, "Removing existing connections...");

            int removed = 0;
            int advanced = 0;
            foreach (var (connection, primary, secondaries) in victims)
            {
                advanced++;
                try
                {
                    // Clear the member-end UDAs on each secondary, and on the primary
                    // where the dataset pair also wrote primary-end UDAs.
                    foreach (var secondary in secondaries)
                    {
                        // The secondary's end that meets the primary is always cleared. The
                        // primary's end is cleared only when the dataset pair was flagged as
                        // having written primary-end UDAs.
                        ClearConnectionStatusOnEnd(secondary, primary);

                        if (targets.TryGetValue(
                                MemberPairKey(primary.Identifier.GUID.ToString(), secondary.Identifier.GUID.ToString()),
                                out bool primaryHasUda) && primaryHasUda)
                        {
                            ClearConnectionStatusOnEnd(primary, secondary);
                        }
                    }

                    // UDAs cleared above stay cleared even when Delete returns false. Such a
                    // connection is logged but not counted in removed.
                    if (connection.Delete())
                    {
                        removed++;
                        _logger.Information($"Deleted steel connection {connection.Identifier.GUID} on primary {primary.Identifier.GUID}.");
                    }
                    else
                    {
                        _logger.Warning($"Failed to delete steel connection {connection.Identifier.GUID} on primary {primary.Identifier.GUID}.");
                    }
                }
                catch (Exception ex)
                {
                    // An exception affects only this connection. The loop continues with the next
                    // one, unlike the import paths, which stop at the first exception.
                    _logger.Error(ex, "Exception removing steel connection {ConnectionGuid}", connection.Identifier.GUID);
                }

                // Progress advances once per candidate, whether it was deleted, failed or threw.
                ProgressAdvanced?.Invoke(advanced, total, "Removing existing connections...");
            }

            // One commit covers all UDA clears and deletions made by this run.
            _teklaModel.CommitChanges();
            ProgressAdvanced?.Invoke(total, total, "Existing connections removed...");
            _logger.Information($"Removal complete. {removed}/{total} steel connection(s) deleted. Model changes committed.");
            return removed;
        }

        /// <summary>
        /// Build a lookup of the member pairs the dataset wrote.
        /// Value = true if the pair has primary-end UDAs to clear too.
        /// Keyed case-insensitively on the ordered primary/secondary pair.
        /// </summary>
        private Dictionary<string, bool> BuildRemovalTargets(PredictedConnectionDataset data)
        {
            // The dictionary uses the default comparer. Case-insensitivity comes only from
            // MemberPairKey upper-casing both GUIDs.
            var targets = new Dictionary<string, bool>();

            if (data?.Connections == null)
                return targets;

            foreach (var connection in data.Connections.Values)
            {
                // Entries with a blank GUID on either side are skipped, because they cannot name a
                // member pair.
                if (string.IsNullOrWhiteSpace(connection.PrimaryGuid) ||
                    string.IsNullOrWhiteSpace(connection.SecondaryGuid))
                    continue;

                ConnectionDefinition def = null;
                // The null check is needed because Dictionary.TryGetValue throws on a null key.
                // When no definition is found, def stays null and the flag becomes false, so only
                // the secondary end is cleared.
                if (connection.DefinitionId != null)
                    data.Definitions?.TryGetValue(connection.DefinitionId, out def);

                string framingCondition = def?.FramingCondition?.Value?.ToString();
                bool wrotePrimaryUda = framingCondition != null &&
                                       _framingConditionsWithPrimaryUda.Contains(framingCondition);

                // The indexer assignment means a repeated pair overwrites instead of throwing, and
                // the last entry's flag wins.
                targets[MemberPairKey(connection.PrimaryGuid, connection.SecondaryGuid)] = wrotePrimaryUda;
            }

            return targets;
        }

        /// <summary>
        /// Example: "ab-12" and "Cd-34" give "AB-12|CD-34". The separator keeps the two GUIDs
        /// apart, unlike the concatenated keys used when applying.
        /// </summary>
        private static string MemberPairKey(string primaryGuid, string secondaryGuid)
            => $"{primaryGuid.ToUpperInvariant()}|{secondaryGuid.ToUpperInvariant()}";

        /// <summary>
        /// Creates one Connection per dataset entry. Entries with a missing definition, attribute
        /// group or member are skipped with a warning. The first exception stops the loop and
        /// returns false, and what was inserted before it is still committed by the caller.
        /// </summary>
        private bool ApplyIndividualConnections(PredictedConnectionDataset data)
        {
            _logger.Information($"Starting individual steel connection import: {data.Connections.Count} steel connections.");

            // The connections are copied to a list, so the count and the order are fixed before
            // processing.
            var connections = data.Connections?.Values.ToList() ?? new List<WELROVO.BIM.Core.Schema.Connection>();

            int totalCount = connections.Count;
            int count = 0;

            ProgressAdvanced?.Invoke(0, totalCount, "Applying connections...");

            foreach (var connection in connections)
            {
                count++;
                _logger.Debug($"Processing steel connection {count}/{totalCount}: {connection.PrimaryGuid}");

                try
                {
                    if (!data.Definitions.TryGetValue(connection.DefinitionId, out var def))
                    {
                        _logger.Warning($"Skipping steel connection {connection.PrimaryGuid} - definition not found.");
                        continue;
                    }

                    // An attribute group is required for every entry, even one whose status does
                    // not use its parameters, because the QA log is also read from it.
                    if (!data.AttributeGroups.TryGetValue(connection.AttributeGroupId, out var attr))
                    {
                        _logger.Warning($"Skipping steel connection {connection.PrimaryGuid} - attribute group not found.");
                        continue;
                    }

                    ModelObject primary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(connection.PrimaryGuid));
                    ModelObject secondary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(connection.SecondaryGuid));

                    // Both members must resolve by GUID. Otherwise no connection is created and no
                    // UDA is written for this pair.
                    if (primary == null || secondary == null)
                    {
                        _logger.Warning($"Skipping steel connection - primary or secondary not found for {primary?.Identifier.GUID} -> {secondary?.Identifier.GUID}");
                        continue;
                    }

                    var teklaConn = CreateConnectionFromDefinition(def, primary, secondary, connection);
                    
                    ProgressAdvanced?.Invoke(count, totalCount, "Applying connections...");

                    // Only Predicted entries get the group's parameters. Other statuses keep only
                    // the name, number, code and class set by CreateConnectionFromDefinition. The
                    // QA log is applied in all cases and returns early when empty.
                    if (connection.CxStatus == ObneTixStatusEnum.Predicted) 
                    {
                        ApplyAttributeGroup(teklaConn, attr);
                    }
                    ApplyQaCheckLogToConnection(teklaConn, attr.QaCheckLog);

                    // A failed Insert does not stop the import. The member-end UDAs are still
                    // written, so the members record the status even without a model connection.
                    if (!teklaConn.Insert())
                    {
                        ProgressUpdated?.Invoke($"Failed to apply steel connection: {teklaConn.Identifier.GUID}");
                        _logger.Error($"Failed to insert steel connection({teklaConn.Identifier.GUID}) between primary: {primary.Identifier.GUID} -> secondary {secondary.Identifier.GUID}");
                        ApplyConnectionStatusToSecondaryEnd(primary, secondary, connection.CxStatus, def.FramingConditionCategory?.Value?.ToString());
                        
                        if (_framingConditionsWithPrimaryUda.Contains((string)def?.FramingCondition?.Value))
                        {
                            ApplyConnectionStatusToPrimaryEnd(primary, secondary, connection.CxStatus, def?.FramingConditionCategory?.Value?.ToString());
                        }
                    }
                    else
                    {
                        ProgressUpdated?.Invoke($"Applied steel connection: {teklaConn.Identifier.GUID}");
                        _logger.Information($"Inserted steel connection({teklaConn.Identifier.GUID}) between primary: {primary.Identifier.GUID} -> secondary {secondary.Identifier.GUID}");
                        ApplyConnectionStatusToSecondaryEnd(primary, secondary, connection.CxStatus, def.FramingConditionCategory?.Value?.ToString());
                        
                        if (_framingConditionsWithPrimaryUda.Contains((string)def?.FramingCondition?.Value))
                        {
                            ApplyConnectionStatusToPrimaryEnd(primary, secondary, connection.CxStatus, def?.FramingConditionCategory?.Value?.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from Convert.ToInt32 in
                    // CreateConnectionFromDefinition, ends the whole import here with false.
                    _logger.Error(ex, "Exception processing hash {DefinitionId}/{AttributeGroupId}", connection.DefinitionId, connection.AttributeGroupId);
                    return false;
                }
            }

            ProgressAdvanced?.Invoke(totalCount, totalCount, "Connections applied...");
            _logger.Information($"All individual steel connections processed.");
            return true;
        }

        /// <summary>
        /// All connections in a group share one definition and one attribute group, read once per
        /// group. The first exception aborts every remaining group and returns false.
        /// </summary>
        private bool ApplyGroupedConnections(PredictedConnectionDataset data)
        {
            _logger.Information($"Starting grouped steel connection import: {data.GroupedConnectionDataset.Groups.Count} groups.");

            // The total counts every listed connection, including those skipped later for missing
            // members.
            int totalConnections = data.GroupedConnectionDataset.Groups.Sum(g => g.Connections.Count);
            int count = 0;

            ProgressAdvanced?.Invoke(0, totalConnections, "Applying connections...");

            foreach (var gset in data.GroupedConnectionDataset.Groups)
            {
                _logger.Debug("Processing group " + gset.DefinitionHash + "/" + gset.AttributeGroupHash);

                try
                {
                    var def = gset.Definition;
                    var grp = gset.AttributeGroup;

                    // Parameters are copied into a dictionary once per group, and a repeated key
                    // keeps its last value.
                    Dictionary<string, JsonValue> attributesByKey = new Dictionary<string, JsonValue>();

                    if (grp?.Parameters != null)
                    {
                        foreach (var attr in grp.Parameters)
                        {
                            attributesByKey[attr.Key] = attr.Value;
                        }
                    }

                    foreach (var conn in gset.Connections)
                    {
                        count++;

                        ModelObject primary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(conn.PrimaryGuid));
                        ModelObject secondary = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(conn.SecondaryGuid));

                        if (primary == null || secondary == null)
                        {
                            _logger.Warning($"Skipping steel connection - primary or secondary not found for {primary?.Identifier.GUID} -> {secondary?.Identifier.GUID}");
                            continue;
                        }

                        var teklaConnection = CreateConnectionFromDefinition(def, primary, secondary, conn);
                        
                        ProgressAdvanced?.Invoke(count, totalConnections, "Applying connections...");

                        // Here parameters are applied for every status except New and
                        // NoCommonParent, which is wider than the individual path's Predicted-only
                        // rule.
                        if (attributesByKey != null && conn.CxStatus != ObneTixStatusEnum.New && conn.CxStatus != ObneTixStatusEnum.NoCommonParent)
                        {
                            foreach (var kvp in attributesByKey)
                            {
                                SetConnectionAttribute(teklaConnection, kvp.Key, kvp.Value);
                            }
                        }
                        // The QA log is applied only when the group has one.
                        // ApplyQaCheckLogToConnection also returns early on an empty log.
                        if (grp?.QaCheckLog != null)
                        {
                            ApplyQaCheckLogToConnection(teklaConnection, grp.QaCheckLog);
                        }

                        // As in the individual path, end UDAs are written whether or not Insert
                        // succeeds.
                        if (!teklaConnection.Insert())
                        {
                            ProgressUpdated?.Invoke($"Failed to apply steel connection: {teklaConnection.Identifier.GUID}");
                            _logger.Error($"Failed to insert steel connection({teklaConnection.Identifier.GUID}) between primary: {primary.Identifier.GUID} -> secondary {secondary.Identifier.GUID}");
                            ApplyConnectionStatusToSecondaryEnd(primary, secondary, conn.CxStatus, def?.FramingConditionCategory?.Value?.ToString());
                            
                            if (_framingConditionsWithPrimaryUda.Contains((string)def?.FramingCondition?.Value))
                            {
                                ApplyConnectionStatusToPrimaryEnd(primary, secondary, conn.CxStatus, def?.FramingConditionCategory?.Value?.ToString());
                            }
                        }
                        else
                        {
                            ProgressUpdated?.Invoke($"Applied steel connection: {teklaConnection.Identifier.GUID}");
                            _logger.Information($"Inserted steel connection({teklaConnection.Identifier.GUID}) between primary: {primary.Identifier.GUID} -> secondary {secondary.Identifier.GUID}");
                            ApplyConnectionStatusToSecondaryEnd(primary, secondary, conn.CxStatus, def?.FramingConditionCategory?.Value?.ToString());
                            
                            if (_framingConditionsWithPrimaryUda.Contains((string)def?.FramingCondition?.Value))
                            {
                                ApplyConnectionStatusToPrimaryEnd(primary, secondary, conn.CxStatus, def?.FramingConditionCategory?.Value?.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The logged hashes identify the group whose processing threw.
                    _logger.Error(ex, "Exception processing group {DefinitionHash}/{AttributeGroupHash}", gset.DefinitionHash, gset.AttributeGroupHash);
                    return false;
                }
            }

            ProgressAdvanced?.Invoke(totalConnections, totalConnections, "Connections applied...");
            _logger.Information($"All grouped steel connections processed.");
            return true;
        }

        /// <summary>
        /// Builds the Connection in memory only; the caller inserts it. New and NoCommonParent
        /// always get the fixed placeholder name, number -1, class 0 and code "9999", whatever the
        /// definition holds. Other statuses take each field from the definition and fall back to
        /// the same placeholder value when it is missing.
        /// </summary>
        private Connection CreateConnectionFromDefinition(ConnectionDefinition def, ModelObject primary, ModelObject secondary, WELROVO.BIM.Core.Schema.Connection connItem)
        {
            Connection teklaConnection = new Connection();

            if (connItem?.CxStatus == ObneTixStatusEnum.New || connItem?.CxStatus == ObneTixStatusEnum.NoCommonParent)
            {
                teklaConnection.Name = "ObneTix Unpredicted Connection";
                teklaConnection.Number = -1;
                teklaConnection.Class = 0;
                teklaConnection.Code = "9999";
            }
            else
            {
                teklaConnection.Name = def?.Name?.Value?.ToString() ?? "ObneTix Unpredicted Connection";
                // A value that Convert.ToInt32 cannot convert throws, and the exception reaches
                // the caller's catch.
                teklaConnection.Number = def?.Number?.Value != null ? Convert.ToInt32(def.Number.Value) : -1;
                teklaConnection.Code = def?.Code?.Value?.ToString() ?? "9999";
                teklaConnection.Class = def?.Class?.Value != null ? Convert.ToInt32(def.Class.Value) : 0;
            }

            _logger.Debug($"Creating steel connection: {teklaConnection.Name}, Number: {teklaConnection.Number}");

            // A null member is simply not set. Both callers have already rejected null members
            // before calling.
            if (primary != null)
            {
                teklaConnection.SetPrimaryObject(primary);
            }

            if (secondary != null)
            {
                teklaConnection.SetSecondaryObject(secondary);
            }

            _logger.Debug($"Primary ({primary?.Identifier.GUID}) and Secondary ({secondary?.Identifier.GUID}) are set for steel connection ({teklaConnection.Identifier.GUID})");
            return teklaConnection;
        }

        /// <summary>
        /// Each parameter is passed to SetConnectionAttribute, which logs and skips failures key by
        /// key.
        /// </summary>
        private void ApplyAttributeGroup(Connection connection, AttributeGroup group)
        {
            _logger.Debug($"Applying attributes for steel connection: {connection.Identifier.GUID}");

            foreach (var kvp in group.Parameters)
            {
                SetConnectionAttribute(connection, kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// The declared Type picks the conversion, compared case-insensitively: "integer" becomes
        /// int, "double" becomes double, and anything else, including a null Type, becomes a
        /// string. Example: Type "Integer" with value 12 calls SetAttribute(key, 12). A conversion
        /// that throws, such as "abc" as an integer, is logged as a warning and the remaining
        /// attributes still run.
        /// </summary>
        private void SetConnectionAttribute(Connection connection, string key, JsonValue val)
        {
            // A null value leaves that attribute as it was on the connection instead of writing an
            // empty value.
            if (val?.Value == null || val.Value.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                _logger.Debug($"Skipping attribute '{key}' with null value on steel connection {connection.Identifier.GUID}");
                return;
            }

            try
            {
                switch (val.Type?.ToLowerInvariant())
                {
                    case "integer":
                        connection.SetAttribute(key, val.Value.ToObject<int>());
                        break;
                    case "double":
                        connection.SetAttribute(key, val.Value.ToObject<double>());
                        break;
                    default:
                        connection.SetAttribute(key, val.Value.ToObject<string>() ?? string.Empty);
                        break;
                }

                _logger.Debug($"Set attribute '{key}' to '{val.Value}' on steel connection {connection.Identifier.GUID}");
            }
            catch (Exception)
            {
                _logger.Warning($"Failed to set attribute '{key}' on steel connection {connection.Identifier.GUID}");
            }
        }

        /// <summary>
        /// Writes each QA-log entry as a user property on the connection before it is inserted. A
        /// null connection throws, and the exception goes to the caller's catch. Entries with a
        /// blank key are skipped, and a failed write is logged so the remaining entries still run.
        /// </summary>
        private void ApplyQaCheckLogToConnection(Connection connection, Dictionary<string, object> qaLog)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            if (qaLog == null || qaLog.Count == 0)
                return;

            _logger.Information("Setting UDA for QA log: " + connection.Identifier.GUID.ToString());

            foreach (var kvp in qaLog)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key))
                {
                    _logger.Warning($"Skipping QA log entry with empty key for steel connection: {connection.Identifier.GUID}");
                    continue;
                }

                try
                {
                    // QA log values are written as strings.
                    // Non-string values are written through ToString, and a null becomes an empty
                    // string.
                    connection.SetUserProperty(kvp.Key, kvp.Value?.ToString() ?? string.Empty);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Failed to set QA log UDA '{kvp.Key}' for steel connection '{connection.Identifier.GUID}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes the status and framing-category UDAs on the end of the secondary member that
        /// meets the primary, then calls Modify. Failures are logged as warnings and never
        /// propagate, so one member cannot stop an import.
        /// </summary>
        private void ApplyConnectionStatusToSecondaryEnd(
            ModelObject primary, ModelObject secondary,
            ObneTixStatusEnum? cxStatus, string cxFramingConditionCategory)
        {
            try
            {
                // This returns without writing anything when either member is not a Beam.
                if (!TryResolveEndUdaNames(secondary, primary, out string endStatusUda, out string endFramingConditionUda))
                    return;

                // The first letter is upper-cased. A null status gives empty text from ToString,
                // and the length check keeps it empty, so empty text is written as the status.
                string cxStatusString = cxStatus.ToString();
                string statusString = cxStatusString.Length > 0
                    ? char.ToUpper(cxStatusString[0]) + cxStatusString.Substring(1)
                    : cxStatusString;
                secondary.SetUserProperty(endStatusUda, statusString);
                // A null category is passed through as it stands.
                secondary.SetUserProperty(endFramingConditionUda, cxFramingConditionCategory);
                secondary.Modify();
                // These values become permanent only when the caller calls CommitChanges.
                _logger.Information($"Set {endStatusUda}='{statusString}' on secondary member {secondary.Identifier.GUID}.");
                _logger.Information($"Set {endFramingConditionUda}='{cxFramingConditionCategory}' on secondary member {secondary.Identifier.GUID}.");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to set ObneTix end status on secondary {secondary?.Identifier.GUID}: {ex.Message}");
            }
        }

        /// <summary>
        /// This mirrors the secondary-end method with the roles swapped: the primary is the target
        /// and the secondary decides which of its ends is marked.
        /// </summary>
        private void ApplyConnectionStatusToPrimaryEnd(
            ModelObject primary, ModelObject secondary,
            ObneTixStatusEnum? cxStatus, string cxFramingConditionCategory)
        {
            try
            {
                if (!TryResolveEndUdaNames(primary, secondary, out string endStatusUda, out string endFramingConditionUda))
                    return;

                string cxStatusString = cxStatus.ToString();
                string statusString = cxStatusString.Length > 0
                    ? char.ToUpper(cxStatusString[0]) + cxStatusString.Substring(1)
                    : cxStatusString;
                primary.SetUserProperty(endStatusUda, statusString);
                primary.SetUserProperty(endFramingConditionUda, cxFramingConditionCategory);
                primary.Modify();
                _logger.Information($"Set {endStatusUda}='{statusString}' on primary member {primary.Identifier.GUID}.");
                _logger.Information($"Set {endFramingConditionUda}='{cxFramingConditionCategory}' on primary member {primary.Identifier.GUID}.");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to set ObneTix end status on primary {primary?.Identifier.GUID}: {ex.Message}");
            }
        }

        /// <summary>
        /// Status and framing-condition UDA names (END1/END2) for the end of the target member
        /// that meets the reference member: whichever of the target's start and end points lies
        /// closer to the reference member's line segment.
        /// </summary>
        private bool TryResolveEndUdaNames(
            ModelObject target, ModelObject reference,
            out string statusUda, out string framingConditionUda)
        {
            // The outs are set first so they hold empty text when the method returns false.
            statusUda = string.Empty;
            framingConditionUda = string.Empty;

            // Only Beam members have a usable line. Any other object type, or a null, returns
            // false here.
            if (!TryGetReferenceLine(target, out var targetStart, out var targetEnd))
            {
                _logger.Warning($"Cannot determine connecting end for member {target.Identifier.GUID} " +
                                "(not a straight Beam member); skipping ObneTix end status.");
                return false;
            }

            if (!TryGetReferenceLine(reference, out var referenceStart, out var referenceEnd))
            {
                _logger.Warning($"Cannot read member {reference.Identifier.GUID} reference line; " +
                                "skipping ObneTix end status.");
                return false;
            }

            // Example: a target beam from (0,0,0) to (5000,0,0) and a reference column from
            // (5000,-100,0) to (5000,-100,3000). The start is about 5001 away and the end is 100
            // away, so END2 names are chosen.
            double distStart = DistancePointToSegment(targetStart, referenceStart, referenceEnd);
            double distEnd = DistancePointToSegment(targetEnd, referenceStart, referenceEnd);

            // On a tie the first end is taken.
            bool firstEnd = distStart <= distEnd;
            // Both UDA names always share the same end number.
            statusUda = firstEnd ? "P_CONAISTATUSEND1" : "P_CONAISTATUSEND2";
            framingConditionUda = firstEnd ? "P_CONAIFRAMCONEND1" : "P_CONAIFRAMCONEND2";
            return true;
        }

        /// <summary>
        /// Empties both end UDAs on the end of target that meets reference. The end is resolved
        /// with the same geometry rule used when writing, so it matches only if the members have
        /// not moved. Failures are logged and never propagate.
        /// </summary>
        private void ClearConnectionStatusOnEnd(ModelObject target, ModelObject reference)
        {
            try
            {
                if (!TryResolveEndUdaNames(target, reference, out string endStatusUda, out string endFramingConditionUda))
                    return;

                target.SetUserProperty(endStatusUda, string.Empty);
                target.SetUserProperty(endFramingConditionUda, string.Empty);
                target.Modify();
                _logger.Information($"Cleared {endStatusUda}/{endFramingConditionUda} on member {target.Identifier.GUID}.");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to clear ObneTix end status on member {target?.Identifier.GUID}: {ex.Message}");
            }
        }

        /// <summary>
        /// A Beam's start and end points serve as its line, and any other object yields false with
        /// null points.
        /// </summary>
        private static bool TryGetReferenceLine(ModelObject modelObject, out Tekla.Structures.Geometry3d.Point start, out Tekla.Structures.Geometry3d.Point end)
        {
            if (modelObject is Beam beam)
            {
                start = beam.StartPoint;
                end = beam.EndPoint;
                return true;
            }

            start = null;
            end = null;
            return false;
        }

        /// <summary>
        /// Projects p onto line a-b, clamps the projection to the segment, and returns the straight
        /// distance to that point. Example: a=(0,0,0), b=(10,0,0), p=(15,3,0) gives t=1.5, clamped
        /// to 1, so the nearest point is (10,0,0) and the distance is √34 ≈ 5.83.
        /// </summary>
        private static double DistancePointToSegment(
            Tekla.Structures.Geometry3d.Point p,
            Tekla.Structures.Geometry3d.Point a,
            Tekla.Structures.Geometry3d.Point b)
        {
            double ax = b.X - a.X, ay = b.Y - a.Y, az = b.Z - a.Z;
            double apx = p.X - a.X, apy = p.Y - a.Y, apz = p.Z - a.Z;

            double lengthSquared = (ax * ax) + (ay * ay) + (az * az);
            // A segment with a squared length of 1e-9 or less is treated as the single point a.
            // This avoids dividing by nearly zero.
            double t = lengthSquared > 1e-9
                ? ((apx * ax) + (apy * ay) + (apz * az)) / lengthSquared
                : 0d;
            // Clamping to [0, 1] keeps the nearest point on the segment instead of on the infinite
            // line.
            t = t < 0d ? 0d : (t > 1d ? 1d : t);

            double dx = apx - (ax * t), dy = apy - (ay * t), dz = apz - (az * t);
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }
    }
}
