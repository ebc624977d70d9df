/*
 * Terrain queries and path finding for minions that must walk around terrain. GhoulTerrain wraps
 * overlap, line and circle casts against the terrain mask using a body-sized circle. Each minion
 * owns one GhoulRoute, which heads straight for the target when a clear approach exists and
 * otherwise follows waypoints. It asks GhoulRouteSearch to plan again when its next waypoint is
 * blocked or the target has moved. The search runs a bounded best-first grid search in shared
 * static buffers, and only one search may run per frame across all minions.
 */
namespace IxraVex.MonoBehaviors;

using System.Collections.Generic;
using UnityEngine;

internal static class GhoulTerrain
{
    internal const float BodyRadius = 0.46f;
    private const float NodeClearance = 0.03f;
    /// <summary>
    /// Triggers are ignored, so hurtboxes and other trigger colliders never block movement; only
    /// colliders on the terrain layers count.
    /// </summary>
    private static readonly ContactFilter2D TerrainFilter = new()
    {
        useTriggers = false,
        useLayerMask = true,
        layerMask = CourtMatch.TerrainMask
    };
    /// <summary>
    /// The one-element buffers are shared by every query, since only whether anything was hit
    /// matters.
    /// </summary>
    private static readonly RaycastHit2D[] Hits = new RaycastHit2D[1];
    private static readonly Collider2D[] Overlaps = new Collider2D[1];
    /// <summary>
    /// Four axis and four unit-length diagonal directions, checked in this order around each ring.
    /// </summary>
    private static readonly Vector2[] SearchDirections =
    {
        Vector2.up, Vector2.right, Vector2.down, Vector2.left,
        new(0.7071f, 0.7071f), new(-0.7071f, 0.7071f),
        new(0.7071f, -0.7071f), new(-0.7071f, -0.7071f)
    };

    internal static bool IsFree(Vector2 position, float clearance = 0f)
    {
        return Physics2D.OverlapCircle(position, BodyRadius + clearance, TerrainFilter, Overlaps) == 0;
    }

    /// <summary>
    /// A thin line test for sight; a near-zero segment always counts as visible.
    /// </summary>
    internal static bool CanSee(Vector2 start, Vector2 end)
    {
        return (end - start).sqrMagnitude < 0.00001f ||
            Physics2D.Linecast(start, end, TerrainFilter, Hits) == 0;
    }

    /// <summary>
    /// Sweeps the full body circle along the segment, so a pass that a thin line would clear can
    /// still fail here.
    /// </summary>
    internal static bool CanTravel(Vector2 start, Vector2 end)
    {
        var delta = end - start;
        var distance = delta.magnitude;
        return distance < 0.001f || Physics2D.CircleCast(
            start, BodyRadius, delta / distance, TerrainFilter, Hits, distance) == 0;
    }

    internal static bool IsRouteNodeFree(Vector2 position)
    {
        return IsFree(position, NodeClearance);
    }

    /// <summary>
    /// Returns the first free point found, ring by ring outward; ring 1 checks eight points 0.22
    /// away and ring 3 reaches 0.66. If none is free, it returns the center and false.
    /// </summary>
    internal static bool TryFindOpenPosition(Vector2 center, int rings, out Vector2 position)
    {
        for (var ring = 1; ring <= rings; ring++)
        foreach (var direction in SearchDirections)
        {
            position = center + direction * (0.22f * ring);
            if (IsRouteNodeFree(position)) return true;
        }

        position = center;
        return false;
    }
}

internal sealed class GhoulRoute
{
    private const float ReplanDelay = 0.35f;
    private const float UnreachableRetryDelay = 0.65f;
    /// <summary>
    /// The square of 1.5, so a replan triggers once the target's center moves more than 1.5 units
    /// from where the last plan aimed.
    /// </summary>
    private const float TargetMoveDistanceSquared = 2.25f;
    private readonly List<Vector2> waypoints = new();
    private int nextWaypoint;
    private float retryAt;
    private Vector2 plannedTarget;

