/*
 * Splits a bounding rectangle into one rectangle per positively weighted item, with each
 * rectangle's area proportional to that item's weight. Layout sorts items largest first and scales
 * weights into areas. It then fills rows across the shorter side of the space still free, growing
 * each row while Worst reports no worse aspect ratio, and cuts each finished row off that space.
 */
namespace Platform.Core.Storage;

public readonly record struct TreemapRect(double X, double Y, double W, double H)
{
    public double Area => W * H;
}

public sealed record TreemapItem<T>(T Item, double Weight, TreemapRect Rect);

public static class Treemap
{
    public static IReadOnlyList<TreemapItem<T>> Layout<T>(IEnumerable<(T Item, double Weight)> items, TreemapRect bounds)
    {
        var sorted = items.Where(i => i.Weight > 0).OrderByDescending(i => i.Weight).ToList();
        var result = new List<TreemapItem<T>>(sorted.Count);
        var total = sorted.Sum(i => i.Weight);
        // Empty input, all-zero weights or a flat bounds rectangle give an empty list.
        if (sorted.Count == 0 || total <= 0 || bounds.W <= 0 || bounds.H <= 0) return result;

        // Example: 4x2 bounds (area 8) with weights 3 and 1 (total 4) give scale 2, so the areas
        // are 6 and 2.
        var scale = bounds.Area / total;
        var scaled = sorted.Select(i => (i.Item, i.Weight, Area: i.Weight * scale)).ToList();
        var remaining = bounds;
        var index = 0;
        while (index < scaled.Count)
        {
            var side = Math.Min(remaining.W, remaining.H);
            var end = index + 1;
            var sum = scaled[index].Area;
            var worst = Worst(scaled, index, end, sum, side);
            while (end < scaled.Count)
            {
                var nextSum = sum + scaled[end].Area;
                var nextWorst = Worst(scaled, index, end + 1, nextSum, side);
                // Ties keep growing the row. In the example, area 6 alone scores 1.5 and adding
                // area 2 scores 8, so the first row holds only the first item.
                if (nextWorst > worst) break;
                worst = nextWorst;
                sum = nextSum;
                end++;
            }

            var horizontal = remaining.W >= remaining.H;
            // A row of total area sum must span side exactly, so its thickness is sum/side. In the
            // example this is 6/2 = 3, giving the rectangle (0,0,3,2) and leaving (3,0,1,2).
            var depth = sum / side;
            var offset = 0d;
            for (var i = index; i < end; i++)
            {
                var length = scaled[i].Area / depth;
                var rect = horizontal
                    ? new TreemapRect(remaining.X, remaining.Y + offset, depth, length)
                    : new TreemapRect(remaining.X + offset, remaining.Y, length, depth);
                result.Add(new TreemapItem<T>(scaled[i].Item, scaled[i].Weight, rect));
                offset += length;
            }

            // Math.Max keeps a rounding overshoot from producing a negative width or height.
            remaining = horizontal
                ? new TreemapRect(remaining.X + depth, remaining.Y, Math.Max(0, remaining.W - depth), remaining.H)
                : new TreemapRect(remaining.X, remaining.Y + depth, remaining.W, Math.Max(0, remaining.H - depth));
            index = end;
        }
        return result;
    }

    /// <summary>
    /// Scores a candidate row laid along side as the larger of side²·max/sum² and sum²/(side²·min),
    /// so lower values mean squarer rectangles.
    /// </summary>
    private static double Worst<T>(List<(T Item, double Weight, double Area)> s, int start, int end, double sum, double side)
    {
        var max = 0d;
        var min = double.MaxValue;
        for (var i = start; i < end; i++)
        {
            max = Math.Max(max, s[i].Area);
            min = Math.Min(min, s[i].Area);
        }
        var sideSquared = side * side;
        var sumSquared = sum * sum;
        return Math.Max(sideSquared * max / sumSquared, sumSquared / (sideSquared * min));
    }
}
