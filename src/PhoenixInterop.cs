using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Runtime.InteropServices;

namespace com.evroto
{
    [Guid("561a4d2b-53df-4879-80b3-e926488fb127")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(PhoenixEvents))]
    public class Phoenix : PhoenixInterface
    {
        private phoenix client;

        public Phoenix(string userId, string apiKey, string serverUrl, IWebProxy proxy = null)
        {
            // The inner object starts with its own defaults. Every setting is then replaced
            // through the properties below, so it has to exist first.
            this.client         = new phoenix();
            
            this.userId    = userId;
            this.apiKey    = apiKey;
            this.serverUrl = serverUrl;
            this.proxy     = proxy;
        }
        /// <summary>
        /// Create a new API instance using default parameters.
        /// This will use the public test account.
        /// </summary>
        public Phoenix() : this(phoenix.publicUserId, phoenix.publicAPIKey, null)
        {            
        }
        /// <summary>
        /// Create a new API instance using provided userid and API key.
        /// Requests are sent to the default server.
        /// </summary>
        /// <param name="userId">Provided user Id</param>
        /// <param name="apiKey">Provided API key</param>
        public Phoenix(string  userId, string  apiKey, IWebProxy proxy = null) : this(userId, apiKey, phoenix.serverUrl, proxy)
        {
        }

        /// <summary>
        /// Set user id
        /// </summary>
        public string userId { get { return client.userId; }     set { client.userId = value; } }
        /// <summary>
        /// Set API key
        /// </summary>
        public string apiKey { get { return client.apiKey; }     set { client.apiKey = value; } }
        /// <summary>
        /// Set server uri
        /// </summary>
        public string serverUrl { get { return client.server.ToString(); } set { client.server = new Uri(value); } }
        
        /// <summary>
        /// Configure a default proxy
        /// </summary>
        public void useDefaultProxy()
        {
            WebProxy proxy = new WebProxy();
            
            proxy.Address            = new Uri(Environment.GetEnvironmentVariable("PHOENIX_PROXY") ?? "http://10.238.10.64:80/");
            proxy.BypassProxyOnLocal = true;            
            proxy.Credentials        = new System.Net.NetworkCredential("PROXY_USER", "PROXY_PASSWORD", "PROXY_DOMAIN");

            // This replaces any proxy set before. Every later send goes through this proxy.
            this.proxy               = proxy;            
        }
        public IWebProxy proxy    
        { 
            get { return client.proxy; } 
            set { client.proxy = value; } 
        }
        /// <summary>
        /// Send a single command.
        /// </summary>        
        /// <param name="CommandGroup">The command group</param>
        /// <param name="Command">The command name</param>
        /// <param name="Parameters">The command parameters</param>
        /// <returns>
        /// The parsed response. If the response cannot be parsed 
        /// the error is returned in the response dictionary. 
        /// </returns>
        public PhoenixResponse send(string CommandGroup, string Command, Dictionary<string, string> Parameters)
        {                        
            return send(new PhoenixRequest() { cgrp = CommandGroup, cmnd = Command, prms = Parameters });
        }
        public PhoenixResponse send(PhoenixRequest req)
        {
            // This always gets a string back, because sendRaw turns transport failures into text.
            // If that text is not valid JSON, the parse below fails.
            string r = client.sendRaw(req.getRawJSON(), @"application/json");
            PhoenixResponse rsp = new PhoenixResponse();

            try
            {
                // An empty reply deserializes to null, so the next line throws. The catch then
                // turns this into an error response.
                rsp = JsonConvert.DeserializeObject<PhoenixResponse>(r);

                
                // RawJSON is filled in only when parsing succeeds. Error responses built in the
                // catch leave it null.
                rsp.RawJSON = r;
            }
            catch (Exception ex)
            {
                rsp        = new PhoenixResponse();
                // An exitCode of 0 together with an "error" key marks failures raised here. The
                // constructor has already created the response dictionary, so Add can't hit null.
                rsp.exitCode = 0;
                rsp.response.Add("error", "Phoenix.NET Lib Error: " + ex.Message);
            }

            return rsp;
        }        
    }
    /// <summary>
    /// Phoenix Request Definition
    /// </summary>
    public class PhoenixRequest
    {
        /// <summary>
        /// prms starts as an empty dictionary so getRawJSON can enumerate it. Setting it to null
        /// makes that enumeration throw.
        /// </summary>
        public PhoenixRequest()
        {
            prms = new Dictionary<string,string>();
        }

        /// <summary>
        /// Phoenix server host command group
        /// </summary>
        public string cgrp { get; set; }
        /// <summary>
        /// Phoenix server host command
        /// </summary>
        public string cmnd { get; set; }
        /// <summary>
        /// Parameters to pass to the operation
        /// </summary>
        public Dictionary<string, string> prms { get; set; }
        /// <summary>
        /// UGMM User Id
        /// </summary>
        public string uid { get; set;  }
        /// <summary>
        /// UGMM User Password
        /// </summary>
        public string upw { get; set; }
        /// <summary>
        /// UGMM User's Group
        /// </summary>
        public string wgrp { get; set; }
        /// <summary>
        /// User's IP address
        /// </summary>
        public string uip { get; set; }
        /// <summary>
        /// User's browser user agent
        /// </summary>
        public string uag { get; set;  }

        public string getRawJSON()
        {
            StringBuilder rawRequest = new StringBuilder();

            rawRequest.AppendLine("{");
            rawRequest.Append("   cgrp:");     rawRequest.Append(JsonConvert.ToString(cgrp, '\''));        rawRequest.AppendLine(",");
            rawRequest.Append("   cmnd:");     rawRequest.Append(JsonConvert.ToString(cmnd, '\''));        rawRequest.AppendLine(",");
            rawRequest.AppendLine("   prms:{"); 
            
            // Each parameter gets a trailing comma, including the last one, so the parser reading
            // this body must accept a trailing comma.
            foreach (KeyValuePair<string, string> pair in prms)
            { 
                rawRequest.Append("       "); rawRequest.Append(JsonConvert.ToString(pair.Key, '\'')); 
                rawRequest.Append(":");      rawRequest.Append(JsonConvert.ToString(pair.Value, '\''));
                rawRequest.AppendLine(",");               
            } 

            rawRequest.AppendLine("   }");

            // Each optional field is written only when it is not null or empty. The comma that
            // separates it is put on its own line, after the prms block closes.
            if (!String.IsNullOrEmpty(uid))
            {
                rawRequest.AppendLine(",");
                rawRequest.AppendLine("   uid:" + JsonConvert.ToString(uid, '\''));
            }

            if (!String.IsNullOrEmpty(upw))
            {
                rawRequest.AppendLine(",");
                rawRequest.AppendLine("   upw:" + JsonConvert.ToString(upw, '\''));
            }

            if (!String.IsNullOrEmpty(wgrp))
            {
                rawRequest.AppendLine(",");
                rawRequest.AppendLine("   wgrp:" + JsonConvert.ToString(wgrp, '\''));
            }

            if (!String.IsNullOrEmpty(uip))
            {
                rawRequest.AppendLine(",");
                rawRequest.AppendLine("   uip:" + JsonConvert.ToString(uip, '\''));
            }

            if (!String.IsNullOrEmpty(uag))
            {
                rawRequest.AppendLine(",");
                rawRequest.AppendLine("   uag:" + JsonConvert.ToString(uag, '\''));
            }

            rawRequest.AppendLine("}");
            
            return rawRequest.ToString();
        }
    }
    /// <summary>
    /// Phoenix Response Definition
    /// </summary>
    public class PhoenixResponse 
    {
        public PhoenixResponse()
        {
            // Both members are created here so that a parse which leaves them out, or an error
            // response built by hand, still has non-null objects.
            request  = new PhoenixRequest();
            response = new Dictionary<string,string>();
        }

        /// <summary>
        /// This is the exact reply text. The setter is internal, so only this assembly can set it.
        /// </summary>
        public string RawJSON { get; internal set; }

        /// <summary>
        /// The request used to status the following result
        /// </summary>
        public PhoenixRequest request { get; set;  }
        /// <summary>
        /// Command exit code
        /// </summary>
        public int exitCode { get; set;  }
        /// <summary>
        /// The result data based on the data
        /// </summary>
        public Dictionary<string,string> response { get; set; }
    }
    /// <summary>
    /// Phoenix -> Connection interface definition
    /// </summary>
    [Guid("4c8fe6e5-d440-4493-b62a-7d0f9513cea9")]    
    public interface PhoenixInterface
    {
        /// <summary>
        /// Both overloads return a response object even on failure. Failures appear as an "error"
        /// entry in response instead of as an exception.
        /// </summary>
        PhoenixResponse send(string CommandGroup, string Command, Dictionary<string, string> Parameters);
        PhoenixResponse send(PhoenixRequest req);    
    }
    /// <summary>
    /// Phoenix -> Event source interface definition
    /// </summary>
    [Guid("b7f3c2a1-9e4d-4f6a-8c35-2d1e0f7a6b94")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PhoenixEvents
    {
    }
}
