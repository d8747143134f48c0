/*
 * Reasons a license becomes invalid: no new license can be obtained, or its time has expired.
 */
namespace Rhino.Licensing
{
    enum InvalidationType
    {
        CannotGetNewLicense,
        TimeExpired
    }
}
