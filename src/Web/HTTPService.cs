using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;

namespace ESOTradeDesktop.Web
{
    /// <summary>
    /// Every request carries the bearer token when one is set. An HTTP error status surfaces as
    /// a WebException with the ProtocolError status.
    /// </summary>
    public static class HTTPService
    {
        public static string BearerToken { get; set; }

        public static string Get(Uri uri)
        {
            return ReadResponse(CreateRequest(uri, "GET"));
        }

        /// <summary>
        /// The parameters go URL-encoded as the query.
        /// </summary>
        public static string Get(Uri uri, NameValueCollection parameters)
        {
            var builder = new UriBuilder(uri);
            builder.Query = string.Join("&", parameters.AllKeys.Select(
                key => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(parameters[key])));
            return Get(builder.Uri);
        }

        /// <summary>
        /// The model is written by DataContractJsonSerializer, so its data contract decides which
        /// members are sent.
        /// </summary>
        public static string PostJson(Uri uri, object model)
        {
            var request = CreateRequest(uri, "POST");
            request.ContentType = "application/json; charset=utf-8";
            using (var stream = request.GetRequestStream()) {
                new DataContractJsonSerializer(model.GetType()).WriteObject(stream, model);
            }
            return ReadResponse(request);
        }

        private static HttpWebRequest CreateRequest(Uri uri, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            if (!string.IsNullOrEmpty(BearerToken))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + BearerToken;
            return request;
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }
    }
}
