/*
 * Reads a release catalog as JSON and derives what the installer offers from it: the stacks for a
 * target and host profile, the recommended stacks per product, and labels and a shared product
 * version. For each stack it also derives the module list with dependencies and the component
 * version pins for a module selection. Stacks and Recommended filter the catalog's stacks,
 * RecommendedModules merges the results of Modules across several stacks, and Pins maps chosen
 * module ids back to pinned component versions. Returned elements are cloned or freshly
 * serialized.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public static class ReleaseCatalogPresentation
{
    /// <summary>
    /// Matching stacks are ordered by publishedAt text compared ordinally, newest first, and ties
    /// go to the stack with more selected features.
    /// </summary>
    public static JsonElement[] Stacks(JsonElement catalog,string target,string hostProfile)=>
        catalog.GetProperty("stacks").EnumerateArray().Where(s=>Text(s.GetProperty("profile"),"target")==target&&Text(s.GetProperty("profile"),"hostProfile")==hostProfile).OrderByDescending(s=>Text(s,"publishedAt"),StringComparer.Ordinal).ThenByDescending(s=>s.GetProperty("profile").GetProperty("selectedFeatures").GetArrayLength()).Select(s=>s.Clone()).ToArray();
    public static JsonElement[] Recommended(JsonElement catalog,string target,string hostProfile)
    {
        // A missing or non-object channel or recommended entry yields no recommendations.
        if(!catalog.TryGetProperty("channel",out var channel)||channel.ValueKind!=JsonValueKind.Object||!channel.TryGetProperty("recommended",out var by)||by.ValueKind!=JsonValueKind.Object)return [];
        var stacks=catalog.GetProperty("stacks").EnumerateArray().Cast<JsonElement?>().ToArray();var result=new List<JsonElement>();
        // Products are visited in ordinal name order, and non-array values are skipped. Each id
        // resolves to the first stack with that id and is kept only if it matches the target and
        // host profile and is not already in the result.
        foreach(var product in by.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal))if(product.Value.ValueKind==JsonValueKind.Array)foreach(var id in product.Value.EnumerateArray())if(stacks.FirstOrDefault(s=>Text(s.Value,"id")==id.GetString()) is { } found&&Text(found.GetProperty("profile"),"target")==target&&Text(found.GetProperty("profile"),"hostProfile")==hostProfile&&!result.Any(r=>Text(r,"id")==Text(found,"id")))result.Add(found.Clone());
        return result.ToArray();
    }
    public static bool OffersHostProfile(JsonElement catalog,string target,string hostProfile)=>Recommended(catalog,target,hostProfile).Length!=0;

    /// <summary>
    /// The stack id is appended only when the host has more than one profile, to tell them apart.
    /// </summary>
    public static string ProfileLabel(string hostProfile,string id,int profilesOfHost,Func<string,string> text)=>(hostProfile=="windows-wsl2"?text("installerEditorWSL"):hostProfile=="linux"?text("installerEditorRemote"):hostProfile)+(profilesOfHost>1?" · "+id:"");
    /// <summary>
    /// Returns the version only when exactly one distinct non-empty version exists, and an empty
    /// string when there is none or the versions conflict.
    /// </summary>
    public static string ProductVersion(IEnumerable<JsonElement> recommended)=>recommended.Select(s=>Text(s,"productVersion")).Where(v=>v.Length>0).Distinct(StringComparer.Ordinal).ToArray() is [{ } version]?version:"";

    public static JsonElement RecommendedModules(JsonElement catalog,IEnumerable<JsonElement> recommended)
    {
        var modules=new List<JsonElement>();
        foreach(var stack in recommended)foreach(var module in Modules(catalog,stack).GetProperty("modules").EnumerateArray()){
            // The first module seen for an id is kept. A later one with the same version only adds
            // its recommended ids to the union, and one with a different version is ignored.
            var index=modules.FindIndex(m=>Text(m,"id")==Text(module,"id"));
            if(index<0)modules.Add(module.Clone());
            else if(Text(modules[index],"version")==Text(module,"version")){var props=modules[index].EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone());props["recommended"]=JsonSerializer.SerializeToElement(modules[index].GetProperty("recommended").EnumerateArray().Concat(module.GetProperty("recommended").EnumerateArray()).Select(v=>v.GetString()!).Distinct().ToArray());modules[index]=JsonSerializer.SerializeToElement(props);}
        }
        return JsonSerializer.SerializeToElement(new{modules});
    }

    public static JsonElement Modules(JsonElement catalog,JsonElement stack)
    {
        var components=catalog.GetProperty("components").EnumerateArray().ToArray();
        var pins=stack.GetProperty("components");
        var modules=new List<object>();
        // Resolves a component id to the catalog entry whose version equals this stack's pin, so
        // dependencies on components the stack does not pin resolve to null.
        JsonElement? find(string componentId)=>pins.TryGetProperty(componentId,out var pinned)?components.Cast<JsonElement?>().FirstOrDefault(c=>Text(c!.Value,"componentId")==componentId&&Text(c.Value,"version")==Text(pinned,"version")):null;
        foreach(var pin in pins.EnumerateObject())
        {
            // A pinned component absent from the catalog aborts the whole listing, and components
            // without a moduleId are skipped.
            var component=find(pin.Name) ?? throw new JsonException("CATALOG_COMPONENT_MISSING");
            var id=Text(component.GetProperty("execution"),"moduleId");if(id.Length==0)continue;
            // Collects the module ids of dependencies with the given relationship, dropping
            // unresolved or moduleless ones.
            IEnumerable<string> to(string relationship)=>[.. component.GetProperty("requirements").GetProperty("components").EnumerateArray().Where(d=>Text(d,"relationship")==relationship).Select(d=>find(Text(d,"id"))).Where(d=>d.HasValue).Select(d=>Text(d!.Value.GetProperty("execution"),"moduleId")).Where(d=>d.Length>0).Distinct()];
            var required=to("required");
            // Extra dependencies come from moduleDependencies, keyed by stack id and then module
            // id.
            if(catalog.TryGetProperty("moduleDependencies",out var table)&&table.ValueKind==JsonValueKind.Object&&table.TryGetProperty(Text(stack,"id"),out var stackDependencies)&&stackDependencies.TryGetProperty(id,out var additionalDependencies)&&additionalDependencies.ValueKind==JsonValueKind.Array)required=required.Concat(additionalDependencies.EnumerateArray().Select(d=>d.GetString()??"").Where(d=>d.Length>0));
            modules.Add(new{id,version=Text(pin.Value,"version"),dependsOn=required.Distinct().Order().ToArray(),recommended=to("recommended"),platforms=new[]{Text(stack.GetProperty("profile"),"target")}});
        }
        return JsonSerializer.SerializeToElement(new{modules});
    }
    public static Dictionary<string,string> Pins(JsonElement catalog,JsonElement stack,IEnumerable<string> selectedModules)
    {
        var selected=selectedModules.ToHashSet(StringComparer.Ordinal);
        var components=catalog.GetProperty("components").EnumerateArray().ToArray();
        // Keeps the pins whose catalog component at the pinned version belongs to a selected
        // module, giving a map from component id to version. Unlike Modules, unmatched pins are
        // silently skipped.
        return stack.GetProperty("components").EnumerateObject().Where(p=>components.Any(c=>Text(c,"componentId")==p.Name&&Text(c,"version")==Text(p.Value,"version")&&selected.Contains(Text(c.GetProperty("execution"),"moduleId")))).ToDictionary(p=>p.Name,p=>Text(p.Value,"version"),StringComparer.Ordinal);
    }
    /// <summary>
    /// Every property read in this class goes through this helper.
    /// </summary>
    static string Text(JsonElement value,string name)=>MaintenancePresentation.Text(value,name);
}
