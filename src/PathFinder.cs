using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Urho;

namespace TORLANO {
    /// <summary>
    /// Handles pathfinding from point A to point B. Uses an invisible grid of nodes on which the route with the lowest score is determined.
    /// </summary>
    public class PathFinder {
        /// <summary>
        /// Whether or not a path finding map has been created successfully.
        /// </summary>
        public bool MapCreated { get { return mapCompleted; } }
        /// <summary>
        /// Whether or not a map is in the process of being created or recreated.
        /// </summary>
        public bool MapCreationInProgress { get { return triggerMapCreation || recreatingMapPart; } }
        /// <summary>
        /// Whether or not a map already exists.
        /// </summary>
        public bool MapExists { get { return mapExists; } }

        public void RecreateMapPartAsync( Vector2 topleft, Vector2 bottomright ) {
            recreatingMapPart = true;

            lock ( lockObject_mapPartsToRecreate ) {
                mapPartsToRecreate.Add( new Vector2[] { topleft, bottomright } );
            }
        }
        /// <summary>
        /// Recreates a specific part of the pathfinder map. Use when something has changed on a specific part of the map, without needing to generate the entire map again.
        /// </summary>
        /// <param name="topleft"></param>
        /// <param name="bottomright"></param>
        public void RecreateMapPart( Vector2 topleft, Vector2 bottomright ) {
            recreatingMapPart = true;
            using Lock.Scope nodesScope = lockObject_nodes.EnterScope();

            //update the blocked state of nodes within area
            foreach ( Vector2 pos in nodes.Keys ) {
                // The area bounds are inclusive. Only nodes that exist are updated, so a position
                // that was never built stays absent even if it is now free.
                if ( pos.X >= topleft.X && pos.Y >= topleft.Y && pos.X <= bottomright.X && pos.Y <= bottomright.Y ) {
                    nodes[pos].Blocked = !positionFree( pos );
                }
            }

            //re-initialize map neighbours for nodes within the area (margin added to ensure borders are updated correctly)
            foreach ( Vector2 pos in nodes.Keys ) {
                // Neighbour lists are rebuilt one spacing wider than the area, because nodes just
                // outside it may link to nodes whose blocked state changed.
                if ( pos.X >= topleft.X - spaceBetweenNodes && pos.Y >= topleft.Y - spaceBetweenNodes && pos.X <= bottomright.X + spaceBetweenNodes && pos.Y <= bottomright.Y + spaceBetweenNodes ) {
                    nodes[pos].MapNeighbours( nodes, spaceBetweenNodes );
                }
            }

            recreatingMapPart = false;
        }

        /// <summary>
        /// Create a pathfinder map in the background. MapCreated will be set to true after creation.
        /// </summary>
        public void CreateMapAsync() {
            mapCompleted = false;
            triggerMapCreation = true;
        }
        /// <summary>
        /// Immediately create a pathfinder map (will temporarily stop all pathfinding until it is completed).
        /// </summary>
        public void CreateMap() {
            createMap();
        }
        private void createMap() {
            using Lock.Scope nodesScope = lockObject_nodes.EnterScope();
            mapCompleted = false;

            nodes.Clear();

            // The grid covers aa inclusive to bb exclusive in steps of spaceBetweenNodes. With
            // aa.X 0, bb.X 10 and a step of 2, x takes 0, 2, 4, 6 and 8.
            for ( float x = aa.X; x < bb.X; x += spaceBetweenNodes ) {
                for ( float y = aa.Y; y < bb.Y; y += spaceBetweenNodes ) {
                    Vector2 pos = new Vector2( x, y ) + offset;
                    // Positions that are not free get no node at all, so every node added here is
                    // unblocked. Only RecreateMapPart can later mark an existing node as blocked.
                    if ( !positionFree( pos ) ) { continue; }

                    Node node = new( pos );
                    node.Blocked = !positionFree( pos ); //check if there's anything colliding with it

                    nodes.Add( pos, node );
                }
            }

            // Neighbours are mapped only after every node exists, because MapNeighbours looks
            // positions up in the finished dictionary.
            foreach ( var kvp in nodes ) {
                if ( !kvp.Value.Blocked ) {
                    kvp.Value.MapNeighbours( nodes, spaceBetweenNodes );
                }
            }

            mapCompleted = true;
            // A full rebuild marks the map finished only at the end, so CreateRoute throws while a
            // rebuild is running on another thread.
            mapExists = true;
        }

