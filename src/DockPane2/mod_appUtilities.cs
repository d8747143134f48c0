using Rhino.Licensing;

namespace DockPane2
{
    /// <summary>
    /// Values follow declaration order, so standard is 0; stored numbers depend on this order.
    /// </summary>
    enum BuildOption
    {
        standard,
        dewberry
    }

    /// <summary>
    /// Provide a list of differnt commands considered within App/DockPane functions.
    /// </summary>
    enum CommandType
    {
        Wait,
        Register,
        Retrieve,
        Refresh,
        Export,
        Import,
        Sync,
        New,
        Edit,
        Delete,
        Recover,
        History,
        Edit_save,
        Edit_cancel,
        Edit_revert,
        PlaceNote,
        SetNewNote,
        Locate
    }

}
