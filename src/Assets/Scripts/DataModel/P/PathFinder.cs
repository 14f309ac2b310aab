/*
 * Finds a route between two world positions through a graph of room entities joined by edges,
 * using an A* search over PathNode values. The caller supplies the room map, the edge multi-map
 * keyed by each edge's source room and an entrance list, which the struct only borrows. It
 * allocates and disposes its own open list, parent map, cost map and neighbour list, and clears
 * them at the start of every FindPath call so one instance can serve many searches in turn.
 * FindPath handles the outside and same-room shortcuts and runs the search, then BuildPath follows
 * parent links back from the goal into an ordered list of segments that GetWalkingDistance can
 * measure.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;


        public struct PathFinder : INativeDisposable
        {
            /// <summary>
            /// Open list, kept sorted so the lowest Score sits at the end.
            /// </summary>
            private NativeList<PathNode>                                    _nodes;
            [ReadOnly]
            private NativeHashMap<Entity, Room>                             _rooms;
            [ReadOnly]
            private NativeMultiHashMap<Entity, RoomGraphEdge>               _edges;
            [ReadOnly]
            private NativeList<House.Entrance>                              _entrances;
            /// <summary>
            /// Search bookkeeping keyed by node: the node each one was reached from, and the
            /// cheapest cost found to reach it.
            /// </summary>
            private NativeHashMap<PathNode, PathNode>                       _parents;
            private NativeHashMap<PathNode, int>                            _costs;
            private NativeList<PathNode>                                    _neighbors;
            
            public NativeHashMap<Entity, Room>                              Rooms => _rooms;

            /// <summary>
            /// Only the four scratch containers are allocated with the given allocator; rooms,
            /// edges and entrances are stored as passed and are never disposed here.
            /// </summary>
            public PathFinder(Allocator allocator, [ReadOnly] NativeHashMap<Entity, Room> rooms, [ReadOnly] NativeMultiHashMap<Entity, RoomGraphEdge> edges, [ReadOnly] NativeList<House.Entrance> entrances)
            {
                _nodes     = new NativeList<PathNode>(allocator);
                _parents   = new NativeHashMap<PathNode, PathNode>(64, allocator);
                _costs     = new NativeHashMap<PathNode, int>(64, allocator);
                _neighbors = new NativeList<PathNode>(allocator);
                _rooms     = rooms;
                _edges     = edges;
                _entrances = entrances;
            }
            
            /// <summary>
            /// Each segment adds its horizontal span, plus a flat 5 when its start and end heights
            /// differ; the last leg to endPosition adds only its x gap. Segments (0 to 4, same
            /// height) and (4 to 4, climbing) with an end x of 7 give 4 + 0 + 5 + 3 = 12; an empty
            /// path gives 0.
            /// </summary>
            public static float GetWalkingDistance(NativeList<PathNode> path, float3 endPosition)
            {
                float distance = 0;
                foreach (PathNode pathNode in path)
                {
                    distance += math.abs(pathNode.EndWorldPosition.x - pathNode.StartWorldPosition.x);
                    if (pathNode.EndWorldPosition.y != pathNode.StartWorldPosition.y)
                    {
                        distance += 5;
                    }
                }

                {
                    if (path.Length > 0)
                    {
                        distance += math.abs(endPosition.x - path[path.Length - 1].EndWorldPosition.x);
                    }
                }
                
                return distance;
            }

            public bool FindPath(float3 startPos, float3 endPos, NativeList<PathNode> result, PathFinderFlags flags = PathFinderFlags.None)
            {
                // Clearing all scratch state first keeps the results of an earlier call out of
                // this one.
                result.Clear();    
                _nodes.Clear();
                _parents.Clear();
                _costs.Clear();
                _neighbors.Clear();
                Vector3Int startTile = House.WorldToTile(startPos);
                Vector3Int endTile   = House.WorldToTile(endPos);

                // Snaps the target height to its tile row, so the end node carries it and the
                // outside-exit test below compares a whole row number.
                endPos.y = endTile.y;
                Entity endRoomEntity   = House.RoomAtTilePosition(endTile, _rooms);
                Entity startRoomEntity = House.RoomAtTilePosition(startTile, _rooms);

                // Ground-row start and end with no start room return true with an empty result,
                // meaning no graph route is needed.
                if (startTile.y == 0 && endTile.y == 0 && startRoomEntity == Entity.Null)
                {   
                    // from outside, to outside, straight there
                    return true;
                }

                PathNode endNode = new PathNode(endRoomEntity, MovementType.Walk, endPos, endPos);
                
                // Also reached when neither position lies in a room off the ground row, since both
                // room entities are then Null; the result is the end node alone.
                if (endRoomEntity == startRoomEntity)
                {
                    // in the same room
                    result.Add(endNode);
                    return true;
                }

                bool startingOutside     = false;
                PathNode startNode = new PathNode(startRoomEntity, MovementType.Walk, startPos, startPos);
                PathNode realStart = startNode;

                _nodes.Add(startNode);
                _costs[startNode] = 0;

                // A start outside every room can only recover on the ground row, by entering the
                // graph at the nearest ground-level edge end; otherwise the search fails.
                if (startRoomEntity == Entity.Null)
                {
                    bool foundAlternative = false;
                    if (startTile.y == 0)
                    {
                        // start tile is outside, find the closest edge on that floor
                        float closestDistance    = float.MaxValue;
                        int   closestEdgeIndex   = -1;
                        Entity closestOutsideRoom = Entity.Null;

                        NativeArray<RoomGraphEdge> value = _edges.GetValueArray(Allocator.TempJob);
                        for (int i = 0; i < value.Length; i++)
                        {
                            Entity connectedRoomEntity = Entity.Null;
                            float xDist = float.MaxValue;
                            
                            // The start end is tested first, so an edge with both ends on row 0 is
                            // measured from its start.
                            if (value[i].StartPosition.y == 0)
                            {
                                Room connectedRoom = _rooms[value[i].StartRoom];
                                xDist              = value[i].StartPosition.x;
                                connectedRoomEntity = value[i].StartRoom;
                            }                            
                            else if (value[i].EndPosition.y == 0)
                            {
                                Room connectedRoom = _rooms[value[i].EndRoom];
                                xDist              = value[i].EndPosition.x;
                                connectedRoomEntity = value[i].EndRoom;
                            }

                            if (xDist != float.MaxValue)
                            {
                                // now we have a distance in the horizontal only so we can find the closest edge
                                float d = math.abs(xDist - startTile.x);
                                if (d < closestDistance)
                                {
                                    closestDistance = d;
                                    closestEdgeIndex = i;
                                    closestOutsideRoom = connectedRoomEntity;
                                }
                            }
                        }
                        value.Dispose();

                        if (closestEdgeIndex != -1)
                        {
                            startingOutside = true;
                            Room closestRoom = _rooms[closestOutsideRoom];   
                            
                            // move the start position of the search to step back in from the closest edge.
                            Vector3Int newStart = new Vector3Int();
                            // Step-in point: two tiles inside the room's max x when the start lies
                            // to its right, otherwise one tile past its min x, with y and z left
                            // at 0. Bounds min 4 and max 10 with a start x of 15 give x 8.
                            if (startTile.x > closestRoom.Bounds.max.x)
                            {
                                newStart.x = closestRoom.Bounds.max.x - 2;
                            }
                            else
                            {
                                newStart.x = closestRoom.Bounds.min.x + 1;
                            }
                            // The search now begins at the step-in node, while realStart keeps the
                            // outside position so BuildPath can prepend the walk from it.
                            startNode = new PathNode(closestOutsideRoom, MovementType.Walk, newStart, newStart);
                            _nodes.Clear();
                            _nodes.Add(startNode);
                            _costs[startNode] = 0;                            
                            foundAlternative  = true;
                        }
                    }

                    if (!foundAlternative)
                    {
                        Debug.Log($"PathFinder: No room at position {startTile}");
                        return false;
                    }
                }

                // After the room checks, an identical tile means the end node alone is the path.
                if (startTile == endTile)
                {
                    result.Add(endNode);
                    return true;
                }

                #region A*
                while (_nodes.Length > 0)
                {
                    // Taking the last element pops the lowest-scored node, because NodeComparer
                    // sorts in descending order.
                    PathNode activeNode = _nodes[_nodes.Length - 1];
                    _nodes.RemoveAt(_nodes.Length - 1);
                                                            
                    // The goal is any node in the end room or, for an outside target on the ground
                    // row, any node whose end lies on row 0; giving endNode a parent is what lets
                    // BuildPath start from it.
                    if (activeNode.Room == endRoomEntity)
                    {
                        // we've found the end, done
                        _parents[endNode] = activeNode;
                        break;
                    }
                    else if (endRoomEntity == Entity.Null && endPos.y == 0 && activeNode.EndPosition.y == 0)
                    {
                        // we've found the exit call it done
                        _parents[endNode] = activeNode;
                        break;
                    }
                    
                    _neighbors.Clear();
                    // A popped node whose room has no outgoing edges ends the whole search with
                    // false, even if other open nodes remain.
                    if (_edges.TryGetFirstValue(activeNode.Room, out var edge, out var iterator))
                    {

                        do
                        {
                            // Customer-only searches drop edges closed to customers, and unless
                            // ConstructionAccess is set, edges into rooms under construction are
                            // dropped too.
                            if ((flags & PathFinderFlags.CustomersOnly) != 0 && !edge.AllowCustomers)
                            {
                                // this edge doesn't allow customers
                                continue;
                            }
                            
                            if ((flags & PathFinderFlags.ConstructionAccess) == 0 && edge.DestinationUnderConstruction)
                            {
                                // this edge doesn't allow movers access
                                continue;
                            }
                            
                            // Each neighbour lies in the edge's destination room and keeps the
                            // edge's move type and its start and end positions.
                            _neighbors.Add(new PathNode(edge.EndRoom, edge.MoveType, edge.StartPosition, edge.EndPosition));
                        }
                        while (_edges.TryGetNextValue(out edge, ref iterator));                        
                    }
                    else
                    {
                        return false;
                    }

                    for (int i = 0; i < _neighbors.Length; i++)
                    {
                        PathNode neighbor = _neighbors[i];

                        // Walk edges cost their horizontal gap from the active node's end and any
                        // other move type a flat 10: from cost 3 at x 5, a walk ending at x 9
                        // costs 7 and a stair costs 13.
                        int newCost = _costs[activeNode];
                        if(neighbor.MoveType == MovementType.Walk)
                        {
                            newCost += math.abs((activeNode.EndPosition.x) - neighbor.EndPosition.x);
                        }
                        else
                        {
                            newCost += 10;
                        }

                        // Only a first visit or a cheaper cost updates a node. Its score adds the
                        // straight-line tile distance to the end, truncated to int, and the whole
                        // list is resorted after each push. There is no closed set, so a node
                        // reopens when a cheaper route to it appears.
                        if (!_costs.TryGetValue(neighbor, out var oldCost) || newCost < oldCost)
                        {
                            _costs[neighbor] = newCost;
                            neighbor.Score = newCost + (int)Vector3Int.Distance(neighbor.EndPosition, endTile);
                                    
                            _parents[neighbor] = activeNode;
                            _nodes.Add(neighbor);
                            _nodes.Sort(new NodeComparer());
                        }
                    }  
                } 
                #endregion

                // If the open list empties without reaching a goal, endNode has no parent,
                // BuildPath adds nothing and the call returns false.
                BuildPath(startNode, endNode, result, startingOutside, realStart);
                return result.Length > 0;
            }

            /// <summary>
            /// Follows parent links from the end back to the start node, adding each node and then
            /// a Walk node across the parent's room, from where the parent arrived to where this
            /// node leaves, so transitions and in-room walks alternate.
            /// </summary>
            private void BuildPath(PathNode start, PathNode end, NativeList<PathNode> result, bool startingOutside, PathNode realStart)
            {
                if (!_parents.ContainsKey(end))
                {
                    return;   
                }
                
                NativeList<PathNode> tempResult = new NativeList<PathNode>(64, Allocator.TempJob);
                PathNode             active     = end;

                // Stops at the search's start node, which after an outside start is the step-in
                // node rather than realStart.
                while (!active.Equals(start))
                {
                    tempResult.Add(active);
                    
                    PathNode parent = _parents[active];
                    PathNode t      = new PathNode(parent.Room, MovementType.Walk, parent.EndWorldPosition, active.StartWorldPosition);
                    tempResult.Add(t);
                    
                    active = parent;
                }

                // The outside leg ends at the step-in point and becomes the first entry once the
                // list is reversed.
                if (startingOutside)
                {
                    realStart.EndPosition = active.StartPosition;
                    tempResult.Add(realStart);
                }
                
                // there aren't enough rooms to pathfind
                if (tempResult.Length == 0)
                {
                    tempResult.Dispose();
                    return;   
                }

                #region order it correctly
                // reverse
                for (int i = 0, j = tempResult.Length - 1; i < j; i++, j--)
                {
                    PathNode temp = tempResult[i];
                    tempResult[i] = tempResult[j];
                    tempResult[j] = temp;
                }
                #endregion
                
                // convert to straight paths
                for (int i = 1; i < tempResult.Length; i++)
                {
                    // Skips runs of consecutive Walk entries up to the next non-Walk move, or up
                    // to the second-to-last entry, then emits only the entry just before that
                    // point and the entry at it.
                    while (tempResult[i].MoveType == MovementType.Walk && i < tempResult.Length - 1)
                    {
                        i++;
                    }
                    
                    if (i - 1 >= 0)
                    {
                        PathNode lastSegment = tempResult[i - 1];
                        result.Add(lastSegment);
                    }     
                    
                    PathNode moveSegment = tempResult[i];
                    result.Add(moveSegment);
                }
                
                {
                    // The last entry is appended after the loop whatever the loop has already
                    // emitted.
                    PathNode finalSegment = tempResult[tempResult.Length - 1];
                    result.Add(finalSegment);
                }

                tempResult.Dispose();
            }

            /// <summary>
            /// Schedules disposal of the four owned containers after inputDeps and returns
            /// inputDeps itself; the borrowed rooms, edges and entrances stay with the caller.
            /// </summary>
            public JobHandle Dispose(JobHandle inputDeps) 
            {
                _nodes.Dispose(inputDeps);
                _parents.Dispose(inputDeps);
                _costs.Dispose(inputDeps);
                _neighbors.Dispose(inputDeps);
                return inputDeps;
            }

            public void Dispose()
            {
                _nodes.Dispose();
                _parents.Dispose();
                _costs.Dispose();
                _neighbors.Dispose();
            }
            
            /// <summary>
            /// Compares b against a, so sorting leaves the cheapest node last, where the search
            /// loop pops it.
            /// </summary>
            private struct NodeComparer : IComparer<PathNode>
            {
                public int Compare(PathNode a, PathNode b)
                {
                    return b.Score.CompareTo(a.Score);
                }
            }
        }
