/*
 * Chooses which stacks go into a neighbour's grid basket within its free cells, its free weight
 * and per-config unit allowances. Plan shortlists whole stacks and runs a branch-and-bound Search
 * over placements for the highest score. Goal packs greedily through a Packer, optionally
 * splitting stacks, until the score gain reaches a target, and hands a dying neighbour or a
 * non-positive goal over to Plan. Both score through one Scorer, which adds rated values and a
 * bonus per newly brought wished category, and both lay pieces on a Grid bit set of at most 62
 * cells. Limits builds the allowance map both paths use: null means unlimited, and a config it
 * does not name gets zero.
 */
namespace NeighborBasket.Core;

/// <summary>
/// Plans what to put into a neighbor's basket from the stacks at hand: either the best fit by score, or just enough to reach a score goal.
/// </summary>
public static class FillPlan
{
    public const int FoodCategory = 1; // the only category a dying neighbor is given

    /// <summary>Steps the search takes before it settles for the best plan found so far.</summary>
    public const int SearchBudget = 400_000;

    // added to the goal, so a fill toward it stops only once the goal is surely reached
    private const double PartMargin = 0.25;

    /// <summary>
    /// What one item of a stack brings to the wish's score, and what the whole stack brings.
    /// </summary>
    public static (double One, double Stack) ItemGain(Candidate item, BasketWish wish, IReadOnlyCollection<int> categoriesInBasket, Rates rates)
    {
        // The scorer is built as for a living neighbour with the wished categories, so the
        // category bonus counts.
        var scorer = new Scorer(Wanted(wish).ToList(), categoriesInBasket, rates, false);
        // One scores one unit with its value zeroed, which leaves only the bonus when the
        // category is wished and absent, then adds the stack's rated value spread over its units.
        // Example: a wished, absent category rated 12 over 4 units with a bonus of 5 gives 5 + 3 =
        // 8 per item and 12 + 5 = 17 for the stack.
        return (scorer.Score(new[] { item.Part(1) with { Value = 0 } }) + scorer.Rated(item) / Math.Max(1, item.Count), scorer.Score(new[] { item }));
    }

