using System;
using System.Net;

namespace PhotoBeamer
{
    public static class WebExceptionHelper
    {
        /// <summary>
        /// True, with the HTTP status and its description, when the exception is a WebException
        /// that carries an HTTP response; false for any other failure.
        /// </summary>
        public static bool GetStatusAndCodeDescription(Exception e, out HttpStatusCode code, out string description)
        {
            WebException webException = e as WebException;
            HttpWebResponse response = webException != null ? webException.Response as HttpWebResponse : null;
            if (response == null)
            {
                code = 0;
                description = null;
                return false;
            }
            code = response.StatusCode;
            description = response.StatusDescription;
            return true;
        }
    }
}
