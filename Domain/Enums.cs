namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// Kinds of chart items. DataBaseEntity and DatastoreEntity name one kind, as do Text and
    /// TextBlock.
    /// </summary>
    public enum ChartItemType
    {
        Entity,
        DatastoreEntity,
        DataBaseEntity = DatastoreEntity,
        TextBlock,
        Text = TextBlock,
        Relation
    }

    /// <summary>
    /// Commands a chart executes. AddItems and AddChartItem are one command.
    /// </summary>
    public enum ChartCommands
    {
        AddItems,
        AddChartItem = AddItems,
        AddRelation,
        MoveEntity,
        FixMove,
        SplitRelationAfterDrop,
        SetEntityFrame,
        ClearEntityFrame,
        IncreaseIcon,
        DecreaseIcon,
        SetEntityImage,
        Delete,
        MergeEntities,
        RelayoutChart
    }

    /// <summary>
    /// Operations a data-source plug-in runs on the selection.
    /// </summary>
    public enum DatastoreCommands
    {
        AddInformation,
        AddInformationPreview
    }
}
