/*
 * WCF contract that leases a new license in exchange for the previous license text.
 */
using System.ServiceModel;

namespace Rhino.Licensing
{
    [ServiceContract]
    interface ISubscriptionLicensingService
    {
        [OperationContract]
        string LeaseLicense(string previousLicense);
    }
}