        private bool positionFree( Vector2 pos ) {
            bool free = true;

            // The test box is half a node spacing on each side and shrunk by 1%. With a spacing of
            // 2, it reaches 0.99 from the point, so boxes of adjacent nodes never touch.
            Vector3 size = new( spaceBetweenNodes * 0.5f, 0, spaceBetweenNodes * 0.5f );
            size = size * 0.99f;

            List<Instance> exceptionInstances = Avoid.GetExceptionInstances();
            List<Type> exceptionTypes = Avoid.GetExceptionTypes();

            //check for specific position conflicts
            foreach ( Vector2 position in Avoid.GetPositions() ) {
                // Avoided positions must equal the grid position exactly, so one that is off the
                // grid, including the offset, never blocks anything.
                if ( pos == position ) {
                    free = false;
                    break;
                }
            }

            //check for instances of specific type
            foreach ( Type type in Avoid.GetTypes() ) {
                var instances = Game.CurrentRoom.InstancesAtPlace( new Vector3(pos.X, yMin, pos.Y) - size, new Vector3(pos.X, yMax, pos.Y) + size, type, exceptionInstances, true );
                foreach ( Instance instance in instances ) { //skip ones that are of exception type but aren't exactly the same object
                    // A found instance whose type is an exception type does not block, but any
                    // other instance of the avoided type ends the search.
                    if ( exceptionTypes.Contains( instance.GetType() ) ) { continue; }
                    free = false;
                    break;
                }
            }

            //check for instances without a type conflict, because they are exactly the same object
            foreach ( Instance instance in Avoid.GetInstances() ) {
                if ( exceptionInstances.Contains( instance ) ) { continue; }
                if ( Game.CurrentRoom.InstanceAtPlace( new Vector3( pos.X, yMin, pos.Y ) - size, new Vector3( pos.X, yMax, pos.Y ) + size, instance ) ) {
                    free = false;
                    break;
                }
            }

            //check for specific area conflicts
            foreach ( KeyValuePair<Vector2, float> area in Avoid.GetAreas() ) {
                // A node is blocked when it lies strictly inside the circle. With a radius of 3, a
                // node exactly 3 away stays free.
                if ( Methods._2D_DistanceBetweenPoints( new( pos.X, 0, pos.Y ), new( area.Key.X, 0, area.Key.Y ) ) < area.Value ) {
                    free = false;
                    break;
                }
            }

            return free;
        }

        object lockObject_routesToCreate = new();
        Dictionary<int, List<Vector2>[]> routesToCreate = new();
        volatile int routeCounter = 0;

        /// <summary>
        /// Queue a route to happen in the background. Retrieve the route with GetCreatedRoute(id) or GetRouteStatus(id).
        /// </summary>
        /// <returns>ID to give to GetCreatedRoute() or GetRouteStatus() methods.</returns>
        public int CreateRouteAsync( Vector2 start, Vector2 destination, List<Vector2> pointsToAvoidAdditionally = null ) {
            // The counter is read and then increased outside any lock. Ids are meant to be unique
            // per instance only when callers queue from one thread.
            int id = routeCounter;
            routeCounter++;

            lock ( lockObject_routesToCreate ) {
                List<Vector2>[] routeToCreate = new List<Vector2>[2];

                routeToCreate[0] = new List<Vector2>() { start, destination };
                routeToCreate[1] = pointsToAvoidAdditionally;

                // routeToCreate[0] holds the start and destination, and routeToCreate[1] holds the
                // optional positions to avoid, which may be null.
                routesToCreate.Add( id, routeToCreate );
            }

            return id;
        }
        /// <summary>
        /// Returns whether the background path computation job is still busy, found no route, or is completed.
        /// </summary>
        public Enums.PathFinderStatus GetRouteStatus( int id ) {
            lock ( lockObject_completedRoutes ) {
                if ( !completedRoutesAsync.ContainsKey( id ) ) {
                    return Enums.PathFinderStatus.Busy;
                } else if ( completedRoutesAsync[ id ] == null || completedRoutesAsync[ id ].Count == 0 ) {
                    return Enums.PathFinderStatus.NoRouteFound;
                } else {
                    return Enums.PathFinderStatus.Completed;
                }
            }
        }

