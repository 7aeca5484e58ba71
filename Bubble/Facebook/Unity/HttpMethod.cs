/*
 * HTTP verbs GET, POST and DELETE as enum values 0, 1 and 2.
 */
namespace Facebook.Unity
{
    public enum HttpMethod
    {
        GET,
        POST,
        DELETE
    }

}
