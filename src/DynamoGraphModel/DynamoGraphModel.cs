using Dynamo.Engine.LibraryServices;
using Dynamo.Extensions;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Wpf.Extensions;
using CoreNodeModels.Input;
using GenerativeDesign.AssemblyInspector.Loaders;
using GenerativeDesign.AssemblyInspector.Resolvers;
using GenerativeDesign.Dynamo.GraphModel.Helpers;
using PythonNodeModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel
{
    public class DynamoGraphModel : IDisposable
    {

        private WorkspaceModel? currentWorkspaceModel;

        /// <summary>
        /// Specifies the reference to the <see cref="Dynamo.Models.DynamoModel"/>.
        /// </summary>
        private DynamoModel DynamoModel { get; set; }
        private AssemblySearcher AssemblySearcher { get; set; }
        private HashSet<DynamoGraphNode> unresolvedCustomNodes = new();

        /// <summary>
        /// Specifies a collection that stores <see cref="DynamoGraphNode"/> that <b>are currently impossible to calculated</b> until an intermediate unknown `Omitted Dependency` changes.
        /// </summary>
        public ObservableCollection<DynamoGraphNode> ImpossibleNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that <b>are cached nodes</b> and act like "input nodes".
        /// </summary>
        public ObservableCollection<DynamoGraphNode> CacheNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that maps each <see cref="NodeModel.GUID"/> to the associated <see cref="DynamoGraphNode"/> that encapsulate the <see cref="NodeModel"/>.
        /// </summary>
        public Dictionary<Guid, DynamoGraphNode> GraphNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores <see cref="DynamoGraphNode"/> that <b>are valid</b>.
        /// </summary>
        public HashSet<DynamoGraphNode> ValidNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> after <b>after All Input Nodes</b> (all <b>valid</b> <see cref="Dynamo.Graph.Nodes.NodeModel.IsSetAsInput"/> is set to true).
        /// <para>
        /// A topological sort (depth-first search) is needed to recalculate computational graph in the correct computational order.
        /// </para>
        /// </summary>
        public HashSet<DynamoGraphNode> AfterInputNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> <b>before All Output Nodes</b> (all <b>valid</b> <see cref="Dynamo.Graph.Nodes.NodeModel.IsSetAsOutput"/> is set to true).
        /// <para>
        /// A topological sort (depth-first search) is needed to recalculate computational graph in the correct computational order.
        /// </para>
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> after All Input Nodes and before All Output Nodes and not part of the <see cref="HashSet{T}"/> of the <see cref="AfterInputNodes"/>. 
        /// <para>
        /// A topological sort (depth-first search) is needed to recalculate computational graph in the correct computational order.
        /// </para>
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputButNotAfterInput_HostAffectedNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that <see cref="DynamoGraphNode.IsHostApplicationDependentNode"/> of the <see cref="HashSet{T}"/> of the <see cref="BeforeOutputButNotAfterInput_HostAffectedNodes"/> (i.e. has affected any other node upstream).
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputButNotAfterInput_HostNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that <b>before the HostNodes</b>.
        /// <para>
        /// A topological sort (depth-first search) is needed to recalculate computational graph in the correct computational order.
        /// </para>
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputButNotAfterInput_HostAffectedNodes_BeforeHostNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that <b>after the HostNodes and before the Graph end </b>.
        /// <para>
        /// A topological sort (depth-first search) is needed to recalculate computational graph in the correct computational order.
        /// </para>
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputButNotAfterInput_HostAffectedNodes_AfterAllHostNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that are just before all the Remember Nodes after all Host Nodes of the extended <see cref="HashSet{T}"/> of the <see cref="BeforeOutputButNotAfterInput_HostNodes"/>, this collection is a subset of the collection for attributed in <see cref="BeforeOutputButNotAfterInput_HostAffectedNodes_AfterAllHostNodes"/>.
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputButNotAfterInput_HostAffectedNodes_LastHostNodes { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that represent the leaf node within the context of traversal direction and has all upstream nodes connect to a <see cref="GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel.DynamoGraphNode"/> that encapsulate <see cref="PythonNodeModels.PythonNode"/> with name starting with `# Remember => `, this collection is a subset of the collection for attributed in <see cref="BeforeOutputButNotAfterInput_HostAffectedNodes_LastHostNodes"/>.
        /// </summary>
        public HashSet<DynamoGraphNode> BeforeOutputButNotAfterInput_HostAffectedNodes_AllDownStreamsConnectedToRememberNode { get; set; } = new();

        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that <see cref="DynamoGraphNode.IsValidInputNode"/>.
        /// </summary>
        private readonly HashSet<DynamoGraphNode> validInputNodes = new();
        /// <summary>
        /// Specifies a collection that stores the <see cref="DynamoGraphNode"/> that <see cref="DynamoGraphNode.IsValidOutputNode"/>.
        /// </summary>
        private readonly HashSet<DynamoGraphNode> validOutputNodes = new();

        /// <summary>
        /// Specifies a collection that stores all the <see cref="DynamoGraphNode"/> that are affected by the changes made to <see cref="NodeModel"/> during the connector add or delete event and is assigned to <see cref="OnGraphPostExecution(object, EvaluationCompletedEventArgs)"/>
        /// </summary>
        private HashSet<DynamoGraphNode> previousAffectedNodeFromConnectorUpdate = new();



        public DynamoGraphModel(DynamoModel dynamoModel, ViewLoadedParams viewLoaded)
        {
            DynamoModel = dynamoModel;
            currentWorkspaceModel = viewLoaded.CurrentWorkspaceModel as WorkspaceModel;

            // Setup the assembly searcher
            AssemblyDefinitionLoader assemblyLoader = new AssemblyDefinitionLoader(new RuntimeAssemblyResolver());
            AssemblySearcher = new AssemblySearcher(DynamoModel, SingletonHostDependecies.Instance, assemblyLoader);
            
            // Subscribe to events of graphs
            SubscribeToWorkspaceEvents();
        }


        /// <summary>
        /// Unlike the view-based constructor, this one also listens for library loads, so proxy
        /// custom nodes can be resolved later.
        /// </summary>
        public DynamoGraphModel(DynamoModel dynamoModel, WorkspaceModel workspaceModel)
        {
            DynamoModel = dynamoModel;
            currentWorkspaceModel = workspaceModel; 

            // Setup the assembly searcher
            AssemblyDefinitionLoader assemblyLoader = new AssemblyDefinitionLoader(new RuntimeAssemblyResolver());
            AssemblySearcher = new AssemblySearcher(DynamoModel, SingletonHostDependecies.Instance, assemblyLoader);

            // Subscribe to events of graphs

            if (workspaceModel is HomeWorkspaceModel home)
                home.EngineController.LibraryServices.LibraryLoaded += LibraryServices_LibraryLoaded;
            SubscribeToWorkspaceEvents();
        }


        /// <summary>
        /// Registers every node already in the workspace, then performs one full evaluation of all
        /// nodes.
        /// </summary>
        public void ConstructGraph()
        {
            // Build the initial graph
            foreach (NodeModel node in currentWorkspaceModel!.Nodes)
            {
                _ = AddGraphNode(node);
            }

            // Evaluate the different kind of nodes
            SetGraphModelNodeHashSets();
        }



        /// <summary>
        /// Rebuilds ValidNodes from every node that is not frozen, and the valid input and output
        /// sets. Returns the nodes that entered or left ValidNodes since the last pass.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetNodePropertyHashsets()
        {
            HashSet<DynamoGraphNode> nonFrozenNodes = new();
            validInputNodes.Clear();
            validOutputNodes.Clear();

            // Find all valid nodes
            foreach (KeyValuePair<Guid, DynamoGraphNode> kvp in GraphNodes)
            {
                // Frozen nodes are left out of ValidNodes, so every later walk that is bounded by
                // ValidNodes stops at them.
                if (!kvp.Value.Value.IsFrozen)
                {
                    _ = nonFrozenNodes.Add(kvp.Value);
                }

                if (kvp.Value.IsValidInputNode)
                {
                    _ = validInputNodes.Add(kvp.Value);
                }
                if (kvp.Value.IsValidOutputNode)
                {
                    _ = validOutputNodes.Add(kvp.Value);
                }
            }

            // Calculated symetric difference between the last known evaluated nodes and the newly changed ones
            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(nonFrozenNodes, ValidNodes);
            ValidNodes = nonFrozenNodes;

            return recalculatedGraphNodes;
        }

        /// <summary>
        /// Collects every valid input node and everything downstream of it within ValidNodes.
        /// Returns the nodes whose membership changed.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetNodesAffectedByValidInputs()
        {
            HashSet<DynamoGraphNode> nodesAfterInputNodes = new();
            // Calculate all downstream nodes afterInput Nodes
            foreach (DynamoGraphNode item in validInputNodes)
            {
                // The input node itself is added, since the downstream walk is only handed the set
                // and may add just the nodes below it.
                _ = nodesAfterInputNodes.Add(item);
                _ = item.GetDownstreamNodes(nodesAfterInputNodes, ValidNodes);
            }

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(nodesAfterInputNodes, AfterInputNodes);
            AfterInputNodes = nodesAfterInputNodes;
            return recalculatedGraphNodes;
        }
        /// <summary>
        /// Mirror of the input pass: collects each valid output node and everything upstream of it
        /// within ValidNodes.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetNodesAffectedByValidOutputs()
        {
            // Calculate all upstream nodes AfterInputNodes
            HashSet<DynamoGraphNode> nodesBeforeOutputNodes = new();
            foreach (DynamoGraphNode item in validOutputNodes)
            {
                _ = nodesBeforeOutputNodes.Add(item);
                _ = item.GetUpstreamNodes(nodesBeforeOutputNodes, ValidNodes);
            }

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(nodesBeforeOutputNodes, BeforeOutputNodes);
            BeforeOutputNodes = nodesBeforeOutputNodes;
            return recalculatedGraphNodes;
        }

        /// <summary>
        /// Works only on nodes that feed an output but are not reached from any input.
        /// Host-dependent nodes there go in both the host set and the host-affected set. Other
        /// nodes go only in the host-affected set, and only if some upstream node inside that same
        /// region is host dependent.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetHostNodesAndHostAffectedNodes()
        {
            // Get Host Affected Nodes and Host Nodes
            HashSet<DynamoGraphNode> beforeOutputButNotAfterInputAndHostAffectedNodes = new();
            HashSet<DynamoGraphNode> beforeOutputButNotAfterInputAndHostNodes = new();
            HashSet<DynamoGraphNode> beforeOutputButNotAfterInputNodes = new(BeforeOutputNodes);
            // This relies on AfterInputNodes and BeforeOutputNodes having already been refreshed
            // in this pass.
            beforeOutputButNotAfterInputNodes.ExceptWith(AfterInputNodes);

            foreach (DynamoGraphNode item in beforeOutputButNotAfterInputNodes)
            {
                if (item.IsHostApplicationDependentNode)
                {
                    _ = beforeOutputButNotAfterInputAndHostAffectedNodes.Add(item);
                    _ = beforeOutputButNotAfterInputAndHostNodes.Add(item);
                }
                else
                {
                    // The upstream walk is limited to the same region, so a host-dependent node
                    // reached only through input-driven nodes does not count.
                    IEnumerable<DynamoGraphNode> itemUpstreams = item.GetUpstreamNodes(new HashSet<DynamoGraphNode>(), beforeOutputButNotAfterInputNodes);
                    foreach (DynamoGraphNode itemUpstream in itemUpstreams)
                    {
                        if (itemUpstream.IsHostApplicationDependentNode)
                        {
                            _ = beforeOutputButNotAfterInputAndHostAffectedNodes.Add(item);
                            // One host-dependent upstream node is enough, so the scan stops at the
                            // first match.
                            break;
                        }
                    }
                }
            }

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(beforeOutputButNotAfterInputAndHostAffectedNodes, BeforeOutputButNotAfterInput_HostAffectedNodes);

            BeforeOutputButNotAfterInput_HostAffectedNodes = beforeOutputButNotAfterInputAndHostAffectedNodes;
            // The host set gets no diff of its own; changes to it show up through the
            // host-affected diff and the later sets derived from it.
            BeforeOutputButNotAfterInput_HostNodes = beforeOutputButNotAfterInputAndHostNodes;
            return recalculatedGraphNodes;
        }
        /// <summary>
        /// Marks host-affected nodes that have a host-dependent node below them within the
        /// host-affected set. A host node that feeds another host node qualifies too.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetNodesBeforeHostNodes()
        {
            HashSet<DynamoGraphNode> beforeHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes = new();

            foreach (DynamoGraphNode item in BeforeOutputButNotAfterInput_HostAffectedNodes)
            {
                HashSet<DynamoGraphNode> itemDownstreams = item.GetDownstreamNodes(new HashSet<DynamoGraphNode>(), BeforeOutputButNotAfterInput_HostAffectedNodes);
                foreach (DynamoGraphNode itemDownstream in itemDownstreams)
                {
                    if (itemDownstream.IsHostApplicationDependentNode)
                    {
                        _ = beforeHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes.Add(item);
                        break;
                    }
                }
            }

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(beforeHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes, BeforeOutputButNotAfterInput_HostAffectedNodes_BeforeHostNodes);

            BeforeOutputButNotAfterInput_HostAffectedNodes_BeforeHostNodes = beforeHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes;

            return recalculatedGraphNodes;
        }

        /// <summary>
        /// Host-affected nodes that are neither host nodes nor above one, which means they are
        /// below all host nodes. This needs the before-host set from the previous step to be
        /// current.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetNodesAfterAllHostNodes()
        {
            HashSet<DynamoGraphNode> afterHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes = new(BeforeOutputButNotAfterInput_HostAffectedNodes);
            afterHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes.ExceptWith(BeforeOutputButNotAfterInput_HostAffectedNodes_BeforeHostNodes);
            afterHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes.ExceptWith(BeforeOutputButNotAfterInput_HostNodes);

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(afterHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes, BeforeOutputButNotAfterInput_HostAffectedNodes_AfterAllHostNodes);

            BeforeOutputButNotAfterInput_HostAffectedNodes_AfterAllHostNodes = afterHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes;
            return recalculatedGraphNodes;
        }

        /// <summary>
        /// Host nodes with no further host node below them. For example, with host nodes H1 → H2,
        /// H1 is in the before-host set, so only H2 is left here.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetLastHostNodes()
        {
            HashSet<DynamoGraphNode> lastHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes = new(BeforeOutputButNotAfterInput_HostNodes);
            lastHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes.ExceptWith(BeforeOutputButNotAfterInput_HostAffectedNodes_BeforeHostNodes);

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(lastHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes, BeforeOutputButNotAfterInput_HostAffectedNodes_LastHostNodes);

            BeforeOutputButNotAfterInput_HostAffectedNodes_LastHostNodes = lastHostNodesBeforeOutputButNotAfterInput_HostAffectedNodes;
            return recalculatedGraphNodes;
        }

        /// <summary>
        /// Keeps host-affected nodes whose downstream nodes, within the host-affected set, all lead
        /// to a remember node.
        /// </summary>
        private HashSet<DynamoGraphNode> ResetAllDownStreamsConnectedToRememberNode()
        {

            HashSet<DynamoGraphNode> allDownStreamsConnectedToRemeberBeforeOutputButNotAfterInput_HostAffectedNodes = new();
            foreach (DynamoGraphNode item in BeforeOutputButNotAfterInput_HostAffectedNodes)
            {
                if (item.AreAllDownstreamsConnectedToRememberNode(BeforeOutputButNotAfterInput_HostAffectedNodes))
                {
                    _ = allDownStreamsConnectedToRemeberBeforeOutputButNotAfterInput_HostAffectedNodes.Add(item);
                }
            }

            HashSet<DynamoGraphNode> recalculatedGraphNodes = SymetricDifference(allDownStreamsConnectedToRemeberBeforeOutputButNotAfterInput_HostAffectedNodes, BeforeOutputButNotAfterInput_HostAffectedNodes_AllDownStreamsConnectedToRememberNode);
            
            BeforeOutputButNotAfterInput_HostAffectedNodes_AllDownStreamsConnectedToRememberNode = allDownStreamsConnectedToRemeberBeforeOutputButNotAfterInput_HostAffectedNodes;
            return recalculatedGraphNodes;

        }


        /// <summary>
        /// Computes the symmetric difference between two sets: <paramref name="newSet"/> with another <paramref name="existingSet"/>.
        /// </summary>
        /// <remarks>
        /// As a result the <seealso cref="DynamoGraphModel"/> <see cref="DynamoGraphNode"/> that require re evaluation are returned and the existing nodes are not part of the result the new set, if they are there (partial evaluation)
        /// </remarks>
        private static HashSet<DynamoGraphNode> SymetricDifference(HashSet<DynamoGraphNode> newSet, HashSet<DynamoGraphNode> existingSet)
        {

            HashSet<DynamoGraphNode> diffNew = new(newSet);
            diffNew.ExceptWith(existingSet);

            HashSet<DynamoGraphNode> diffExisting = new(existingSet);
            diffExisting.ExceptWith(newSet);

            diffExisting.UnionWith(diffNew);
            return diffExisting;
        }

        /// <summary>
        /// Wraps the node, listens for its property changes, and registers it by GUID. Adding a
        /// node whose GUID is already present throws, because Dictionary.Add rejects duplicate
        /// keys.
        /// </summary>
        public DynamoGraphNode AddGraphNode(NodeModel node)
        {
            DynamoGraphNode graphNode = new(node, AssemblySearcher, this);
            node.PropertyChanged += OnNodelModelPropertyChanged;

            // A custom node whose definition is still a proxy cannot be fully resolved yet. It is
            // kept aside until a library load may supply its definition.
            if (node is Function function && function.Definition.IsProxy)
            {
                _ = unresolvedCustomNodes.Add(graphNode);
            }

            GraphNodes.Add(node.GUID, graphNode);
            return graphNode;
        }

        /// <summary>
        /// Occurs when a the <see cref="LibraryService"/> is finshed loading the libraries.
        /// </summary>
        /// <param name="sender">the <see cref="LibraryServices"/> instance</param>>
        /// <param name="e">the event data collected from the event args</param>
        private void LibraryServices_LibraryLoaded(object sender, LibraryLoadedEventArgs e)
        {
            bool sceneReevaluationRequired = false;
            // The list copy is needed because items are removed from the set inside this loop.
            foreach (DynamoGraphNode item in unresolvedCustomNodes.ToList())
            {
                if (item.Value is Function function && !function.Definition.IsProxy)
                {
                    // Reinitialised only once its definition is no longer a proxy. Nodes that are
                    // still proxies stay in the set for the next load.
                    item.ReInitialize();
                    _ = unresolvedCustomNodes.Remove(item);
                    if (item.IsHostApplicationDependentNode)
                    {
                        sceneReevaluationRequired = true;
                    }
                }
            }

            // There is no need to reevaluate the scene if none of the unresolved custom nodes was host dependent.
            // This check should reduce the unnecessary reevaluations if no host dependent nodes were resolved.
            if (!sceneReevaluationRequired)
            {
                return;
            }

            _ = ResetGraphModelNodeHashSets();
        }

        /// <summary>
        /// The handler is detached even when the GUID is not registered. Returns null when the node
        /// was never tracked.
        /// </summary>
        public DynamoGraphNode? RemoveGraphNode(NodeModel node)
        {
            node.PropertyChanged -= OnNodelModelPropertyChanged;
            if (GraphNodes.TryGetValue(node.GUID, out DynamoGraphNode? dynGraphNode))
            {
                _ = GraphNodes.Remove(node.GUID);
                _ = unresolvedCustomNodes.Remove(dynGraphNode);
            }

            return dynGraphNode;
        }

        public event EventHandler<DynamoGraphModelModifiedEventArgs>? GraphModelModified;

        private void OnGraphModelModified(DynamoGraphModelModifiedEventArgs e) => GraphModelModified?.Invoke(this, e);


        /// <summary>
        /// Only a home workspace raises RefreshCompleted, so only there does execution trigger a
        /// re-evaluation.
        /// </summary>
        private void SubscribeToWorkspaceEvents()
        {
            currentWorkspaceModel!.ConnectorAdded += OnCurrentWorkspaceModelConnectorAdded;
            currentWorkspaceModel!.ConnectorDeleted += OnCurrentWorkspaceModelConnectorDeleted;
            currentWorkspaceModel!.NodeAdded += OnCurrentWorkspaceModelNodeAdded;
            currentWorkspaceModel!.NodeRemoved += OnCurrentWorkspaceModelNodeRemoved;

            if (currentWorkspaceModel is HomeWorkspaceModel homeWorkspaceModel)
            {
                homeWorkspaceModel.RefreshCompleted += OnGraphPostExecution;
            }
        }

        private void UnsubscribeToWorkspaceEvents()
        {
            currentWorkspaceModel!.ConnectorAdded -= OnCurrentWorkspaceModelConnectorAdded;
            currentWorkspaceModel!.ConnectorDeleted -= OnCurrentWorkspaceModelConnectorDeleted;
            currentWorkspaceModel!.NodeAdded -= OnCurrentWorkspaceModelNodeAdded;
            currentWorkspaceModel!.NodeRemoved -= OnCurrentWorkspaceModelNodeRemoved;

            if (currentWorkspaceModel is HomeWorkspaceModel homeWorkspaceModel)
            {
                homeWorkspaceModel.RefreshCompleted -= OnGraphPostExecution;
                homeWorkspaceModel.EngineController.LibraryServices.LibraryLoaded -= LibraryServices_LibraryLoaded;

            }
            foreach (DynamoGraphNode graphNode in GraphNodes.Values) graphNode.Value.PropertyChanged -= OnNodelModelPropertyChanged;
            // After this the workspace reference is null. Calling Dispose twice would dereference
            // null.
            currentWorkspaceModel = null;
        }


        private void OnCurrentWorkspaceModelNodeRemoved(NodeModel obj)
        {
            // Remove the Dynamo node from the graph and update it.
            DynamoGraphNode? removedDynGraphNode = RemoveGraphNode(obj);
            OnGraphModelModified(new DynamoGraphModelModifiedEventArgs(new HashSet<DynamoGraphNode>(), new HashSet<DynamoGraphNode> { removedDynGraphNode }));
        }

        private void OnCurrentWorkspaceModelNodeAdded(NodeModel obj)
        {
            // Add the Dynamo node to the graph and update it.
            DynamoGraphNode addedDynGraphNode = AddGraphNode(obj);
            // after adding a node only the structure and nothing upstream has changed
            OnGraphModelModified(new DynamoGraphModelModifiedEventArgs(new HashSet<DynamoGraphNode> { addedDynGraphNode }, new HashSet<DynamoGraphNode>()));
        }

        /// <summary>
        /// Only the properties tested below change set membership. Every other property change is
        /// ignored.
        /// </summary>
        private void OnNodelModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NodeModel? tmpNode = (NodeModel?)sender;
            if (tmpNode is null)
            {
                return;
            }

            if (e.PropertyName == "IsSetAsInput")
            {
                // Only evaluate if the Input set affects the nodes (type should be a sub of CoreNodeModels.Input)
                if (tmpNode is DoubleSlider || tmpNode is IntegerSlider64Bit || tmpNode is BoolSelector || tmpNode is SliderBase<long>)
                {
                    _ = ResetGraphModelNodeHashSets();
                }
            }

            if (e.PropertyName == "IsSetAsOutput")
            {
                _ = ResetGraphModelNodeHashSets();
            }

            if (e.PropertyName == "IsFrozen")
            {
                _ = ResetGraphModelNodeHashSets();
            }

            // INFO: this code affects automatic mode in module code execution without caching
            if (e.PropertyName == "CachedValue" && tmpNode is PythonNode && GraphNodes.TryGetValue(tmpNode.GUID, out DynamoGraphNode? dynGraphNodeC))
            {
                dynGraphNodeC.ReInitialize();
                _ = ResetGraphModelNodeHashSets();
            }
        }

        /// <summary>
        /// Resets the graph model node hash sets and evaluates the affected nodes.
        /// </summary>
        /// <param name="previouslyAffectedNodes">Optional. The previously affected nodes.</param>
        /// <returns>The updated hash set of affected nodes.</returns>
        private HashSet<DynamoGraphNode> ResetGraphModelNodeHashSets(HashSet<DynamoGraphNode>? previouslyAffectedNodes = null)
        {
            // The set passed in is extended in place rather than copied, so the caller's set grows
            // with every node this pass finds.
            HashSet<DynamoGraphNode> allRecalculatedGraphNodes = previouslyAffectedNodes ?? new HashSet<DynamoGraphNode>();

            // The steps run in a fixed order because each one reads sets written by the ones
            // before it. ValidNodes must be current before the input and output walks, and both
            // walks must be done before the host split. Reordering them would compute against last
            // pass's sets.
            allRecalculatedGraphNodes.UnionWith(ResetNodePropertyHashsets());
            allRecalculatedGraphNodes.UnionWith(ResetNodesAffectedByValidInputs());
            allRecalculatedGraphNodes.UnionWith(ResetNodesAffectedByValidOutputs());
            allRecalculatedGraphNodes.UnionWith(ResetHostNodesAndHostAffectedNodes());
            allRecalculatedGraphNodes.UnionWith(ResetNodesBeforeHostNodes());
            allRecalculatedGraphNodes.UnionWith(ResetNodesAfterAllHostNodes());
            allRecalculatedGraphNodes.UnionWith(ResetLastHostNodes());
            allRecalculatedGraphNodes.UnionWith(ResetAllDownStreamsConnectedToRememberNode());

            // Topological Sorted Graph and Evaluation
            IEnumerable<DynamoGraphNode> topoSortedNodes = DynamoGraphNode.TopologicalSort(allRecalculatedGraphNodes, GraphNodes);

            // Enumerating over node in reverse because the topological sort result starts with the leaf elements
            foreach (DynamoGraphNode item in topoSortedNodes.Reverse())
            {
                item.EvaluateNode();
            }

            return allRecalculatedGraphNodes;
        }


        /// <summary>
        /// Full evaluation: the sets are rebuilt, and then every node is sorted and evaluated,
        /// whatever the diffs were.
        /// </summary>
        private void SetGraphModelNodeHashSets()
        {
            _ = ResetNodePropertyHashsets();
            _ = ResetNodesAffectedByValidInputs();
            _ = ResetNodesAffectedByValidOutputs();

            _ = ResetHostNodesAndHostAffectedNodes();
            _ = ResetNodesBeforeHostNodes();
            _ = ResetNodesAfterAllHostNodes();
            _ = ResetLastHostNodes();
            _ = ResetAllDownStreamsConnectedToRememberNode();

            // Topological Sorted Graph and Evaluation
            IEnumerable<DynamoGraphNode> topoSortedNodes = DynamoGraphNode.TopologicalSort(GraphNodes);

            // Enumerating over node in reverse because the topological sort result starts with the leaf elements
            foreach (DynamoGraphNode item in topoSortedNodes.Reverse())
            {
                item.EvaluateNode();
            }
        }

        private void OnCurrentWorkspaceModelConnectorDeleted(ConnectorModel obj)
        {
            // Update the edges of the GraphModel
            // Update the nodes of the GraphModel
            HashSet<DynamoGraphNode> recalculatedGraphNodes = ResetGraphModelNodeHashSets();
            StoreModifiedNodesBasedOnWorkspaceRunType(recalculatedGraphNodes);
        }

        private void OnCurrentWorkspaceModelConnectorAdded(ConnectorModel obj)
        {
            // Update the edges of the GraphModel
            // Update the nodes of the GraphModel
            HashSet<DynamoGraphNode> recalculatedGraphNodes = ResetGraphModelNodeHashSets();
            StoreModifiedNodesBasedOnWorkspaceRunType(recalculatedGraphNodes);
        }

        /// <summary>
        /// In automatic mode, after a connector change, only the stored nodes plus any new diffs
        /// are evaluated. In every other case a full evaluation runs after each refresh.
        /// </summary>
        private void OnGraphPostExecution(object sender, EvaluationCompletedEventArgs e)
        {
            if (IsWorkspaceInAutomaticRunMode() && previousAffectedNodeFromConnectorUpdate.Count != 0)
            {
                _ = ResetGraphModelNodeHashSets(previousAffectedNodeFromConnectorUpdate);
                previousAffectedNodeFromConnectorUpdate.Clear();
            }
            else
            {
                SetGraphModelNodeHashSets();
            }
        }

        /// <summary>
        /// Stores modified nodes when the user changes connection in automatic mode. This function is exclusively used during a connector update event to trigger an evaluation at the correct time after execution. This ensures that certain evaluations only occur after the execution of the graph, resolving any issues that may arise during this process.
        /// </summary>
        /// <param name="modifiedNodes">The set of modified nodes to store.</param>
        private void StoreModifiedNodesBasedOnWorkspaceRunType(HashSet<DynamoGraphNode> modifiedNodes)
        {
            // Only store the modified nodes if the workspace is in automatic run mode.
            if (IsWorkspaceInAutomaticRunMode())
            {
                previousAffectedNodeFromConnectorUpdate = modifiedNodes;
                return;
            }

            // Clear that stored variable if condition is not met to ensure not to re-call ResetGraphModelNodeHashSets OnGrpahPostExecution
            previousAffectedNodeFromConnectorUpdate.Clear();
        }

        /// <summary>
        /// Checks if the current workspace model is a HomeWorkspaceModel and if its run settings are set to automatic run mode.
        /// </summary>
        /// <returns>True if the workspace is a HomeWorkspaceModel and its run settings are set to automatic run mode; otherwise, false.</returns>
        private bool IsWorkspaceInAutomaticRunMode()
        {
            // False for any workspace that is not a home workspace, including one that has been
            // disposed and whose reference is null.
            return currentWorkspaceModel is HomeWorkspaceModel workspaceModel && workspaceModel.RunSettings.RunType is RunType.Automatic;
        }

        public void Dispose() => UnsubscribeToWorkspaceEvents();

    }

    /// <summary>
    /// Carries the nodes added to and removed from the graph. A removal event may carry a null
    /// entry when the node was not tracked.
    /// </summary>
    public class DynamoGraphModelModifiedEventArgs : EventArgs
    {
        public HashSet<DynamoGraphNode> AddedNodes { get; set; }
        public HashSet<DynamoGraphNode> RemovedNodes { get; set; }

        public DynamoGraphModelModifiedEventArgs(HashSet<DynamoGraphNode> addedNodes, HashSet<DynamoGraphNode> removedNodes)
        {
            AddedNodes = addedNodes;
            RemovedNodes = removedNodes;
        }
    }
}
