/*
 * Keeps device profiles in the TranscodeProfile table of a SQL Server Compact database and caches
 * them in memory. UpgradeSchema brings the table up to the expected columns and then seeds the
 * built-in profiles. Each seeded entry is inserted when its Guid is absent, and otherwise updated
 * without touching its Active flag or Priority. LoadProfiles serves the cached list until the
 * dirty flag is set. Every successful insert, update or delete sets that flag and clears the
 * TranscodeManager map cache, so the next read reloads from the table. Database errors are logged
 * and swallowed rather than thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using elnoTo.Common.Transcoding;
using System.Data.SqlServerCe;
using elnoTo.Common;
using elnoTo.Properties;
using elnoTo.Transcoding;
using System.Data;

namespace elnoTo
{
    class DeviceProfileStore : SqlCeDatabase
    {
        /// <summary>
        /// Starts true so the first LoadProfiles call reads the table. Write methods set it again
        /// after a successful statement so the cache is rebuilt on the next read.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// Holds the rows from the last reload. LoadProfiles hands this same list object to callers
        /// and refills it in place, so a list a caller holds changes on the next reload.
        /// </summary>
        List<DeviceProfile> profiles = new List<DeviceProfile>();

        /// <summary>
        /// Maps the current row into a DeviceProfile by column name. The match columns and
        /// Description are read with GetStringOrNull. Guid, TranscodeGroup, Priority, Internal and
        /// Active are read with typed getters that expect a value.
        /// </summary>
        DeviceProfile LoadProfile(SqlCeResultSet reader)
        {
            DeviceProfile profile = new DeviceProfile()
            {
                Guid = reader.GetString(reader.GetOrdinal("Guid")),
                MatchDLNALabel = reader.GetStringOrNull(reader.GetOrdinal("MatchDLNALabel")),
                MatchCustomHTTPHeader = reader.GetStringOrNull(reader.GetOrdinal("MatchCustomHTTPHeader")),
                MatchDLNAUDN = reader.GetStringOrNull(reader.GetOrdinal("MatchDLNAUDN")),
                MatchIP = reader.GetStringOrNull(reader.GetOrdinal("MatchIP")),
                MatchUserAgent = reader.GetStringOrNull(reader.GetOrdinal("MatchUserAgent")),
                Priority = reader.GetInt32(reader.GetOrdinal("Priority")),
                TranscodeGroup = reader.GetString(reader.GetOrdinal("TranscodeGroup")), 
                Internal = reader.GetBoolean(reader.GetOrdinal("Internal")),
                Active = reader.GetBoolean(reader.GetOrdinal("Active")),
                Description = reader.GetStringOrNull(reader.GetOrdinal("Description")),
            };
            return profile;
        }

        /// <summary>
        /// Three checks run in order: a column check that may run a resource script, creation of a
        /// missing table, then the MatchDLNAUDN column. After these, the built-in profiles are
        /// seeded.
        /// </summary>
        public override void UpgradeSchema()
        {
            bool found = TableExists("TranscodeProfile");
            // upToDate is true when the table is missing, so the first branch fires only for an
            // existing table that lacks any of the three columns. A missing table is created by
            // the next block instead.
            bool upToDate = !found
                || (ExistsByColumn("TranscodeProfile", EmbeddedResourceLoader.GetCachedString(26663))
                    && ExistsByColumn("TranscodeProfile", "Internal")
                    && ExistsByColumn("TranscodeProfile", "Description"));

            if (!upToDate)
            {
                Logger.LogVerbose("Trancode Profile Table Not found");

                string script = EmbeddedResourceLoader.GetCachedString(38797);
                ExecuteScript(script);

                Logger.LogVerbose("Writing default profiles");

            }

            // Creates the table from the resource script when it still does not exist, which
            // covers the case where upToDate was true only because the table was absent.
            if (!TableExists("TranscodeProfile"))
            {
                Logger.LogVerbose("Transcode Profile Table Not found");
                ExecuteScript(Resources.TranscodeProfileCreate);
            }

            // Adds MatchDLNAUDN to a table that lacks it. This runs after creation, so a table
            // from either script path is checked.
            if (!ExistsByColumn("TranscodeProfile", "MatchDLNAUDN"))
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38859));
                ExecuteScript(Resources.TranscodeProfileAddMatchDLNAUDN);
            }

            // Every call to UpgradeSchema rewrites the built-in rows, even when no schema change
            // was made.
            SeedDefaultProfiles();
        }

        /// <summary>
        /// Compares Guids case-insensitively by lowercasing both sides, so a stored lowercase guid
        /// matches an uppercase argument. It reads through LoadProfiles, so after any write it
        /// triggers a full reload of the table.
        /// </summary>
        public bool ProfileExists(string guid)
        {
            List<DeviceProfile> profs = LoadProfiles();

            foreach (DeviceProfile prof in profs)
            {
                if (prof.Guid.ToLower() == guid.ToLower())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each built-in profile is written by Guid. When absent it is inserted with its Active
        /// flag and Priority. Otherwise it is updated with force=true, which keeps the stored
        /// Active and Priority and overwrites the match fields, group and description. An update
        /// therefore also rewrites the match fields this method leaves unset.
        /// </summary>
        public void SeedDefaultProfiles()
        {
            List<DeviceProfile> profiles = LoadProfiles();

            var prof = new DeviceProfile();
            prof.Guid = "8EFEFCE6-FF13-4314-87D2-F7D1A12FB062";

            prof.Description = "WDTV (AC3/AAC)";
            prof.Active = true;
            prof.Internal = true;
            prof.Priority = 1;
            prof.TranscodeGroup = "Strongly Compatible Audio";
            // Because the update path is forced, the Priority of 1 only takes effect when the row
            // is first inserted.
            if (!ProfileExists(prof.Guid))
                InsertProfile(prof);
            else
                UpdateProfile(prof, true);

            prof = new DeviceProfile();
            prof.Guid = "45D24309-5E25-49d5-AC54-046B2E35E83E";
            prof.Description = "Internal iHome Client";
            prof.Active = true;
            prof.Internal = true;
            prof.Priority = 2;
            prof.MatchCustomHTTPHeader = "iHomeClient: True";
            prof.TranscodeGroup = "Strongly Compatible Audio";
            if (!ProfileExists(prof.Guid))
                InsertProfile(prof);
            else
                UpdateProfile(prof, true);

            prof = new DeviceProfile();
            prof.Guid = "C741472F-4447-44e4-B19D-EED214549803";
            prof.Description = "PS3";
            prof.Active = true;
            prof.Internal = true;
            prof.Priority = 3;
            prof.MatchUserAgent = "Sony Playstation 3";
            prof.TranscodeGroup = "Strongly Compatible Audio Dep on Container";
            if (!ProfileExists(prof.Guid))
                InsertProfile(prof);
            else
                UpdateProfile(prof, true);

            prof = new DeviceProfile();
            prof.Guid = "1E2A66C4-3D27-4067-8B7A-522E080535FE";
            prof.Description = "Xbox 360";
            prof.Active = true;
            prof.Internal = true;
            prof.Priority = 4;
            prof.MatchUserAgent = "Xbox";
            prof.TranscodeGroup = "Limited Compatibility";
            if (!ProfileExists(prof.Guid))
                InsertProfile(prof);
            else
                UpdateProfile(prof, true);

            prof = new DeviceProfile();
            prof.Guid = "FE61F96D-BCBB-4681-8B4F-FF7B51B6B97B";
            prof.Description = "PS3 (DLNA)";
            prof.Active = true;
            prof.Internal = true;
            prof.Priority = 5;
            prof.MatchDLNALabel = "Sony DMS";
            prof.TranscodeGroup = "Best Compatibility";
            if (!ProfileExists(prof.Guid))
                InsertProfile(prof);
            else
                UpdateProfile(prof, true);

            // This entry shares priority 5 with the one before it. Forced updates leave both
            // stored priorities as they are.
            prof = new DeviceProfile();
            prof.Guid = "CBBC70A6-A67E-49f9-856E-0C7B82D6D136";
            prof.Description = "XBox 360 (DLNA)";
            prof.Active = true;
            prof.Internal = true;
            prof.Priority = 5;
            prof.MatchDLNALabel = "Microsoft DLNA";
            prof.TranscodeGroup = "Best Compatibility";
            if (!ProfileExists(prof.Guid))
                InsertProfile(prof);
            else
                UpdateProfile(prof, true);

            // After seeding, one more profile is removed by a Guid obtained from the resource
            // loader.
            DeleteProfile(EmbeddedResourceLoader.GetCachedString(38341));
        }

        /// <summary>
        /// Clears the table, then inserts each given profile in order. InsertProfile logs its own
        /// failures, so the loop continues and the table keeps only the rows whose insert
        /// succeeded.
        /// </summary>
        public void ReplaceAllProfiles(List<DeviceProfile> profiles)
        {
            Logger.LogVerbose("Deleting profiles...");
            ClearProfiles();

            foreach (var item in profiles)
            {
                InsertProfile(item);
            }
            Logger.LogVerbose("Done");
        }

        public List<DeviceProfile> LoadProfiles()
        {
            // On a cache hit, returns the shared list without touching the database.
            if (!dirty)
                return this.profiles;

            List<DeviceProfile> profiles = new List<DeviceProfile>();
            // Rows go into a local list first, so the cached list is refilled only after the read
            // ends. If the query fails, the error is logged and the cache is still replaced with
            // the rows read before the failure (possibly none). dirty is also cleared, so that
            // result is served until the next write.
            try
            {
                string sql = "SELECT * FROM TranscodeProfile;";

                using (SqlCeCommand command = new SqlCeCommand(sql, Connection))
                using (SqlCeResultSet reader = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            profiles.Add(LoadProfile(reader));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.LogVerbose("GetProfiles: Error--> " + e.ToString());
            }

            // The lock covers only the refill. The early return above reads the list without it.
            lock (this.profiles)
            {
                this.profiles.Clear();
                this.profiles.AddRange(profiles);
                this.dirty = false;

            }

            return this.profiles;
        }

        /// <summary>
        /// Binds every column from the profile, passing the nullable string fields through
        /// ToDBNullValue. dirty and the map cache are reset only after ExecuteNonQuery succeeds, so
        /// a failed insert leaves the cache untouched.
        /// </summary>
        public void InsertProfile(DeviceProfile profile)
        {

            try
            {
                using (SqlCeCommand command = new SqlCeCommand("INSERT INTO TranscodeProfile(Guid, Active, MatchDLNALabel, MatchDLNAUDN, MatchIP, MatchUserAgent, Priority, TranscodeGroup, [Internal], MatchCustomHTTPHeader, Description) VALUES " +
                    "(@Guid, @Active,@MatchDLNALabel, @MatchDLNAUDN, @MatchIP, @MatchUserAgent, @Priority, @TranscodeGroup, @Internal, @MatchCustomHTTPHeader, @Description)", Connection))
                {
                    command.Parameters.Add("@Active", profile.Active);
                    command.Parameters.Add("@Guid", profile.Guid);
                    command.Parameters.Add("@MatchDLNALabel", profile.MatchDLNALabel.ToDBNullValue());
                    command.Parameters.Add("@MatchDLNAUDN", profile.MatchDLNAUDN.ToDBNullValue());
                    command.Parameters.Add("@MatchIP", profile.MatchIP.ToDBNullValue());
                    command.Parameters.Add("@MatchUserAgent", profile.MatchUserAgent.ToDBNullValue());
                    command.Parameters.Add("@Priority", profile.Priority);
                    command.Parameters.Add("@TranscodeGroup", profile.TranscodeGroup);
                    command.Parameters.Add("@Internal", profile.Internal);
                    command.Parameters.Add("@MatchCustomHTTPHeader", profile.MatchCustomHTTPHeader.ToDBNullValue());
                    command.Parameters.Add("@Description", profile.Description.ToDBNullValue());

                    command.ExecuteNonQuery();
                }
                Logger.LogVerbose("Inserting new profile!");
                dirty = true;
                TranscodeManager.ClearMapCache();

            }
            catch(Exception e)
            {
                Logger.LogVerbose("Inserting profile Error: " + e.ToString());
            }
        }

        /// <summary>
        /// With force=false every column, including Active and Priority, is set. With force=true
        /// those two are left out of both the SQL and the parameters, so the stored values survive.
        /// A Guid with no row updates nothing but still marks the cache dirty.
        /// </summary>
        public void UpdateProfile(DeviceProfile profile, bool force)
        {

            // A failure while writing this log line is swallowed here so it cannot skip the update
            // below.
            try
            {
                Logger.LogVerbose("ProfileDAO: Updating Profile: " + profile.Guid);
            }
            catch(Exception e)
            {

            }
            try
            {

                string sql = "UPDATE TranscodeProfile SET MatchDLNALabel=@MatchDLNALabel, MatchDLNAUDN=@MatchDLNAUDN," +
   "MatchIP=@MatchIP, MatchUserAgent=@MatchUserAgent, TranscodeGroup=@TranscodeGroup, [Internal]=@Internal, MatchCustomHTTPHeader=@MatchCustomHTTPHeader, Description=@Description";

                // The Guid filter comes last in either branch so the WHERE clause follows all SET
                // assignments.
                if(!force)
                    sql += ", Active=@Active, Priority=@Priority where Guid=@Guid";
                else
                    sql += " where Guid=@Guid";


                using (SqlCeCommand command = new SqlCeCommand(sql, Connection))
                {

                    //Instead of setting active to false, its simpler to simply not set it.
                    if (!force)
                        command.Parameters.Add("@Active", profile.Active);

                    command.Parameters.Add("@Guid", profile.Guid);
                    command.Parameters.Add("@MatchDLNALabel", profile.MatchDLNALabel.ToDBNullValue());
                    command.Parameters.Add("@MatchDLNAUDN", profile.MatchDLNAUDN.ToDBNullValue());
                    command.Parameters.Add("@MatchIP", profile.MatchIP.ToDBNullValue());
                    command.Parameters.Add("@MatchUserAgent", profile.MatchUserAgent.ToDBNullValue());

                    //Priority must not be changed, as to do so could end up setting multiple devices to priority 5. 
                    if (!force)
                        command.Parameters.Add("@Priority", profile.Priority);

                    command.Parameters.Add("@TranscodeGroup", profile.TranscodeGroup);
                    command.Parameters.Add("@Internal", profile.Internal);
                    command.Parameters.Add("@MatchCustomHTTPHeader", profile.MatchCustomHTTPHeader.ToDBNullValue());
                    command.Parameters.Add("@Description", profile.Description.ToDBNullValue());


                    command.ExecuteNonQuery();
                }

                Logger.LogVerbose("ProfileDAO: Profile Updated");

                dirty = true;
                TranscodeManager.ClearMapCache();

            }
            catch (Exception e)
            {
                Logger.LogVerbose("UpdateProfile Error: " + e.ToString());

            }
        }

        /// <summary>
        /// Delegates to DeleteProfile with an empty Guid, which selects the resource-loaded
        /// statement instead of the single-row delete.
        /// </summary>
        public void ClearProfiles()
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(36872));
            DeleteProfile("");
        }

        /// <summary>
        /// Deletes one row by Guid, or for an empty Guid runs a statement from the resource loader
        /// with no parameters bound. Success sets dirty and clears the map cache; errors are logged
        /// and swallowed.
        /// </summary>
        public void DeleteProfile(string guid)
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(36904) + guid + EmbeddedResourceLoader.GetCachedString(2622));

            string sql = "";

            try
            {
                if (guid == "")
                    sql = EmbeddedResourceLoader.GetCachedString(40854);
                else
                    sql = "DELETE FROM TranscodeProfile WHERE GUID=@Guid";

                using (SqlCeCommand command = new SqlCeCommand(sql, Connection))
                {
                    // This emptiness test must match the one that chose the SQL, so only the
                    // parameterised statement gets @Guid.
                    if (guid != "")
                        command.Parameters.Add("@Guid", guid);

                    command.ExecuteNonQuery();
                    dirty = true;

                    TranscodeManager.ClearMapCache();
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ProfileDAO: ClearGUID Error--> " + e.ToString());
            }

        }

    }
}
