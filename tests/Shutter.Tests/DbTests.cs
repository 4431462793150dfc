/*
 * Tests for the capture store. Each test gets a new temporary data folder, named through the
 * Paths.Variable environment variable, and a Db opened on it. The tests add rows through Add and
 * then check search, filters, sorting, limits, the app and tag lists, expiry, updates and saved
 * settings. Parallel runs are turned off for the whole assembly because the folder is chosen
 * through a process-wide environment variable, so tests running at the same time would share it.
 */
using Microsoft.Data.Sqlite;
using Shutter.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shutter.Tests;

/// <summary>A fresh data folder (SHUTTER_DATA) and Db for each test.</summary>
public abstract class DataTest : IDisposable
{
    /// <summary>
    /// A GUID makes the folder unique for each test instance. The folder is not created here, which
    /// is why Dispose checks that it exists before deleting it.
    /// </summary>
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "shutter-tests-" + Guid.NewGuid().ToString("N"));
    protected Db Db;

    protected DataTest()
    {
        // This is set before the Db is built so that the new Db opens this test's folder.
        Environment.SetEnvironmentVariable(Paths.Variable, Dir);
        Db = new Db();
    }

    public void Dispose()
    {
        Db.Dispose();
        // Pooled SQLite connections can keep the database file open, and the recursive delete
        // below could then fail.
        SqliteConnection.ClearAllPools();
        // Clearing the variable keeps this test's folder from carrying over into whatever runs
        // next.
        Environment.SetEnvironmentVariable(Paths.Variable, null);
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    /// <summary>
    /// A DateTime without a kind is read as local time. For example, 2024-03-05 12:00 local becomes
    /// Unix milliseconds at that zone's offset.
    /// </summary>
    protected static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    protected CaptureRow Add(string title = "", long created = 0, string app = "", string tags = "", bool fav = false,
        string mode = "region", int w = 10, int h = 10)
    {
        // A created value of 0 means the default of 2024-03-05 12:00 local, so a row can never be
        // given the timestamp 0 through this helper.
        var r = new CaptureRow { Title = title, Created = created == 0 ? Ms(new DateTime(2024, 3, 5, 12, 0, 0)) : created,
            App = app, Tags = tags, Favourite = fav, Mode = mode, Width = w, Height = h };
        Db.Add(r);
        return r;
    }

    /// <summary>
    /// The titles keep the order Db.Find returns, so assertions on them also check the sort.
    /// </summary>
    protected string[] Titles(LibraryQuery q) => Db.Find(q).Select(r => r.Title).ToArray();
}

public sealed class DbTests : DataTest
{
    /// <summary>
    /// The 23:30 time falls on 6 March in UTC for zones west of UTC. The date search therefore has
    /// to use the local date to match "2024-03-05".
    /// </summary>
    [Theory]
    [InlineData("quarterly")]   // title
    [InlineData("EXCEL")]       // app, any case
    [InlineData("budget")]      // tags
    [InlineData("scroll")]      // mode
    [InlineData("2024-03-05")]  // the local date
    public void AddedCaptureIsFoundBySearch(string term)
    {
        var r = Add("Quarterly report", Ms(new DateTime(2024, 3, 5, 23, 30, 0)), "Excel", "work,budget", mode: "scroll");
        Add("other", Ms(new DateTime(2023, 1, 1, 12, 0, 0)), "Notepad", "home", mode: "region");
        var found = Assert.Single(Db.Find(new LibraryQuery(term)));
        Assert.Equal((r.Id, "Quarterly report", "Excel", "work,budget", "scroll"), (found.Id, found.Title, found.App, found.Tags, found.Mode));
    }

    [Fact]
    public void SeveralWordsNarrow()
    {
        // The query's words are split on any run of whitespace, and a row must match every word:
        // only "alpha beta" holds both words.
        Add("alpha beta"); Add("alpha gamma"); Add("beta gamma");
        Assert.Equal(new[] { "alpha beta" }, Titles(new LibraryQuery("  alpha   beta ")));
        Assert.Equal(2, Titles(new LibraryQuery("alpha")).Length);
    }

