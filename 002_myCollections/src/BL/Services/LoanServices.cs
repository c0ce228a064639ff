/*
 * Reads loans by item or by friend from the friends data layer, marks borrowed items as returned,
 * and records a new loan; each write first fetches the stored entities, changes them, then saves
 * them.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace myCollections.BL.Services
{
  internal static class LoanServices
  {
    public static async Task<Loan> Get(string strItemId)
    {
      return await DalFriends.GetInstance.GetLoanByItemId(strItemId);
    }

    public static async Task<List<Loan>> GetByFriend(string friendId)
    {
      return await DalFriends.GetInstance.GetLoanByFriendId(friendId);
    }

    /// <summary>
    /// Returns the number of ids passed in, counting ids with no loan too; each loan found is
    /// flagged back, stamped with the local time and passed to AddLoan.
    /// </summary>
    public static async Task<int> SetBackLoan(Collection<string> lstId)
    {
      foreach (string strId in lstId)
      {
        Loan objLoan = await DalFriends.GetInstance.GetLoanByItemId(strId);
        if (objLoan != null)
        {
          objLoan.IsBack = true;
          objLoan.BackDate = System.DateTime.Now;
          DalFriends.GetInstance.AddLoan(objLoan);
        }
      }
      return lstId.Count;
    }

    /// <summary>
    /// The friend's current-loan count is raised before the friend is saved, and the item type is
    /// looked up by the enum value's name.
    /// </summary>
    public static async void Update(Loan objLoan, string strFriend, EntityType entityType)
    {
      objLoan.Friend = await DalFriends.GetInstance.GetFriendByName(strFriend);
      objLoan.Friend.NbrCurrentLoan++;
      objLoan.ItemTypeId = await Dal.GetInstance.GetItemType(entityType.ToString());
      DalFriends.GetInstance.AddFriend(objLoan.Friend);
      DalFriends.GetInstance.AddLoan(objLoan);
    }
  }
}
