/*
 * Defines an HttpRequestException whose StatusCode is always HttpStatusCode.Forbidden (403),
 * whichever constructor is used. The parameterless constructor takes its message from the string
 * table.
 */
using System.Net;
using System.Net.Http;
using Resources;

namespace Auth
{
    public sealed class ForbiddenRequestException : HttpRequestException
    {
        public ForbiddenRequestException()
            : base(StringTable.StringSlot918(), null, HttpStatusCode.Forbidden) {
        }

        public ForbiddenRequestException(string message)
            : base(message, null, HttpStatusCode.Forbidden) {
        }

        public ForbiddenRequestException(string message, System.Exception? innerException)
            : base(message, innerException, HttpStatusCode.Forbidden) {
        }
    }
}
