/*
 * Holds a request with its numeric result and response text, and pairs an error code with its
 * message.
 */
namespace Six.Renlefen.Client
{
	internal class Message
	{
		public int Result;
		public string Response;
		public Request request;
	}

	internal class ErrorItem
	{
		public ErrorItem(Error err, string errMsg)
		{
			Error = err;
			ErrorMsg = errMsg;
		}

		public Error Error {get;set;}
		public string ErrorMsg {get;set;}
	}
}
