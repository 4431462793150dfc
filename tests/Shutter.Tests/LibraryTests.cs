/*
 * Tests for Library working over a test Db: storing tags, removing old captures under the
 * retention setting, and adding up disk usage.
 */
using Shutter.Core;
using Xunit;

namespace Shutter.Tests;

public sealed class LibraryTests : DataTest
{
    private readonly Library _lib;

    public LibraryTests() => _lib = new Library(Db);

    [Fact]
    public void SetTagsStoresWholeTrimmedTagsForTheFilter()
    {
        var r = Add("tagged");
        // The "ab,b c" row would match if tags were compared as substrings. It checks that only
        // whole tags are found.
        Add("near miss", tags: "ab,b c");
        _lib.SetTags(r, "a, b ,, c");
        Assert.Equal("a,b,c", Db.Get(r.Id)!.Tags);
        Assert.All(new[] { "a", "b", "c" }, t => Assert.Equal(new[] { "tagged" }, Titles(new LibraryQuery(Tag: t))));
        Assert.Empty(Db.Find(new LibraryQuery(Tag: "a, b")));
    }

    [Fact]
    public void RetentionRemovesOldCapturesButNotFavourites()
    {
        var old = DateTime.Now.AddDays(-40);
        var keep = Add("old favourite", Ms(old));
        Add("old", Ms(old));
        Add("recent", Ms(DateTime.Now.AddDays(-1)));
        _lib.SetFavourite(keep, true);

        // The default RetentionDays of 0 means nothing is removed, whatever the age.
        _lib.ApplyRetention();   // RetentionDays 0: keep everything
        Assert.Equal(3, Db.Count());

        Db.Settings.RetentionDays = 30;
        _lib.ApplyRetention();
        // With 30 days, the capture 40 days old is removed, but the favourite of the same age is
        // kept.
        Assert.Equal(new[] { "old favourite", "recent" }, Titles(new LibraryQuery(Sort: "title")));
    }

    [Fact]
    public void UsageCountsExportsOnceAndTheWholeStore()
    {
        var a = Add("a"); var b = Add("b"); var c = Add("c");
        File.WriteAllBytes(a.Original, new byte[100]);
        File.WriteAllBytes(a.Annotations, new byte[10]);
        var export = Path.Combine(Dir, "Screenshots", "a.png");
        Directory.CreateDirectory(Path.GetDirectoryName(export)!);
        File.WriteAllBytes(export, new byte[200]);
        a.Export = b.Export = export;                          // the same file twice counts once
        c.Export = Path.Combine(Dir, "gone.png");              // a file no longer there counts nothing
        foreach (var r in new[] { a, b, c }) Db.Update(r);

        // Expected: 200 for the one export file counted once, 110 for a's original and
        // annotations, and 3, matching the three captures added.
        Assert.Equal((200L, 110L, 3L), _lib.Usage());
    }
}
