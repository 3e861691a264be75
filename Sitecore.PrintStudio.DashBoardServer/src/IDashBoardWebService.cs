/*
 * Declares the WCF service contract through which clients submit publish groups, ask whether a
 * service type has a waiting job, take that job, and return the job's result by its ID.
 */
using System.ServiceModel;

namespace Sitecore.PrintStudio.DashBoardClient
{
	[ServiceContract]
	public interface IDashBoardWebService
	{
		[OperationContract]
		string Send(string xmlString);

		[OperationContract]
		bool HasJob(string serviceType);

		[OperationContract]
		string ReceiveJob(string serviceType);

		[OperationContract]
		string HandleResult(string jobID, string xmlResultString);
	}
}
