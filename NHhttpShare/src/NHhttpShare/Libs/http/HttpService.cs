/*
 * Runs a single shared HTTP server that listens on one port for every host name and requires Basic
 * credentials. One background loop accepts requests, and each request is handled on its own task.
 * A request is first served as a file from the working directory or from embedded resources.
 * Otherwise it goes by reflection to a public method on the caller's pages object whose name
 * matches the path, with "Default" as the fallback, and its arguments come from the query string,
 * the context and the identity. startListen and stopListen share one lock, so a restart always
 * tears down the old listener before building a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NHhttpShare.Libs;
using System.Reflection;

namespace NHhttpShare.Libs.http
{
    public class HttpService
    {
        /// <summary>
        /// Guards the check-then-create in getClass so concurrent first calls still produce one
        /// instance.
        /// </summary>
        private static object gettingInstance = new object();
        private static HttpService _httpService { get; set; }
        /// <summary>
        /// The constructor is private so getClass is the only way in; AbsolutePath is fixed to the
        /// working directory at the moment of the first getClass call.
        /// </summary>
        private HttpService()
        {
            income = null;
            StartStop = new object();
            AbsolutePath = Directory.GetCurrentDirectory();
        }
        /// <summary>
        /// There is no WebPages here. Implement with webpages class to show pages
        /// </summary>
        public static HttpService getClass()
        {
            // Lazily creates the single instance under the lock and returns the same object on
            // every later call.
            lock (gettingInstance)
            {
                if (_httpService != null)
                {
                    return _httpService;
                }
                else
                {
                    _httpService = new HttpService();
                    return _httpService;
                }
            }
        }
        /// <summary>
        /// False both before any start and after stopListen has cleared the listener.
        /// </summary>
        public bool isListen
        {
            get
            {
                if (listener == null)
                    return false;
                else
                    return listener.IsListening;
            }
        }
        /// <summary>
        /// Replaced on each start and nulled on stop; the accept loop keeps its own reference.
        /// </summary>
        private HttpListener listener { get; set; }
        private CancellationTokenSource token { get; set; }
        /// <summary>
        /// Any object whose public methods act as request handlers, chosen by name through
        /// reflection.
        /// </summary>
        private object pages { get; set; }
        /// <summary>
        /// Lock shared by start and stop; Monitor locks are reentrant, so startListen can call
        /// stopListen while holding it.
        /// </summary>
        private object StartStop { get; set; }
        /// <summary>
        /// The running accept-loop task, or null when a new loop may be started.
        /// </summary>
        private Task income { get; set; }
        private string AbsolutePath;
        /// <summary>
        /// Start the server.
        /// </summary>
        public bool startListen(string ip, string sport, object _pages)
        {
            lock (StartStop)
            {
                try
                {
                    // A non-numeric port throws here and ends in the catch, so startListen returns
                    // false, for example with "abc" instead of "8080".
                    int _port = int.Parse(sport);
                    stopListen();
                    listener = new HttpListener();
                    listener.Prefixes.Add(string.Format("http://*:{0}/", _port));
                    listener.Start();
                    if (listener.IsListening)
                    {
                        // Every request must carry Basic credentials, which lets the loop cast the
                        // user identity to HttpListenerBasicIdentity.
                        listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                        token = new CancellationTokenSource();
                        pages = _pages;
                        //Check the listening income
                        Incoming();
                        return true;
                    }
                        
                }catch { }
                // Reached when any step threw (bad port, prefix rejected, Start failed) or the
                // listener was not listening.
                return false;
            }
        }
        public bool stopListen()
        {
            lock (StartStop)
            {
                try
                {
                    // Only a listener that is still listening is torn down; the method returns
                    // true even when nothing was running.
                    if (listener != null)
                        if (listener.IsListening)
                        {
                            // Stopping makes the blocking GetContext in the loop throw, and the
                            // cancelled token then lets the loop return.
                            listener.Stop();
                            token.Cancel();
                            listener = null;
                            income = null;
                        }
                    return true;
                }
                catch { }
                return false;
            }
        }
        private void Incoming()
        {
            // A faulted loop is discarded so a fresh one can start; a loop that is still running
            // is never duplicated.
            if(income != null)
                if (income.Status == TaskStatus.Faulted)
                    income = null;
            if (income == null)
            {
                // Locals pin this listener and token, so a later restart that swaps the fields
                // cannot redirect the old loop.
                HttpListener incomeListener = listener;
                CancellationTokenSource incomeToken = token;
                income = Task.Run(() =>
                  {
                      
                      while (incomeListener.IsListening)
                      {
                          try
                          {
                              //Get the info
                              HttpListenerContext context = incomeListener.GetContext();
                              //Get the request
                              HttpListenerRequest request = context.Request;
                              HttpListenerResponse resp = context.Response;
                              // Valid because startListen set the Basic scheme on the listener.
                              HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                              // A request is refused only when both name and password are empty;
                              // any other credentials are passed on.
                              if(string.IsNullOrEmpty(identity.Name) && string.IsNullOrEmpty(identity.Password))
                                  ViewReturn.Unauthorized(resp);
                              else
                                  //Send received request to the handling system
                                  HandleRequest(context, request.Url.AbsolutePath, request.Url.Query, identity);
                          }catch { }
                          // Checked after every request or exception, so a stopped listener ends
                          // the loop even though GetContext threw.
                          if (incomeToken.IsCancellationRequested)
                          {
                              income = null;
                              return;
                          }
                      }
                  });
            }
        }
        /// <summary>
        /// Work moves to a new task so the accept loop can return to GetContext at once.
        /// </summary>
        private void HandleRequest(HttpListenerContext context, string Method, string Query, HttpListenerBasicIdentity identity)
        {
            Task.Run(() =>
            {
                try
                {
                    string methName = ResolvingMethodName(Method);
                    // Files take priority over page methods, so a file whose name matches a method
                    // name is served in its place.
                    if (FindLocalStream(context, methName))
                        return;
                    if (!string.IsNullOrWhiteSpace(methName))
                    {
                        if (SendWebPage(context, identity, methName, Query))
                            return;
                    }
                }
                catch { }
                // Reached when neither a file nor a method matched, or when any step threw, such
                // as an overloaded method name making GetMethod ambiguous.
                ViewReturn.NotFound(context.Response);
            });
        }
        /// <summary>
        /// Drops the leading slash and one trailing slash; "/Folders/" becomes "Folders", and "/"
        /// becomes "Default".
        /// </summary>
        private string ResolvingMethodName(string Method)
        {
            string methName = Method.Substring(1);
            if (string.IsNullOrEmpty(methName))
                methName = "Default";
            if (methName[methName.Length - 1] == '/')
                methName = methName.Substring(0, methName.Length - 1);
            return methName;
        }
        private bool FindLocalStream(HttpListenerContext context, string Method)
        {
            // Only the file name part is used for the resource lookup, so "a/b/up.js" is searched
            // on disk as "a/b/up.js" but among resources as "up.js".
            string nameFile = System.IO.Path.GetFileName(Method);
            string mime = MimeType.Get(System.IO.Path.GetExtension(Method));
            Stream s = FindLocalFile(Method) ?? AssemblyAccess.getFile(nameFile);
            if (s != null)
            {
                // HTML goes through ViewReturn.View with status 200, and every other type goes
                // through ViewReturn.File with its name and MIME type.
                if (mime == "text/html")
                {
                    ViewReturn.View(s, context.Response, HttpStatusCode.OK);
                }
                else
                    ViewReturn.File(s, nameFile, mime, context);
                return true;
            }
            return false;
        }
        private Stream FindLocalFile(string relativePath)
        {
            string filename = System.IO.Path.Combine(AbsolutePath, relativePath);
            if (!File.Exists(filename))
                return null;
            // FileShare.ReadWrite lets the file stay open for reading while other processes write
            // to it.
            return new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        private bool SendWebPage(HttpListenerContext context,HttpListenerBasicIdentity identity, string MethName, string Query)
        {
            //try to find MethName at webpages
            MethodInfo meth = pages.GetType().GetMethod(MethName);
            // Methods inherited from object, such as ToString, are treated as no match so they
            // fall back to "Default"; name matching is case-sensitive.
            if (meth == null || meth.DeclaringType == typeof(object))
                meth = pages.GetType().GetMethod("Default");
            if (meth != null)//if the method found call it
            {
                ParameterInfo[] paramInfo = meth.GetParameters();// Get the param list
                List<object> pars = getParams(Query, paramInfo, context, identity);
                // The handler writes its own response; its return value is ignored, and the method
                // counts as handled once the call completes.
                meth.Invoke(pages, pars.ToArray());
                return true;
            }else
                return false;
        }
        /// <summary>
        /// Url.Query is empty or starts with '?', which Substring(1) skips; "?a=1&amp;b=x=y&amp;c"
        /// gives a="1" and b="x=y", drops c, keeps values undecoded, and a repeated key keeps its
        /// last value.
        /// </summary>
        private Dictionary<string, string> getQueries(string query)
        {
            var keyValues = new Dictionary<string, string>();
            if (query.Length > 0)
            {
                var queries = query.Substring(1).Split('&');
                for (int i = 0; i < queries.Length; i++)
                {
                    string[] pair = queries[i].Split(new[] { '=' }, 2);
                    if (pair.Length < 2) continue;
                    else
                    {
                        keyValues[pair[0]] = pair[1];
                    }
                }
            }
            return keyValues;
        }
        /// <summary>
        /// Builds arguments in parameter order: context and identity are matched by type name,
        /// other parameters by exact name against the query, and the declared default or null is
        /// used otherwise; query values are always strings.
        /// </summary>
        private List<object> getParams(string query,ParameterInfo[] parameters,HttpListenerContext context,HttpListenerBasicIdentity identity)
        {
            var Params = new List<object>();
            var queryValues = getQueries(query);
            foreach (ParameterInfo paramInfo in parameters)
            {
                var type = paramInfo.ParameterType;
                var name = paramInfo.Name;
                object defValue = paramInfo.RawDefaultValue;
                if (defValue == DBNull.Value)
                    defValue = null;
                if (type.Name == typeof(HttpListenerContext).Name)
                {
                    Params.Add(context);
                    continue;
                }
                else if (type.Name == typeof(HttpListenerBasicIdentity).Name)
                {
                    Params.Add(identity);
                    continue;
                }
                // On a miss FirstOrDefault yields a default pair whose Key is null, which is what
                // the next check detects.
                var found = queryValues.FirstOrDefault(m => m.Key == name);
                if (found.Key != null)
                    Params.Add(found.Value);
                else
                    Params.Add(defValue);
            }
            return Params;
        }
    }
}
