/*
 * Tests the write path against a database opened per test, both through the context's save
 * overrides and through the ProductRepository and TagRepository methods. Each test opens fresh
 * contexts to read back what a write stored, so assertions see persisted rows rather than tracked
 * instances. Audit rows in CM_Actives are read through db.Eventually, and one test sleeps before
 * asserting that no log row exists. Visit assertions compare stored minute, hour, day and month
 * counts against the ToMinuteCount, ToHourCount, ToDayCount and ToMonthCount extensions.
 */
namespace Backend.Tests;

public class WriteTests
{
    /// <summary>
    /// Shared by several tests; the assertions below expect writes made with it to carry tenant 1
    /// and user 5.
    /// </summary>
    static readonly ClaimsPrincipal User5 = Db.User(5, 1);

    [Fact]
    public async Task Save_stamps_new_and_updated_records_and_the_no_tracking_save_does_not()
    {
        using var db = new Db();
        using (var context = db.Open())
        {
            var product = new Product { Name = "a" };
            // The value 7 passed here is what the assertions later expect in both UserCreated and
            // UserUpdated.
            product.Tracking(7);
            context.AddRange(product, new Visit(), new Visit { DateStarted = new DateTime(2026, 1, 2, 3, 4, 5), DateEnded = new DateTime(2026, 1, 2, 3, 44, 0) },
                new Article { Title = "x" });
            await context.SaveChangesAsync();
            context.Add(new Product { Id = 5, Name = "raw" });
            // A product saved this way is later expected to keep Status 0 and a default
            // DateCreated, unlike the stamped product saved above.
            await context.SaveChangesNoTrackingAsync();
        }

        Product stored;
        using (var context = db.Open())
        {
            stored = context.Products.Single(d => d.Name == "a");
            Assert.True(stored.Id > 0);
            // Status 2 and user 7 in both user columns are what SaveChangesAsync stamps on a new
            // tracked record.
            Assert.Equal((2, 7L, 7L), (stored.Status, stored.UserCreated, stored.UserUpdated));
            Assert.True(stored.DateCreated > DateTime.Now.AddMinutes(-1) && stored.DateUpdated >= stored.DateCreated);
            var raw = context.Products.Single(d => d.Id == 5);
            Assert.Equal((0, default(DateTime)), (raw.Status, raw.DateCreated));

            // Ordering by DateStarted puts the visit created without dates first, so visits[0] is
            // the one whose counts come from the save time.
            var visits = context.Visits.OrderBy(d => d.DateStarted).ToList();
            Assert.InRange(DateTime.Now.ToMinuteCount() - visits[0].MinuteCount, 0, 1);
            Assert.Equal((visits[0].DateTime.ToHourCount(), visits[0].DateTime.ToDayCount(), visits[0].DateTime.ToMonthCount()), (visits[0].HourCount, visits[0].DayCount, visits[0].MonthCount));
            // The start of 03:04:05 is expected to match the minute count of 03:04:59, so seconds
            // within a minute do not change it; the end at 03:44:00 is 40 minutes later.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 59).ToMinuteCount(), visits[1].StartedMinuteCount);
            Assert.Equal(visits[1].StartedMinuteCount + 40, visits[1].EndedMinuteCount);
            Assert.NotEqual(0, context.Articles.Single().LocaleGroupId);
        }

        using (var context = db.Open())
        {
            var product = context.Products.Single(d => d.Id == stored.Id);
            product.Name = "b";
            product.Tracking(9);
            // Moving the end to 04:04:00 makes it 60 minutes after the unchanged start, which the
            // later read checks.
            context.Visits.Single(d => d.StartedMinuteCount > 0).DateEnded = new DateTime(2026, 1, 2, 4, 4, 0);
            // The pause keeps the new DateUpdated strictly later than the first one, which the
            // assertion after this save relies on.
            Thread.Sleep(20);
            await context.SaveChangesAsync();
        }
        using (var context = db.Open())
        {
            var updated = context.Products.Single(d => d.Id == stored.Id);
            // An update changes only UserUpdated to 9; UserCreated and DateCreated keep their
            // insert values.
            Assert.Equal((7L, 9L, stored.DateCreated), (updated.UserCreated, updated.UserUpdated, updated.DateCreated));
            Assert.True(updated.DateUpdated > stored.DateUpdated);
            var visit = context.Visits.Single(d => d.StartedMinuteCount > 0);
            Assert.Equal(visit.StartedMinuteCount + 60, visit.EndedMinuteCount);
        }
    }

