// Plays the host and the caller: builds a home workspace in the host's stand-in, classifies it,
// then deletes the slider's connector and classifies it again.
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel;

var workspace = new HomeWorkspaceModel();
NodeModel Add(NodeModel node, string name, string category = "")
{
    node.Name = name;
    node.Category = category;
    workspace.AddNode(node);
    return node;
}

// A library function returning a double, so the node below the second host node can be cached.
var round = new FunctionDescriptor(typeof(Math).Assembly.Location, typeof(Math).FullName!, nameof(Math.Round));

var slider = Add(new DoubleSlider { IsSetAsInput = true }, "Slider");
var host1 = Add(new NodeModel(), "Host 1", "Revit.Elements");
var output1 = Add(new NodeModel { IsSetAsOutput = true }, "Output 1");
var host2 = Add(new NodeModel(0, 1), "Host 2", "Revit.Elements");
var ordinary = Add(new DSFunctionBase(round, 1), "Math.Round");
var output2 = Add(new NodeModel { IsSetAsOutput = true }, "Output 2");
var host3 = Add(new NodeModel(0, 1), "Host 3", "Revit.Elements");
var remember = Add(new Remember(), "Remember");
var output3 = Add(new NodeModel { IsSetAsOutput = true }, "Output 3");

var sliderConnector = workspace.Connect(slider, 0, host1, 0);
workspace.Connect(host1, 0, output1, 0);
workspace.Connect(host2, 0, ordinary, 0);
workspace.Connect(ordinary, 0, output2, 0);
workspace.Connect(host3, 0, remember, 0);
workspace.Connect(remember, 0, output3, 0);

var graph = new DynamoGraphModel(new DynamoModel(), workspace);
graph.ConstructGraph();
Print("After ConstructGraph()");

workspace.DeleteConnector(sliderConnector);
Print("After deleting the slider's connector");

void Print(string title)
{
    Console.WriteLine(title);
    foreach (var node in graph.GraphNodes.Values) Console.WriteLine($"  {node.Value.Name,-12} {node.CacheStatus}");
    Console.WriteLine($"  CacheNodes: {string.Join(", ", graph.CacheNodes.Select(n => n.Value.Name))}");
    Console.WriteLine($"  ImpossibleNodes: {string.Join(", ", graph.ImpossibleNodes.Select(n => n.Value.Name))}");
}
