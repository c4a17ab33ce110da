using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using GenerativeDesign.AssemblyInspector;
using GenerativeDesign.AssemblyInspector.Extensions;
using PythonNodeModels;
using ProtoCore;
using System.Reflection;

namespace GenerativeDesign.Dynamo.GraphModel.Helpers;

public static class NodeModelExtensions
{
    [System.Diagnostics.Contracts.Pure]
    public static ICollection<FunctionDetails> GetUnderlyingFunctionDetails(this NodeModel node) => node.GetUnderlyingFunctionDetails(false);
    
    [System.Diagnostics.Contracts.Pure]
    public static ICollection<FunctionDetails> GetUnderlyingFunctionDetails(this NodeModel node, bool includeBuiltIn)
    {
        switch (node)
        {
            // Code blocks does not have an underlying function, but contains a map of members.
            case CodeBlockNodeModel codeBlockNode:
                // Each resolved alias in the code block can yield several function details, one
                // per call found in the code.
                return codeBlockNode.AsFunctionDetails();
            // In Custom Nodes the underlying Node is the NodeModel.Function type, which should be mapped to its underlying ZeroTouch nodes.
            case Function customNodeFunction:
                // Built-in functions inside the custom node follow includeBuiltIn as well.
                return customNodeFunction.Definition.FunctionBody.SelectMany(n => n.GetUnderlyingFunctionDetails(includeBuiltIn)).ToArray();
            // ZeroTouchNodes of type DSFunction is a function call, and should be mapped to it contained FunctionDescriptor.
            case DSFunctionBase dsFunctionBase:
                var descriptor = dsFunctionBase.Controller.Definition;
                // Built-in descriptors give an empty result unless the caller asks for them.
                return descriptor.IsBuiltIn && !includeBuiltIn ? Array.Empty<FunctionDetails>() : [descriptor.AsFunctionDetails()];
            // Returns type name if the node does not directly contain an simple function call descriptor.
            default:
                // Falls back to the node's own type, so every other node kind yields exactly one
                // entry.
                return [node.GetType().AsFunctionDetails()];
        }
    }
    
    /// <summary>
    /// Only Python nodes themselves and those nested in custom node bodies are returned; any other
    /// node gives an empty list.
    /// </summary>
    public static ICollection<PythonNodeBase> GetPythonNodes(this NodeModel node)
    {
        var nodes = new List<PythonNodeBase>();

        switch (node)
        {
            case PythonNode pythonNode:
                nodes.Add(pythonNode);
                break;
            case PythonStringNode pythonStringNode:
                nodes.Add(pythonStringNode);
                break;
            // A custom node contains functions and members. Only functionbody includes nodes in a graph.
            case Function customNodeFunction:
                return customNodeFunction.Definition.FunctionBody.SelectMany(n => n.GetPythonNodes()).ToArray();
        }
        return nodes;
    }

    [System.Diagnostics.Contracts.Pure] public static FunctionDetails AsFunctionDetails(this FunctionDescriptor descriptor)
    {
        if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
        return new FunctionDetails(descriptor.Assembly, descriptor.ClassName, descriptor.FunctionName);
    }
    
    [System.Diagnostics.Contracts.Pure]
    public static ICollection<FunctionDetails> AsFunctionDetails(this CodeBlockNodeModel codeBlock)
    {
        if (codeBlock == null) throw new ArgumentNullException(nameof(codeBlock));
        var functionDetails = new List<FunctionDetails>();
        foreach (var map in codeBlock.ElementResolver.ResolutionMap)
        {
            var alias = map.Key;
            var typeFullName = map.Value.Key;
            var assembly = map.Value.Value;

            // Calls are found by text between "alias." and "(", so "P.ByCoordinates(" becomes a
            // function named ByCoordinates on the aliased type.
            var function = codeBlock.Code.GetAllTextBetweenValues(alias + ".", "(")
                .Select(m => new FunctionDetails(assembly, typeFullName, m));
            
            functionDetails.AddRange(function);
        }
        return functionDetails;
    }

    [System.Diagnostics.Contracts.Pure] public static FunctionDetails AsFunctionDetails(this Type type) => new(type.Assembly.Location, type.FullName, type.Name);

    /// <summary>
    /// If the given input is of type T, input is set to its value. Otherwise returns false.
    /// </summary>
    /// <param name="node">CachedValue is the evaluated value of the input when the graph has been evaluated, and used to check the value.</param>
    public static bool TryGetInputAs<T>(this NodeModel node, int inputIndex, out T input)
    {
        if (node == null) throw new ArgumentNullException(nameof(node));

        input = default(T)!;
        
        if (!node.TryGetInput(inputIndex, out var upstreamNodeWithIndex))
            return false;
        
        // Reads the cached value of the connected upstream node, so before evaluation it is
        // usually null and the call returns false.
        var inputValue = upstreamNodeWithIndex.Item2.CachedValue;
        if (inputValue?.Data == null || !inputValue.Data.GetType().Equals(typeof(T)))
            return false;

        input = (T)inputValue.Data;
        return true;
    }

    [System.Diagnostics.Contracts.Pure] public static List<NodeModel> GetDownstreamNeighbors(this NodeModel node) => node.OutPorts.Select(x => x.Connectors).SelectMany(n => n.Select(x => x.End.Owner).ToList()).ToList();
    [System.Diagnostics.Contracts.Pure] public static List<NodeModel> GetUptreamNeighbors(this NodeModel node) => node.InPorts.Select(x => x.Connectors).SelectMany(n => n.Select(x => x.Start.Owner).ToList()).ToList();
    
    [System.Diagnostics.Contracts.Pure]
    public static HashSet<NodeModel> GetDownstreamNodes(this NodeModel node, HashSet<NodeModel> visitedNodes)
    {
        // The visited set stops the recursion on cycles and is filled and returned as the result,
        // including the start node.
        if (visitedNodes.Contains(node)) return visitedNodes;
        visitedNodes.Add(node);
        
        var outputSets = node.OutputNodes.Values;
        if (outputSets.Count == 0) return visitedNodes;
        
        foreach (var n in outputSets.SelectMany(set => set.Select(t => t.Item2))) n.GetDownstreamNodes(visitedNodes);
        
        return visitedNodes;
    }
    
    [System.Diagnostics.Contracts.Pure]
    public static HashSet<NodeModel> GetUpstreamNodes(this NodeModel node, HashSet<NodeModel> visitedNodes)
    {
        if (visitedNodes.Contains(node)) return visitedNodes;
        visitedNodes.Add(node);

        var inputSets = node.InputNodes.Values;
        if (inputSets.Count == 0) return visitedNodes;
        
        // Unconnected inputs appear as null entries and are skipped.
        foreach (var n in inputSets.Where(set => set != null).Select(set => set.Item2)) n.GetUpstreamNodes(visitedNodes);
        
        return visitedNodes;
    }
}
