/*
 * Wraps one settable value; the empty constructor leaves it default.
 */
namespace GenerativeDesign.Dynamo.GraphModel;

public class Node<T>
{
    public T Value { get; set; }
    
    public Node() { }
    public Node(T data) { Value = data; }
}
