/*
 * Validates ownership evidence in an inspection and checks authorization results, reading fields
 * through MaintenancePresentation.Text. Read treats absent or unconfirmed ownership as no
 * projection and returns null, but throws when confirmed ownership has inconsistent fields.
 */
using System.Text.Json;
namespace DallaRen.Installer;
public sealed record OwnershipProjection(string TargetId,string EnvironmentId,string Source,DateTimeOffset CheckedAt);
public static class OwnershipPresentation
{
    public static OwnershipProjection? Read(JsonElement inspection)
    {
        const string invalid="OWNERSHIP_EVIDENCE_INVALID";
        // A missing or JSON-null ownership means none is recorded; any state other than
        // "confirmed" is also treated as absent.
        if(!inspection.TryGetProperty("ownership",out var owner)||owner.ValueKind==JsonValueKind.Null)return null;
        if(S(owner,"state")!="confirmed")return null;
        // Confirmed evidence must name the maintenance owner, give a target id equal to the
        // inspection's target id, a non-empty environment id, a known source and a parsable
        // checkedAt. "runtime-registration" is accepted only for a WSL target.
        if(!inspection.TryGetProperty("target",out var target)||
            S(owner,"owner")!="dallaren-maintenance"||S(owner,"targetId").Length==0||
            S(owner,"targetId")!=S(target,"id")||S(owner,"environmentId").Length==0||
            S(owner,"source") is not ("runtime-registration" or "target-metadata")||
            (S(owner,"source")=="runtime-registration"&&S(target,"transport")!="wsl")||
            !DateTimeOffset.TryParse(S(owner,"checkedAt"),out var checkedAt))
            throw new CoordinatorException(invalid,null,false);
        return new OwnershipProjection(S(owner,"targetId"),S(owner,"environmentId"),
            S(owner,"source"),checkedAt);
    }
    /// <summary>
    /// Available only when the result reports "available" for this exact environment and the
    /// administrator field is definitely "present" or "absent"; any other value, including empty,
    /// makes it unavailable.
    /// </summary>
    public static bool IsAuthorizationAvailable(JsonElement result,string environmentId)
    {
        bool available=MaintenancePresentation.Text(result,"state")=="available"&&
            MaintenancePresentation.Text(result,"environmentId")==environmentId;
        if(available)
        {
            string factual=MaintenancePresentation.Text(result,"administrator");
            available=factual is "present" or "absent";
        }
        return available;
    }

    /// <summary>
    /// Short alias that keeps Read's chain of checks compact.
    /// </summary>
    internal static string S(JsonElement value,string key)=>
        MaintenancePresentation.Text(value,key);
}
