/*
 * Builds one workspace per test from the stub nodes and checks how DynamoGraphModel classifies it
 * and keeps that classification current. The fixture wires three chains: an input slider feeding a
 * host node, a host node feeding a cacheable library call, and a host node feeding a Remember
 * node, each ending at an output. Tests then change connectors, node flags, cached values and
 * custom-node definitions, or load a library, and check the graph's node sets, statuses and
 * events, and that Dispose detaches the graph. The last test covers the walk helpers on graph
 * nodes and on plain nodes.
 */
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Wpf.Extensions;
using GenerativeDesign.Dynamo.GraphModel.Helpers;
using ProtoCore;
using PythonNodeModels;

namespace GenerativeDesign.Dynamo.GraphModel.Tests;

public class DynamoGraphModelTests
{
    private readonly HomeWorkspaceModel workspace = new();
    private readonly DoubleSlider slider = new() { IsSetAsInput = true };
    private readonly NodeModel host1 = new() { Category = "Revit.Elements" };
    /// <summary>
    /// A library call with no inputs, named by a bare file name; the tests expect it to be
    /// host-dependent.
    /// </summary>
    private readonly NodeModel host2 = new DSFunctionBase(new FunctionDescriptor("RevitNodes.dll", "Revit.Elements.Wall", "ByCurve"), 0);
    /// <summary>
    /// It takes host2's value and leads to an output, which is why it is expected to need caching.
    /// </summary>
    private readonly NodeModel belowHost2 = new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Add)), 1);
    private readonly NodeModel host3 = new() { Category = "Revit.Elements" };
    private readonly Remember remember = new();
    /// <summary>
    /// Kept so tests can delete the link that puts host1 after an input, and restore it.
    /// </summary>
    private readonly ConnectorModel sliderConnector;

    /// <summary>
    /// slider (input) → host1 → output; host2 → belowHost2 → output; host3 → remember → output.
    /// </summary>
    public DynamoGraphModelTests()
    {
        // Each call adds a fresh output node and keeps no reference, so tests reach one through a
        // port's connectors.
        NodeModel Output() => Add(new NodeModel { IsSetAsOutput = true });
        foreach (var node in new[] { slider, host1, host2, belowHost2, host3, remember }) Add(node);
        sliderConnector = workspace.Connect(slider, 0, host1, 0);
        workspace.Connect(host1, 0, Output(), 0);
        workspace.Connect(host2, 0, belowHost2, 0);
        workspace.Connect(belowHost2, 0, Output(), 0);
        workspace.Connect(host3, 0, remember, 0);
        workspace.Connect(remember, 0, Output(), 0);
    }

    private NodeModel Add(NodeModel node)
    {
        workspace.AddNode(node);
        return node;
    }

    private DynamoGraphModel.DynamoGraphModel Construct()
    {
        var graph = new DynamoGraphModel.DynamoGraphModel(new DynamoModel(), workspace);
        graph.ConstructGraph();
        return graph;
    }

    private static NodeStatus Status(DynamoGraphModel.DynamoGraphModel graph, NodeModel node) => graph.GraphNodes[node.GUID].CacheStatus;

    [Fact]
    public void ConstructGraph_ClassifiesWorkspace()
    {
        // A frozen node with no connectors, expected to be left out of ValidNodes.
        var frozen = Add(new NodeModel { IsFrozen = true });

        var graph = Construct();

        // host1 sits between an input and an output, so it is expected as
        // HostNodeWithinEvaluationLoop and as the only impossible node.
        Assert.Equal(NodeStatus.HostNodeWithinEvaluationLoop, Status(graph, host1));
        Assert.Equal([graph.GraphNodes[host1.GUID]], graph.ImpossibleNodes);
        // host3 reaches an output only through Remember, so it is expected to stay Ok.
        Assert.Equal(NodeStatus.Ok, Status(graph, host3));
        Assert.True(graph.GraphNodes[host2.GUID].IsHostApplicationDependentNode);
        // belowHost2 sits below a host node that has no input above it, and is expected as the
        // only node in CacheNodes.
        Assert.Equal(NodeStatus.NeedsCachingWithMarker, Status(graph, belowHost2));
        Assert.Equal([graph.GraphNodes[belowHost2.GUID]], graph.CacheNodes);
        Assert.DoesNotContain(graph.GraphNodes[frozen.GUID], graph.ValidNodes);
        Assert.Contains(graph.GraphNodes[host1.GUID], graph.ValidNodes);
    }

    [Fact]
    public void NodesAddedAndRemoved_AreTrackedAndReported()
    {
        // Added before the graph exists, so the graph never tracks it; removing it later is
        // expected to raise an event whose removed entry is null.
        var untracked = Add(new NodeModel());
        var graph = new DynamoGraphModel.DynamoGraphModel(new DynamoModel(), workspace);
        var events = new List<DynamoGraphModelModifiedEventArgs>();
        graph.GraphModelModified += (_, e) => events.Add(e);
        // Added after construction and without ConstructGraph, so tracking it rests on NodeAdded
        // alone.
        var node = Add(new NodeModel());

        Assert.Same(node, Assert.Single(events[0].AddedNodes).Value);
        Assert.True(graph.GraphNodes.ContainsKey(node.GUID));

        // RemoveNode deletes connectors first (node has none) and then raises NodeRemoved;
        // events[1] is expected to belong to node and events[2] to untracked.
        workspace.RemoveNode(node);
        workspace.RemoveNode(untracked);

        Assert.Same(node, Assert.Single(events[1].RemovedNodes).Value);
        Assert.False(graph.GraphNodes.ContainsKey(node.GUID));
        Assert.Null(Assert.Single(events[2].RemovedNodes));
    }

    [Fact]
    public void ConnectorChange_InManualMode_ReclassifiesAtOnce()
    {
        var graph = Construct();

        // RunType defaults to Manual, its first value, so the stub runs nothing and the graph is
        // expected to reclassify inside DeleteConnector itself.
        workspace.DeleteConnector(sliderConnector);
        Assert.NotEqual(NodeStatus.HostNodeWithinEvaluationLoop, Status(graph, host1));
        Assert.Empty(graph.ImpossibleNodes);

        // Reconnecting is expected to restore the status at once.
        workspace.Connect(slider, 0, host1, 0);
        Assert.Equal(NodeStatus.HostNodeWithinEvaluationLoop, Status(graph, host1));
    }

    [Fact]
    public void ConnectorChange_InAutomaticMode_EvaluatesAffectedNodesAfterTheRun()
    {
        var host4 = Add(new NodeModel(0, 1) { Category = "Revit.Elements" });
        var belowHost4 = Add(new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Add)), 1));
        workspace.Connect(belowHost4, 0, Add(new NodeModel { IsSetAsOutput = true }), 0);
        var graph = Construct();
        // Set after construction, so each later connector change also runs the workspace inside
        // the stub's OnConnectorsChanged, after ConnectorAdded.
        workspace.RunSettings.RunType = RunType.Automatic;
        var statusChanges = new List<object?>();
        foreach (var node in graph.GraphNodes.Values) node.StatusChanged += (sender, _) => statusChanges.Add(sender);
        var beforeRun = 0;
        // Records the count when ConnectorAdded is raised; a handler the graph added to this event
        // earlier runs before this one, so the entries after the mark come from the run that
        // follows.
        workspace.ConnectorAdded += _ => beforeRun = statusChanges.Count;

        workspace.Connect(host4, 0, belowHost4, 0);

        var duringRun = statusChanges.Skip(beforeRun).ToList();
        // Only the node that the new connector reaches is expected to be re-evaluated during that
        // run; belowHost2 is left alone.
        Assert.Contains(graph.GraphNodes[belowHost4.GUID], duringRun);
        Assert.DoesNotContain(graph.GraphNodes[belowHost2.GUID], duringRun);
        Assert.Equal(NodeStatus.NeedsCachingWithMarker, Status(graph, belowHost4));

        statusChanges.Clear();
        // A run not tied to a connector change is expected to reach belowHost2 as well.
        workspace.Run();
        Assert.Contains(graph.GraphNodes[belowHost2.GUID], statusChanges);
    }

    [Fact]
    public void NodeFlags_Reclassify()
    {
        var plain = Add(new NodeModel(0, 1));
        workspace.Connect(plain, 0, host3, 0);
        var graph = Construct();

        // plain now feeds host3 as an input; plain itself is not after an input, and host3 is
        // expected to stay Ok because its way to an output runs through Remember.
        plain.IsSetAsInput = true;
        Assert.DoesNotContain(graph.GraphNodes[plain.GUID], graph.AfterInputNodes);
        Assert.Equal(NodeStatus.Ok, Status(graph, host3));

        // With the slider no longer an input, no node is after an input, so host1 leaves the
        // evaluation loop.
        slider.IsSetAsInput = false;
        Assert.Empty(graph.AfterInputNodes);
        Assert.NotEqual(NodeStatus.HostNodeWithinEvaluationLoop, Status(graph, host1));

        // Clears the flag on the output fed by host1, reached through its connector because no
        // field holds it.
        host1.OutPorts[0].Connectors[0].End.Owner.IsSetAsOutput = false;
        Assert.DoesNotContain(graph.GraphNodes[host1.GUID], graph.BeforeOutputNodes);

        // Freezing alone, with no new ConstructGraph, is expected to drop remember from
        // ValidNodes.
        remember.IsFrozen = true;
        Assert.DoesNotContain(graph.GraphNodes[remember.GUID], graph.ValidNodes);
    }

    [Fact]
    public void PythonNodeCachedValue_RereadsHostDependence()
    {
        var python = Add(new PythonNode());
        workspace.Connect(python, 0, Add(new NodeModel { IsSetAsOutput = true }), 0);
        var graph = Construct();
        Assert.False(graph.GraphNodes[python.GUID].IsHostApplicationDependentNode);

        ((PythonNode)python).Script = "clr.AddReference(\"RevitNodes\")";
        python.CachedValue = new EvaluatedValue(1.0);

        Assert.Contains(graph.GraphNodes[python.GUID], graph.BeforeOutputButNotAfterInput_HostNodes);
    }

    [Fact]
    public void LibraryLoaded_ResolvesProxyCustomNode()
    {
        // A proxy definition with an empty body, so the node starts out independent of the host.
        var custom = new Function(new CustomNodeDefinition([], isProxy: true), 0, 1);
        workspace.Connect(Add(custom), 0, Add(new NodeModel { IsSetAsOutput = true }), 0);
        var graph = Construct();
        Assert.DoesNotContain(graph.GraphNodes[custom.GUID], graph.BeforeOutputButNotAfterInput_HostNodes);

        // Replacing the definition raises nothing in the stub; the LibraryLoaded event from
        // LoadLibrary is what is expected to make the graph read the new body.
        custom.Definition = new CustomNodeDefinition([new DSFunctionBase(new FunctionDescriptor("RevitAPI.dll", "Revit.Api", "Run"), 0)]);
        workspace.EngineController.LibraryServices.LoadLibrary("Custom.dyf");

        Assert.True(graph.GraphNodes[custom.GUID].IsHostApplicationDependentNode);
        Assert.Contains(graph.GraphNodes[custom.GUID], graph.BeforeOutputButNotAfterInput_HostNodes);
    }

    [Fact]
    public void ViewConstructor_WorksOnTheCurrentWorkspace()
    {
        // The workspace is given through the view parameters' CurrentWorkspaceModel and is
        // expected to behave as when it is passed directly.
        var graph = new DynamoGraphModel.DynamoGraphModel(new DynamoModel(), new ViewLoadedParams(workspace));
        graph.ConstructGraph();
        Assert.Equal(NodeStatus.HostNodeWithinEvaluationLoop, Status(graph, host1));

        workspace.DeleteConnector(sliderConnector);
        Assert.Empty(graph.ImpossibleNodes);
    }

    [Fact]
    public void Dispose_StopsListening()
    {
        var custom = new Function(new CustomNodeDefinition([], isProxy: true), 0, 1);
        workspace.Connect(Add(custom), 0, Add(new NodeModel { IsSetAsOutput = true }), 0);
        var graph = Construct();

        // After Dispose, none of these changes is expected to reach the graph: the added node
        // stays untracked, host1 keeps its status although the slider link is gone, remember stays
        // valid and the custom node stays independent.
        graph.Dispose();
        Add(new NodeModel());
        workspace.DeleteConnector(sliderConnector);
        remember.IsFrozen = true;
        custom.Definition = new CustomNodeDefinition([new DSFunctionBase(new FunctionDescriptor("RevitAPI.dll", "Revit.Api", "Run"), 0)]);
        workspace.EngineController.LibraryServices.LoadLibrary("Custom.dyf");

        // One node fewer than the workspace: the node added after Dispose.
        Assert.Equal(workspace.Nodes.Count() - 1, graph.GraphNodes.Count);
        Assert.Contains(graph.GraphNodes[remember.GUID], graph.ValidNodes);
        Assert.Equal(NodeStatus.HostNodeWithinEvaluationLoop, Status(graph, host1));
        Assert.False(graph.GraphNodes[custom.GUID].IsHostApplicationDependentNode);
    }

    [Fact]
    public void Walks_FollowTheConnectors()
    {
        var graph = Construct();
        var nodes = graph.GraphNodes;
        var output = belowHost2.OutPorts[0].Connectors[0].End.Owner;

        // The graph-node walks leave out the node they start from, while the plain-node walks
        // below list it first.
        Assert.Equal([nodes[belowHost2.GUID], nodes[output.GUID]], nodes[host2.GUID].GetDownstreamNodes(new()));
        Assert.Equal([nodes[belowHost2.GUID]], nodes[output.GUID].GetUpstreamNodes(new(), [nodes[belowHost2.GUID]]));
        Assert.Equal([nodes[belowHost2.GUID]], nodes[host2.GUID].GetDownstreamNeighbors());
        Assert.Equal([nodes[host2.GUID]], nodes[belowHost2.GUID].GetUpstreamNeighbors());
        // host3 reaches an output only through Remember; host2 reaches one without it.
        Assert.True(nodes[host3.GUID].AreAllDownstreamsConnectedToRememberNode());
        Assert.False(nodes[host2.GUID].AreAllDownstreamsConnectedToRememberNode());

        Assert.Equal([host2, belowHost2, output], host2.GetDownstreamNodes(new HashSet<NodeModel>()));
        Assert.Equal([output, belowHost2, host2], output.GetUpstreamNodes(new HashSet<NodeModel>()));
        Assert.Equal([belowHost2], host2.GetDownstreamNeighbors());
        Assert.Equal([host2], belowHost2.GetUptreamNeighbors());
        // host2's cached value is read through belowHost2's input 0: a double matches, while a
        // string or an int is expected to fail.
        host2.CachedValue = new EvaluatedValue(2.5);
        Assert.True(belowHost2.TryGetInputAs<double>(0, out var value));
        Assert.Equal(2.5, value);
        Assert.False(belowHost2.TryGetInputAs<string>(0, out _));
        Assert.False(belowHost2.TryGetInputAs<int>(0, out _));
    }
}
