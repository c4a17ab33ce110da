using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Logging;
using Dynamo.Models;
using GenerativeDesign.AssemblyInspector;
using GenerativeDesign.AssemblyInspector.Interfaces;
using GenerativeDesign.AssemblyInspector.Inspections;
using PythonNodeModels;

namespace GenerativeDesign.Dynamo.GraphModel.Helpers;

public class AssemblySearcher : IAssemblyInspector
{
    private readonly ILogger log;
    
    private IHostDependencies HostDependencies { get; set; }
    public IAssemblyDefinitionLoader AssemblyDefinitionLoader { get; }

    /// <summary>
    /// Only the logger may be null, in which case warnings are dropped; the other two dependencies
    /// are required.
    /// </summary>
    public AssemblySearcher(DynamoModel dynamoModel, 
        IHostDependencies hostDependencies, IAssemblyDefinitionLoader assemblyDefinitionLoader)
    {
        log = dynamoModel?.Logger;
        HostDependencies = hostDependencies ?? throw new ArgumentNullException(nameof(hostDependencies));
        AssemblyDefinitionLoader = assemblyDefinitionLoader ?? throw new ArgumentNullException(nameof(assemblyDefinitionLoader));
    }
    
    /// <summary>
    /// Returns false both when the inspection fails and when it throws, so callers cannot tell the
    /// two apart.
    /// </summary>
    public bool Inspect(IAssemblyInspection inspection)
    {
        try
        {
            if (inspection is null) throw new ArgumentNullException(nameof(inspection));
            return inspection.Check(AssemblyDefinitionLoader);
        }
        // Temporary silencing exceptions so that we don't stop inspecting other nodes.
        catch (Exception e)
        {
            log?.LogWarning($"[{nameof(AssemblySearcher)}] Failed checking inspection [{inspection.GetType()}]. Reason: {e.Message}", WarningLevel.Error);
            return false;
        }
    }

    /// <summary>
    /// Python nodes are checked first because their function details would otherwise be inspected
    /// as an ordinary node type.
    /// </summary>
    public bool DependsOnHostApplication(NodeModel node)
    {
        // If a graph contains python nodes try to deduce dependencies from importing headers (e.g. "import RevitAPI")
        // Must be done before getting unerlying FunctionDetails for nodes, as FunctionCall of Python nodes will return an FunctionDetails object.
        if (node.GetPythonNodes().Any(DependsOnHostApplication)) return true;

        // Get underlying function details within nested code blocks, selections, and custom nodes.
        var functionDetails = node.GetUnderlyingFunctionDetails();
        
        // No function details means nothing to inspect, so the node counts as independent of the
        // host.
        if (functionDetails.Count == 0) return false;
        
        // Compose inspections for each function detail, and inspect with AnyOfInspection if any function is dependant.
        var inspections = new List<IAssemblyInspection>();
        foreach (var functionDetail in functionDetails)
        {
            inspections.Add(new DependsOnAssembly(functionDetail, HostDependencies.HostApplicationDependencies));
        }
        // One dependent function is enough to mark the whole node as host-dependent.
        var anyOfInspection = new AnyOfInspection(inspections);
        
        return Inspect(anyOfInspection);
    }

    /// <summary>
    /// Any script line containing one of the configured import strings marks the node as dependent;
    /// an unreadable string input leaves an empty script and yields false.
    /// </summary>
    private bool DependsOnHostApplication(PythonNodeBase pythonNode)
    {
        var script = string.Empty;
        
        if (pythonNode is PythonNode node)
        {
            // Python script contains expected lines after load.
            script = node.Script;
        }
        else if (pythonNode is PythonStringNode stringNode)
        {
            // When reading from file, script content is stored in an initial string input at index 0.
            if (stringNode.TryGetInputAs<string>(0, out var str))
            {
                script = str;
            }
        }
        // Both separators are split on, so Windows line endings do not leave empty entries between
        // lines.
        var lines = script.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries); // Split enables reporting line number.
        
        return lines.Any(line => HostDependencies.StringContent.Any(line.Contains)); // Check integrity of partial script after load: Import line should still exist, but might be moved to other pythonSnippet.
    }

    /// <summary>
    /// Built-in functions are included here, unlike the dependency check; a node with no function
    /// details passes.
    /// </summary>
    public bool HasValidReturnType(NodeModel node)
    {
        var userFunctionDetails = node.GetUnderlyingFunctionDetails(true);

        if (userFunctionDetails.Count == 0)
            return true;

        var inspections = new List<IAssemblyInspection>();
        foreach (var functionDetail in userFunctionDetails)
        {
            // Must derive from node to determine the correct index in the return type to check. Each overload has multiple return values, but only one valid for the given node.
            inspections.Add(new ReturnsValidOutputType(functionDetail, node));
        }
        // The node passes when at least one overload returns a valid type for it.
        var inspectionSet = new AnyOfInspection(inspections);

        return Inspect(inspectionSet);
    }
}
