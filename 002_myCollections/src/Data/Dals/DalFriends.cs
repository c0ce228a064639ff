/*
 * Keeps friends, and the loans of collection items to them, in the SQLite Friends and Loan tables.
 * One shared instance serves all callers. Loan queries append a WHERE clause to a common SELECT
 * that joins each loan to its friend, and ToObject maps each joined row to a Loan holding a
 * Friend. GetFriendByName returns either a stored friend or an unsaved one. AddFriend and AddLoan
 * choose between INSERT and UPDATE by whether the Id is blank, and write a new GUID into the
 * object before inserting.
 */
using myCollections.Data.SqlLite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal class DalFriends
    {
        /// <summary>
        /// The column order is the index order that ToObject reads: columns 0-4 come from Loan and
        /// 5-7 from Friends. The INNER JOIN drops any loan whose Friend_Id matches no friend row,
        /// and the trailing space lets a WHERE clause be appended directly.
        /// </summary>
        private const string ConstLoan = @"SELECT Loan.Id, Loan.Item_Id, Loan.ItemType_Id, Loan.IsBack, Loan.BackDate, Friends.Id, Friends.Alias, Friends.NbrCurrentLoan
                                           FROM Loan
                                           INNER JOIN Friends ON (Loan.Friend_Id = Friends.Id) ";

        private static readonly DalFriends DalFriendsInstance = new DalFriends();

        private DalFriends()
        {
        }

        /// <summary>
        /// The constructor is private, so this property is the only way to reach the single
        /// instance held in the static field.
        /// </summary>
        public static DalFriends GetInstance => DalFriendsInstance;

        /// <summary>The loan of an item that has not come back yet, or null.</summary>
        public async Task<Loan> GetLoanByItemId(string itemId)
        {
            // IFNULL treats a NULL IsBack as 0, so a loan with no return flag counts as still out.
            // LIMIT 1 keeps one row if several open loans exist for the item.
            var items = await GetLoans(ConstLoan + "WHERE Loan.Item_Id=@param1 AND IFNULL(Loan.IsBack, 0) = 0 LIMIT 1", itemId).ConfigureAwait(false);
            return items.Count > 0 ? items[0] : null;
        }

        public Task<List<Loan>> GetLoanByFriendId(string friendId)
        {
            // Returns every loan to the friend, returned or not, in no set order, since the query
            // has no ORDER BY.
            return GetLoans(ConstLoan + "WHERE Loan.Friend_Id=@param1", friendId);
        }

        /// <summary>The friend with that alias, or a new unsaved one that AddFriend stores.</summary>
        public async Task<Friend> GetFriendByName(string name)
        {
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Alias, NbrCurrentLoan FROM Friends WHERE Alias=@param1 LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            // When no alias matches, the returned Friend has a null Id and a default
            // NbrCurrentLoan, which makes AddFriend take its INSERT branch.
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return new Friend { Alias = name };
            return new Friend { Id = reader.GetString(0), Alias = reader.GetString(1), NbrCurrentLoan = reader.GetInt32(2) };
        }

        public void AddFriend(Friend item)
        {
            string commandString;
            // A null, empty or whitespace Id means a new row. Any other Id runs an UPDATE, which
            // changes nothing if no row has that Id.
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                commandString = "INSERT INTO Friends (Id, Alias, NbrCurrentLoan) VALUES(@param1,@param2,@param3)";
            }
            else
                commandString = "UPDATE Friends SET Alias=@param2, NbrCurrentLoan=@param3 WHERE Id=@param1";

            using var connection = new SQLiteConnection(Dal.ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.Alias);
            _ = command.Parameters.AddWithValue("@param3", item.NbrCurrentLoan);
            _ = command.ExecuteNonQuery();
        }

        public void AddLoan(Loan item)
        {
            string commandString;
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                commandString = @"INSERT INTO Loan (Id, Friend_Id, Item_Id, ItemType_Id, IsBack, BackDate)
                                  VALUES(@param1,@param2,@param3,@param4,@param5,@param6)";
            }
            else
                commandString = @"UPDATE Loan SET Friend_Id=@param2, Item_Id=@param3, ItemType_Id=@param4, IsBack=@param5, BackDate=@param6
                                  WHERE Id=@param1";

            using var connection = new SQLiteConnection(Dal.ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            // A loan with no Friend passes null for Friend_Id.
            _ = command.Parameters.AddWithValue("@param2", item.Friend?.Id);
            _ = command.Parameters.AddWithValue("@param3", item.ItemId);
            _ = command.Parameters.AddWithValue("@param4", item.ItemTypeId);
            _ = command.Parameters.AddWithValue("@param5", item.IsBack);
            _ = command.Parameters.AddWithValue("@param6", item.BackDate);
            _ = command.ExecuteNonQuery();
        }

        private static async Task<List<Loan>> GetLoans(string commandString, string value)
        {
            var items = new List<Loan>();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", value);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(ToObject(reader));
            return items;
        }

        /// <summary>
        /// The indexes follow ConstLoan. IsBack becomes false when it is NULL, and BackDate becomes
        /// null when it is NULL. Id, Item_Id and the three friend columns are read without NULL
        /// checks, so they must be non-NULL.
        /// </summary>
        private static Loan ToObject(DbDataReader reader)
        {
            return new Loan
            {
                Id = reader.GetString(0),
                ItemId = reader.GetString(1),
                ItemTypeId = reader.IsDBNull(2) ? null : reader.GetString(2),
                IsBack = !reader.IsDBNull(3) && reader.GetBoolean(3),
                BackDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                Friend = new Friend { Id = reader.GetString(5), Alias = reader.GetString(6), NbrCurrentLoan = reader.GetInt32(7) }
            };
        }
    }
}
