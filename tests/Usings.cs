global using Dynamo.Engine;
global using Dynamo.Graph.Nodes;
global using Dynamo.Graph.Nodes.ZeroTouch;
global using Dynamo.Graph.Workspaces;
global using Dynamo.Models;
global using GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel;
global using GenerativeDesign.Dynamo.GraphModel.Enums;
global using Xunit;
