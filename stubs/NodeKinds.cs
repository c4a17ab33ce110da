// Stand-in for the host program's node kinds: plain replacements written from what the library
// calls, each with the ports a user wires to it.
using Dynamo.Engine;
using Dynamo.Graph.Nodes;

namespace CoreNodeModels
{
    public class Remember : NodeModel
    {
    }
}

namespace CoreNodeModels.Input
{
    public class SliderBase<T> : NodeModel
    {
        public SliderBase() : base(0, 1)
        {
        }
    }

    public class DoubleSlider : SliderBase<double>
    {
    }

    public class IntegerSlider64Bit : SliderBase<long>
    {
    }

    public class BoolSelector : NodeModel
    {
        public BoolSelector() : base(0, 1)
        {
        }
    }
}

namespace PythonNodeModels
{
    public class PythonNodeBase : NodeModel
    {
        public PythonNodeBase(int inPorts) : base(inPorts, 1)
        {
        }
    }

    public class PythonNode : PythonNodeBase
    {
        public PythonNode(string script = "") : base(1) => Script = script;

        public string Script { get; set; }
    }

    /// <summary>Its script arrives on input 0; input 1 carries the script's argument.</summary>
    public class PythonStringNode : PythonNodeBase
    {
        public PythonStringNode() : base(2)
        {
        }
    }
}

namespace Dynamo.Graph.Nodes.ZeroTouch
{
    public class FunctionCallController
    {
        public FunctionCallController(FunctionDescriptor definition) => Definition = definition;

        public FunctionDescriptor Definition { get; }
    }

    /// <summary>A call of a library function: one input for each argument, and the instance for an instance member.</summary>
    public class DSFunctionBase : NodeModel
    {
        public DSFunctionBase(FunctionDescriptor definition, int inPorts) : base(inPorts, 1) => Controller = new FunctionCallController(definition);

        public FunctionCallController Controller { get; }
    }
}

namespace Dynamo.Graph.Nodes.CustomNodes
{
    public class CustomNodeDefinition
    {
        public CustomNodeDefinition(IEnumerable<NodeModel> functionBody, bool isProxy = false)
        {
            FunctionBody = functionBody;
            IsProxy = isProxy;
        }

        /// <summary>True while the definition has not been loaded.</summary>
        public bool IsProxy { get; }
        public IEnumerable<NodeModel> FunctionBody { get; }
    }

    /// <summary>A custom node; the host replaces its definition once the definition is loaded.</summary>
    public class Function : NodeModel
    {
        public Function(CustomNodeDefinition definition, int inPorts, int outPorts) : base(inPorts, outPorts) => Definition = definition;

        public CustomNodeDefinition Definition { get; set; }
    }
}

namespace Dynamo.Engine
{
    public class FunctionDescriptor
    {
        public FunctionDescriptor(string assembly, string className, string functionName, bool isBuiltIn = false)
        {
            Assembly = assembly;
            ClassName = className;
            FunctionName = functionName;
            IsBuiltIn = isBuiltIn;
        }

        /// <summary>A file path or a file name such as "Library.dll".</summary>
        public string Assembly { get; }
        public string ClassName { get; }
        public string FunctionName { get; }
        public bool IsBuiltIn { get; }
    }
}
