/*
 * Exercises AssemblySearcher against the stub node kinds: host dependence found through a
 * category, a Python script, a library call, a code block's aliases and a custom node's body, and
 * whether a node's return type can be cached. Every searcher shares one DynamoModel, whose logger
 * keeps the warnings, and reads assemblies through a loader that resolves against the running
 * process. Tests pass either the shared host list or a test list naming only
 * NodeLibrary.HostAssembly.
 */
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Logging;
using GenerativeDesign.AssemblyInspector.Loaders;
using GenerativeDesign.AssemblyInspector.Resolvers;
using GenerativeDesign.Dynamo.GraphModel.Helpers;
using ProtoCore;
using PythonNodeModels;

namespace GenerativeDesign.Dynamo.GraphModel.Tests;

public class AssemblySearcherTests
{
    /// <summary>
    /// A host list holding only NodeLibrary.HostAssembly, with no string content to match.
    /// </summary>
    private class TestHostDependencies : IHostDependencies
    {
        public ICollection<string> HostApplicationDependencies { get; } = new List<string> { NodeLibrary.HostAssembly };
        public ICollection<string> StringContent { get; } = new List<string>();
    }

    private readonly DynamoModel dynamoModel = new();

    /// <summary>
    /// Each call makes a new loader, so assemblies are read again for each searcher, while the
    /// logger stays shared.
    /// </summary>
    private AssemblySearcher Searcher(IHostDependencies hostDependencies) =>
        new(dynamoModel, hostDependencies, new AssemblyDefinitionLoader(new RuntimeAssemblyResolver()));

    [Fact]
    public void HostDependence_ByCategoryAndPythonImports()
    {
        var workspace = new HomeWorkspaceModel();
        var categorised = new NodeModel { Category = "Revit.Elements.Wall" };
        // The cached value holds the import text; wired into input 0 of the string node, it
        // becomes the script the string node is expected to be judged by.
        var script = new NodeModel { CachedValue = new EvaluatedValue("import clr\r\nclr.AddReference('RevitAPI')\r\n") };
        var stringNode = new PythonStringNode();
        foreach (var node in new[] { categorised, script, stringNode }) workspace.AddNode(node);
        workspace.Connect(script, 0, stringNode, 0);
        var graph = new DynamoGraphModel.DynamoGraphModel(dynamoModel, workspace);
        graph.ConstructGraph();

        Assert.True(graph.GraphNodes[categorised.GUID].IsHostApplicationDependentNode);
        Assert.True(graph.GraphNodes[stringNode.GUID].IsHostApplicationDependentNode);
        var searcher = Searcher(SingletonHostDependecies.Instance);
        // A script set directly on a Python node is judged as well; an empty script gives false.
        Assert.True(searcher.DependsOnHostApplication(new PythonNode("import clr\nclr.AddReference('RevitAPI')")));
        Assert.False(searcher.DependsOnHostApplication(new PythonNode()));
    }

    [Fact]
    public void HostDependence_ThroughZeroTouchCodeBlockAndCustomNode()
    {
        var searcher = Searcher(new TestHostDependencies());
        var usesHost = new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Describe)), 1);
        var codeBlock = new CodeBlockNodeModel("a = L.Add(2);\nb = L.Describe(a);");
        // Maps the alias L in the code to NodeLibrary's class and file, so L.Describe leads to the
        // host-using function.
        codeBlock.ElementResolver.ResolutionMap["L"] = new(typeof(NodeLibrary).FullName!, typeof(NodeLibrary).Assembly.Location);
        var customNode = new Function(new CustomNodeDefinition([new NodeModel(), usesHost]), 1, 1);

        Assert.True(searcher.DependsOnHostApplication(usesHost));
        Assert.False(searcher.DependsOnHostApplication(new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Add)), 1)));
        Assert.True(searcher.DependsOnHostApplication(codeBlock));
        Assert.True(searcher.DependsOnHostApplication(customNode));

        // With the second argument true, the same function is expected not to count.
        Assert.False(searcher.DependsOnHostApplication(new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Describe), true), 1)));
        // Only a bare file name, checked against the shared host list rather than the test list.
        var hostLibrary = new DSFunctionBase(new FunctionDescriptor("RevitNodes.dll", "Revit.Elements.Wall", "ByCurve"), 2);
        Assert.True(Searcher(SingletonHostDependecies.Instance).DependsOnHostApplication(hostLibrary));
    }

    [Fact]
    public void ValidReturnType_FollowsTheOverloadTheNodeCalls()
    {
        var searcher = Searcher(new TestHostDependencies());

        // The node's input count picks the overload that is judged: Pick is expected to return a
        // cacheable type for two inputs and not for one.
        Assert.True(searcher.HasValidReturnType(new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Pick)), 2)));
        Assert.False(searcher.HasValidReturnType(new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Pick)), 1)));
        Assert.True(searcher.HasValidReturnType(new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Names)), 1)));
        // A plain node calls no function, so there is no return type to judge.
        Assert.False(searcher.HasValidReturnType(new NodeModel()));
        var builtInPick = new DSFunctionBase(NodeLibrary.Function(nameof(NodeLibrary.Pick), true), 1);
        // A custom node whose only body node is the built-in Pick with one input is expected to
        // give false.
        Assert.False(searcher.HasValidReturnType(new Function(new CustomNodeDefinition([builtInPick]), 1, 1)));
    }

    [Fact]
    public void MissingAssembly_GivesFalseAndOneWarning()
    {
        // A rooted path that does not exist: the check is expected to give false rather than
        // throw, and to log exactly one warning on the shared logger.
        var missing = new DSFunctionBase(new FunctionDescriptor("/nowhere/Missing.dll", "Missing.Library", "Run"), 1);

        Assert.False(Searcher(new TestHostDependencies()).DependsOnHostApplication(missing));
        Assert.Single(((DynamoLogger)dynamoModel.Logger).Warnings);
    }
}
