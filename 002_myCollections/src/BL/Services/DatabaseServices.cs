using myCollections.Data.Dals;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;

namespace myCollections.BL.Services
{
    internal static class DatabaseServices
    {
        /// <summary>The full path of the database in use.</summary>
        public static async Task<string> GetName()
        {
            var connectionString = string.IsNullOrWhiteSpace(Dal.ConnectionString) ? await Dal.GetConfig().ConfigureAwait(false) : Dal.ConnectionString;
            return Path.GetFullPath(new SQLiteConnectionStringBuilder(connectionString).DataSource);
        }

        /// <summary>
        /// Opens the database at path, or a fresh empty copy when it is missing or damaged, points
        /// every Dal at it and adds the columns it lacks.
        /// </summary>
        public static async Task<DatabaseSelectionResult> ChangeConnectionAsync(string path)
        {
            var selection = await DatabaseRecovery.EnsureValidAsync(Dal.NormalizeConnectionString(path)).ConfigureAwait(false);
            Dal.ConnectionString = selection.ConnectionString;
            DalBooks.ConnectionString = selection.ConnectionString;
            DalMovie.ConnectionString = selection.ConnectionString;
            DalXxx.ConnectionString = selection.ConnectionString;
            await Dal.AddMissingColumns().ConfigureAwait(false);
            MetaDataServices.ClearCache();
            return selection;
        }
    }
}
