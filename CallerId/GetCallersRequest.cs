/*
 * Request object whose only data is the integer Number.
 */
namespace CallerId
{
    class GetCallersRequest
    {
        public int Number { get; set; }
    }
}