    /// <summary>
    /// %, _ and \ have special meaning in SQL LIKE patterns. "500 off", "axb" and "xy" are the rows
    /// that would match if these characters were not taken literally.
    /// </summary>
    [Theory]
    [InlineData("50%", "50% off")]
    [InlineData("a_b", "a_b")]
    [InlineData(@"x\y", @"x\y")]
    public void WildcardsInSearchAreLiteral(string term, string only)
    {
        foreach (var t in new[] { "50% off", "500 off", "a_b", "axb", @"x\y", "xy" }) Add(t);
        Assert.Equal(new[] { only }, Titles(new LibraryQuery(term)));
    }

    [Fact]
    public void TagMatchesOnlyWhole()
    {
        // Tags are matched as whole comma-separated entries, so "workshop" and "homework" do not
        // match "work" or "home".
        Add("one", tags: "work,home"); Add("two", tags: "workshop,homework"); Add("three", tags: "home");
        Assert.Equal(new[] { "one" }, Titles(new LibraryQuery(Tag: "work")));
        Assert.Equal(new[] { "one", "three" }, Titles(new LibraryQuery(Tag: "home", Sort: "title")));
    }

    [Fact]
    public void FavouritesOnly()
    {
        Add("plain"); Add("starred", fav: true);
        Assert.Equal(new[] { "starred" }, Titles(new LibraryQuery(FavouritesOnly: true)));
    }

    [Fact]
    public void RangeIncludesFromAndExcludesTo()
    {
        // Without a sort the results come newest first, so the expected titles appear in reverse
        // order of creation.
        Add("before", 1_000); Add("from", 2_000); Add("middle", 2_500); Add("to", 3_000);
        Assert.Equal(new[] { "middle", "from" }, Titles(new LibraryQuery(From: 2_000, To: 3_000)));
        Assert.Equal(new[] { "to", "middle", "from" }, Titles(new LibraryQuery(From: 2_000)));
        Assert.Equal(new[] { "before" }, Titles(new LibraryQuery(To: 2_000)));
    }

    /// <summary>
    /// Titles and apps are mixed in case so that the sort order shows case is ignored. An ordinal
    /// sort would put "Bravo" before "alpha". By area, Bravo is 900, alpha 400 and charlie 100.
    /// Sorting by app orders the rows by their apps alpha, Bravo, charlie, which gives the titles
    /// charlie, alpha, Bravo. An unknown sort name gives the newest-first order.
    /// </summary>
    [Theory]
    [InlineData("newest", "alpha charlie Bravo")]
    [InlineData("oldest", "Bravo charlie alpha")]
    [InlineData("largest", "Bravo alpha charlie")]
    [InlineData("app", "charlie alpha Bravo")]
    [InlineData("title", "alpha Bravo charlie")]
    [InlineData("nonsense", "alpha charlie Bravo")]
    public void Sorts(string sort, string expected)
    {
        Add("Bravo", 1_000, "charlie", w: 30, h: 30);
        Add("charlie", 2_000, "alpha", w: 10, h: 10);
        Add("alpha", 3_000, "Bravo", w: 20, h: 20);
        Assert.Equal(expected, string.Join(' ', Titles(new LibraryQuery(Sort: sort))));
    }

    [Fact]
    public void LimitKeepsTheFirstRows()
    {
        // The limit is applied after the newest-first sort, so the rows kept are t5 and t4, not
        // the first two added.
        for (var i = 1; i <= 5; i++) Add("t" + i, i * 1_000);
        Assert.Equal(new[] { "t5", "t4" }, Titles(new LibraryQuery(Limit: 2)));
    }

    [Fact]
    public void AppsAreDistinctNonEmptyAndSortedWithoutCase()
    {
        // An ordinal sort would put "Excel" before "bash". The duplicate "notepad" and the empty
        // app must each drop out.
        Add(app: "notepad"); Add(app: ""); Add(app: "Excel"); Add(app: "notepad"); Add(app: "bash");
        Assert.Equal(new[] { "bash", "Excel", "notepad" }, Db.Apps());
    }

