/*
 * Sends signed POST requests to one server address and returns the response body as plain text.
 * sendRaw stamps each request with a timestamp and a random GUID and signs them with an
 * HMAC-SHA256 keyed by the upper-cased API key. It adds the user id, signature, timestamp and
 * random value as headers, then writes the body. send builds a JSON-like body from a command
 * group, command and parameter map, then hands it to sendRaw. The credentials, server and proxy
 * properties are read on every call, and failures come back as the exception message instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;

namespace com.evroto
{
    internal class phoenix
    {
        #region Constants
        /// <summary>
        /// The Timestamp and Random headers carry the exact values that go into the signature
        /// placed in the Authentication header.
        /// </summary>
        private const string AuthenticationHeaderName = "Authentication";
        private const string TimestampHeaderName      = "Timestamp";
        private const string RandomHeaderName         = "Random";

        /// <summary>
        /// Used only inside the User-Agent string built by sendRaw.
        /// </summary>
        internal const  string serverVersion  = "1.0.5";
        internal const string serverUrl       = "https://phoenix.example/api";
        internal const string publicUserId    = "test.user";
        internal const string publicAPIKey    = "YOUR_API_KEY";
        #endregion

        #region Public Properties
        public string   userId         { get; internal set; }
        public string   apiKey         { get; internal set; }
        public Uri      server         { get; internal set; }
        public IWebProxy proxy         { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// With no arguments the instance targets the built-in server with the public account; new
        /// Uri throws if server is null or not a valid absolute URI.
        /// </summary>
        public phoenix(string userId = publicUserId, 
                       string apiKey = publicAPIKey,
                       string server = serverUrl)
        {
            this.userId   = userId;
            this.apiKey   = apiKey;
            this.server   = new Uri(server);
            // A null proxy makes sendRaw leave the request's default proxy in place.
            this.proxy    = null;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sends a request to phoenix server and retrieves data
        /// </summary>
        /// <param name="request"> Raw JSON request</param>
        /// <param name="contentType">Request content type</param>
        /// <returns>Raw JSON Response</returns>
        public string sendRaw(string request, string contentType)
        {                                                          
            string response          = String.Empty;                            //define response object
            // The hyphenated 36-character GUID makes two requests sent within the same second
            // still sign different messages.
            string random            = Guid.NewGuid().ToString("D");            //get a random number
            // The "U" pattern converts local time to UTC and is formatted with the current
            // culture, so its text depends on the machine's culture settings; its resolution is
            // one second.
            string timestamp         = DateTime.Now.ToString("U");              //get timestamp                                      

            try
            {
                HttpWebRequest req              = (HttpWebRequest)HttpWebRequest.Create(server);  //create http request 
                // Int32.MaxValue milliseconds (about 24.8 days) lets GetRequestStream and
                // GetResponse wait practically without limit.
                req.Timeout                     = Int32.MaxValue;
                req.Method                      = "POST";                                         //define http method
                req.ContentType                 = contentType;                                    //define content type

                req.Headers.Add(TimestampHeaderName,             timestamp); //add time stamp header
                // The header value is "userId:signature", and the signed text is "POST <timestamp>
                // <guid> <path>", so Method must be set before this line; for a server whose path
                // is /api the last part is "/api".
                req.Headers.Add(AuthenticationHeaderName, userId + ":" + 
                                                          genSignature(   apiKey, 
                                                                        (  req.Method + " " + 
                                                                           timestamp  + " " + 
                                                                           random     + " " + 
                                                                           server.AbsolutePath
                                                                         ).Trim()
                                                                      )); //add authenticationheader

                req.Headers.Add(RandomHeaderName, random);    //add random header
                                                                            
                //user agent
                if(Assembly.GetEntryAssembly() != null)                                                            
                    req.UserAgent = "EvroTo/Phoenix " + serverVersion + " (" + Assembly.GetEntryAssembly().FullName + ")";
                else
                    req.UserAgent = "EvroTo/Phoenix " + serverVersion + " (" + Process.GetCurrentProcess().ProcessName + ")";

                //encode string to byte array for http package
                byte[] byteArray  = Encoding.UTF8.GetBytes(request);                
                // ContentLength counts UTF-8 bytes, not characters: a body containing "é" is one
                // character longer in bytes per such letter.
                req.ContentLength = byteArray.Length;

                //Set proxy
                if (proxy != null)
                    req.Proxy = proxy;

                //write request
                using (Stream requestStream = req.GetRequestStream())
                {
                    // Disposing the stream before GetResponse finishes sending the body.
                    requestStream.Write(byteArray, 0, byteArray.Length);
                }
                
                //Read response
                using (Stream responseStream = req.GetResponse().GetResponseStream())
                {
                    using (StreamReader responseReader = new StreamReader(responseStream))
                    {
                        response = responseReader.ReadToEnd();
                    }
                }                
            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();                        //release an error response's connection
                // Callers that parse the result as JSON see transport errors as parse failures,
                // which Phoenix.send turns into an "error" entry.
                response = ex.Message;
            }

            return response;
        }
        /// <summary>
        /// Sends a command request to phoenix and gets a raw JSON response
        /// </summary>
        /// <param name="commandGroup">The command group</param>
        /// <param name="command">The command name</param>
        /// <param name="parameters">The command parameters</param>
        /// <returns>Raw JSON response</returns>
        public string send(string                      commandGroup, 
                           string                      command,
                           Dictionary<string, string>  parameters)
        {
            // Produces the same layout as PhoenixRequest.getRawJSON, minus the optional user
            // fields.
            StringBuilder rawRequest = new StringBuilder();

            rawRequest.AppendLine("{");
            // JsonConvert.ToString with a single-quote delimiter wraps the value in single quotes
            // and escapes embedded ones, so O'Neil becomes 'O\'Neil'.
            rawRequest.Append("   cgrp:");     rawRequest.Append(JsonConvert.ToString(commandGroup, '\''));        rawRequest.AppendLine(",");
            rawRequest.Append("   cmnd:");     rawRequest.Append(JsonConvert.ToString(command, '\''));             rawRequest.AppendLine(",");
            rawRequest.AppendLine("   prms:{");

            // Every pair, including the last, is followed by a comma; an empty map yields an empty
            // prms block, and a null map throws NullReferenceException here.
            foreach (KeyValuePair<string, string> pair in parameters)
            {
                rawRequest.Append("       "); rawRequest.Append(JsonConvert.ToString(pair.Key, '\''));
                rawRequest.Append(":");      rawRequest.Append(JsonConvert.ToString(pair.Value, '\''));
                rawRequest.AppendLine(",");
            }

            rawRequest.AppendLine("   }");
            rawRequest.AppendLine("}");
        
            return sendRaw(rawRequest.ToString(), @"application/json");            
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Create HMAC salted hash signature
        /// </summary>
        /// <param name="apikey">User's API key</param>
        /// <param name="message">HTTP request message</param>
        /// <returns>Hash signature in Base64 encoding</returns>
        private static string genSignature(string apikey, string message)
        {
            // Upper-casing means keys that differ only in letter case produce identical
            // signatures; ToUpper follows the current culture, and a null key throws here.
            byte[]  key = Encoding.UTF8.GetBytes(apikey.ToUpper());

            using (var hmacsha256 = new HMACSHA256(key))
            {
                // HMAC-SHA256 yields 32 bytes, which Base64 encodes as a 44-character string
                // ending in "=".
                byte[] hash = hmacsha256.ComputeHash(Encoding.UTF8.GetBytes(message.Trim()));
                return Convert.ToBase64String(hash);
            }
        }
        #endregion
    }
}
