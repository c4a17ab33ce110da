// Stand-in for the host program's node model: a plain replacement written from what the library
// calls, not the host's own code. Values are set by the caller; nothing here evaluates a graph.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dynamo.Graph.Connectors;
using ProtoCore;

namespace Dynamo.Graph.Nodes
{
    public class NodeModel : INotifyPropertyChanged
    {
        private bool isFrozen;
        private bool isSetAsInput;
        private bool isSetAsOutput;
        private EvaluatedValue? cachedValue;

        public NodeModel(int inPorts = 1, int outPorts = 1)
        {
            for (var i = 0; i < inPorts; i++) InPorts.Add(new PortModel(this, i));
            for (var i = 0; i < outPorts; i++) OutPorts.Add(new PortModel(this, i));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Guid GUID { get; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public bool IsFrozen { get => isFrozen; set => Set(ref isFrozen, value); }
        public bool IsSetAsInput { get => isSetAsInput; set => Set(ref isSetAsInput, value); }
        public bool IsSetAsOutput { get => isSetAsOutput; set => Set(ref isSetAsOutput, value); }
        public EvaluatedValue? CachedValue { get => cachedValue; set => Set(ref cachedValue, value); }

        public List<PortModel> InPorts { get; } = new();
        public List<PortModel> OutPorts { get; } = new();

        /// <summary>For each input port: the start port's index and node, or null when unconnected.</summary>
        public Dictionary<int, Tuple<int, NodeModel>?> InputNodes => InPorts.ToDictionary(
            port => port.Index,
            port => port.Connectors.Select(c => Tuple.Create(c.Start.Index, c.Start.Owner)).FirstOrDefault());

        /// <summary>For each output port: the end port's index and node of every connector.</summary>
        public Dictionary<int, HashSet<Tuple<int, NodeModel>>> OutputNodes => OutPorts.ToDictionary(
            port => port.Index,
            port => port.Connectors.Select(c => Tuple.Create(c.End.Index, c.End.Owner)).ToHashSet());

        public bool TryGetInput(int index, out Tuple<int, NodeModel> input)
        {
            input = InputNodes.GetValueOrDefault(index)!;
            return input != null;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class PortModel
    {
        public PortModel(NodeModel owner, int index)
        {
            Owner = owner;
            Index = index;
        }

        public NodeModel Owner { get; }
        public int Index { get; }
        public List<ConnectorModel> Connectors { get; } = new();
    }

    public class CodeBlockNodeModel : NodeModel
    {
        public CodeBlockNodeModel(string code, int inPorts = 0) : base(inPorts, 1) => Code = code;

        public string Code { get; set; }
        public ElementResolver ElementResolver { get; } = new();
    }
}

namespace Dynamo.Graph.Connectors
{
    using Dynamo.Graph.Nodes;

    public class ConnectorModel
    {
        public ConnectorModel(PortModel start, PortModel end)
        {
            Start = start;
            End = end;
        }

        public PortModel Start { get; }
        public PortModel End { get; }
    }
}

namespace ProtoCore
{
    /// <summary>The value a node held after the last run.</summary>
    public class EvaluatedValue
    {
        public EvaluatedValue(object? data) => Data = data;

        public object? Data { get; }
    }

    public class ElementResolver
    {
        /// <summary>Alias to (type full name, assembly).</summary>
        public Dictionary<string, KeyValuePair<string, string>> ResolutionMap { get; } = new();
    }
}
