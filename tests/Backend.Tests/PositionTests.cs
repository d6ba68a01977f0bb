/*
 * Tests slot reordering over four slots a to d at positions 1 to 4. Order renders the active slots
 * as name plus position, so "d1a2b3c4" means d moved first. The repository's reorder and activity
 * rows are read through Eventually, since they appear later than the call returns.
 */
namespace Backend.Tests;

public class PositionTests
{
    static (Db db, long[] ids) Seed()
    {
        var db = new Db();
        db.Seed(new Slot { Name = "a", Position = 1 }, new Slot { Name = "b", Position = 2 }, new Slot { Name = "c", Position = 3 }, new Slot { Name = "d", Position = 4 });
        using var context = db.Open();
        return (db, context.Slots.OrderBy(d => d.Position).Select(d => d.Id).ToArray());
    }

    static string Order(ShopContext context) => string.Join("", context.Slots.Where(d => d.Status > 0).OrderBy(d => d.Position).AsEnumerable().Select(d => $"{d.Name}{d.Position}"));

    [Fact]
    public async Task UpdatesPosition_moves_a_row_and_renumbers_the_others()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new SlotRepository(context);

        // Moving d from 4 to 1 shifts the others down by one and writes a single activity row with
        // detail "Position: 4 => 1".
        Assert.True((await repository.UpdatesPosition(ids[3], 1, Db.User(5, 0))).IsSucceeded);

        Assert.Equal("d1a2b3c4", db.Eventually(Order, d => d == "d1a2b3c4"));
        Assert.Equal(new[] { "Position: 4 => 1" }, db.Eventually(c => c.CM_Actives.SingleOrDefault(), d => d != null).Details);
        // An unknown id is reported as a failed result with a message.
        Assert.Equal("File không tồn tại", (await repository.UpdatesPosition(42, 1)).Message);
    }

    [Fact]
    public async Task Updates_and_Deletes_of_a_positioned_row_start_the_reorder()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var slot = context.Slots.AsNoTracking().Single(d => d.Id == ids[0]);

        slot.Position = 3;
        // Moving a from 1 to 3 pulls b and c up, giving b1c2a3d4.
        Assert.True((await new SlotRepository(context).Updates(slot)).IsSucceeded);
        Assert.Equal("b1c2a3d4", db.Eventually(Order, d => d == "b1c2a3d4"));

        using var context2 = db.Open();
        // Deleting b closes its gap: c, a and d renumber to 1, 2 and 3, and a second activity row
        // appears.
        Assert.True((await new SlotRepository(context2).Deletes(ids[1])).IsSucceeded);
        Assert.Equal("c1a2d3", db.Eventually(Order, d => d == "c1a2d3"));
        db.Eventually(c => c.CM_Actives.Count(), n => n == 2);
    }

    [Fact]
    public async Task Position_helpers_read_only_active_rows()
    {
        var (db, ids) = Seed();
        using var _ = db;
        db.Seed(new Slot { Name = "deleted", Position = 9, Status = -2 });
        using var context = db.Open();

        // The deleted slot at 9 is ignored, so the next position is max 4 + 1 = 5. An empty set
        // returns the given default of 7.
        Assert.Equal(5, await context.Slots.GetNextPosition(CancellationToken.None));
        Assert.Equal(7, await context.Slots.Where(d => d.Position > 4).GetNextPosition(7));
        // Active slots come back untracked, in position order.
        var positions = await context.Slots.ToPositionLists();
        Assert.Equal(ids, positions.Select(d => d.Id));
        Assert.Empty(context.ChangeTracker.Entries());
        Assert.Equal(4, context.Slots.AsNoTracking().Single(d => d.Id == ids[3]).GetPosition());
        // A type without a position reads as 0.
        Assert.Equal(0, new Tag().GetPosition());

        var moved = positions.Single(d => d.Id == ids[0]);
        moved.Position = 3;
        // With a set to 3, SetPosition places it after c and renumbers every item from 1, giving
        // b, c, a, d at 1 to 4.
        Assert.Equal(new[] { ids[1], ids[2], ids[0], ids[3] }, positions.SetPosition(ids[0], false).Select(d => d.Id));
        Assert.Equal(new[] { 1, 2, 3, 4 }, positions.OrderBy(d => d.Position).Select(d => d.Position));
    }
}