    /// <summary>
    /// Fills the basket toward a score goal: first the cheapest stack of each wished category the basket lacks, then more stacks until
    /// the goal is reached. A dying neighbor or no goal at all gets the best plan instead.
    /// </summary>
    public static FillResult Goal(BasketWish wish, IReadOnlyList<Candidate> sources, Basket basket, Rates rates, int goal, double scoreNow,
        bool canSplit, IReadOnlyDictionary<int, int>? limits = null)
    {
        // This comes before the neighbour checks below because Plan repeats them itself.
        if (wish.IsDying || goal <= 0) return Plan(wish, sources, basket, rates, limits); // no goal to reach, so the best plan

        if (!wish.IsActive) return Stopped(FillStop.NoNeighbor);
        if (wish.IsAway) return Stopped(FillStop.Away);
        var wanted = Wanted(wish).ToList();
        if (wanted.Count == 0) return Stopped(FillStop.Pending);
        // A positive StageLeft caps the goal, so the fill never aims above it.
        if (wish.StageLeft > 0) goal = Math.Min(goal, wish.StageLeft);
        // Example: goal 10 and scoreNow 7 give a gap of 3.25, which the packer's gain must reach;
        // with scoreNow 10 the gap is 0.25, and the next check treats that as met.
        var gap = goal + PartMargin - scoreNow;
        if (gap <= PartMargin) return Stopped(FillStop.GoalMet);

        var grid = new Grid(basket.Cols, basket.Rows, basket.Taken);
        if (grid.FreeCount == 0 || basket.FreeWeight <= 0) return Stopped(FillStop.Full);

        var owned = sources.Where(item => item.IsUsable).ToList();
        var heldCategories = basket.CategoriesInBasket;
        // A wished category counts as missing only when the basket lacks it and no usable stack
        // has it, even a stack its limit later bars.
        var missing = wanted.Where(category => !heldCategories.Contains(category) && owned.All(item => item.Category != category)).ToList();
        var scorer = new Scorer(wanted, heldCategories, rates, false);
        var packer = new Packer(grid, basket.FreeWeight, scorer, limits, canSplit);
        // Only configs with no allowance left are dropped. A stack partly over its allowance
        // stays, since the packer may take part of it when splitting.
        var usable = owned.Where(item => Allowed(limits, item.ConfigId) > 0).ToList();

        // first the cheapest stack of each wished category the basket lacks, a single unit of it when stacks may be split
        foreach (var category in wanted.Where(category => !heldCategories.Contains(category)))
        {
            // Gain is the score of everything packed so far, so an earlier pick may already close
            // the gap.
            if (packer.Gain >= gap) break;
            var candidates = usable.Where(item => item.Category == category && !packer.Has(item)).ToList();
            // With splitting, the order is lowest unit value, then the biggest stack, then item
            // id; without splitting, it is the lowest whole-stack value.
            var ordered = canSplit
                ? candidates.OrderBy(item => item.UnitValue).ThenByDescending(item => item.Count).ThenBy(item => item.ItemId)
                : candidates.OrderBy(item => item.Value).ThenBy(item => item.ItemId);
            // The first stack that is added ends the category. A failed TryAdd, for lack of room,
            // weight or allowance, falls through to the next cheapest.
            foreach (var item in ordered)
                if (packer.TryAdd(item, canSplit ? 1 : item.Count)) break;
        }

        // then, until the goal is reached: the wished stacks first, the others after
        foreach (var wished in new[] { true, false })
        {
            // Unwished stacks are tried only after the wished ones can no longer close the gap,
            // and stacks rated zero or less are never added here.
            var leftover = usable.Where(item => scorer.IsWished(item) == wished && scorer.Rated(item) > 0).ToList();
            while (packer.Gain < gap)
            {
                var need = gap - packer.Gain;
                // Splitting takes the highest-valued stack with units left and trims its count
                // below; without splitting, Covering picks a whole stack not yet packed.
                var best = canSplit
                    ? leftover.Where(packer.HasUnitsLeft).OrderByDescending(item => item.Value).ThenBy(item => item.ItemId).FirstOrDefault()
                    : Covering(leftover.Where(item => !packer.Has(item)), scorer, need);
                if (best is null) break;
                // Units are rounded up from the rated value per unit. Example: a need of 3.25 at 2
                // per unit gives 2 units, capped by what the stack and its config still have.
                var units = canSplit ? Math.Min(packer.UnitsLeft(best), (int)Math.Ceiling(need / (scorer.Rated(best) / best.Count))) : best.Count;
                // A stack that cannot be added leaves this pass. A successful add always adds
                // units or a new stack, so the loop keeps moving.
                if (!packer.TryAdd(best, units)) leftover.Remove(best);
            }
        }
        var plan = packer.Picks();
        // An empty plan with categories missing is still returned, so the caller gets the missing
        // list. Capped means some stack has more units than its config allows; NothingPacks
        // covers every other empty outcome.
        if (plan.Count == 0 && missing.Count == 0)
            return Stopped(owned.Any(item => item.Count > Allowed(limits, item.ConfigId)) ? FillStop.Capped : FillStop.NothingPacks);
        // The score covers only the packed units, not scoreNow, rounded to the nearest whole
        // number.
        return new FillResult(plan, missing, FillStop.None, false, (int)Math.Round(scorer.Score(plan.Select(pick => pick.Item))));
    }

    /// <returns>The score the items would give toward the wish: their rated values plus a fixed part per wished category they bring.</returns>
    public static double Score(IEnumerable<Candidate> items, BasketWish wish, IReadOnlyCollection<int> categoriesInBasket, Rates rates)
        => new Scorer(wish.IsDying ? new List<int>() : Wanted(wish).ToList(), categoriesInBasket, rates, wish.IsDying).Score(items);