        object lockObject_completedRoutes = new();
        Dictionary<int, List<Vector2>> completedRoutesAsync = new();

        /// <summary>
        /// Get a completed background path. Make sure to queue a route with CreateRouteAsync() first. Will return null if there is no path found, or if it's still busy. Use GetRouteStatus() to find out the difference.
        /// </summary>
        /// <param name="id">ID of the background path computation job.</param>
        /// <returns>The positions of the route, or null.</returns>
        public List<Vector2> GetCreatedRoute( int id ) {
            lock ( lockObject_completedRoutes ) {
                if ( completedRoutesAsync.ContainsKey( id ) ) {
                    return completedRoutesAsync[ id ];
                }
            }

            return null;
        }

        Thread handlePathFinderThread;
        volatile bool recreatingMapPart = false;
        volatile bool triggerMapCreation = false;
        volatile bool mapCompleted = false;
        volatile bool mapExists = false;

        volatile bool destroy = false;

        object lockObject_mapPartsToRecreate = new();
        List<Vector2[]> mapPartsToRecreate = new();

        /// <summary>
        /// Collision avoidance in the pathfinder's current instance. Do not depend on this resource if you'll be destroying the pathfinder instance.
        /// </summary>
        public _Avoid Avoid = new();

        public class _Avoid {
            private object lockObject_avoid = new();

            private List<Type> types = new();
            /// <summary>
            /// Each getter returns a copy made under the lock, so the worker can loop over it while
            /// setters swap in new lists.
            /// </summary>
            public List<Type> GetTypes() { lock ( lockObject_avoid ) { List<Type> types = new(); types.AddRange( this.types ); return types; } }
            public void SetTypes( List<Type> value ) { lock ( lockObject_avoid ) { this.types = value; } }
            private List<Instance> instances = new();
            public List<Instance> GetInstances() { lock ( lockObject_avoid ) { List<Instance> instances = new(); instances.AddRange( this.instances ); return instances; } }
            public void SetInstances( List<Instance> value ) { lock ( lockObject_avoid ) { this.instances = value; } }
            private List<Vector2> positions = new();
            public List<Vector2> GetPositions() { lock ( lockObject_avoid ) { List<Vector2> positions = new(); positions.AddRange( this.positions ); return positions; } }
            public void SetPositions( List<Vector2> value ) { lock ( lockObject_avoid ) { this.positions = value; } }
            private Dictionary<Vector2, float> areas = new();
            public Dictionary<Vector2, float> GetAreas() { lock ( lockObject_avoid ) { Dictionary<Vector2, float> areas = new(); foreach ( var kvp in this.areas ) { areas.Add( kvp.Key, kvp.Value ); } return areas; } }
            public void SetAreas( Dictionary<Vector2, float> value ) { lock ( lockObject_avoid ) { this.areas = value; } }
            private List<Instance> exceptionInstances = new();
            public List<Instance> GetExceptionInstances() { lock ( lockObject_avoid ) { List<Instance> exceptionInstances = new(); exceptionInstances.AddRange( this.exceptionInstances ); return exceptionInstances; } }
            public void SetExceptionInstances( List<Instance> value ) { lock ( lockObject_avoid ) { this.exceptionInstances = value; } }
            private List<Type> exceptionTypes = new();
            public List<Type> GetExceptionTypes() { lock ( lockObject_avoid ) { List<Type> exceptionTypes = new(); exceptionTypes.AddRange( this.exceptionTypes ); return exceptionTypes; } }
            public void SetExceptionTypes( List<Type> value ) { lock ( lockObject_avoid ) { this.exceptionTypes = value; } }
        }

