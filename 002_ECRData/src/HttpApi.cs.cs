using System;
using System.Collections.Generic;
using System.Net;
using System.IO;

namespace ECRData
{
    /// <summary>
    /// Clasa pentru conexiunea de apelare API HTTP prin metodele Get respectiv Post
    /// </summary>
    public class HttpApi
    {
        #region Atribute

        /// <summary>
        /// Query values sent by both Get and Post, in the order they were added; the list is never
        /// cleared, so values stay on this instance across calls.
        /// </summary>
        List<Parameter> parameters;
        public class Parameter
        {
            public String Name { get; set; }
            public String Value { get; set; }
        }
        private List<Parameter> Parameters { get { return parameters; } }

        #endregion Atribute

        #region Metode

        // adaugare parametru, in cadrul apelului http post/get
        public void AddParameter(string pName, string pValue)
        {
            // Null becomes an empty string, so a null value is sent as "name=" rather than being
            // dropped.
            if (pValue == null) pValue = "";
            parameters.Add(new Parameter { Name = pName, Value = pValue });
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HttpApi() 
        { 
            parameters = new List<Parameter>(); 
        }

        /// <summary>
        /// Metoda get pentru http URI. uri = URI, apifunc = URI parameter.
        /// </summary>
        public String Get(String uri, String apifunc)
        {
            try
            {
                uri = uri + "/" + apifunc + "/";
                if (parameters.Count > 0)
                {
                    uri += "?";
                    bool primul = false;
                    foreach (Parameter param in parameters)
                    {
                        String strPVal = param.Value;
                        if (strPVal == null) strPVal = "";
                        // Values are escaped whole (names are added as given), so "&", "#", "%" or a
                        // space stay in the value: "1.5+2 &" becomes "1.5%2B2%20%26".
                        strPVal = Uri.EscapeDataString(strPVal);
                        // The flag keeps "&" off the first pair: a then b gives "?a=1&b=2".
                        if (primul == true) uri += "&";
                        primul = true;
                        uri += param.Name + "=" + strPVal;
                    }
                }
                // pregatire apel http de tip Get
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "text/plain; charset=US-ASCII";
                // The uri variable is reused to hold the reply text.
                uri = "";
                // executare apel HTTP
                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        uri = streamReader.ReadToEnd();
                    }
                }
                return uri;
            }
            catch (Exception err)
            {
                // Any failure, including an HTTP error status, comes back as text starting with
                // "Eroare: ", so callers must check the prefix to tell it apart from a reply.
                return ("Eroare: " + err.Message);
            }
        }

        /// <summary>
        /// Metoda Post pentru http URI. uri = URI, apifunc = URI parameter.
        /// </summary>
        public String Post(String uri, String apifunc, String data)
        {
            try
            {
                // Same URI and query building as in Get; a change to one should be made in both.
                uri = uri + "/" + apifunc + "/";
                if (parameters.Count > 0)
                {
                    uri += "?";
                    bool primul = false;
                    foreach (Parameter param in parameters)
                    {
                        String strPVal = param.Value;
                        if (strPVal == null) strPVal = "";
                        strPVal = Uri.EscapeDataString(strPVal);
                        if (primul == true) uri += "&";
                        primul = true;
                        uri += param.Name + "=" + strPVal;
                    }
                }
                // pregatire apel http de tip Post
                using (WebClient client = new WebClient())
                {
                    // Unlike Get, the body is declared UTF-8, and sent as UTF-8.
                    client.Encoding = System.Text.Encoding.UTF8;
                    String contentType = "text/plain; charset=utf-8";
                    client.Headers[HttpRequestHeader.ContentType] = contentType;
                    // executare apel HTTP
                    uri = client.UploadString(uri, "POST", data);
                }
                return uri;  
            }
            catch (Exception err)
            {
                return ("Eroare: " + err.Message);
            }
        }

        #endregion Metode
    }
}
