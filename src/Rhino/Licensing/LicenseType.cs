/*
 * License kinds; the licensing code compares the Trial and Floating names as text against the
 * server's "type" attribute.
 */
namespace Rhino.Licensing
{
    enum LicenseType
    {
        None,
        Trial,
        Standard,
        Personal,
        Floating,
        Subscription
    }
}
