// Stand-in for the host program's workspaces, engine, logger and view parameters: a plain
// replacement written from what the library calls, plus the calls a host user makes (add or
// remove a node, connect or delete a connector, run, load a library). A run evaluates nothing.
using Dynamo.Engine.LibraryServices;
using Dynamo.Extensions;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Logging;
using Dynamo.Models;

namespace Dynamo.Extensions
{
    public interface IWorkspaceModel
    {
        IEnumerable<NodeModel> Nodes { get; }
    }
}

namespace Dynamo.Graph.Workspaces
{
    using Dynamo.Engine;

    public class WorkspaceModel : IWorkspaceModel
    {
        private readonly List<NodeModel> nodes = new();

        public event Action<NodeModel>? NodeAdded;
        public event Action<NodeModel>? NodeRemoved;
        public event Action<ConnectorModel>? ConnectorAdded;
        public event Action<ConnectorModel>? ConnectorDeleted;

        public IEnumerable<NodeModel> Nodes => nodes;

        public void AddNode(NodeModel node)
        {
            nodes.Add(node);
            NodeAdded?.Invoke(node);
        }

        /// <summary>Deletes the node's connectors first, then removes the node.</summary>
        public void RemoveNode(NodeModel node)
        {
            foreach (var connector in node.InPorts.Concat(node.OutPorts).SelectMany(p => p.Connectors).ToList())
            {
                DeleteConnector(connector);
            }

            nodes.Remove(node);
            NodeRemoved?.Invoke(node);
        }

        public ConnectorModel Connect(NodeModel start, int startIndex, NodeModel end, int endIndex)
        {
            var connector = new ConnectorModel(start.OutPorts[startIndex], end.InPorts[endIndex]);
            connector.Start.Connectors.Add(connector);
            connector.End.Connectors.Add(connector);
            ConnectorAdded?.Invoke(connector);
            OnConnectorsChanged();
            return connector;
        }

        public void DeleteConnector(ConnectorModel connector)
        {
            connector.Start.Connectors.Remove(connector);
            connector.End.Connectors.Remove(connector);
            ConnectorDeleted?.Invoke(connector);
            OnConnectorsChanged();
        }

        protected virtual void OnConnectorsChanged()
        {
        }
    }

    public class HomeWorkspaceModel : WorkspaceModel
    {
        public event EventHandler<EvaluationCompletedEventArgs>? RefreshCompleted;

        public RunSettings RunSettings { get; } = new();
        public EngineController EngineController { get; } = new();

        public void Run() => RefreshCompleted?.Invoke(this, new EvaluationCompletedEventArgs());

        /// <summary>In automatic mode a change of connectors is followed by a run.</summary>
        protected override void OnConnectorsChanged()
        {
            if (RunSettings.RunType == RunType.Automatic) Run();
        }
    }

    public class RunSettings
    {
        public RunType RunType { get; set; }
    }
}

namespace Dynamo.Engine
{
    public class EngineController
    {
        public LibraryLoader LibraryServices { get; } = new();
    }

    public class LibraryLoader
    {
        public event EventHandler<LibraryLoadedEventArgs>? LibraryLoaded;

        /// <summary>
        /// This stub only raises LibraryLoaded with the path it is given and reads no file, unlike
        /// the host's library services, which import the library before they announce it.
        /// </summary>
        public void LoadLibrary(string libraryPath) => LibraryLoaded?.Invoke(this, new LibraryLoadedEventArgs(libraryPath));
    }
}

namespace Dynamo.Engine.LibraryServices
{
    public class LibraryLoadedEventArgs : EventArgs
    {
        public LibraryLoadedEventArgs(string libraryPath) => LibraryPath = libraryPath;

        public string LibraryPath { get; }
    }
}

namespace Dynamo.Models
{
    public enum RunType
    {
        Manual,
        Automatic
    }

    public class EvaluationCompletedEventArgs : EventArgs
    {
    }

    public class DynamoModel
    {
        public ILogger Logger { get; } = new DynamoLogger();
    }
}

namespace Dynamo.Logging
{
    public enum WarningLevel
    {
        Error
    }

    public interface ILogger
    {
        void LogWarning(string message, WarningLevel level);
    }

    /// <summary>Keeps every warning it is given.</summary>
    public class DynamoLogger : ILogger
    {
        public List<string> Warnings { get; } = new();

        public void LogWarning(string message, WarningLevel level) => Warnings.Add($"{level}: {message}");
    }
}

namespace Dynamo.Wpf.Extensions
{
    public class ViewLoadedParams
    {
        public ViewLoadedParams(IWorkspaceModel currentWorkspaceModel) => CurrentWorkspaceModel = currentWorkspaceModel;

        public IWorkspaceModel CurrentWorkspaceModel { get; }
    }
}