    /// <summary>
    /// How many more items of each config may go into the basket: the share of what there is at home and in the basket together,
    /// less what the basket already holds. Null when the whole may go.
    /// </summary>
    public static IReadOnlyDictionary<int, int>? Limits(IEnumerable<Candidate> home, IEnumerable<Candidate> inBasket, int sharePercent)
    {
        // At 100 percent or more every config may go whole, and null signals that.
        if (sharePercent >= 100) return null;
        var share = Math.Max(0, sharePercent);
        var held = inBasket.GroupBy(item => item.ConfigId).ToDictionary(kind => kind.Key, kind => kind.Sum(item => Math.Max(0, item.Count)));
        // Allowance is (home + basket) * share / 100 in integer division, less what the basket
        // holds, never below zero. Example: 8 at home, 2 in the basket and 50 percent give 10 * 50
        // / 100 - 2 = 3. Counts are summed as long, and negative counts count as zero. Configs
        // found only in the basket get no entry, so Allowed reads zero for them.
        return home.GroupBy(item => item.ConfigId).ToDictionary(kind => kind.Key, kind => (int)Math.Max(0L, (kind.Sum(item => (long)Math.Max(0, item.Count)) + held.GetValueOrDefault(kind.Key)) * share / 100 - held.GetValueOrDefault(kind.Key)));
    }

    /// <summary>How many items of a config may go to the basket: any number without limits, none for a config the limits do not name.</summary>
    private static int Allowed(IReadOnlyDictionary<int, int>? limits, int configId) => limits is null ? int.MaxValue : limits.GetValueOrDefault(configId);

    /// <summary>The lowest-rated stack that covers what is left, else the highest-rated one; null when there is none.</summary>
    private static Candidate? Covering(IEnumerable<Candidate> stacks, Scorer scorer, double left)
    {
        var all = stacks.ToList();
        // Example: with 5 left and stacks rated 3, 6 and 9, the 6 is taken. With 10 left none
        // covers it, so the 9 is taken to close as much as possible.
        return all.Where(item => scorer.Rated(item) >= left).OrderBy(scorer.Rated).ThenBy(item => item.ItemId).FirstOrDefault()
               ?? all.OrderByDescending(scorer.Rated).ThenBy(item => item.ItemId).FirstOrDefault();
    }

    // ---- the plan itself ----------------------------------------------------------------------------------------------

    /// <summary>What to put in the basket from what is in vicinity, and what is missing for it.</summary>
    public static FillResult Plan(BasketWish wish, IReadOnlyList<Candidate> sources, Basket basket, Rates rates, IReadOnlyDictionary<int, int>? limits = null)
    {
        if (!wish.IsActive) return Stopped(FillStop.NoNeighbor);
        if (wish.IsAway) return Stopped(FillStop.Away);
        // what counts toward the score: each category once, the crisis category first.
        // A dying neighbor wants only food.
        var wanted = wish.IsDying ? new List<int>() : Wanted(wish).ToList();
        if (!wish.IsDying && wanted.Count == 0) return Stopped(FillStop.Pending); // the needs are not published yet
        var grid = new Grid(basket.Cols, basket.Rows, basket.Taken);
        if (grid.FreeCount == 0 || basket.FreeWeight <= 0) return Stopped(FillStop.Full);
        if (wish.IsDying) limits = null; // a dying neighbor gets all the food there is
        // For a dying neighbour only food stacks are considered at all.
        var usable = sources.Where(item => item.IsUsable && (!wish.IsDying || item.Category == FoodCategory)).ToList();
        var buyable = usable.Where(item => item.Count <= Allowed(limits, item.ConfigId)).ToList(); // a stack over its config's limit can not go whole
        // what is wished for and is neither in the basket nor at hand
        var heldCategories = basket.CategoriesInBasket;
        // For a dying neighbour the only possible missing category is food, reported when no food
        // stack is usable.
        var missing = wish.IsDying
            ? usable.Count == 0 ? new List<int> { FoodCategory } : new List<int>()
            : wanted.Where(category => !heldCategories.Contains(category) && usable.All(item => item.Category != category)).ToList();
        var scorer = new Scorer(wanted, heldCategories, rates, wish.IsDying);
        // Only whole stacks within their allowance reach the shortlist, and its order is the order
        // in which the search tries them.
        var shortlist = Shortlist(buyable, scorer, grid);
        var plan = new Search(grid, shortlist, scorer, basket.FreeWeight, limits).Run();
        var score = (int)Math.Round(scorer.Score(plan.Select(pick => pick.Item)));
        if (plan.Count == 0 && missing.Count == 0)
            return Stopped(usable.Any(item => item.Count > Allowed(limits, item.ConfigId)) ? FillStop.Capped : FillStop.NothingPacks);
        return new FillResult(plan, missing, FillStop.None, wish.IsDying, score);
    }

