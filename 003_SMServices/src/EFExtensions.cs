/*
 * Extension methods on DataStoreEntities for optimistic concurrency. One compares a caller's row
 * version with the version the context loaded. The save overloads all funnel into the
 * five-argument SaveChangesOptimistically, which retries SaveChanges after refreshing conflicting
 * entities when a refresh mode is given. Without a refresh mode it gives up and, by default, marks
 * the web response as conflicted.
 */
using System.Data;
using System.Data.Objects;
using System.Web;
using SMLibrary;
namespace SMServices
{
    public static class EFExtensions
    {
        /// <summary>
        /// Compares a rowversion with the entity's original value
        /// </summary>
        public static bool CheckRowVersion(this DataStoreEntities dbContext, object entityReference, string propertyName, long? compareVersion)
        {
            // A missing version, entity or property name counts as a mismatch rather than an
            // error.
            if (!compareVersion.HasValue || entityReference == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            var entry = dbContext.ObjectStateManager.GetObjectStateEntry(entityReference);
            // Reads the value the context holds as original, not any pending edit, so the caller's
            // version is checked against what was loaded.
            var original = (long?)entry.OriginalValues[propertyName];

            // E.g. loaded 7 and compared with 7 gives true; a null original never matches.
            return original.HasValue && original.Value == compareVersion.Value;
        }

        public static bool SaveChangesOptimistically(this DataStoreEntities dbContext)
        {
            return SaveChangesOptimistically(dbContext, null, null);
        }

        public static bool SaveChangesOptimistically(this DataStoreEntities dbContext, string concurrencyMessage)
        {
            return SaveChangesOptimistically(dbContext, concurrencyMessage, null);
        }

        public static bool SaveChangesOptimistically(this DataStoreEntities dbContext, RefreshMode? refreshMode)
        {
            return SaveChangesOptimistically(dbContext, null, refreshMode);
        }

        public static bool SaveChangesOptimisticallyNoGateway(this DataStoreEntities dbContext, RefreshMode? refreshMode)
        {
            int ccIssues = 0;
            // Like the two-argument overload, but the HTTP response is never touched.
            return SaveChangesOptimistically(dbContext, null, refreshMode, ref ccIssues, false);
        }

        public static bool SaveChangesOptimistically(this DataStoreEntities dbContext, string concurrencyMessage, RefreshMode? refreshMode)
        {
            int ccIssues = 0;
            return SaveChangesOptimistically(dbContext, concurrencyMessage, refreshMode, ref ccIssues, true);
        }

        public static bool SaveChangesOptimistically(this DataStoreEntities dbContext, string concurrencyMessage, 
            RefreshMode? refreshMode, ref int concurrencyIssues, bool setGatewayConflictionStatus)
        {
            bool retVal = false;
            // Counts conflicting entries over every attempt, not only the last one.
            concurrencyIssues = 0;
            while (!retVal)
            {
                try
                {
                    dbContext.SaveChanges();
                    retVal = true;
                }
                catch (OptimisticConcurrencyException ex)
                {
                    foreach (var osEntry in ex.StateEntries)
                    {
                        if (refreshMode.HasValue)
                        {
                            // Refreshing lets the next SaveChanges run with the store's or the
                            // client's values, depending on the mode.
                            dbContext.Refresh(refreshMode.Value, osEntry.Entity);
                        }
                        concurrencyIssues++;
                    }

                    // Nothing was refreshed, so a retry would fail the same way.
                    if (!refreshMode.HasValue)
                    {
                        if (setGatewayConflictionStatus)
                        {
                            WebUtils.SetResponseConflicted(concurrencyMessage);
                        }

                        return false;
                    }
                }
            }

            return retVal;
        }
    }
}
