// Working replacement for the EasyHttp client (not served here): only the members the parts call.
// Post sends the object as a JSON body (Newtonsoft.Json) with the request's basic authentication.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace EasyHttp.Http
{
    public class HttpRequest
    {
        public string Authorization { get; private set; }

        public void SetBasicAuthentication(string username, string password)
        {
            Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        }
    }

    public class HttpResponse
    {
        public HttpStatusCode StatusCode { get; internal set; }
        public string RawText { get; internal set; }
    }

    public class HttpClient
    {
        public HttpRequest Request { get; } = new HttpRequest();
        public HttpResponse Response { get; private set; }

        /// <summary>
        /// The query argument is ignored here, whereas EasyHttp adds its properties to the URL as
        /// query parameters.
        /// </summary>
        public HttpResponse Post(string uri, object data, string contentType, object query)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = contentType;
            if (Request.Authorization != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = Request.Authorization;
            }
            byte[] body = Encoding.UTF8.GetBytes(data is string text ? text : JsonConvert.SerializeObject(data));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Response = new HttpResponse { StatusCode = response.StatusCode, RawText = reader.ReadToEnd() };
            }
            return Response;
        }
    }
}
