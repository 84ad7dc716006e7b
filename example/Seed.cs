/*
 * Writes the example's starting data through IDataListWrite: one JobSites record with friendly ID
 * J-100 and the fixed RecordID, and two DefinedList entries of DefinedListType NoteType, the shape
 * DefinedListDropDown reads.
 */
using B3.CRUD.DataAccess;

namespace Example;

/// <summary>
/// The record and note types the example starts with.
/// </summary>
public static class Seed
{
    public const string TenantCode = "T1";
    public const string DataStoreName = "Main";
    public const string DataListName = "JobSites";
    public const string UserFriendlyID = "example.user";

    public static readonly Guid RecordID = new("0f8fad5b-d9cb-469f-a165-70867728950e");

    public static async Task Run(IDataListWrite dataListWrite)
    {
        await dataListWrite.Upsert(new DataListItemKey(DataStoreName, DataListName, RecordID),
            new Dictionary<string, object> { ["FriendlyID"] = "J-100", ["Name"] = "Harbour Road" });

        foreach (var (value, description) in new[] { ("SiteVisit", "Site Visit"), ("PhotoTaken", "Photo Taken") })
        {
            // Each run makes new GUID keys here, so running Seed twice against one store adds both
            // entries again rather than updating them.
            await dataListWrite.Upsert(new DataListItemKey(DataStoreName, "DefinedList", Guid.NewGuid()), new Dictionary<string, object>
            {
                ["DefinedListType"] = "NoteType",
                ["DefinedListValue"] = value,
                ["DefinedListDescription"] = description,
            });
        }
    }
}
