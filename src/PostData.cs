/*
 * Sends text to a url as a form-encoded POST through the asynchronous HttpWebRequest chain. Post
 * builds the request, the request-stream callback writes the body and asks for the response, and
 * the response callback reads the reply and drops it. Each call hands its own body to its
 * request-stream callback.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    internal class PostData
    {
        public static void Post(string data, string url)
        {
            // The data gets a fixed run of ones and line breaks appended and is otherwise sent as
            // given, with no form encoding.
            string postData = data + "11111111111111111111111111111111111111111111111111111111111111111111\r\n\n\n";
            // A malformed url throws here, before any request is made.
            Uri theUri = new Uri(url);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(theUri);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

            req.BeginGetRequestStream(new AsyncCallback(asynchronousResult => GetRequestStreamCallback(asynchronousResult, postData)), req);

        }

        /// <summary>
        /// The whole body is written as UTF-8, and the stream is closed before BeginGetResponse is
        /// called. A WebException while getting the stream ends the exchange silently.
        /// </summary>
        static void GetRequestStreamCallback(IAsyncResult asynchronousResult, string postData)
        {
            HttpWebRequest postRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            Stream postStream;
            try
            {
                postStream = postRequest.EndGetRequestStream(asynchronousResult);
            }
            catch (WebException)
            {
                return;
            }

            byte[] byteArray = Encoding.UTF8.GetBytes(postData);

            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();

            // Start the asynchronous request to get the response
            postRequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), postRequest);
        }

        /// <summary>
        /// A WebException ends the exchange silently. On success, the reply is read to the end only
        /// so that the stream and the response can then be closed.
        /// </summary>
        static void GetResponseCallback(IAsyncResult asynchronousResult)
        {

            HttpWebRequest request;
            HttpWebResponse response;

            try
            {
                request = (HttpWebRequest)asynchronousResult.AsyncState;
                response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
            }
            catch (WebException)
            {
                return;
            }

            Stream streamResponse = response.GetResponseStream();
            StreamReader streamReader = new StreamReader(streamResponse);
            string responseString = streamReader.ReadToEnd();

            // Close the stream object
            streamResponse.Close();
            streamReader.Close();

            // Release the HttpWebResponse
            response.Close();
        }
    }

}
