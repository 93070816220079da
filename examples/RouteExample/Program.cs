/*
 * Builds a room with a unit-sized Instance on each '#' of the text map, has PathFinder find a
 * route from (0, 5) to (7, 3), and prints the map with '*' on every route point, followed by the
 * points themselves.
 */
using System;
using System.Collections.Generic;
using TORLANO;
using Urho;

// '#' is a wall, '.' is free; a column is X and a row is Z.
string[] map = {
    "..........",
    ".####.....",
    "....#.###.",
    "....#...#.",
    "..###.#.#.",
    "......#...",
};

Game.CurrentRoom = new();
for ( int z = 0; z < map.Length; z++ ) {
    for ( int x = 0; x < map[ z ].Length; x++ ) {
        if ( map[ z ][ x ] == '#' ) {
            Game.CurrentRoom.Instances.Add( new() { Position = new( x, 0, z ), Size = new( 0.5f, 0.5f, 0.5f ) } );
        }
    }
}

PathFinder pathFinder = new( Vector2.Zero, new( map[ 0 ].Length, map.Length ), Vector2.Zero, 0, 1, 1 );
pathFinder.Avoid.SetTypes( new() { typeof( Instance ) } );
pathFinder.CreateMap();

List<Vector2> route = pathFinder.CreateRoute( new( 0, 5 ), new( 7, 3 ) );
if ( route == null ) {
    Console.WriteLine( "No route found." );
} else {
    for ( int z = 0; z < map.Length; z++ ) {
        char[] row = map[ z ].ToCharArray();
        foreach ( Vector2 position in route ) {
            // A route point's X is the map column and its Y is the map row (Z).
            if ( position.Y == z ) { row[ (int)position.X ] = '*'; }
        }
        Console.WriteLine( new string( row ) );
    }
    Console.WriteLine( string.Join( ", ", route ) );
}

pathFinder.Destroy();