    [Fact]
    public void TagsAppearOnceWhateverTheirCase()
    {
        Add(tags: "Work,home"); Add(tags: "work"); Add(tags: "HOME,zeta"); Add(tags: "");
        var tags = Db.Tags();
        // The comparison ignores case because the test does not fix which spelling of a tag is
        // kept, only that each tag appears once.
        Assert.Equal(new[] { "home", "work", "zeta" }, tags, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void ExpiredLeavesFavourites()
    {
        // "edge" at exactly the 5000 cutoff is not expired, so the cutoff is exclusive. The old
        // favourite is kept although it is older.
        Add("old", 1_000); Add("old favourite", 1_000, fav: true); Add("edge", 5_000); Add("new", 9_000);
        Assert.Equal(new[] { "old" }, Db.Expired(5_000).Select(r => r.Title));
    }

    [Fact]
    public void UpdateGetAndRemove()
    {
        var r = Add("shot", 1_000, tags: "a");
        // Every column that Update writes is changed here so that each change can be read back
        // through Get.
        r.Export = "/x/y.png"; r.Bytes = 1234; r.Favourite = true; r.Tags = "b,c"; r.Edited = true; r.Width = 640; r.Height = 480;
        r.Title = "ignored";   // Update does not rewrite the title
        Db.Update(r);
        var g = Db.Get(r.Id)!;
        Assert.Equal(("/x/y.png", 1234L, true, "b,c", true, 640, 480, "shot"), (g.Export, g.Bytes, g.Favourite, g.Tags, g.Edited, g.Width, g.Height, g.Title));
        Db.Remove(r.Id);
        Assert.Null(Db.Get(r.Id));
        Assert.Equal(0, Db.Count());
    }

    /// <summary>
    /// The current Db is disposed before a new one opens the same folder. The field is reassigned
    /// so that Dispose later closes the new one.
    /// </summary>
    private Db Reopen()
    {
        Db.Dispose();
        return Db = new Db();
    }

    [Fact]
    public void SavedSettingsAreReadBackByANewDb()
    {
        var s = Db.Settings;
        s.NamePattern = "{app} {counter}"; s.Counter = 42; s.RetentionDays = 7; s.Format = "webp"; s.SaveFolder = "/pics";
        Db.SaveSettings();
        var t = Reopen().Settings;
        Assert.Equal(("{app} {counter}", 42, 7, "webp", "/pics"), (t.NamePattern, t.Counter, t.RetentionDays, t.Format, t.SaveFolder));
    }

    [Fact]
    public void MissingHotkeyComesFromDefaultsWhileAChangedOneStays()
    {
        // Region is changed and Window is removed before saving, to show how loading treats a
        // changed key and a missing one.
        Db.Settings.Hotkeys[Modes.Region] = new HotkeyChoice(Native.MOD_SHIFT, 'Q');
        Db.Settings.Hotkeys.Remove(Modes.Window);
        Db.SaveSettings();
        var keys = Reopen().Settings.Hotkeys;
        Assert.Equal((Native.MOD_SHIFT, (int)'Q'), (keys[Modes.Region].Mods, keys[Modes.Region].Key));
        // The removed Window key comes back on load with the default of Ctrl+Alt+W.
        Assert.Equal((Native.MOD_CONTROL | Native.MOD_ALT, (int)'W'), (keys[Modes.Window].Mods, keys[Modes.Window].Key));
    }

    [Fact]
    public void UnreadableSettingsGiveTheDefaults()
    {
        // Invalid JSON stored under the "settings" key must not stop a new Db from loading; it
        // gets the default settings instead.
        Db.SetState("settings", "not json");
        var s = Reopen().Settings;
        Assert.Equal(("Shutter {date} {time}", 1, "png", 0), (s.NamePattern, s.Counter, s.Format, s.RetentionDays));
        Assert.Equal(Settings.DefaultHotkeys().Keys.Order(), s.Hotkeys.Keys.Order());
    }
}