    /// <summary>The wished categories, each once: the crisis category first, then the published ones unless they are still pending.</summary>
    private static IEnumerable<int> Wanted(BasketWish wish)
    {
        var seen = new HashSet<int>();
        // The crisis category is yielded even while the wish is pending.
        if (wish.CrisisCategory is int crisis && seen.Add(crisis)) yield return crisis;
        // While the wish is pending only the crisis category counts, so a pending wish without one
        // yields nothing and both callers stop with Pending.
        if (wish.IsPending) yield break;
        foreach (var category in wish.Categories)
            if (seen.Add(category)) yield return category;
    }

    /// <summary>
    /// The stacks worth searching over: per size, as many of the best rated and of the best rated per weight as could fit in the free cells,
    /// and the two best rated of each wished category; best value per cell first.
    /// </summary>
    private static List<Candidate> Shortlist(List<Candidate> usable, Scorer scorer, Grid grid)
    {
        var kept = new Dictionary<long, Candidate>();
        foreach (var size in usable.GroupBy(item => (item.Width, item.Height)))
        {
            // fits counts how many pieces of this size the free cells could hold by count alone,
            // ignoring shape. Example: 10 free cells and a 2 x 2 size give 2, so at most 2 by
            // value and 2 by weight are kept. A size larger than all the free cells is skipped.
            var fits = grid.FreeCount / (size.Key.Width * size.Key.Height);
            if (fits == 0) continue;
            var byValue = size.OrderByDescending(scorer.Rated).ThenBy(item => item.Weight).ThenBy(item => item.ItemId);
            // A weight below 1 counts as 1, so very light items get no outsized ratio and zero
            // never divides.
            var byWeight = size.OrderByDescending(item => scorer.Rated(item) / Math.Max(1, item.Weight)).ThenBy(item => item.ItemId);
            foreach (var item in byValue.Take(fits).Concat(byWeight.Take(fits)))
                kept[item.ItemId] = item;
            // The two best of each wished category are kept even when they lose on value, so the
            // search can still earn that category's bonus.
            foreach (var category in size.Where(scorer.IsWished).GroupBy(item => item.Category))
                foreach (var item in category.OrderByDescending(scorer.Rated).ThenBy(item => item.ItemId).Take(2))
                    kept[item.ItemId] = item;
        }
        // Keying by item id keeps a stack that several rules pick only once. Putting the best
        // rated value per cell first lets the search find dense plans early, which tightens its
        // bound sooner.
        return kept.Values.OrderByDescending(item => scorer.Rated(item) / item.Area).ThenBy(item => item.ItemId).ToList();
    }

    /// <summary>
    /// A stopped result carries no picks, no missing categories and a score of zero.
    /// </summary>
    private static FillResult Stopped(FillStop stop) => new(Array.Empty<Pick>(), Array.Empty<int>(), stop, false, 0);

    private sealed class Scorer
    {
        private readonly HashSet<int> _wished;
        private readonly IReadOnlyCollection<int> _inBasket;
        private readonly Rates _rates;
        private readonly bool _isDying;

        public Scorer(List<int> wished, IReadOnlyCollection<int> inBasket, Rates rates, bool isDying)
        {
            _wished = wished.ToHashSet();
            _inBasket = inBasket;
            _rates = rates;
            _isDying = isDying;
        }

        /// <summary>
        /// A dying neighbour earns no category bonus, so only raw values count.
        /// </summary>
        public int HitPerCategory => _isDying ? 0 : _rates.HitPerCategory;

        public bool IsWished(Candidate item) => _wished.Contains(item.Category);

        /// <summary>True when the item brings a wished category the basket does not hold yet.</summary>
        public bool CanHit(Candidate item) => !_isDying && IsWished(item) && !_inBasket.Contains(item.Category);

        /// <summary>The item's value at the hit rate when its category is wished, at the miss rate otherwise; for a dying neighbor the plain value.</summary>
        public double Rated(Candidate item) => _isDying ? item.Value : (double)item.Value * (IsWished(item) ? _rates.HitRate : _rates.MissRate);

