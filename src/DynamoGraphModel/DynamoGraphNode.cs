/*
 * Wraps a Dynamo NodeModel as one vertex of a DynamoGraphModel and works out whether that node's
 * result can be used as is, must be cached, or cannot be processed. Each traversal reads the
 * wrapped node's InputNodes or OutputNodes, maps every connected NodeModel back to its wrapper by
 * GUID through Model.GraphNodes, and can be restricted to a given set. EvaluateNode reads the
 * model's precomputed node sets, so those sets must be filled before it is called. The resulting
 * status is mirrored into the model's CacheNodes and ImpossibleNodes collections and then
 * announced through StatusChanged. A static depth-first topological sort orders nodes so that each
 * comes before its outputs.
 */
using System.Collections.ObjectModel;
using GenerativeDesign.Dynamo.GraphModel.Enums;
using GenerativeDesign.Dynamo.GraphModel.Helpers;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Graph.Nodes;

namespace GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel
{
    public class DynamoGraphNode : Node<NodeModel>
    {
        private readonly NodeOutputTypes[] SupportedOutputTypes = { NodeOutputTypes.Question, NodeOutputTypes.None };
        /// <summary>
        /// Category substrings that mark a node as host-dependent without consulting
        /// AssemblySearcher. string.Contains is an ordinal, case-sensitive substring match, so any
        /// category containing "Revit" anywhere qualifies.
        /// </summary>
        private static readonly List<string> HOSTAPP_CATEGORIES = new List<string> { "Revit" };

        /// <summary>
        /// The node must be flagged as an input and also be one of the listed slider or selector
        /// types. Any other node type flagged as input gives false.
        /// </summary>
        public bool IsValidInputNode => Value.IsSetAsInput && (Value is DoubleSlider || Value is IntegerSlider64Bit || Value is BoolSelector || Value is SliderBase<long>);
        public bool IsValidOutputNode => Value.IsSetAsOutput;
        public bool IsHostApplicationDependentNode { get; set; }

        private DynamoGraphModel Model { get; set; }

        /// <summary>
        /// Until the first assignment, the backing field holds NodeStatus.Default.
        /// </summary>
        public NodeStatus CacheStatus
        {
            get => cacheStatus;
            set
            {
                // Assigning the current value again is ignored, except for NeedsCachingWithMarker.
                // For that value, HandleNewStatus and StatusChanged run on every assignment.
                // Setting Ok twice fires once, while setting NeedsCachingWithMarker twice fires
                // twice.
                if (cacheStatus == value && cacheStatus != NodeStatus.NeedsCachingWithMarker)
                {
                    return;
                }

                cacheStatus = value;
                // The model collections are updated before the event is raised, so handlers
                // already see the node in its new collection.
                HandleNewStatus(cacheStatus);
                OnStatusChanged();
            }
        }

        private NodeStatus cacheStatus;

        private AssemblySearcher AssemblySearcher
        {
            get;
            set;
        }

        /// <summary>
        /// IsHostApplicationDependentNode is computed once here, and afterwards only ReInitialize
        /// recomputes it. The category check needs Value.Category, and AssemblySearcher is
        /// consulted only when no category matches.
        /// </summary>
        public DynamoGraphNode(NodeModel value, AssemblySearcher assemblySearcher, DynamoGraphModel model) : base(value)
        {
            AssemblySearcher = assemblySearcher;
            Model = model;
            IsHostApplicationDependentNode = DependsOnHostApplication();
        }

        /// <summary>
        /// Leaves Model and AssemblySearcher unset. IsHostApplicationDependentNode keeps its
        /// default of false.
        /// </summary>
        public DynamoGraphNode(NodeModel value) : base(value)
        {
        }

        public void ReInitialize()
        {
            IsHostApplicationDependentNode = DependsOnHostApplication();
        }

        /// <summary>
        /// Recomputes CacheStatus from the model's current node sets.
        /// </summary>
        public void EvaluateNode()
        {
            SetDynamoGraphNodes();
        }

