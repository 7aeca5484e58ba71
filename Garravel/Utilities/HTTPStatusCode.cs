/*
 * Named integer status codes: 200 for success, -1 for an internal error outside the HTTP range.
 */
namespace Garravel
{
	public static class HTTPStatusCode
	{
		public const int OK = 200;
		public const int INTERNAL_ERROR = -1;
	}
}