    internal Vector2 Advance(Vector2 position, Bounds target, float range, float step, float age)
    {
        if (step <= 0f) return position;
        // A minion overlapping terrain drops its route and jumps straight to an open spot within
        // three rings, ignoring the step limit for that frame.
        if (!GhoulTerrain.IsFree(position))
        {
            waypoints.Clear();
            nextWaypoint = 0;
            return GhoulTerrain.TryFindOpenPosition(position, 3, out var recovery) ? recovery : position;
        }

        if (TryApproach(position, target, range, out var approach))
        {
            waypoints.Clear();
            nextWaypoint = 0;
            // Setting retryAt to the current age lets a search start at once if the direct
            // approach later becomes blocked.
            retryAt = age;
            return Vector2.MoveTowards(position, approach, step);
        }

        var hasWaypoint = nextWaypoint < waypoints.Count && GhoulTerrain.CanTravel(position, waypoints[nextWaypoint]);
        var targetMoved = ((Vector2)target.center - plannedTarget).sqrMagnitude > TargetMoveDistanceSquared;
        // Replans only if the next waypoint is gone or blocked, or the target has moved, once
        // retryAt has passed, and only when this frame's global search slot is free. A failed
        // search waits 0.65 seconds before retrying.
        if ((!hasWaypoint || targetMoved) && age >= retryAt && GhoulRouteSearch.TryStart())
        {
            plannedTarget = target.center;
            if (GhoulRouteSearch.FindPath(position, target, range, waypoints))
            {
                nextWaypoint = 0;
                hasWaypoint = true;
                retryAt = age + ReplanDelay;
            }
            else retryAt = age + UnreachableRetryDelay;
        }
        // Without a usable waypoint the minion stands still this frame.
        if (!hasWaypoint) return position;

        var destination = waypoints[nextWaypoint];
        var moved = Vector2.MoveTowards(position, destination, step);
        // The waypoint counts as reached once the minion is within about 0.003 units of it.
        if ((moved - destination).sqrMagnitude < 0.00001f) nextWaypoint++;
        return moved;
    }

    /// <summary>
    /// Aims at a point 85 percent of range short of the target's nearest point along the line to
    /// the minion. With range 1 and that point 3 units away, the approach lies 2.15 units along.
    /// When already inside the standoff it is the current position, and it succeeds only if the
    /// body can sweep there and see the target point from there.
    /// </summary>
    internal static bool TryApproach(Vector2 position, Bounds target, float range, out Vector2 approach)
    {
        var closest = (Vector2)target.ClosestPoint(position);
        var standoff = range * 0.85f;
        var delta = closest - position;
        var distance = delta.magnitude;
        approach = distance <= standoff ? position : closest - delta * (standoff / distance);
        return GhoulTerrain.CanTravel(position, approach) && GhoulTerrain.CanSee(approach, closest);
    }
}

internal static class GhoulRouteSearch
{
    /// <summary>
    /// The first caller in a frame claims the search; all others that frame get false and keep
    /// their current route.
    /// </summary>
    internal static bool TryStart()
    {
        if (lastSearchFrame == Time.frameCount) return false;
        lastSearchFrame = Time.frameCount;
        return true;
    }

    private const float Spacing = 0.65f;
    /// <summary>
    /// Spacing times the square root of two, the cost of a diagonal step.
    /// </summary>
    private const float Diagonal = 0.919238750953475f;
    /// <summary>
    /// 72 cells each way at 0.65 spacing limits the grid to about 46.8 units from the origin.
    /// </summary>
    private const int SearchRadius = 72;
    private const int MaxVisitedCells = 1800;
    private const int ShortcutLookahead = 8;
    private static readonly (int x, int y, float cost)[] Neighbors =
    {
        (0, 1, Spacing), (1, 0, Spacing), (0, -1, Spacing), (-1, 0, Spacing),
        (1, 1, Diagonal), (1, -1, Diagonal), (-1, 1, Diagonal), (-1, -1, Diagonal)
    };
    /// <summary>
    /// A null entry marks a cell already found blocked, so its overlap test is not repeated.
    /// </summary>
    private static readonly Dictionary<(int x, int y), Cell> Grid = new();
    private static readonly List<Cell> Cells = new();
    /// <summary>
    /// Ordered by estimate, then distance to target, then cell index; the index keeps entries
    /// unique and lets one be removed by rebuilding its tuple.
    /// </summary>
    private static readonly SortedSet<(float estimate, float distance, int index)> Open = new();
    private static readonly List<Vector2> RawPath = new();
    private static int lastSearchFrame = -1;

    private sealed class Cell
    {
        internal readonly int Index;
        internal readonly int X, Y;
        internal readonly Vector2 Position;
        internal readonly float Distance;
        internal Cell Parent;
        internal float Cost = float.PositiveInfinity;
        internal bool Visited;
        internal Cell(int index, int x, int y, Vector2 position, float distance)
        {
            (Index, X, Y, Position, Distance) = (index, x, y, position, distance);
        }
    }