        /// <summary>
        /// The start node itself is not added; only nodes reached through it are. For
        /// A-&gt;B-&gt;C, calling A.GetDownstreamNodes with an empty set returns {B, C}. A is
        /// included only if a cycle leads back to it. The caller's set is mutated and returned, so
        /// nodes already in it act as stopping points. Neighbors missing from Model.GraphNodes, or
        /// outside nodesToLimitSearchBy, are neither added nor searched through.
        /// </summary>
        public HashSet<DynamoGraphNode> GetDownstreamNodes(
            HashSet<DynamoGraphNode> visitedNodes,
            HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            // Current node has no output nodes so return
            var setOfNodeSets = Value.OutputNodes.Values;

            if (setOfNodeSets.Count == 0) return visitedNodes;
            
            // Each output port holds a collection of connections. SelectMany flattens them, and
            // Item2 is the connected node.
            foreach (var neighbor in setOfNodeSets
                         .SelectMany(set => set.Select(t => t.Item2)))
            {
                if (!Model.GraphNodes.TryGetValue(neighbor.GUID, out var graphNode))
                {
                    continue;
                }

                if (nodesToLimitSearchBy != null && !nodesToLimitSearchBy.Contains(graphNode))
                {
                    continue;
                }

                GetDownstreamNodes(graphNode, visitedNodes, nodesToLimitSearchBy);
            }

            return visitedNodes;
        }

        /// <summary>
        /// Works like GetDownstreamNodes but follows inputs, so for C&lt;-B&lt;-A, C returns {B, A}
        /// without C itself.
        /// </summary>
        public HashSet<DynamoGraphNode> GetUpstreamNodes(
            HashSet<DynamoGraphNode> visitedNodes,
            HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            // Current node has no input nodes so return
            var setOfNodes = Value.InputNodes.Values;

            // Each input port maps to a single tuple, which is null for an unconnected port; the
            // next step filters those out.
            if (setOfNodes.Count == 0) return visitedNodes;

            // Add all values from the dictionary
            var uniqueInputNodes = setOfNodes.Where(set => set != null).Select(set => set.Item2);

            foreach (var unique_input_node in uniqueInputNodes)
            {
                if (!Model.GraphNodes.TryGetValue(unique_input_node.GUID, out var graphNode))
                {
                    continue;
                }

                if (nodesToLimitSearchBy != null && !nodesToLimitSearchBy.Contains(graphNode))
                {
                    continue;
                }

                GetUpstreamNodes(graphNode, visitedNodes, nodesToLimitSearchBy);
            }

            return visitedNodes;
        }

        /// <summary>
        /// Gives true when this node is a Remember node, or when every downstream path ends in one.
        /// A node with no downstream neighbors gives false. For A-&gt;Remember plus A-&gt;Watch,
        /// where Watch has no outputs, the result is false.
        /// </summary>
        public bool AreAllDownstreamsConnectedToRememberNode(HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            return AllDownstreamsConnectedToRememberNode(this, nodesToLimitSearchBy);
        }

        /// <summary>
        /// Returns only direct input neighbors. A node feeding two input ports of this node appears
        /// twice in the list.
        /// </summary>
        public List<DynamoGraphNode> GetUpstreamNeighbors(HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            var neighbors = new List<DynamoGraphNode>();

            var setOfNodes = Value.InputNodes.Values;

            if (setOfNodes.Count == 0)
            {
                return neighbors;
            }

            foreach (var neighbor in setOfNodes
                         .Where(set => set != null)
                         .Select(set => set.Item2))
            {
                if (!Model.GraphNodes.TryGetValue(neighbor.GUID, out var neighbor_graphNode))
                {
                    continue;
                }

                if (nodesToLimitSearchBy != null && !nodesToLimitSearchBy.Contains(neighbor_graphNode))
                {
                    continue;
                }

                neighbors.Add(neighbor_graphNode);
            }

            return neighbors;
        }

        /// <summary>
        /// Returns only direct output neighbors. One entry is added per connection, so a node wired
        /// to this node twice appears twice.
        /// </summary>
        public List<DynamoGraphNode> GetDownstreamNeighbors(HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            var neighbors = new List<DynamoGraphNode>();

            var setOfNodeSets = Value.OutputNodes.Values;

            if (setOfNodeSets.Count == 0)
            {
                return neighbors;
            }

            foreach (var neighbor in setOfNodeSets
                         .SelectMany(set => set.Select(t => t.Item2)))
            {
                if (!Model.GraphNodes.TryGetValue(neighbor.GUID, out var neighbor_graphNode))
                {
                    continue;
                }

                if (nodesToLimitSearchBy != null && !nodesToLimitSearchBy.Contains(neighbor_graphNode))
                {
                    continue;
                }

                neighbors.Add(neighbor_graphNode);
            }

            return neighbors;
        }

