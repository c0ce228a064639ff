/*
 * Static wrappers that pass publisher lookups, inserts and deletes for a given table to Dal.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using System.Collections;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class PublisherServices
{
    public static void CreatePublisher(string tableName, Publisher publisher)
    {
        Dal.AddPublisher(tableName, publisher);
    }

    /// <summary>
    /// Clears the parent row's foreign key before deleting the child rows with that name, so the
    /// parent no longer refers to a removed publisher.
    /// </summary>
    public static async void DeletePublisher(string entityId, string parentTable, string foreignKey,
        string childTable, string entityName)
    {
        Dal.GetInstance.UpdateMain(parentTable, entityId, foreignKey, null);
        await Dal.DeleteById(childTable, "Name", entityName).ConfigureAwait(false);
    }

    public static async Task<Publisher> GetPublisher(string publisher, string tableName, bool save = false)
    {
        // Blank or null names yield null; otherwise the trimmed name is looked up in the Name
        // column.
        if (!string.IsNullOrWhiteSpace(publisher))
        {
            var objStudio = await Dal.GetPublisher(publisher.Trim(), tableName, "Name").ConfigureAwait(false);
            // An unknown name gives an unsaved Publisher marked IsNew; it is inserted only when
            // save is true, after which IsNew is cleared.
            if (objStudio == null)
                objStudio = new Publisher { Name = publisher.Trim(), IsNew = true };
            if (save && objStudio.IsNew)
            {
                Dal.AddPublisher(tableName, objStudio);
                objStudio.IsNew = false;
            }

            return objStudio;
        }

        return null;
    }

    public static async Task<IList> GetPublishers(string tableName)
    {
        return await Dal.GetInstance.GetPublishers(tableName).ConfigureAwait(false);
    }
}