    /// <summary>
    /// Stops at the first expanded cell within range plus one spacing that has a clear approach.
    /// Otherwise, after the open set empties or 1800 expansions, it falls back to the visited cell
    /// nearest the target. It returns false only when no cell beat the start, and on success
    /// overwrites the caller's route.
    /// </summary>
    internal static bool FindPath(Vector2 origin, Bounds target, float range, List<Vector2> route)
    {
        Grid.Clear(); Cells.Clear(); Open.Clear(); RawPath.Clear();
        var start = AddCell(0, 0, origin, target);
        start.Cost = 0f;
        Open.Add(Priority(start, range));
        var best = start;
        Vector2? finalApproach = null;

        for (var visits = 0; visits < MaxVisitedCells && Open.Count > 0; visits++)
        {
            var entry = Open.Min; Open.Remove(entry);
            var current = Cells[entry.index];
            current.Visited = true;
            if (current.Distance < best.Distance) best = current;
            if (current.Distance <= range + Spacing &&
                GhoulRoute.TryApproach(current.Position, target, range, out var approach))
            { best = current; finalApproach = approach; break; }

            foreach (var (dx, dy, moveCost) in Neighbors)
            {
                var nextX = current.X + dx;
                var nextY = current.Y + dy;
                if (nextX < -SearchRadius || nextX > SearchRadius ||
                    nextY < -SearchRadius || nextY > SearchRadius) continue;
                if (!Grid.TryGetValue((nextX, nextY), out var next))
                {
                    var position = origin + new Vector2(nextX * Spacing, nextY * Spacing);
                    // Blocked cells are cached as null before any cost work, so the same overlap
                    // check never runs twice in one search.
                    if (!GhoulTerrain.IsRouteNodeFree(position)) { Grid.Add((nextX, nextY), null); continue; }
                    next = AddCell(nextX, nextY, position, target);
                }
                var cost = current.Cost + moveCost;
                // Skips blocked cells, cells already settled, moves that are not cheaper, and
                // steps the body circle cannot sweep.
                if (next == null || next.Visited || cost >= next.Cost ||
                    !GhoulTerrain.CanTravel(current.Position, next.Position)) continue;
                // The stale entry has to be removed before Cost changes, because the tuple is
                // rebuilt from the current Cost and would no longer match.
                if (next.Parent != null) Open.Remove(Priority(next, range));
                next.Cost = cost; next.Parent = current;
                Open.Add(Priority(next, range));
            }
        }
        if (best == start) return false;
        if (finalApproach.HasValue && (finalApproach.Value - best.Position).sqrMagnitude > 0.00001f)
            RawPath.Add(finalApproach.Value);
        // The start cell has no parent, so the walk stops before it and the route never includes
        // the origin.
        for (var cell = best; cell.Parent != null; cell = cell.Parent) RawPath.Add(cell.Position);
        RawPath.Reverse();
        KeepClearShortcuts(origin, route);
        return true;
    }

    private static (float estimate, float distance, int index) Priority(Cell cell, float range)
    {
        // The heuristic is the distance still beyond range; for cost 1.3, distance 2.5 and range 1
        // the estimate is 2.8.
        var estimate = cell.Cost + Mathf.Max(0f, cell.Distance - range);
        return (estimate, cell.Distance, cell.Index);
    }

    private static Cell AddCell(int x, int y, Vector2 position, Bounds target)
    {
        var distance = Vector2.Distance(position, (Vector2)target.ClosestPoint(position));
        var cell = new Cell(Cells.Count, x, y, position, distance);
        Cells.Add(cell); Grid.Add((x, y), cell);
        return cell;
    }

    /// <summary>
    /// Greedily jumps from the current point to the furthest of the next eight raw points the body
    /// can sweep to. If none can be reached, it takes the next point anyway, so every raw point is
    /// covered.
    /// </summary>
    private static void KeepClearShortcuts(Vector2 origin, List<Vector2> route)
    {
        route.Clear();
        var index = 0;
        while (index < RawPath.Count)
        {
            var furthest = Mathf.Min(index + ShortcutLookahead, RawPath.Count - 1);
            while (furthest > index && !GhoulTerrain.CanTravel(origin, RawPath[furthest])) furthest--;
            origin = RawPath[furthest];
            route.Add(origin);
            index = furthest + 1;
        }
    }
}
