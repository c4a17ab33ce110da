namespace GenerativeDesign.Dynamo.GraphModel.Enums
{
    public enum NodeStatus
    {
        /// <summary>
        /// Never assigned by the node's own logic.
        /// </summary>
        Default = 0,

        // Revit Node exists within an evaluation loop - critically not processable
        HostNodeWithinEvaluationLoop = 1,

        NeedsCaching = 2,

        NeedsCachingWithMarker = 3,

        NeedsGate = 4,

        Ok = 5
    }
}
