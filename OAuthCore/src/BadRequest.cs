/*
 * Holds the error text, status code and message of a failed reply.
 */
namespace OAuth.Core
{
    public class BadRequest
    {
        public string error { get; set; }
        public int status { get; set; }
        public string message { get; set; }
    }
}
