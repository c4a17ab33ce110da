/*
 * Names two kinds of node output: Question and None.
 */
namespace GenerativeDesign.Dynamo.GraphModel.Enums
{
    public enum NodeOutputTypes
    {
        Question,
        None
    }
}
