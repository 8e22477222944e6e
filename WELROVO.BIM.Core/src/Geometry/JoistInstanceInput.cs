namespace WELROVO.BIM.Core.Geometry
{
    /// <summary>
    /// One joist-member instance: its identifiers and its faceted solid. Pure data.
    /// </summary>
    /// <param name="IfcGuid">Member instance GUID.</param>
    /// <param name="FamilyName">Family name.</param>
    /// <param name="TypeName">Family-type name.</param>
    /// <param name="Solid">The member's faceted solid.</param>
    public sealed record JoistInstanceInput(
        string IfcGuid,
        string FamilyName,
        string TypeName,
        FacetedSolid Solid);
}