        class Node {
            public Vector2 Position;
            public Dictionary<Node, float> Neighbours = new();
            public float Score;
            public bool VisitedFromStart;
            public bool VisitedFromDestination;
            public bool Blocked;

            public Node( Vector2 position ) {
                Position = position;
            }

            public void MapNeighbours( Dictionary<Vector2, Node> allNodes, float spaceBetweenNodes ) {
                Neighbours.Clear();

                // Diagonal moves cost about √2 times the spacing. With a spacing of 1, that is
                // 1.41 against 1.
                Dictionary<Vector2, float> possibleNeighbourPositions = new() { // straight - diagonal - straight - diagonal - etc
                    { new( Position.X - spaceBetweenNodes, Position.Y ), spaceBetweenNodes },
                    { new( Position.X - spaceBetweenNodes, Position.Y - spaceBetweenNodes), spaceBetweenNodes * 1.41f },
                    { new( Position.X, Position.Y - spaceBetweenNodes ), spaceBetweenNodes },
                    { new( Position.X + spaceBetweenNodes, Position.Y - spaceBetweenNodes), spaceBetweenNodes * 1.41f },
                    { new( Position.X + spaceBetweenNodes, Position.Y ), spaceBetweenNodes },
                    { new( Position.X + spaceBetweenNodes, Position.Y + spaceBetweenNodes ), spaceBetweenNodes * 1.41f },
                    { new( Position.X, Position.Y + spaceBetweenNodes ), spaceBetweenNodes},
                    { new( Position.X - spaceBetweenNodes, Position.Y + spaceBetweenNodes), spaceBetweenNodes * 1.41f},
                };

                foreach ( var kvp in possibleNeighbourPositions ) {
                    if ( allNodes.ContainsKey( kvp.Key ) && !allNodes[ kvp.Key ].Blocked ) {
                        Neighbours.Add( allNodes[ kvp.Key ], kvp.Value );
                    }
                }

                // The even indices are the straight positions and the odd ones are diagonals, as
                // the initializer comments say. Index 7 wraps back to 0.
                for ( int i = 0; i < 8; i += 2 ) {
                    Vector2 straight = possibleNeighbourPositions.ElementAt( i ).Key;
                    Vector2 diagonalAnticlockwise;
                    if ( i == 0 ) {
                        diagonalAnticlockwise = possibleNeighbourPositions.ElementAt( 7 ).Key;
                    } else {
                        diagonalAnticlockwise = possibleNeighbourPositions.ElementAt( i - 1 ).Key;
                    }
                    Vector2 diagonalClockwise;
                    if ( i == 7 ) {
                        diagonalClockwise = possibleNeighbourPositions.ElementAt( 0 ).Key;
                    } else {
                        diagonalClockwise = possibleNeighbourPositions.ElementAt( i + 1 ).Key;
                    }

                    // If a straight position has no node or a blocked one, both diagonals next to it
                    // are dropped, so a route cannot cut the corner of an obstacle.
                    if ( !allNodes.ContainsKey( straight ) || allNodes[ straight ].Blocked ) {
                        //remove nodes that are between an unblocked diagonal position, and an unblocked straight position to remove ""clipping"" through corners (because otherwise, there is some leniency in corners)
                        if ( allNodes.ContainsKey( diagonalAnticlockwise ) && Neighbours.ContainsKey( allNodes[ diagonalAnticlockwise ] ) ) {
                            Neighbours.Remove( allNodes[ diagonalAnticlockwise ] );
                        }

                        if ( allNodes.ContainsKey( diagonalClockwise ) && Neighbours.ContainsKey( allNodes[ diagonalClockwise ] ) ) {
                            Neighbours.Remove( allNodes[ diagonalClockwise ] );
                        }
                    }
                }
            }