        private void SetDynamoGraphNodes()
        {
            SetCacheStatus();
        }

        /// <summary>
        /// The category test runs first. AssemblySearcher is reached only when no listed substring
        /// occurs in the category.
        /// </summary>
        private bool DependsOnHostApplication()
        {
            if (HOSTAPP_CATEGORIES.Any(Value.Category.Contains))

                return true;

            return AssemblySearcher.DependsOnHostApplication(Value);
        }

        /// <summary>
        /// Decides whether a cached node gets a marker (NeedsCachingWithMarker) or passes caching
        /// on to its downstream nodes.
        /// </summary>
        private bool HasValidReturnType()
        {
            return AssemblySearcher.HasValidReturnType(Value);
        }

        /// <summary>
        /// Keeps the node in at most one of the two model collections. HostNodeWithinEvaluationLoop
        /// goes to ImpossibleNodes only and NeedsCachingWithMarker to CacheNodes only. Every other
        /// status, NeedsCaching included, removes it from both.
        /// </summary>
        private void HandleNewStatus(NodeStatus status)
        {
            switch (status)
            {
                case NodeStatus.HostNodeWithinEvaluationLoop:
                    AddToObserveableCollection(Model.ImpossibleNodes);
                    RemoveFromObserveableCollection(Model.CacheNodes);
                    break;
                case NodeStatus.NeedsCachingWithMarker:
                    AddToObserveableCollection(Model.CacheNodes);
                    RemoveFromObserveableCollection(Model.ImpossibleNodes);
                    break;
                default:
                    RemoveFromObserveableCollection(Model.CacheNodes);
                    RemoveFromObserveableCollection(Model.ImpossibleNodes);
                    break;
            }
        }

        /// <summary>
        /// ObservableCollection accepts duplicates, so the check keeps the node listed once. It
        /// also raises no CollectionChanged when the node is already there.
        /// </summary>
        private void AddToObserveableCollection(ObservableCollection<DynamoGraphNode> collection)
        {
            if (collection.Contains(this))
            {
                return;
            }

            collection.Add(this);
        }

        /// <summary>
        /// Acts only when the node is present.
        /// </summary>
        private void RemoveFromObserveableCollection(ObservableCollection<DynamoGraphNode> collection)
        {
            if (!collection.Contains(this))
            {
                return;
            }

            collection.Remove(this);
        }

        /// <summary>
        /// The branches are tested in a fixed order. A node both before outputs and after inputs
        /// becomes HostNodeWithinEvaluationLoop if host-dependent, and Ok otherwise. A node before
        /// outputs but not after inputs is tested against three sets. Remember-covered comes first
        /// and gives Ok, then before-host gives NeedsCaching, then last-host. A node found in
        /// several sets takes the first match. Anything else becomes Ok.
        /// </summary>
        private void SetCacheStatus()
        {
            if (Model.BeforeOutputNodes.Contains(this))
            {
                if (Model.AfterInputNodes.Contains(this))
                {
                    if (IsHostApplicationDependentNode)
                    {
                        CacheStatus = NodeStatus.HostNodeWithinEvaluationLoop;
                        return;
                    }
                }
                else
                {
                    if (Model.BeforeOutputButNotAfterInput_HostAffectedNodes_AllDownStreamsConnectedToRememberNode.Contains(this))
                    {
                        CacheStatus = NodeStatus.Ok;
                        return;
                    }

                    if (Model.BeforeOutputButNotAfterInput_HostAffectedNodes_BeforeHostNodes.Contains(this))
                    {
                        CacheStatus = NodeStatus.NeedsCaching;
                        return;
                    }

                    if (Model.BeforeOutputButNotAfterInput_HostAffectedNodes_LastHostNodes.Contains(this))
                    {
                        if (HasValidReturnType())
                        {
                            CacheStatus = NodeStatus.NeedsCachingWithMarker;
                            return;
                        }

                        CacheStatus = NodeStatus.NeedsCaching;
                        // Caching is pushed downstream until a node with a valid return type is
                        // reached. With H->X->Y inside AfterAllHostNodes, X gets the marker if its
                        // type is valid and the descent stops. Otherwise X gets NeedsCaching and Y
                        // is checked next. A later EvaluateNode on X recomputes X's status from
                        // the model sets and replaces the value set here.
                        SetDownStreamNodeStatus(this, Model.BeforeOutputButNotAfterInput_HostAffectedNodes_AfterAllHostNodes);
                        return;
                    }
                }
            }

            CacheStatus = NodeStatus.Ok;
        }

