using System;
using System.Collections.Generic;
using System.Net;

namespace Evrania.Services.Windows.CloudClient.Api.Exceptions
{
    /// <summary>
    /// Exception indicating a general HTTP error returned by MSO service.
    /// </summary>
    public class MsoServiceWebException : WebException
    {
        /// <summary>
        /// A special result of an unknown server exception that we know about.
        /// </summary>
        private const int HttpImATeapot = 418;

        /// <summary>
        /// Special constant to indicate that auth failure is caused by changing password.
        /// </summary>
        public const String AuthFailureSource_Password = "ChangePassword";

        /// <summary>
        /// Zero when the description carried no numeric prefix; see GetMessage.
        /// </summary>
        private readonly HttpStatusCode _httpStatusCode;
        private readonly int _subcode;
        /// <summary>
        /// Static, so it is shared by every instance and is overwritten by whichever constructor or
        /// CreateFrom call ran last; ToString reads this shared value, not a per-instance one.
        /// </summary>
        static bool _httpResponseReceived = false;

        /// <summary>
        /// Constructor for the exception.
        /// </summary>
        public MsoServiceWebException()
        { _httpResponseReceived = true; }

        /// <summary>
        /// Constructor for the exception.
        /// </summary>
        /// <param name="code">The HTTP error code returned by the service call.</param>
        /// <param name="description">The description text for the error.</param>
        /// <param name="innerException">The exception that triggered this exception.</param>
        public MsoServiceWebException(HttpStatusCode code, String description, Exception innerException)
            : base(GetMessage(description).Value, innerException)
        {
            _httpStatusCode = code;
            HttpStatusDescription = description;
            _subcode = GetMessage(description).Key;
        }

        /// <summary>
        /// Creates the service exception using a WebException. If ex is not a WebException, returns null.
        /// </summary>
        /// <param name="ex">The trigger exception, HttpAuthException or WebException.</param>
        public static MsoServiceWebException CreateFrom(Exception ex)
        {
            // Assumed true up front; only the no-response branch below clears it.
            _httpResponseReceived = true;
            WebException wex;

            // If the exception we started with is a MsoServiceWebException, we don't need to do anything
            if (ex is MsoServiceWebException)
            {
                var svcEx = (MsoServiceWebException)ex;
                // Rebuilding from the stored code and description reparses the subcode and message
                // the same way the original was built.
                return new MsoServiceWebException(svcEx.HttpStatusCode, svcEx.HttpStatusDescription, svcEx.InnerException );
            }
            
            // Try to figure out if this was a web exception
            wex = null;
            if ( ex != null)
            {
                // Looks at most two levels deep: the exception itself, its direct inner exception,
                // or, for an AggregateException, the inner exception's inner exception.
                if (ex is WebException)
                    wex = (WebException)ex;
                else if (ex.InnerException is WebException)
                    wex = (WebException)ex.InnerException;
                else if (ex is AggregateException && ex.InnerException != null && ex.InnerException.InnerException is WebException)
                    wex = (WebException)ex.InnerException.InnerException;
            }

            // Generate the exception if the original one was a WebException.
            if (wex != null)
            { 
                if ( wex.Response is HttpWebResponse )
                { 
                    var webResponse = (HttpWebResponse)wex.Response;
                    // The inner exception passed on is the WebException's inner exception, not the
                    // WebException itself.
                    return new MsoServiceWebException(webResponse.StatusCode, webResponse.StatusDescription, wex.InnerException);
                }
                else if ( wex.Response == null )
                {
                    // No response means no HTTP status existed; BadRequest is recorded, and
                    // ToString then shows the bare message without a code.
                    _httpResponseReceived = false;
                    return new MsoServiceWebException(HttpStatusCode.BadRequest, wex.Message, wex);
                }
            }

            // Also null when the WebException has a response that is not an HttpWebResponse.
            return null;
        }

        /// <summary>
        /// The service exception subcode (if any) embedded within the FULL message
        /// </summary>
        public int Subcode
        { get { return _subcode; } }

        /// <summary>
        /// The HTTP status code returned by the service.
        /// </summary>
        public HttpStatusCode HttpStatusCode
        { get { return _httpStatusCode; } }

        /// <summary>
        /// The HTTP status message returned by the service.
        /// </summary>
        public String HttpStatusDescription
        { get; private set; }


        /// <summary>
        /// Get the error code from an error message, and return the Key/Message pair
        /// </summary>
        /// <param name="msg">A message that may contain an embedded error code (first 5 chars)</param>
        public static KeyValuePair<int, String> GetMessage(string msg)
        {
            int code = 0;
            // Needs exactly four digits followed by a space and at least one more character. For
            // example, "0042 Token expired" gives (42, "Token expired"), while "42 Token" is
            // returned unchanged with code 0.
            if (msg != null && msg.Length > 5 && msg[4] == ' ' && Int32.TryParse(msg.Substring(0, 4), out code))
                msg = msg.Substring(5).Trim();
            return new KeyValuePair<int, String>(code, msg);
        }

        /// <summary>
        /// 401 subcodes that are not treated as token problems; any other 401 subcode, including 0,
        /// counts as one.
        /// </summary>
        private static readonly int[] NotAuthToken401Code = new[] { 1, 2, 5, 6, 7, 8, 9 };


        /// <summary>
        /// Quickly determine if the exception was caused by an expired auth token
        /// </summary>
        public bool IsAuthTokenProblem
        {
            get
            {

                // && binds tighter than ||, so a 418 status is a token problem whatever the
                // subcode is.
                return (HttpStatusCode == HttpStatusCode.Unauthorized && !ContainsValue(NotAuthToken401Code, Subcode) ||
                        HttpStatusCode == (HttpStatusCode)HttpImATeapot);
            }
        }

        public bool ContainsValue( int[] array, int value )
        {
            if (array != null)
            {
                EqualityComparer<int> eltComparer = EqualityComparer<int>.Default;
                for (int j = array.Length, i = 0; i < j; i++)
                {
                    if (eltComparer.Equals(array[i], value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Quickly determine if the exception was caused by lack of network connection.
        /// </summary>
        public static bool IsConnectionFailure(Exception ex)
        {
            // A null ex throws here, because ex.InnerException is read when the cast yields null.
            var webEx = ex as WebException;
            if (webEx == null && ex.InnerException != null)
                webEx = ex.InnerException as WebException;

            if (webEx != null)
                return (webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure);

            return false;
        }

        /// <summary>
        /// Quickly determine if the exception was caused when user tries to change password.
        /// </summary>
        public static bool IsAuthFailureFromChangePassword(Exception ex)
        {
            // Only an exact, case-sensitive match on Source counts; a null Source compares
            // unequal.
            if (String.Compare( ex.Source, AuthFailureSource_Password, StringComparison.InvariantCulture) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Return the Strings/ErrorCodes message
        /// </summary>
        public override string ToString()
        {
            if (!_httpResponseReceived)
                return Message;
            else
                return String.Format( "code: {0}, message: {1}", _subcode, Message );
        }
    }
}
