using Melbedor.Shared.Art;
using Melbedor.Shared.Maps;

namespace Melbedor.Tests;

public class MapGridTests
{
    // Row 0 is the top of the map: y runs from Height - 1 - row to Height - row.
    static MapGrid Grid(params string[] rows) => MapGrid.From(MapLayout.Parse(ArtTests.LayoutBlob(rows)));

    [Fact]
    public void FindPathGoesRoundAWallAndGivesUpPastItsBudget()
    {
        MapGrid grid = Grid(
            ".......",
            "...#...",
            "...#...",
            "...#...",
            ".......");
        Assert.False(grid.LineWalkable(1.5f, 3.5f, 5.5f, 3.5f));

        var path = grid.FindPath(1.5f, 3.5f, 5.5f, 3.5f, 1000).ToList();
        Assert.Equal((5.5f, 3.5f), path[^1]);
        (float x, float y) at = (1.5f, 3.5f);
        foreach (var next in path)
        {
            Assert.True(grid.LineWalkable(at.x, at.y, next.x, next.y));
            at = next;
        }
        Assert.Contains(path, p => p.y < 1f || p.y >= 4f);                              // round an end of the wall

        Assert.Empty(grid.FindPath(1.5f, 3.5f, 5.5f, 3.5f, 3));
    }

    [Fact]
    public void RegionOfSeparatesWalledOffAreas()
    {
        MapGrid grid = Grid(
            "..#..",
            "..#..",
            "..#..");
        int left = grid.RegionOf(0.5f, 0.5f), right = grid.RegionOf(4.5f, 2.5f);
        Assert.NotEqual(0, left);
        Assert.NotEqual(0, right);
        Assert.NotEqual(left, right);
        Assert.Equal(left, grid.RegionOf(1.5f, 2.5f));
        Assert.Equal(0, grid.RegionOf(2.5f, 1.5f));
        Assert.Equal(0, grid.RegionOf(-1f, 1f));
        // A target cut off from the start gets a path that ends on the start's side.
        Assert.Equal((1.5f, 1.5f), grid.FindPath(0.5f, 1.5f, 4.5f, 1.5f, 1000).Last());
    }
}