        /// <summary>
        /// Nodes outside the given set but present in graphNodes are still walked. This lets paths
        /// through them order the result, and they are filtered out at the end. A null set returns
        /// null. The returned sequence is a lazy filter over the stack, which enumerates in reverse
        /// finish order. For A-&gt;B-&gt;C, C finishes first, so the stack yields A, B, C.
        /// </summary>
        internal static IEnumerable<DynamoGraphNode> TopologicalSort(HashSet<DynamoGraphNode> nodes, Dictionary<Guid, DynamoGraphNode> graphNodes)
        {
            if (nodes is null) return null;

            var sortedList = new Stack<DynamoGraphNode>();

            var nodesAndMarks = nodes.ToDictionary(node => node, _ => MarkFlag.NoMark);

            // Iterate over only unvisited nodes
            foreach (var node in GetUnvisitedNodes(nodesAndMarks))
            {
                MarkNode(node, nodesAndMarks, sortedList, graphNodes);
            }

            // HashSet.Contains is O(1), so just filter locally.
            return sortedList.Where(nodes.Contains);
        }

        internal static IEnumerable<DynamoGraphNode> TopologicalSort(Dictionary<Guid, DynamoGraphNode> graphNodes)
        {
            if (graphNodes is null) return null;

            return TopologicalSort(graphNodes.Values.ToHashSet(), graphNodes);
        }

        /// <summary>
        /// The dictionary is rescanned for each request, so MarkNode can add entries between yields
        /// without breaking an enumerator. The loop depends on every yielded node leaving NoMark
        /// before the next request.
        /// </summary>
        private static IEnumerable<DynamoGraphNode> GetUnvisitedNodes(Dictionary<DynamoGraphNode, MarkFlag> nodeFlags)
        {
            while (true)
            {
                var next = nodeFlags.FirstOrDefault(pair => pair.Value == MarkFlag.NoMark).Key;

                if (next is null)
                {
                    yield break;
                }

                yield return next;
            }
        }

        /// <summary>
        /// Recursive method to visit each node in node graph and produce a List
        /// that denotes the topological ordering of the graph.
        /// </summary>
        /// <param name="node"> The node to visit. </param>
        /// <param name="nodeFlags"> The lookup for visited nodes. </param>
        /// <param name="sortedList"> The ordered stack of visited nodes in topological ordering. </param>
        private static void MarkNode(DynamoGraphNode node, Dictionary<DynamoGraphNode, MarkFlag> nodeFlags, Stack<DynamoGraphNode> sortedList, Dictionary<Guid, DynamoGraphNode> graphNodes)
        {
            // A node reached from outside the requested set gets an entry here, so it is marked
            // like any other node.
            if (!nodeFlags.TryGetValue(node, out var state))
            {
                state = MarkFlag.NoMark;
                nodeFlags[node] = state;
            }

            // A TempMark node is on the current path, so this edge closes a cycle. It is ignored
            // so recursion ends, and nodes in a cycle come out in visit order. Marked nodes fall
            // through both checks and return.
            if (MarkFlag.TempMark == state)
            {
                return;
            }

            if (MarkFlag.NoMark == state)
            {
                nodeFlags[node] = MarkFlag.TempMark;

                var outputs = node.Value.OutputNodes.Values
                    .SelectMany(set => set.Select(t => t.Item2))
                    .Distinct();

                foreach (var output in outputs)
                {
                    if (!graphNodes.TryGetValue(output.GUID, out var outputNode))
                    {
                        continue;
                    }

                    MarkNode(outputNode, nodeFlags, sortedList, graphNodes);
                }

                nodeFlags[node] = MarkFlag.Marked;
                // The node is pushed only after all its outputs, so on the stack it sits above
                // every node it feeds.
                sortedList.Push(node);
            }

        }

