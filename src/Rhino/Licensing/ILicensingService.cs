/*
 * WCF service contract that leases a license for a machine, user and license id, with sessions
 * disallowed.
 */
using System;
using System.ServiceModel;

namespace Rhino.Licensing
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    interface ILicensingService
    {
        [OperationContract]
        string LeaseLicense(string machine, string user, Guid id);
    }
}