        public double Score(IEnumerable<Candidate> items)
        {
            var hits = new HashSet<int>();
            var total = 0.0;
            foreach (var item in items)
            {
                total += Rated(item);
                if (CanHit(item)) hits.Add(item.Category);
            }
            // Example: two stacks of one wished, absent category rated 3 and 4 with a bonus of 5
            // score 3 + 4 + 5 = 12; the second stack adds no second bonus.
            return total + hits.Count * HitPerCategory;
        }
    }

    /// <summary>
    /// Goal's greedy placer. A stack gets one spot on its first add, and later units of it join
    /// that spot.
    /// </summary>
    private sealed class Packer
    {
        private readonly Grid _grid;
        private readonly float _freeWeight;
        private readonly Scorer _scorer;
        private readonly IReadOnlyDictionary<int, int>? _limits;
        private readonly bool _canSplit;
        private readonly List<(Candidate Stack, int X, int Y)> _spots = new();
        /// <summary>
        /// Units taken so far per item id; a present key means the stack already has its spot.
        /// </summary>
        private readonly Dictionary<long, int> _units = new();
        private readonly Dictionary<int, int> _byKind = new();
        /// <summary>
        /// Cells covered so far, starting from the basket's taken cells.
        /// </summary>
        private long _closed;
        private float _weight;

        public Packer(Grid grid, float freeWeight, Scorer scorer, IReadOnlyDictionary<int, int>? limits, bool canSplit)
        {
            _grid = grid;
            _freeWeight = freeWeight;
            _scorer = scorer;
            _limits = limits;
            _canSplit = canSplit;
            _closed = grid.Taken;
        }

        public double Gain { get; private set; }

        public bool Has(Candidate item) => _units.ContainsKey(item.ItemId);

        /// <summary>
        /// The lesser of the units the stack still has and the units its config may still send.
        /// </summary>
        public int UnitsLeft(Candidate item) => Math.Min(item.Count - (_units.TryGetValue(item.ItemId, out var held) ? held : 0), KindLeft(item.ConfigId));

        /// <summary>
        /// The config's allowance less the units already packed here, or unlimited when there are
        /// no limits.
        /// </summary>
        private int KindLeft(int configId) => _limits is null ? int.MaxValue : FillPlan.Allowed(_limits, configId) - (_byKind.TryGetValue(configId, out var held) ? held : 0);

        /// <summary>Whether any unit of the stack may still be added.</summary>
        public bool HasUnitsLeft(Candidate item) => UnitsLeft(item) > 0;

        /// <summary>Adds up to the units asked for, as many as the config's limit and the free weight allow, placing a new stack at the first spot it fits; without splitting, only the whole ask.</summary>
        public bool TryAdd(Candidate item, int units)
        {
            var held = _units.TryGetValue(item.ItemId, out var start) ? start : 0;
            // A stack with zero count weighs nothing per unit, so the weight cap below is skipped
            // for it.
            var per = item.Count > 0 ? (double)item.Weight / item.Count : 0;
            var left = Math.Min(units, item.Count - held);
            units = Math.Min(left, KindLeft(item.ConfigId));
            // Example: 10 free weight, 4 already used and 2.5 per unit allow floor(6 / 2.5) = 2
            // units. The small epsilon keeps an exact fit from losing a unit to rounding.
            if (per > 0) units = Math.Min(units, (int)Math.Floor((_freeWeight - _weight) / per + 1e-9));
            // Without splitting, a trimmed ask fails outright, so either the whole ask goes in or
            // nothing does.
            if (units <= 0 || !_canSplit && units < left) return false;
            // A partly taken stack claims its full footprint, so only the first add looks for
            // space; later adds only raise its count.
            if (held == 0)
            {
                var spot = FirstFit(item.Width, item.Height);
                if (spot is null) return false;
                _closed |= _grid.Mask(spot.Value.X, spot.Value.Y, item.Width, item.Height);
                _spots.Add((item, spot.Value.X, spot.Value.Y));
            }
            _units[item.ItemId] = held + units;
            _byKind[item.ConfigId] = (_byKind.TryGetValue(item.ConfigId, out var kind) ? kind : 0) + units;
            _weight += (float)(per * units);
            // Gain is rescored from all picks after each add, so a category's bonus counts once
            // however many stacks bring it.
            Gain = _scorer.Score(Picks().Select(pick => pick.Item));
            return true;
        }