        /// <summary>
        /// Raised after each accepted CacheStatus assignment, with the node as sender.
        /// </summary>
        public event EventHandler StatusChanged;

        // Raises the StatusChanged event
        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private HashSet<DynamoGraphNode> GetDownstreamNodes(
            DynamoGraphNode graphNode,
            HashSet<DynamoGraphNode> visitedNodes,
            HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            // The node is added before its neighbors are expanded, so a cycle stops at this check.
            if (visitedNodes.Contains(graphNode))
            {
                return visitedNodes;
            }

            visitedNodes.Add(graphNode);

            var setOfNodeSets = graphNode.Value.OutputNodes.Values;

            if (setOfNodeSets.Count == 0)
            {
                return visitedNodes;
            }

            foreach (var neighbor in setOfNodeSets
                         .SelectMany(set => set.Select(t => t.Item2)))
            {
                if (!Model.GraphNodes.TryGetValue(neighbor.GUID, out var neighbor_graphNode))
                {
                    continue;
                }

                if (nodesToLimitSearchBy != null && !nodesToLimitSearchBy.Contains(neighbor_graphNode))
                {
                    continue;
                }

                GetDownstreamNodes(neighbor_graphNode, visitedNodes, nodesToLimitSearchBy);
            }

            return visitedNodes;
        }

        /// <summary>
        /// This mirrors the private downstream walk but follows input ports and skips null,
        /// unconnected ones.
        /// </summary>
        private HashSet<DynamoGraphNode> GetUpstreamNodes(
            DynamoGraphNode graphNode,
            HashSet<DynamoGraphNode> visitedNodes,
            HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            if (visitedNodes.Contains(graphNode))
            {
                return visitedNodes;
            }

            visitedNodes.Add(graphNode);

            var setOfNodes = graphNode.Value.InputNodes.Values;

            if (setOfNodes.Count == 0)
            {
                return visitedNodes;
            }

            var parents = setOfNodes
                .Where(set => set != null)
                .Select(set => set.Item2);

            foreach (var neighbor in parents)
            {
                if (!Model.GraphNodes.TryGetValue(neighbor.GUID, out var neighbor_graphNode))
                {
                    continue;
                }

                if (nodesToLimitSearchBy != null && !nodesToLimitSearchBy.Contains(neighbor_graphNode))

                    continue;

                GetUpstreamNodes(neighbor_graphNode, visitedNodes, nodesToLimitSearchBy);
            }

            return visitedNodes;
        }

        /// <summary>
        /// No visited set is kept, so a node shared by several paths is checked again on each path.
        /// </summary>
        private bool AllDownstreamsConnectedToRememberNode(DynamoGraphNode node,
            HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            if (node.Value is Remember)
            {
                return true;
            }

            var downstreamNeighbors = node.GetDownstreamNeighbors(nodesToLimitSearchBy);

            if (downstreamNeighbors.Count == 0)
            {
                return false;
            }

            return downstreamNeighbors.All(n => AllDownstreamsConnectedToRememberNode(n, nodesToLimitSearchBy));
        }

        /// <summary>
        /// Each neighbor without a valid return type is set to NeedsCaching and searched further. A
        /// neighbor with a valid type gets the marker and ends that branch.
        /// </summary>
        private void SetDownStreamNodeStatus(DynamoGraphNode node,
            HashSet<DynamoGraphNode> nodesToLimitSearchBy = null)
        {
            var downstreamNeighbors = node.GetDownstreamNeighbors(nodesToLimitSearchBy);

            if (downstreamNeighbors.Count == 0)
            {
                return;
            }

            foreach (var n in downstreamNeighbors)
            {
                if (n.HasValidReturnType())
                {
                    n.CacheStatus = NodeStatus.NeedsCachingWithMarker;
                }
                else
                {
                    n.CacheStatus = NodeStatus.NeedsCaching;
                    SetDownStreamNodeStatus(n, nodesToLimitSearchBy);
                }
            }

        }

        /// <summary>
        /// NoMark means unvisited, TempMark means on the current depth-first path, and Marked means
        /// finished and pushed.
        /// </summary>
        private enum MarkFlag
        {
            NoMark = 0,
            TempMark = 1,
            Marked = 2
        }
    }
}
