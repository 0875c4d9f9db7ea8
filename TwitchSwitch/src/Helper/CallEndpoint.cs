/*
 * Wraps HTTP calls to the app's backend and to the Twitch API. Each method runs a blocking
 * WebRequest inside Task.Run so the awaiting caller is not held up. It POSTs JSON (or GETs), reads
 * the response body and parses it with Json.NET. Errors are caught inside the task and reported
 * through Error.NewError. The method then falls back to a sentinel (null, "-1" or an empty string)
 * instead of letting the request exception escape.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Twitch_Switch.Models;
using Twitch_Switch.ViewModels;
using Twitch_Switch_Admin.Model;

namespace Twitch_Switch.Helper
{
    public class CallEndpoint
    {
        public static async Task<ObservableCollection<User>> GetLiveStreamUser(string endpoint, string host = "203.0.113.10")
        {
            var responseJson = await Task.Run(() =>
            {
                try
                {
                    // The backend URL is built from host, a fixed port and the endpoint name, and
                    // this POST sends no body.
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + host + ":3003/" + endpoint);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    var response = httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        // The body is JSON text wrapped in a JSON string, so it is decoded twice:
                        // here to get the inner text, and after the task into the user list. For
                        // example, a body of "\"[...]\"" becomes "[...]" at this step.
                        var result = JsonConvert.DeserializeObject<string>(streamReader.ReadToEnd());
                        Debug.WriteLine("LiveStreamUser: " + result);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Error.NewError(CurrentMethod.GetCurrentMethod(), ex, "203.0.113.10");
                }
                return null;
            });

            // A failed request yields null, which is handed to the caller without parsing.
            if (responseJson == null)
                return null;
            return JsonConvert.DeserializeObject<ObservableCollection<User>>(responseJson);
        }

        public static async Task<int> GetUserOnline(string endpoint, string host = "203.0.113.10")
        {
            var responseJson = await Task.Run(() =>
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + host + ":3003/" + endpoint);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    var response = httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = JsonConvert.DeserializeObject<string>(streamReader.ReadToEnd());
                        Debug.WriteLine("User Online: " + result);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Error.NewError(CurrentMethod.GetCurrentMethod(), ex, "203.0.113.10");
                }
                return "-1";
            });
            // The string from the task is parsed a second time into the count. A body of "\"5\""
            // gives "5" and then 5, while the failure fallback "-1" gives -1.
            return JsonConvert.DeserializeObject<int>(responseJson);
        }

        /// <param name="endpoint">Endpointname</param>
        /// <returns>Gibt die ID des Users zurück</returns>

        public static async Task<O> AddUser<O>(Twitch_Switch_Admin.Model.User value, string endpoint, string host = "203.0.113.10")
        {
            // Posts the user wrapped as {"AddUser": ...} and returns the ID the server sends back.
            // The ID is decoded from its JSON string and then converted to O by a second parse. If
            // the request fails, id stays empty and that empty text is what gets parsed.
            var responseJson = await Task.Run(() =>
            {
                var id = String.Empty;
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + host + ":3003/" + endpoint);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {

                        // The request body uses JavaScriptSerializer while responses go through
                        // Json.NET. The anonymous object's property name becomes the JSON key, so
                        // renaming it changes the request.
                        streamWriter.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                        {
                            AddUser = value
                        }));
                        streamWriter.Flush();
                        // The body must be fully written and the request stream closed before
                        // GetResponse below. The using block would also close it.
                        streamWriter.Close();
                    }

                    var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        id = JsonConvert.DeserializeObject<String>(streamReader.ReadToEnd());
                        Debug.WriteLine("Response ID: " + id);
                        return id;
                    }
                }
                catch (Exception ex)
                {
                    Error.NewError(CurrentMethod.GetCurrentMethod(), ex, "203.0.113.10");
                }
                return id;
            });
            return JsonConvert.DeserializeObject<O>(responseJson);
        }

        /// <summary>
        /// Posts {"getstats": id} and deserializes the raw response body into T. Unlike the methods
        /// above, the body is parsed once and is not first unwrapped from a JSON string. On
        /// failure, the empty fallback text is what gets parsed.
        /// </summary>
        public static async Task<T> GetLastClickCount<T>(T data, int id, string endpoint, string host = "203.0.113.10")
        {
            var responseJson = await Task.Run(() =>
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + host + ":3003/" + endpoint);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                        {
                            getstats = id
                        });
                        streamWriter.Write(json);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    using (var streamReader = httpWebRequest.GetResponse().GetResponseStream())
                    {
                        using (var response = new StreamReader(streamReader))
                        {
                            return response.ReadToEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Error.NewError(CurrentMethod.GetCurrentMethod(), ex, "203.0.113.10");
                }
                return String.Empty;
            });

            return JsonConvert.DeserializeObject<T>(responseJson);
        }

        /// <summary>
        /// Sends the click total for one ID as {"id": ..., "clicks": ...}, and a null clicks value
        /// is written as JSON null. The response is only logged. Failures are reported under a
        /// fixed label rather than the method name, and the returned task completes normally either
        /// way.
        /// </summary>
        public static async Task CountUp(int id, int? clicks, string endpoint, string host = "203.0.113.10")
        {
            await Task.Run(() =>
            {
                try
                {
                    var httpWebRequest = WebRequest.Create("http://" + host + ":3003/" + endpoint);
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    WebResponse httpResponse;
                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                        {
                            id = id,
                            clicks = clicks
                        });
                        streamWriter.Write(json);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    httpResponse = httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        Debug.WriteLine("Count Response: " + result);
                    }
                }
                catch (Exception ex)
                {
                    Error.NewError("Countup", ex, "203.0.113.10");
                }
            });
        }

        /// <summary>
        /// Fetches a Twitch API URL with GET. It sends the app's client ID, the stored access token
        /// unchanged as the Authorization value, and the Accept type that selects the v5 API. The
        /// body is parsed once into T; on failure the empty fallback is parsed instead.
        /// </summary>
        public static async Task<T> GetGoLiveNotification<T>(T data, string url)
        {
            var responseJson = await Task.Run(() =>
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Method = "GET";
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Headers.Add("Client-ID", ClientID.ID);
                    httpWebRequest.Headers.Add("Authorization", Properties.Settings.Default.AccessToken);
                    httpWebRequest.Accept = "application/vnd.twitchtv.v5+json";
                    using (var streamReader = httpWebRequest.GetResponse().GetResponseStream())
                    {
                        using (var response = new StreamReader(streamReader))
                        {
                            return response.ReadToEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Error.NewError(CurrentMethod.GetCurrentMethod(), ex, "203.0.113.10");
                }
                return String.Empty;
            });

            return JsonConvert.DeserializeObject<T>(responseJson);
        }
    }
}
