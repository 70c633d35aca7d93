/*
 * Seven mouse handling modes as a plain enum, numbered 0 to 6.
 */
namespace Zallatra.Visio
{
    internal enum MouseHandlingMode
    {
        None,
        Panning,
        DraggingItems,
        DraggingSelectionInit,
        DraggingSelection,
        AddRelationNode,
        DraggingRelationNode
    }
}
