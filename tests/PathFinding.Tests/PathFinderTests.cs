/*
 * Xunit tests of PathFinder over small text maps. Each test fills the static Game.CurrentRoom with
 * walls, builds a PathFinder whose area matches the map, and builds its node map either
 * synchronously or on the worker. It then checks routes, route statuses and the avoid rules. All
 * tests read and replace the same shared room, so the assembly attribute below runs them one at a
 * time. Nearly every test ends with Destroy(), and DestroyStopsTheSearch checks that a search cut
 * short by it yields either null or the full undisturbed route.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TORLANO;
using Urho;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PathFinding.Tests;

public class PathFinderTests {
    /// <summary>
    /// Sets a new Game.CurrentRoom with an Instance on each '#' (column is X, row is Z) and returns a PathFinder over the rows, spacing 1, avoiding Instance.
    /// </summary>
    static PathFinder mapOf( params string[] rows ) {
        // Game.CurrentRoom is static and shared, so every call replaces the room used by any
        // PathFinder that is built afterwards.
        Game.CurrentRoom = new();
        for ( int z = 0; z < rows.Length; z++ ) {
            for ( int x = 0; x < rows[ z ].Length; x++ ) {
                if ( rows[ z ][ x ] == '#' ) { Game.CurrentRoom.Instances.Add( wallAt( x, z ) ); }
            }
        }
        PathFinder pathFinder = new( Vector2.Zero, new( rows[ 0 ].Length, rows.Length ), Vector2.Zero, 0, 1, 1 );
        pathFinder.Avoid.SetTypes( new() { typeof( Instance ) } );
        return pathFinder;
    }

    static Instance wallAt( float x, float z ) {
        // A half size of 0.5 gives a box from x - 0.5 to x + 0.5. Because touching counts as
        // overlap in Room, walls on neighbouring cells meet with no gap.
        return new() { Position = new( x, 0, z ), Size = new( 0.5f, 0.5f, 0.5f ) };
    }

    /// <summary>
    /// Whether a route from (0, 0) ends on the node at (x, z); on an open map, false means no node is there.
    /// </summary>
    static bool reachable( PathFinder pathFinder, float x, float z ) {
        return pathFinder.CreateRoute( new( 0, 0 ), new( x, z ) ) != null;
    }

    class Door : Instance { }
    class Crate : Instance { }

    [Fact]
    public void CreateRouteGoesAroundTheWall() {
        PathFinder pathFinder = mapOf(
            "...#...",
            "...#...",
            "...#...",
            "...#...",
            "......." );
        pathFinder.CreateMap();
        Assert.True( pathFinder.MapCreated && pathFinder.MapExists );

        // This route is made once and kept as the reference for every loop pass below.
        List<Vector2> route = pathFinder.CreateRoute( new( 1, 1 ), new( 5, 1 ) );
        // The worker rebuilding parts of the map and running queued routes leaves a route made here alike.
        for ( int i = 0; i < 50; i++ ) {
            pathFinder.RecreateMapPartAsync( Vector2.Zero, new( 7, 5 ) );
            pathFinder.CreateRouteAsync( new( 0, 0 ), new( 6, 0 ) );
            Assert.Equal( route, pathFinder.CreateRoute( new( 1, 1 ), new( 5, 1 ) ) );
        }
        pathFinder.Destroy();

        Assert.Equal( new Vector2( 1, 1 ), route[ 0 ] );
        Assert.Equal( new Vector2( 5, 1 ), route[ ^1 ] );
        // The wall fills column 3 in rows 0 to 3, so the only way across is through row 4.
        Assert.DoesNotContain( route, position => position.X == 3 && position.Y < 4 );
        for ( int i = 1; i < route.Count; i++ ) {
            // A straight step is 1 and a diagonal step is about 1.414, so the 1.5 limit allows
            // moves to any of the eight neighbours but no longer jumps.
            Assert.True( Methods._2D_DistanceBetweenPoints( new( route[ i - 1 ].X, 0, route[ i - 1 ].Y ), new( route[ i ].X, 0, route[ i ].Y ) ) < 1.5f );
        }
    }

    [Fact]
    public void CreateMapAsyncBuildsOnTheWorker() {
        PathFinder pathFinder = mapOf( ".....", "....." );
        pathFinder.CreateMapAsync();
        // Both flags are read straight after the call, before the worker can finish; the wait
        // below would otherwise hide the in-progress state.
        bool createdAtOnce = pathFinder.MapCreated, inProgressAtOnce = pathFinder.MapCreationInProgress;

        // SpinUntil returns false if the condition has not held within 5000 ms, which fails the
        // test instead of hanging it.
        Assert.True( SpinWait.SpinUntil( () => pathFinder.MapCreated, 5000 ) );
        Assert.False( createdAtOnce );
        Assert.True( inProgressAtOnce );
        Assert.True( pathFinder.MapExists );
        Assert.NotNull( pathFinder.CreateRoute( new( 0, 0 ), new( 4, 1 ) ) );
        pathFinder.Destroy();
    }

    [Fact]
    public void AutoRefreshMapMsRebuildsTheMap() {
        PathFinder pathFinder = mapOf(
            "..#..",
            "..#..",
            "....." );
        pathFinder.TimeoutMs = 100;
        pathFinder.CreateMap();
        // This wall closes the gap in row 2 and seals column 2 completely, but it is added after
        // CreateMap, so only a rebuild can pick it up.
        Game.CurrentRoom.Instances.Add( wallAt( 2, 2 ) );

        pathFinder.AutoRefreshMapMsOffset = 10;
        pathFinder.AutoRefreshMapMs = 50;
        // With a 50 ms period, the 300 ms sleep leaves room for several automatic rebuilds.
        Thread.Sleep( 300 );
        int id = pathFinder.CreateRouteAsync( new( 0, 0 ), new( 4, 0 ) );

        Assert.True( SpinWait.SpinUntil( () => pathFinder.GetRouteStatus( id ) != Enums.PathFinderStatus.Busy, 5000 ) );
        // NoRouteFound shows that the queued route ran against a map rebuilt after the wall at (2,
        // 2) was added.
        Assert.Equal( Enums.PathFinderStatus.NoRouteFound, pathFinder.GetRouteStatus( id ) );
        // The test expects the offset to be back at 0 once the automatic rebuild has run.
        Assert.Equal( 0, pathFinder.AutoRefreshMapMsOffset );
        pathFinder.Destroy();
    }

    [Fact]
    public void RecreateMapPartBlocksWhatChanged() {
        PathFinder pathFinder = mapOf( ".....", ".....", "....." );
        pathFinder.CreateMap();
        Game.CurrentRoom.Instances.Add( wallAt( 2, 0 ) );
        Game.CurrentRoom.Instances.Add( wallAt( 2, 1 ) );
        // The map predates the two new walls, so the route still passes through (2, 0).
        Assert.Contains( new Vector2( 2, 0 ), pathFinder.CreateRoute( new( 0, 0 ), new( 4, 0 ) ) );

        // Only the area from (2, 0) to (2, 1) is rebuilt, which covers exactly the two new walls.
        pathFinder.RecreateMapPart( new( 2, 0 ), new( 2, 1 ) );

        List<Vector2> route = pathFinder.CreateRoute( new( 0, 0 ), new( 4, 0 ) );
        Assert.Equal( new Vector2( 4, 0 ), route[ ^1 ] );
        // With column 2 blocked in rows 0 and 1, the route has to dip into row 2.
        Assert.DoesNotContain( route, position => position.X == 2 && position.Y < 2 );
        // A blocked node's corners are not cut, just as on a full rebuild where it has no node.
        pathFinder.CreateMap();
        Assert.Equal( pathFinder.CreateRoute( new( 0, 0 ), new( 4, 0 ) ), route );
        pathFinder.Destroy();
    }

    [Fact]
    public void RecreateMapPartAsyncBlocksWhatChangedOnTheWorker() {
        PathFinder pathFinder = mapOf( ".....", ".....", "....." );
        pathFinder.CreateMap();
        Game.CurrentRoom.Instances.Add( wallAt( 2, 0 ) );
        Game.CurrentRoom.Instances.Add( wallAt( 2, 1 ) );

        pathFinder.RecreateMapPartAsync( new( 2, 0 ), new( 2, 1 ) );
        // The flag is already set when the call returns, before the worker has done any work.
        Assert.True( pathFinder.MapCreationInProgress );
        Assert.True( SpinWait.SpinUntil( () => !pathFinder.MapCreationInProgress, 5000 ) );

        List<Vector2> route = pathFinder.CreateRoute( new( 0, 0 ), new( 4, 0 ) );
        pathFinder.Destroy();
        Assert.DoesNotContain( route, position => position.X == 2 && position.Y < 2 );
    }

    [Fact]
    public void AvoidPositionsOnceHoldsForOneRoute() {
        PathFinder pathFinder = mapOf( ".....", ".....", "....." );
        pathFinder.CreateMap();

        // The third argument lists positions to avoid for this one route only.
        List<Vector2> avoiding = pathFinder.CreateRoute( new( 0, 1 ), new( 4, 1 ), new() { new( 2, 1 ) } );
        List<Vector2> again = pathFinder.CreateRoute( new( 0, 1 ), new( 4, 1 ) );
        pathFinder.Destroy();

        Assert.Equal( new Vector2( 4, 1 ), avoiding[ ^1 ] );
        Assert.DoesNotContain( new Vector2( 2, 1 ), avoiding );
        // Without the avoided position, the straight path along row 1 goes through (2, 1) again.
        Assert.Contains( new Vector2( 2, 1 ), again );
    }

    [Fact]
    public void CreateRouteAsyncReportsEachRoute() {
        PathFinder pathFinder = mapOf(
            "..#..",
            "..#..",
            "..#.." );
        pathFinder.TimeoutMs = 100;
        pathFinder.CreateMap();

        // (1, 2) lies on the same side of the wall column as the start, whereas (4, 0) lies beyond
        // the wall.
        int reachableId = pathFinder.CreateRouteAsync( new( 0, 0 ), new( 1, 2 ) );
        int unreachableId = pathFinder.CreateRouteAsync( new( 0, 0 ), new( 4, 0 ) );
        // No route was ever queued with this id, and the test expects such an id to report Busy.
        Assert.Equal( Enums.PathFinderStatus.Busy, pathFinder.GetRouteStatus( unreachableId + 1 ) );
        // The wait is on the later id only; the test expects the earlier route to be finished by
        // then.
        Assert.True( SpinWait.SpinUntil( () => pathFinder.GetRouteStatus( unreachableId ) != Enums.PathFinderStatus.Busy, 5000 ) );
        pathFinder.Destroy();

        // Statuses and routes are read after Destroy(), so the test expects finished results to
        // outlive it.
        Assert.Equal( Enums.PathFinderStatus.Completed, pathFinder.GetRouteStatus( reachableId ) );
        Assert.Equal( new Vector2( 1, 2 ), pathFinder.GetCreatedRoute( reachableId )[ ^1 ] );
        Assert.Equal( Enums.PathFinderStatus.NoRouteFound, pathFinder.GetRouteStatus( unreachableId ) );
        Assert.Null( pathFinder.GetCreatedRoute( unreachableId ) );
    }

    [Fact]
    public void DestroyStopsTheSearch() {
        PathFinder pathFinder = mapOf(
            "..#..",
            "..#..",
            "..#.." );
        // The timeout is set far above the 5000 ms wait below, so the status can leave Busy in
        // time only if Destroy() ends the search.
        pathFinder.TimeoutMs = 60000;
        pathFinder.CreateMap();
        int id = pathFinder.CreateRouteAsync( new( 0, 0 ), new( 4, 0 ) );
        Thread.Sleep( 100 );

        pathFinder.Destroy();

        Assert.True( SpinWait.SpinUntil( () => pathFinder.GetRouteStatus( id ) != Enums.PathFinderStatus.Busy, 5000 ) );
        // After Destroy() the test expects null even for a route between two neighbouring free
        // nodes.
        Assert.Null( pathFinder.CreateRoute( new( 0, 0 ), new( 1, 0 ) ) );

        // A Destroy() at any moment of a route's search gives null or the route that an undisturbed search gives.
        Game.CurrentRoom = new();
        List<Vector2> undisturbed = null;
        long routeTicks = 0;
        // Pass 0 runs without interference and records the search time and route. Pass i then
        // destroys the PathFinder after i/50 of that time; for example, pass 25 destroys it
        // halfway through.
        for ( int i = 0; i <= 50; i++ ) {
            PathFinder destroyed = new( Vector2.Zero, new( 12, 12 ), Vector2.Zero, 0, 1, 1 );
            destroyed.CreateMap();
            Stopwatch sinceStart = Stopwatch.StartNew();
            long destroyAt = routeTicks * i / 50;
            // The thread busy-waits instead of sleeping so that it can hit a moment finer than a
            // sleep would allow.
            if ( i > 0 ) { new Thread( () => { while ( sinceStart.ElapsedTicks < destroyAt ) { } destroyed.Destroy(); } ).Start(); }
            List<Vector2> route = destroyed.CreateRoute( new( 0, 0 ), new( 11, 11 ) );
            if ( i == 0 ) { routeTicks = sinceStart.ElapsedTicks; undisturbed = route; }
            // For i > 0 the thread has already called Destroy() or is about to, so the test
            // expects a second call to be harmless.
            destroyed.Destroy();
            Assert.True( route == null || route.SequenceEqual( undisturbed ) );
        }
    }

    [Fact]
    public void CreateMapCoversAaToBbPlusOffset() {
        Game.CurrentRoom = new();
        // The area runs from (1, 0) to (4, 2) with an offset of (0.5, 0), which makes the test
        // expect nodes at X 1.5, 2.5 and 3.5 but none at 4.5.
        PathFinder pathFinder = new( new( 1, 0 ), new( 4, 2 ), new( 0.5f, 0 ), 0, 1, 1 );
        pathFinder.CreateMap();

        Assert.Equal( new Vector2( 1.5f, 0 ), pathFinder.CreateRoute( new( 3.5f, 1 ), new( 1.5f, 0 ) )[ ^1 ] );
        Assert.Null( pathFinder.CreateRoute( new( 1.5f, 0 ), new( 4.5f, 0 ) ) );
        pathFinder.Destroy();
    }

    [Fact]
    public void CreateRouteRefusesWhatItCannotReach() {
        PathFinder pathFinder = mapOf(
            ".....",
            ".###.",
            ".#.#.",
            ".###." );
        pathFinder.TimeoutMs = 100;
        // CreateRoute is called before any map exists, and the test expects it to throw.
        Assert.Throws<Exception>( () => pathFinder.CreateRoute( new( 0, 0 ), new( 4, 0 ) ) );
        pathFinder.CreateMap();

        // Nodes run from X 0 to 4 here. A target of 4.4 ends on (4, 0), while 4.6 gives no route.
        Assert.Equal( new Vector2( 4, 0 ), pathFinder.CreateRoute( new( 0, 0 ), new( 4.4f, 0 ) )[ ^1 ] );
        Assert.Null( pathFinder.CreateRoute( new( 0, 0 ), new( 4.6f, 0 ) ) );
        // (2, 2) is free but ringed by walls, so no route can reach it.
        Assert.Null( pathFinder.CreateRoute( new( 0, 0 ), new( 2, 2 ) ) );
        pathFinder.Destroy();
    }

    [Fact]
    public void AvoidPositionsAndAreasBlockNodes() {
        PathFinder pathFinder = mapOf( ".....", ".....", "....." );
        // (3.2, 0) is not on a node, and the test expects node (3, 0) to stay reachable.
        pathFinder.Avoid.SetPositions( new() { new( 2, 0 ), new( 3.2f, 0 ) } );
        pathFinder.CreateMap();
        Assert.False( reachable( pathFinder, 2, 0 ) );
        Assert.True( reachable( pathFinder, 3, 0 ) );

        pathFinder.Avoid.SetPositions( new() );
        // The test expects the node at the key (2, 1) to be blocked while (3, 1), one unit away,
        // stays reachable.
        pathFinder.Avoid.SetAreas( new() { { new( 2, 1 ), 1 } } );
        pathFinder.CreateMap();
        Assert.False( reachable( pathFinder, 2, 1 ) );
        Assert.True( reachable( pathFinder, 3, 1 ) );
        pathFinder.Destroy();
    }

    [Fact]
    public void AvoidInstancesAndTheirExceptions() {
        PathFinder pathFinder = mapOf( ".....", "....." );
        Instance avoided = wallAt( 1, 0 ), other = wallAt( 3, 0 );
        Game.CurrentRoom.Instances.AddRange( new[] { avoided, other } );

        // With the type list empty, only the instances listed below are avoided, so the wall at
        // (3, 0) is not.
        pathFinder.Avoid.SetTypes( new() );
        pathFinder.Avoid.SetInstances( new() { avoided } );
        pathFinder.CreateMap();
        Assert.False( reachable( pathFinder, 1, 0 ) );
        Assert.True( reachable( pathFinder, 3, 0 ) );

        pathFinder.Avoid.SetInstances( new() { avoided, other } );
        // An exception instance stays passable even though it is also in the avoid list.
        pathFinder.Avoid.SetExceptionInstances( new() { other } );
        pathFinder.CreateMap();
        Assert.False( reachable( pathFinder, 1, 0 ) );
        Assert.True( reachable( pathFinder, 3, 0 ) );

        pathFinder.Avoid.SetInstances( new() );
        // Every Instance is avoided again, yet (3, 0) stays reachable because "other" is still an
        // exception instance.
        pathFinder.Avoid.SetTypes( new() { typeof( Instance ) } );
        pathFinder.CreateMap();
        Assert.False( reachable( pathFinder, 1, 0 ) );
        Assert.True( reachable( pathFinder, 3, 0 ) );

        Game.CurrentRoom.Instances.Add( new Door() { Position = new( 1, 0, 1 ), Size = new( 0.5f, 0.5f, 0.5f ) } );
        Game.CurrentRoom.Instances.Add( new Crate() { Position = new( 3, 0, 1 ), Size = new( 0.5f, 0.5f, 0.5f ) } );
        // Door and Crate both derive from Instance. The test expects subclasses of an avoided type
        // to be avoided as well, except where an exception type such as Door exempts them.
        pathFinder.Avoid.SetExceptionTypes( new() { typeof( Door ) } );
        pathFinder.CreateMap();
        Assert.True( reachable( pathFinder, 1, 1 ) );
        Assert.False( reachable( pathFinder, 3, 1 ) );
        pathFinder.Destroy();
    }
}