        /// <summary>
        /// Each pick holds its stack cut to the units taken and is flagged when fewer than the
        /// whole stack went in.
        /// </summary>
        public List<Pick> Picks() => _spots.Select(spot => new Pick(spot.Stack.Part(_units[spot.Stack.ItemId]), spot.X, spot.Y, _units[spot.Stack.ItemId] < spot.Stack.Count)).ToList();

        /// <summary>
        /// Rows are scanned top to bottom and cells left to right, so the spot found is the
        /// topmost, then leftmost free one.
        /// </summary>
        private (int X, int Y)? FirstFit(int width, int height)
        {
            for (var y = 0; y < _grid.Rows; y++)
                for (var x = 0; x < _grid.Cols; x++)
                {
                    var mask = _grid.Mask(x, y, width, height);
                    // A zero mask means the piece runs past the basket edge at this spot, so it is
                    // skipped like an overlap.
                    if (mask != 0 && (mask & _closed) == 0) return (x, y);
                }
            return null;
        }
    }

    /// <summary>The basket as a bit set, one bit per cell, counted from the top left.</summary>
    private sealed class Grid
    {
        public Grid(int cols, int rows, IReadOnlyList<Cells> taken)
        {
            Cols = Math.Max(0, cols);
            Rows = Math.Max(0, rows);
            // At most 62 cells keeps every cell bit, and the shift in Full, inside a long's
            // positive range.
            if (Cols * Rows > 62) throw new ArgumentException($"a {Cols} x {Rows} bag is too big to plan");
            // Taken cells are clipped to the basket, so a piece lying partly outside marks only
            // the cells inside.
            foreach (var cells in taken) Taken |= Mask(cells.X, cells.Y, cells.Width, cells.Height, clip: true);
            FreeCount = Cols * Rows - BitCount(Taken);
        }

        public int Cols { get; }
        public int Rows { get; }
        public long Taken { get; }
        public int FreeCount { get; }
        public long Full => (1L << (Cols * Rows)) - 1;

        /// <summary>The cells a piece spans at a spot, none when it does not fit there; <paramref name="clip"/> counts only the cells in the basket.</summary>
        public long Mask(int x, int y, int width, int height, bool clip = false)
        {
            // Example: in a 4-column basket, cell x 1, y 2 is bit 2 * 4 + 1 = 9, and a 2 x 2 piece
            // there sets bits 9, 10, 13 and 14.
            if (!clip && (x < 0 || y < 0 || x + width > Cols || y + height > Rows)) return 0;
            long mask = 0;
            for (var j = Math.Max(0, y); j < Math.Min(Rows, y + height); j++)
                for (var i = Math.Max(0, x); i < Math.Min(Cols, x + width); i++)
                    mask |= 1L << (j * Cols + i);
            return mask;
        }

        public static int BitCount(long bits)
        {
            var count = 0;
            // Each round clears the lowest set bit, so the loop runs once per set bit.
            for (; bits != 0; bits &= bits - 1) count++;
            return count;
        }
    }

    /// <summary>A branch-and-bound search over the basket: each step either lays a stack over the topmost leftmost free cell or leaves that cell free for good.</summary>
    private sealed class Search
    {
        private readonly Grid _grid;
        private readonly List<Candidate> _items;
        private readonly Scorer _scorer;
        private readonly float _freeWeight;
        /// <summary>
        /// Marks shortlist entries already placed in the current branch, so each stack is placed at
        /// most once.
        /// </summary>
        private readonly bool[] _used;
        private readonly IReadOnlyDictionary<int, int>? _limits; // how many of each config may go in, null for no limit
        private readonly Dictionary<int, int> _byKind = new();
        private readonly List<Pick> _current = new();
        private List<Pick> _best = new();
        /// <summary>
        /// Starts at zero, so a plan is kept only when it scores above zero.
        /// </summary>
        private double _bestScore;
        /// <summary>
        /// Counts Step calls over the whole search against SearchBudget.
        /// </summary>
        private int _steps;

