/*
 * Lends an item to a friend by alias and then sets the loan back, polling row counts with
 * TestDatabase.WaitUntil because LoanServices.Update is called without being awaited.
 */
using System.Collections.ObjectModel;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Services;

[Collection("Database")]
public class LoanServicesTests
{
    [Fact]
    public async Task A_loan_is_set_back()
    {
        using var db = await TestDatabase.CreateAsync();
        var itemId = Guid.NewGuid().ToString();

        // Update is not awaited, so the test polls until the row appears; ItemType_Id holds the
        // kind by its name.
        LoanServices.Update(new Loan { ItemId = itemId }, "Paul", EntityType.Games);
        await TestDatabase.WaitUntil(() => db.Count("SELECT COUNT(*) FROM Loan WHERE ItemType_Id = 'Games'") == 1);
        var loan = await LoanServices.Get(itemId);
        // NbrCurrentLoan counts the friend's open loans, which is 1 after this single loan.
        Assert.Equal(("Paul", 1), (loan.Friend.Alias, loan.Friend.NbrCurrentLoan));

        // SetBackLoan returns how many loans it set back: 1 for the one id given.
        Assert.Equal(1, await LoanServices.SetBackLoan(new Collection<string> { itemId }));
        await TestDatabase.WaitUntil(() => db.Count("SELECT COUNT(*) FROM Loan WHERE IsBack = 1 AND BackDate IS NOT NULL") == 1);
        // Once the item's only loan is back, Get finds no open loan and returns null.
        Assert.Null(await LoanServices.Get(itemId));
    }
}
