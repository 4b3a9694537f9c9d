namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// One connection's projections, as IProjectionStore.GetReader hands them to every tool group's
/// query handler.
/// </summary>
public interface IProjectionReader :
    IInventoryProjectionReader,
    IPartiesProjectionReader,
    ICatalogProjectionReader,
    IDocumentsProjectionReader,
    ISalesOrdersProjectionReader,
    IProcurementProjectionReader;
