/*
 * Converts a numeric server error code to the Error enum, using ServerUnknownError for any value
 * the enum does not define.
 */
namespace Six.Renlefen.Client
{
	internal static class ApiUtils
	{
		public static Error ServerErrorToEnum(int errCode)
		{
			if (System.Enum.IsDefined(typeof(Error), errCode)) {
                return (Error)errCode;
            }
            return Error.ServerUnknownError;
		}
	}
}