    [Fact]
    public async Task Inserts_validates_fills_the_tenant_and_logs_while_the_licence_adds_nothing()
    {
        using var db = new Db();
        using var context = db.Open();
        var repository = new ProductRepository(context);

        var product = new Product { Name = "a" };
        Assert.True((await repository.Inserts(product, User5)).IsSucceeded);
        // The repository fills TenantId with 1 from User5 even though the product was created
        // without one.
        Assert.Equal(1, product.TenantId);

        var active = db.Eventually(c => c.CM_Actives.SingleOrDefault(), d => d != null);
        // Active 2 marks an insert; ParentId holds the new product's Id as a string.
        Assert.Equal((2, product.Id.ToString(), 1L, 5L), (active.Active, active.ParentId, active.TenantId, active.UserCreated));
        // A separate context sees no Product row even though the insert succeeded and was logged.
        using (var read = db.Open()) Assert.Empty(read.Products);

        using var context2 = db.Open();
        // An insert without a principal still succeeds and adds a second log row.
        Assert.True((await new ProductRepository(context2).Inserts(new Product { Name = "b" })).IsSucceeded);
        db.Eventually(c => c.CM_Actives.Count(), n => n == 2);
        using (var read = db.Open()) Assert.Empty(read.Products);
    }

    [Fact]
    public async Task Inserts_refuses_a_model_that_fails_its_annotations()
    {
        using var db = new Db();
        using var context = db.Open();

        var response = await new ProductRepository(context).Inserts(new Product(), User5);

        Assert.Equal("The Name field is required.", response.Message);
        // Gives any log write time to appear before asserting that the refused insert logged
        // nothing.
        Thread.Sleep(200);
        using var read = db.Open();
        Assert.Empty(read.CM_Actives);
    }

    [Fact]
    public async Task Updates_writes_only_the_changed_columns_and_logs_them()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", Description = "old", TenantId = 1 });
        using var context = db.Open();
        var repository = new ProductRepository(context);
        var product = (await repository.GetLists(new ProductRequest())).Single();

        product.Name = "b";
        Assert.True((await repository.Updates(product, User5)).IsSucceeded);