            public override string ToString() {
                return Position.ToString();
            }
        }
        Vector2 aa, bb, offset;
        float yMin, yMax;
        float spaceBetweenNodes;
        float reductionFactor = 0.89f;
        Dictionary<Vector2, Node> nodes = new();
        Lock lockObject_nodes = new();
        /// <summary>
        /// Maximum time the pathfinder will be allowed to execute to try and find a route to here.
        /// </summary>
        public int TimeoutMs = 1000;
        /// <summary>
        /// Every this amount of ms the map will be recreated.
        /// </summary>
        public int AutoRefreshMapMs = -1; //ms
        /// <summary>
        /// Get this offset into account for the AutoRefreshMapMs. Must be refreshed every time refresh map is manually requested to reset the AutoRefreshMapMs timer.
        /// </summary>
        public int AutoRefreshMapMsOffset = 0; // ms

        /// <summary>
        /// Constructs a point-to-point pathfinder that generates a 2D grid graph in a 3D world for route computation.
        /// Use CreateMapAsync() or CreateMap() to generate the navigation grid based on the specified resolution and bounds.
        /// </summary>
        /// <param name="aa">
        /// Minimum corner of the search area on the XZ plane
        /// </param>
        /// <param name="bb">
        /// Maximum corner of the search area on the XZ plane
        /// </param>
        /// <param name="offset">
        /// Offset applied to all test points, useful for navigation origin alignment
        /// </param>
        /// <param name="yMin">
        /// Lower height limit used when testing whether nodes are blocked
        /// </param>
        /// <param name="yMax">
        /// Upper height limit used when testing whether nodes are blocked
        /// </param>
        /// <param name="spaceBetweenNodes">
        /// Grid resolution. Smaller values create a denser graph and more accurate routes, but increase memory usage and route computation time.
        /// </param>
        public PathFinder( Vector2 aa, Vector2 bb, Vector2 offset, float yMin, float yMax, float spaceBetweenNodes ) {
            this.aa = aa;
            this.bb = bb;
            this.offset = offset;
            this.yMin = yMin;
            this.yMax = yMax;
            this.spaceBetweenNodes = spaceBetweenNodes;

            handlePathFinderThread = new Thread( () => task_handlePathFinder() );
            handlePathFinderThread.IsBackground = true;
            handlePathFinderThread.Priority = ThreadPriority.Lowest;
            handlePathFinderThread.Start();
        }
        /// <summary>
        /// Before doing other stuff, make sure no thread is using the pathfinder class anymore.
        /// </summary>
        public void Destroy() {
            destroy = true;
        }

        void task_handlePathFinder() {
            Stopwatch mapRefreshTimer = new();
            mapRefreshTimer.Start();

            while ( !destroy ) {
                // When AutoRefreshMapMs is -1, automatic refresh is off. The offset applies to
                // only one cycle and is then reset to 0.
                if ( AutoRefreshMapMs != -1 && mapRefreshTimer.ElapsedMilliseconds > AutoRefreshMapMs + AutoRefreshMapMsOffset ) {
                    mapRefreshTimer.Reset();
                    mapRefreshTimer.Start();

                    CreateMapAsync();

                    AutoRefreshMapMsOffset = 0;
                }

                // This resets the timer so a manual rebuild also delays the next automatic one.
                if ( triggerMapCreation ) {
                    mapRefreshTimer.Reset();
                    mapRefreshTimer.Start();

                    CreateMap();
                    triggerMapCreation = false;

                    lock ( lockObject_mapPartsToRecreate ) {
                        mapPartsToRecreate.Clear(); //no point in recreating anymore if the map has been created completely again (saves a lot of potential unnecessary computing too)
                    }
                }

                Vector2[] topleftAndBottomright = null;
                lock ( lockObject_mapPartsToRecreate ) {
                    if ( mapPartsToRecreate.Count > 0 ) {
                        // Queued parts are handled one per loop pass, oldest first.
                        topleftAndBottomright = mapPartsToRecreate[ 0 ];
                        mapPartsToRecreate.Remove( topleftAndBottomright );
                    }
                }
                if ( topleftAndBottomright != null ) {
                    RecreateMapPart( topleftAndBottomright[ 0 ], topleftAndBottomright[ 1 ] );
                }



                int routeId = -1;
                List<Vector2> startAndDestination = null;
                List<Vector2> positionsToAvoid = null;
                lock ( lockObject_routesToCreate ) {
                   if ( routesToCreate.Count > 0 ) {
                       //we'll just do first one
                       routeId = routesToCreate.ElementAt( 0 ).Key;
                       startAndDestination = routesToCreate.ElementAt( 0 ).Value[ 0 ];
                       positionsToAvoid = routesToCreate.ElementAt( 0 ).Value[ 1 ];
                       routesToCreate.Remove( routeId );
                   }
                }

                if ( routeId != -1 ) {
                   // The route runs on this worker thread, so it uses the same node data as the
                   // map rebuilds without racing them.
                   List<Vector2> createdRoute = CreateRoute( startAndDestination[ 0 ], startAndDestination[ 1 ], positionsToAvoid );
                   lock ( lockObject_completedRoutes ) {
                       completedRoutesAsync.Add( routeId, createdRoute );
                   }
                }

                // Sleeping for 1 ms keeps the loop from spinning at full CPU when the queues are
                // empty.
                Thread.Sleep( 1 );
            }
        }

