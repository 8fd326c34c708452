/*
 * Tests Repository<T> end to end, with each test inserting its own records and telling them apart
 * by a fresh unique name or by a type that has a collection of its own. Item carries the isDeleted
 * and updatedDate fields that soft deletion uses, and Plain lacks them, so the same calls are
 * checked on both kinds of record. Several calls take a trailing false, under which the tests
 * expect deleted records to be seen too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _3DRoomSafeLogin;
using MongoDB.Bson;
using Xunit;

public class Item
{
    public ObjectId Id { get; set; }
    public string name { get; set; }
    public int number { get; set; }
    public bool isDeleted { get; set; }
    public DateTime updatedDate { get; set; }
}
// Each of these lists a collection of its own, so that no test sees another's records.
public class ListItem : Item { }
public class PageItem : Item { }
/// <summary>
/// Has no isDeleted field, so its records take the path for types without the flag.
/// </summary>
public class Plain
{
    public ObjectId Id { get; set; }
    public string name { get; set; }
}

public class RepositoryTests
{
    // A name no other test uses, so that queries by it see only this test's records.
    static string Unique() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns the inserted items in the order of rows, so an index into the result names the
    /// matching row.
    /// </summary>
    static List<T> InsertAll<T>(params (string name, int number)[] rows) where T : Item, new() =>
        rows.Select(r => Repository<T>.Insert(new T { name = r.name, number = r.number })).ToList();

    static Dictionary<string, dynamic> Pairs(string name, int number) => new() { ["name"] = name, ["number"] = number };

    [Fact]
    public void Insert_ReturnsItemWithNewIdUnderWhichItIsStored()
    {
        var item = Repository<Item>.Insert(new Item { name = Unique() });

        Assert.NotEqual(ObjectId.Empty, item.Id);
        Assert.Equal(item.name, Repository<Item>.Get(item.Id.ToString()).name);
    }

    [Fact]
    public void Get_HidesSoftDeletedAndRecordsWithoutTheFlag_AndRejectsMalformedIds()
    {
        // Inserted already flagged, so the default Get must hide it while Get with false still
        // reads it.
        var item = Repository<Item>.Insert(new Item { name = Unique(), number = 7, isDeleted = true });
        var plain = Repository<Plain>.Insert(new Plain { name = Unique() });

        Assert.Null(Repository<Item>.Get(item.Id.ToString()));
        Assert.Equal(7, Repository<Item>.Get(item.Id.ToString(), false).number);
        Assert.Null(Repository<Plain>.Get(plain.Id.ToString()));
        Assert.Equal(plain.name, Repository<Plain>.Get(plain.Id.ToString(), false).name);
        // Text that cannot be parsed as an ObjectId must surface as FormatException rather than as
        // a null result.
        Assert.Throws<FormatException>(() => Repository<Item>.Get("not an id"));
    }

    [Fact]
    public void Update_WritesWhatGetReturns()
    {
        var item = Repository<Item>.Insert(new Item { name = Unique(), number = 1 });
        item.number = 2;

        Assert.True(Repository<Item>.Update(item));
        Assert.Equal(2, Repository<Item>.Get(item.Id.ToString()).number);
    }

    [Fact]
    public void GetAllAndGetAllCount_AgreeWithAndWithoutCheckDelete()
    {
        var items = InsertAll<ListItem>(("a", 1), ("b", 2), ("c", 3));
        Repository<ListItem>.Delete(items[1].Id.ToString());

        // b is flagged, so two of the three stay visible, while GetAll(false) and the count with
        // false still see all three.
        Assert.Equal(new[] { "a", "c" }, Repository<ListItem>.GetAll().Select(i => i.name));
        Assert.Equal(2, Repository<ListItem>.GetAllCount());
        Assert.Equal(new[] { "a", "b", "c" }, Repository<ListItem>.GetAll(false).Select(i => i.name));
        Assert.Equal(3, Repository<ListItem>.GetAllCount(false));
    }

    [Fact]
    public void GetAllWithPaging_ReturnsThePageInInsertionOrder()
    {
        InsertAll<PageItem>(("a", 1), ("b", 2), ("c", 3), ("d", 4), ("e", 5));

        // With page size 2, page 2 skips a and b and returns c and d.
        Assert.Equal(new[] { "c", "d" }, Repository<PageItem>.GetAllWithPaging(2, 2).Select(i => i.name));
    }

    [Fact]
    public void GetWithQuery_FindsByOneField()
    {
        string name = Unique();
        var items = InsertAll<Item>((name, 1), (name, 2), (name, 3), (Unique(), 4));
        // Flags the record with number 1, so the default query returns only 2 and 3 while the
        // count with false still finds all three.
        Repository<Item>.Delete(items[0].Id.ToString());

        Assert.Equal(new[] { 2, 3 }, Repository<Item>.GetWithQuery("name", name).Select(i => i.number));
        Assert.Equal(3, Repository<Item>.GetWithQueryCount("name", name, false));
        // Page size 1, page 2 of the two visible matches [2, 3] gives [3].
        Assert.Equal(new[] { 3 }, Repository<Item>.GetWithQueriesAndPaging("name", name, 1, 2).Select(i => i.number));
    }

    [Fact]
    public void GetWithQueries_NeedsEveryPairToMatch()
    {
        string name = Unique();
        InsertAll<Item>((name, 1), (name, 2), (name, 2), (Unique(), 2));

        // Two records have this name and number 2, and the one with another name and number 2
        // shows that every pair must match.
        Assert.Equal(2, Repository<Item>.GetWithQueries(Pairs(name, 2)).Count);
        Assert.Empty(Repository<Item>.GetWithQueries(Pairs(name, 3)));
        Assert.Equal(2, Repository<Item>.GetWithQueriesCount(Pairs(name, 2)));
        Assert.Single(Repository<Item>.GetWithQueriesAndPaging(Pairs(name, 2), 1, 2));
    }

    [Fact]
    public void SearchWithPaging_MatchesAPatternInsideAFieldAndKeepsToItsPage()
    {
        string tag = Unique();
        // The first and third names hold tag inside rather than at the start, and the fourth drops
        // tag's first character, so it never matches.
        InsertAll<Item>(("x" + tag + "1", 1), (tag + "2", 2), ("y" + tag + "3", 3), (tag.Substring(1) + "4", 4));
        var search = new Dictionary<string, dynamic> { ["name"] = tag };

        Assert.Equal(new[] { 1, 2 }, Repository<Item>.SearchWithPaging(search, 2, 1).Select(i => i.number));
        Assert.Equal(new[] { 3 }, Repository<Item>.SearchWithPaging(search, 2, 2).Select(i => i.number));
    }

    [Fact]
    public void Delete_FlagsRecordsWithIsDeletedAndRemovesOthers()
    {
        var item = Repository<Item>.Insert(new Item { name = Unique() });
        var plain = Repository<Plain>.Insert(new Plain { name = Unique() });

        Assert.True(Repository<Item>.Delete(item.Id.ToString()));
        var stored = Repository<Item>.Get(item.Id.ToString(), false);
        Assert.True(stored.isDeleted);
        Assert.True(DateTime.UtcNow - stored.updatedDate < TimeSpan.FromMinutes(1));

        Assert.True(Repository<Plain>.Delete(plain.Id.ToString()));
        Assert.Null(Repository<Plain>.Get(plain.Id.ToString(), false));
        // A freshly generated id matches nothing, so Delete reports false.
        Assert.False(Repository<Plain>.Delete(ObjectId.GenerateNewId().ToString()));
    }
}