        public Search(Grid grid, List<Candidate> items, Scorer scorer, float freeWeight, IReadOnlyDictionary<int, int>? limits)
        {
            _limits = limits;
            _grid = grid;
            _items = items;
            _scorer = scorer;
            _freeWeight = freeWeight;
            _used = new bool[items.Count];
        }

        public List<Pick> Run()
        {
            Step(_grid.Taken, 0, 0, new HashSet<int>());
            return _best;
        }

        private void Step(long closed, float weight, double rated, HashSet<int> hits)
        {
            // The best plan is recorded before any pruning, so the current branch's score is never
            // lost.
            var score = rated + hits.Count * _scorer.HitPerCategory;
            if (score > _bestScore + 1e-9)
            {
                _bestScore = score;
                _best = _current.ToList();
            }
            // the size is fixed, so this count is an upper bound: once not even the cells left can reach the best, go no farther
            if (closed == _grid.Full || ++_steps > SearchBudget || score + Bound(closed, hits) <= _bestScore + 1e-9) return;

            // Every earlier cell is closed, so any piece covering this cell must have its top-left
            // corner here.
            var cell = LowestOpen(closed);
            var x = cell % _grid.Cols;
            var y = cell / _grid.Cols;
            for (var i = 0; i < _items.Count; i++)
            {
                if (_used[i]) continue;
                var item = _items[i];
                var mask = _grid.Mask(x, y, item.Width, item.Height);
                // Pieces that run past the edge give a zero mask; overlap and free weight are
                // checked here too.
                if (mask == 0 || (mask & closed) != 0 || weight + item.Weight > _freeWeight) continue;
                // no more of a config than its limit may go in
                var held = _byKind.TryGetValue(item.ConfigId, out var kind) ? kind : 0;
                // Stacks go in whole, so the full count must fit within what the config still
                // allows.
                if (held + item.Count > FillPlan.Allowed(_limits, item.ConfigId)) continue;
                // hit is true only when this stack newly adds its category, so backtracking
                // removes only what this step added.
                var hit = _scorer.CanHit(item) && hits.Add(item.Category);
                _used[i] = true;
                _byKind[item.ConfigId] = held + item.Count;
                _current.Add(new Pick(item, x, y, false));
                // hits, _used, _byKind and _current are shared across branches and change in
                // place, so each is restored after the call returns.
                Step(closed | mask, weight + item.Weight, rated + _scorer.Rated(item), hits);
                _current.RemoveAt(_current.Count - 1);
                _byKind[item.ConfigId] = held;
                _used[i] = false;
                if (hit) hits.Remove(item.Category);
            }
            Step(closed | (1L << cell), weight, rated, hits); // the hole is left free, for good
        }

        /// <summary>A number no plan can get over, so the search may give it up at once: the free cells times the best value per cell of what still fits, plus the categories it could still bring.</summary>
        private double Bound(long closed, HashSet<int> hits)
        {
            // The free cells are the grid bits not yet closed.
            var free = Grid.BitCount(_grid.Full & ~closed);
            var best = 0.0;
            var newKinds = new HashSet<int>();
            for (var i = 0; i < _items.Count; i++)
            {
                // A stack larger than the count of free cells cannot be placed, so it does not
                // raise the bound.
                if (_used[i] || _items[i].Area > free) continue;
                best = Math.Max(best, _scorer.Rated(_items[i]) / _items[i].Area);
                if (_scorer.CanHit(_items[i]) && !hits.Contains(_items[i].Category)) newKinds.Add(_items[i].Category);
            }
            // The bonus part is capped by the free cells, since each new category needs at least
            // one cell. Example: 6 free cells at best 2 per cell, 3 new categories and a bonus of
            // 5 give 12 + 15 = 27.
            return free * best + Math.Min(newKinds.Count, free) * _scorer.HitPerCategory;
        }

        private static int LowestOpen(long closed)
        {
            // This is called only while some cell is open, so the loop stops at a zero bit inside
            // the grid.
            var cell = 0;
            while ((closed & (1L << cell)) != 0) cell++;
            return cell;
        }
    }
}
