using System.Collections.Generic;
using System.Linq;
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
        return new() { Position = new( x, 0, z ), Size = new( 0.5f, 0.5f, 0.5f ) };
    }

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

        List<Vector2> route = pathFinder.CreateRoute( new( 1, 1 ), new( 5, 1 ) );
        pathFinder.Destroy();

        Assert.Equal( new Vector2( 1, 1 ), route[ 0 ] );
        Assert.Equal( new Vector2( 5, 1 ), route[ ^1 ] );
        Assert.DoesNotContain( route, position => position.X == 3 && position.Y < 4 );
        for ( int i = 1; i < route.Count; i++ ) {
            Assert.True( Methods._2D_DistanceBetweenPoints( new( route[ i - 1 ].X, 0, route[ i - 1 ].Y ), new( route[ i ].X, 0, route[ i ].Y ) ) < 1.5f );
        }
    }
}