        var active = db.Eventually(c => c.CM_Actives.SingleOrDefault(), d => d != null);
        Assert.Equal(1, active.Active);
        // Only the changed Name appears in Details, in the form "column: old => new"; Description
        // is not listed.
        Assert.Equal(new[] { "Name: a => b" }, active.Details);
        using var read = db.Open();
        var stored = read.Products.Single();
        // Description keeps "old" and UserUpdated becomes 5, so only the changed column and the
        // stamp were written.
        Assert.Equal(("b", "old", 5L), (stored.Name, stored.Description, stored.UserUpdated));
    }

    [Fact]
    public async Task Updates_without_a_change_writes_and_logs_nothing()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", TenantId = 1, Image = new NImage { Url = "i.png" } }, new Tag { Name = "t" });
        using var context = db.Open();
        var repository = new ProductRepository(context);
        var product = await repository.GetById(context.Products.AsNoTracking().Single().Id);

        // The product is updated exactly as read, so nothing differs and no write or log row is
        // expected for it.
        Assert.True((await repository.Updates(product, User5)).IsSucceeded);
        using var context2 = db.Open();
        var tag = context2.Tags.AsNoTracking().Single();
        tag.Name = "u";
        Assert.True((await new TagRepository(context2).Updates(tag)).IsSucceeded);

        db.Eventually(c => c.CM_Actives.Count(), n => n > 0);
        using var read = db.Open();
        // The single log row belongs to the tag, confirming the unchanged product added none.
        Assert.Equal(tag.Id.ToString(), read.CM_Actives.Single().ParentId);
        var stored = read.Products.Single();
        // DateUpdated equals the value read before the update and UserUpdated stays 0, so the
        // product row was not rewritten.
        Assert.Equal((product.DateUpdated, 0L), (stored.DateUpdated, stored.UserUpdated));
    }

    [Fact]
    public async Task Updates_refuses_unknown_records_missing_rights_and_other_tenants()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", TenantId = 1 }, new Product { Name = "locked", TenantId = 1, IsEdit = false, IsRemove = false }, new Tag { Name = "t" });
        using var context = db.Open();
        var repository = new ProductRepository(context);
        var product = context.Products.AsNoTracking().Single(d => d.Name == "a");
        var locked = context.Products.AsNoTracking().Single(d => d.Name == "locked");

        // An Id that does not exist returns this message.
        Assert.Equal("File không tồn tại", (await repository.Updates(new Product { Id = 42, Name = "x" }, User5)).Message);
        // With IsEdit and IsRemove false, both Updates and Deletes return the rights message.
        Assert.Equal("Bạn không có quyền này", (await repository.Updates(locked, User5)).Message);
        Assert.Equal("Bạn không có quyền này", (await repository.Deletes(locked.Id, User5)).Message);
        // The principal built from 6 and 2, and the call with no principal, are both refused with
        // the same rights message.
        Assert.Equal("Bạn không có quyền này", (await repository.Updates(product, Db.User(6, 2))).Message);
        Assert.Equal("Bạn không có quyền này", (await repository.Updates(product)).Message);
        // Deleting Id 0 returns the not-found message for both repositories.
        Assert.Equal("File không tồn tại", (await repository.Deletes(0)).Message);
        Assert.Equal("File không tồn tại", (await new TagRepository(context).Deletes(0)).Message);

        product.Name = "by full";
        // The same arguments plus "full" succeed where the call without it was refused, and
        // exactly one log row results.
        Assert.True((await repository.Updates(product, Db.User(6, 2, "full"))).IsSucceeded);
        db.Eventually(c => c.CM_Actives.Count(), n => n == 1);
    }

    [Fact]
    public async Task Updates_of_a_projection_writes_its_fields()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", Description = "kept", TenantId = 1 });
        using var context = db.Open();
        var id = context.Products.AsNoTracking().Single().Id;

        // The projection carries only Id and Name, yet the update is logged like a change to the
        // product itself.
        Assert.True((await new ProductRepository(context).Updates(new ProductView { Id = id, Name = "b" }, User5)).IsSucceeded);

        var active = db.Eventually(c => c.CM_Actives.SingleOrDefault(), d => d != null);
        Assert.Equal(new List<string> { "Name: a => b" }, active.Details);
        using var read = db.Open();
        // Description stays "kept", so only the projection's fields are written.
        Assert.Equal(("b", "kept"), (read.Products.Single().Name, read.Products.Single().Description));
    }

    [Fact]
    public async Task Deletes_is_soft_for_tracked_records_and_physical_otherwise()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", TenantId = 1 }, new Tag { Name = "t" });
        using var context = db.Open();
        var productId = context.Products.AsNoTracking().Single().Id;
        var tagId = context.Tags.AsNoTracking().Single().Id;

        Assert.True((await new ProductRepository(context).Deletes(productId, User5)).IsSucceeded);
        Assert.True((await new TagRepository(db.Open()).Deletes(tagId)).IsSucceeded);

        using var read = db.Open();
        var product = read.Products.Single();
        // The tracked product is kept with Status -2 and UserUpdated 5 rather than being removed.
        Assert.Equal((-2, 5L), (product.Status, product.UserUpdated));
        // The tag has no tracking columns, so its row is physically removed.
        Assert.Empty(read.Tags);
        // Both deletions log Active -2; ordering by UserCreated and reversing puts the product's
        // row, created by user 5, before the tag's row with user 0.
        Assert.Equal(new[] { (-2, productId.ToString(), 5L), (-2, tagId.ToString(), 0L) },
            read.CM_Actives.AsEnumerable().Select(d => (d.Active, d.ParentId, d.UserCreated)).OrderBy(d => d.UserCreated).Reverse());
    }

    [Fact]
    public async Task InsertActiveSave_saves_the_row_with_its_user()
    {
        using var db = new Db();
        using var context = db.Open();

        await new TagRepository(context).InsertActiveSave(new CM_Active { Active = 1, Name = "note" }, User5);

        using var read = db.Open();
        // InsertActiveSave stores the row with UserCreated 5 from the principal and Status 2,
        // though neither was set on the object passed in.
        Assert.Equal(("note", 5L, 2), (read.CM_Actives.Single().Name, read.CM_Actives.Single().UserCreated, read.CM_Actives.Single().Status));
    }
}