        /// <summary>
        /// Find a path between two points. if a path exists, return the route.
        /// </summary>
        /// <param name="avoidPositionsOnce">Position to avoid this time only. Good for avoiding enemies or avoiding allies behind us, but avoid a lot or else route may not be possible.</param>
        /// <returns>null if no path is found - otherwise route.</returns>
        public List<Vector2> CreateRoute( Vector2 start, Vector2 destination, List<Vector2> avoidPositionsOnce = null ) {
            if ( !mapCompleted ) {
                throw new Exception( "Kan geen route creëren wanneer er nog geen map is gemaakt. Gebruik CreateMap() eerst." );
            }
            // The nodes and their scores are shared with the worker, so a route holds them until it returns.
            using Lock.Scope nodesScope = lockObject_nodes.EnterScope();

            //
            //position to nodes
            //
            List<Vector2> route = new();

            Vector2 nodeStart = start;
            if ( !nodes.ContainsKey( start ) ) {
                nodeStart = getNearestNode( start, nodes );
            }

            Vector2 nodeEnd = destination;
            if ( !nodes.ContainsKey( destination ) ) {
                nodeEnd = getNearestNode( destination, nodes );

                // A destination that is more than half a spacing from the nearest node is treated
                // as unreachable. The start is snapped to a node with no such limit.
                if ( Methods._2D_DistanceBetweenPoints( new( destination.X, 0, destination.Y ), new( nodeEnd.X, 0, nodeEnd.Y ) ) > spaceBetweenNodes / 2 ) { //node is too far from destination
                    return null;
                }
            }



            //
            // config scanning
            //
            foreach ( Node node in nodes.Values ) {
                //reset
                node.Score = float.MaxValue;
                node.VisitedFromStart = false;
                node.VisitedFromDestination = false;

                //set any position to avoid for this route
                if ( avoidPositionsOnce != null && avoidPositionsOnce.Contains( node.Position ) ) {
                    // A score of 0 stops neighbours from lowering the score, so the search never
                    // enters these nodes in this run.
                    node.Score = 0;
                }
            }



            //
            //find route to destination
            //
            nodes[ nodeStart ].Score = 0;
            nodes[ nodeEnd ].Score = 0;

            Stopwatch sw = new();
            sw.Start();

            List<Node> nodeResult_Start = new();
            List<Node> nodeResult_End = new();
            bool success_Start = false;
            bool success_End = false;
            //scan around the end- and start points of the route to determine a route
            for ( float radius = spaceBetweenNodes; radius < float.MaxValue; radius += spaceBetweenNodes ) {
                //time is up
                if ( sw.ElapsedMilliseconds > TimeoutMs || destroy ) {
                    break;
                }

                nodeResult_Start = scan( nodes[ nodeStart ], nodes[ nodeEnd ], radius + ( spaceBetweenNodes * 0.5f ), out success_Start, true );
                if ( success_Start ) {
                    if ( success_End )
                    {
                        break;
                    }

                    foreach ( Node node in nodes.Values ) {
                        node.VisitedFromStart = false;
                    }
                    // This keeps only the frontier node of a successful scan marked, so the other
                    // side's scan can find it as a meeting point.
                    nodeResult_Start[ ^1 ].VisitedFromStart = true;
                }

                nodeResult_End = scan( nodes[ nodeEnd ], nodes[ nodeStart ], radius + ( spaceBetweenNodes * 0.5f ), out success_End, false );
                if ( success_End )
                {
                    if ( success_Start )
                    {
                        break;
                    }

                    foreach ( Node node in nodes.Values ) {
                        node.VisitedFromDestination = false;
                    }
                    nodeResult_End[ ^1 ].VisitedFromDestination = true;
                }
            }

            //no route possible through my network
            if ( !success_Start || !success_End ) {
                return null;
            }



            //
            // reset node scores
            //
            foreach ( Node node in nodes.Values ) {
                node.VisitedFromStart = false;
                node.VisitedFromDestination = false;
                // A score of 0 closes every node, so the final scan can only use nodes that were
                // reopened with float.MaxValue.
                node.Score = 0;
            }



            //
            //combine start and finish nodes to a list of nodes, on which the real route will be determined
            //
            List<Node> nodesFinal = new();

            //initiate all nodesFinal's scores to max to force re-checking all nodes
            foreach ( Node result in nodeResult_Start ) {
                if ( !nodesFinal.Contains( result ) ) {
                    nodesFinal.Add( result );
                    result.Score = float.MaxValue;
                }
            }
            // The last node of the end-side scan is where the two halves meet, so it is skipped to
            // avoid adding it twice.
            for ( int i = nodeResult_End.Count - 2; i >= 0; i-- ) { //ignore last node, because it's probably the same as in the other list
                Node result = nodeResult_End[ i ];
                if ( !nodesFinal.Contains( result ) ) {
                    nodesFinal.Add( result );
                    result.Score = float.MaxValue;
                }
            }

            //set scores of neighbours of the last final nodes to max as well to prevent route errors around between both scanned areas (positions to avoid this time stay closed)
            for ( int i = 1; i <= 5; i++ ) {
                if ( nodeResult_Start.Count >= i ) {
                    foreach ( Node neighbourNode in nodeResult_Start[ ^i ].Neighbours.Keys ) {
                        if ( avoidPositionsOnce == null || !avoidPositionsOnce.Contains( neighbourNode.Position ) ) { neighbourNode.Score = float.MaxValue; }
                    }
                }
                if ( nodeResult_End.Count >= i ) {
                    foreach ( Node neighbourNode in nodeResult_End[ ^i ].Neighbours.Keys ) {
                        if ( avoidPositionsOnce == null || !avoidPositionsOnce.Contains( neighbourNode.Position ) ) { neighbourNode.Score = float.MaxValue; }
                    }
                }
            }

            nodes[ nodeStart ].Score = 0;



            //
            //determine actual route
            //
            List<Node> finalNodes = scan( nodes[ nodeStart ], nodes[ nodeEnd ], float.MaxValue, out bool _, true );
            // A Destroy() during the search leaves the scans cut short, so no route is given.
            if ( destroy ) {
                return null;
            }

            foreach ( Node resultNode in finalNodes ) {
                route.Add( resultNode.Position );
            }
            return route;
        }

