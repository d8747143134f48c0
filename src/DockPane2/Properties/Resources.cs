namespace DockPane2.Properties
{
    /// <summary>
    /// The project's resources. The icons are embedded files under Resources/, read through
    /// RibbonBuilder; nothing else is kept here.
    /// </summary>
    internal class Resources
    {
    }
}