        /// <summary>
        /// Scan area in increasing radius until a path is found to the destination
        /// </summary>
        /// <param name="startNode"></param>
        /// <param name="endNode">the destination or alternative end point</param>
        /// <param name="maxScore">max radius</param>
        /// <param name="success">Is this scan in the <paramref name="maxScore"/> successful?</param>
        /// <param name="fromStart">is this scan starting from the start, or from the end?</param>
        /// <returns>points to the destination from this radius</returns>
        List<Node> scan( Node startNode, Node endNode, float maxScore, out bool success, bool fromStart ) {
            success = false;

            if ( destroy ) {
                return null;
            }

            List<Node> nodesFinal = new List<Node>() { startNode };

            //
            // scan nodes around "node". scan from the start and from the end, to add the 2 scans together, for a combined result.
            //
            if ( fromStart ) {
                startNode.VisitedFromStart = true;
            } else {
                startNode.VisitedFromDestination = true;
            }

            SortedDictionary<float, List<Node>> sections = new();

            bool sectionAdded = false;
            foreach ( Node neighbourNode in startNode.Neighbours.Keys ) {
                float score = startNode.Neighbours[neighbourNode];

                if ( fromStart && neighbourNode.VisitedFromDestination ) {
                    nodesFinal.Add( neighbourNode );
                    success = true;
                    return nodesFinal;
                }
                if ( !fromStart && neighbourNode.VisitedFromStart ) {
                    nodesFinal.Add( neighbourNode );
                    success = true;
                    return nodesFinal;
                }
                if ( neighbourNode == endNode ) {
                    nodesFinal.Add( neighbourNode );
                    success = true;
                    return nodesFinal;
                }

                //determine if going in the right direction , by helping lower costs when closer to destination (straighter routes)
                Vector2 destination = endNode.Position;
                float distanceBetweenStartAndDest = Methods._2D_DistanceBetweenPoints( new( startNode.Position.X, 0, startNode.Position.Y ), new( destination.X, 0, destination.Y ) );
                float distanceBetweenNeighbourAndDest = Methods._2D_DistanceBetweenPoints( new( neighbourNode.Position.X, 0, neighbourNode.Position.Y ), new( destination.X, 0, destination.Y ) );
                // This reduction makes steps toward the target cheaper. A step of 1 that gets 1
                // closer costs 1 − 0.89 = 0.11.
                float reduction = ( distanceBetweenStartAndDest - distanceBetweenNeighbourAndDest ) * reductionFactor;
                score = score - reduction;

                if ( neighbourNode.Score > startNode.Score + score ) {
                    neighbourNode.Score = startNode.Score + score;

                    if ( fromStart ) {
                        neighbourNode.VisitedFromStart = true;
                    } else {
                        neighbourNode.VisitedFromDestination = true;
                    }
                }

                //this causes recursion
                if ( neighbourNode.Score >= startNode.Score + score ) {
                    neighbourNode.Score = startNode.Score + score;

                    if ( neighbourNode.Score < maxScore ) {
                        List<Node> nodesAdd = scan( neighbourNode, endNode, maxScore, out success, fromStart );
                        // Scores are the dictionary keys, so only the first branch reaching a
                        // given score is kept, and branches that tie are dropped.
                        if ( success && !sections.ContainsKey( neighbourNode.Score ) ) {
                            sections.Add( neighbourNode.Score, nodesAdd );
                            sectionAdded = true;
                        }
                    }
                }
            }

            //the direction with the lower score, is probably what we want
            if ( sectionAdded ) {
                //since list uses reference, can direclty add it to the other list
                nodesFinal.AddRange( sections.ElementAt( 0 ).Value );
                success = true;
                return nodesFinal;
            }

            return nodesFinal;
        }

        Vector2 getNearestNode( Vector2 position, Dictionary<Vector2, Node> allNodes ) {
            // This returns the zero vector when there are no nodes.
            Vector2 nearestNode = Vector2.Zero;

            float nearestDist = float.MaxValue;
            foreach ( var kvp in allNodes ) {
                float dist = Methods._2D_DistanceBetweenPoints( new( position.X, 0, position.Y ), new( kvp.Key.X, 0, kvp.Key.Y ) );
                if ( dist < nearestDist ) {
                    nearestNode = kvp.Key;
                    nearestDist = dist;
                }
            }

            return nearestNode;
        }
    }
}
