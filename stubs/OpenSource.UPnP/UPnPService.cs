// Stands in for OpenSource.UPnP.UPnPService (written for this project from its callers in 320 and
// 316). A service is either local (device side: actions are public methods of a service object,
// called by UPnPDevice's HTTP server) or remote (control-point side: actions are SOAP calls to the
// service's control URL). State variables are kept and raise OnModified; GENA eventing
// (Subscribe) is not provided: a subscription reports failure.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    public class UPnPService
    {
        public delegate void UPnPEventSubscribeHandler(UPnPService sender, bool SubscribeOK);
        public delegate void UPnPServiceInvokeHandler(UPnPService sender, string MethodName, UPnPArgument[] Args, object ReturnValue, object Tag);
        public delegate void UPnPServiceInvokeErrorHandler(UPnPService sender, string MethodName, UPnPArgument[] Args, UPnPInvokeException e, object Tag);

        internal static readonly XNamespace SOAP_ENV = "http://schemas.xmlsoap.org/soap/envelope/";
        internal static readonly XNamespace CONTROL = "urn:schemas-upnp-org:control-1-0";

        public event UPnPEventSubscribeHandler OnSubscribe;

        private readonly object serviceObject;
        private readonly Dictionary<string, UPnPAction> actions = new Dictionary<string, UPnPAction>();
        private readonly Dictionary<string, UPnPStateVariable> variables = new Dictionary<string, UPnPStateVariable>();

        [ThreadStatic] private static IPEndPoint currentCaller;
        [ThreadStatic] private static IPEndPoint currentReceiver;

        /// <summary>A local service whose actions are public methods of serviceObject.</summary>
        public UPnPService(double version, string serviceID, string serviceURN, bool isStandardService, object serviceObject)
        {
            Version = version.ToString(CultureInfo.CurrentCulture);
            ServiceID = serviceID;
            ServiceURN = serviceURN;
            this.serviceObject = serviceObject;
        }

        /// <summary>A remote service read from a device description.</summary>
        internal UPnPService(string serviceURN, string serviceID, string controlURL, string scpdURL)
        {
            ServiceURN = serviceURN;
            ServiceID = serviceID;
            ControlURL = controlURL;
            SCPDURL = scpdURL;
            // the version is the last field of the URN, e.g. "...:connector-service::1" -> "1"
            string last = serviceURN == null ? "1" : serviceURN.Substring(serviceURN.LastIndexOf(':') + 1);
            double v;
            Version = (double.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 1.0).ToString(CultureInfo.CurrentCulture);
        }

        public string Version { get; private set; }
        public string ServiceID { get; set; }
        public string ServiceURN { get; private set; }
        public UPnPDevice ParentDevice { get; internal set; }
        internal string ControlURL { get; set; }
        internal string SCPDURL { get; set; }
        internal bool IsLocal { get { return serviceObject != null; } }

        #region actions

        /// <summary>Publishes the public method of the service object with this name as an action.</summary>
        public void AddMethod(string methodName)
        {
            MethodInfo method = findMethod(methodName);
            if (method == null)
                throw new ArgumentException("the service object has no public method " + methodName);
            List<UPnPArgument> args = method.GetParameters().Select(p => new UPnPArgument(p.Name, null)).ToList();
            if (method.ReturnType != typeof(void))
                args.Add(new UPnPArgument(returnArgumentName(method), null) { Direction = "out" });
            lock (actions)
                actions[methodName] = new UPnPAction(methodName, args.ToArray());
        }

        public void RemoveMethod(string methodName)
        {
            lock (actions)
                actions.Remove(methodName);
        }

        public UPnPAction GetAction(string name)
        {
            lock (actions)
                return actions.TryGetValue(name, out UPnPAction a) ? a : null;
        }

        public UPnPAction[] GetActions()
        {
            lock (actions)
                return actions.Values.ToArray();
        }

        internal void addRemoteAction(UPnPAction action)
        {
            lock (actions)
                actions[action.Name] = action;
        }

        #endregion

        #region state variables

        public void AddStateVariable(UPnPStateVariable stateVariable)
        {
            lock (variables)
                variables[stateVariable.Name] = stateVariable;
        }

        public void RemoveStateVariable(UPnPStateVariable stateVariable)
        {
            if (stateVariable == null) return;
            lock (variables)
                variables.Remove(stateVariable.Name);
        }

        public UPnPStateVariable GetStateVariableObject(string name)
        {
            lock (variables)
                return variables.TryGetValue(name, out UPnPStateVariable v) ? v : null;
        }

        public object GetStateVariable(string name)
        {
            UPnPStateVariable v = GetStateVariableObject(name);
            if (v == null)
                throw new ArgumentException("no state variable " + name);
            return v.Value;
        }

        public void SetStateVariable(string name, object value)
        {
            UPnPStateVariable v = GetStateVariableObject(name);
            if (v == null)
                throw new ArgumentException("no state variable " + name);
            v.Value = value;
        }

        #endregion

        /// <summary>The remote end of the action call being handled on this thread.</summary>
        public IPEndPoint GetCaller()
        {
            return currentCaller;
        }

        /// <summary>The local end of the action call being handled on this thread.</summary>
        public IPEndPoint GetReceiver()
        {
            return currentReceiver;
        }

        /// <summary>
        /// Event subscription (GENA) is not part of this stand-in; subscribers are told it failed.
        /// </summary>
        public void Subscribe(int Timeout, object callback)
        {
            UPnPEventSubscribeHandler handler = OnSubscribe;
            if (handler != null)
                ThreadPool.QueueUserWorkItem(_ => handler(this, false));
        }

        #region invoke

        /// <summary>
        /// Calls the action and returns its return value (the first out argument). Throws
        /// UPnPInvokeException; its UPNP holds the device's UPnP error, if it sent one.
        /// </summary>
        public object InvokeSync(string actionName, UPnPArgument[] args)
        {
            args = args ?? new UPnPArgument[0];
            if (IsLocal)
            {
                try
                {
                    return invokeLocal(actionName, args.ToDictionary(a => a.Name, a => a.DataValue), null, null);
                }
                catch (UPnPCustomException ex)
                {
                    throw new UPnPInvokeException(actionName, args, ex.Message, ex);
                }
                catch (Exception ex)
                {
                    throw new UPnPInvokeException(actionName, args, ex.Message, null, ex);
                }
            }
            return invokeRemote(actionName, args);
        }

        public void InvokeAsync(string actionName, UPnPArgument[] args, object Tag, UPnPServiceInvokeHandler invokeCallback, UPnPServiceInvokeErrorHandler errorCallback)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                object result;
                try
                {
                    result = InvokeSync(actionName, args);
                }
                catch (UPnPInvokeException ex)
                {
                    errorCallback?.Invoke(this, actionName, args, ex, Tag);
                    return;
                }
                invokeCallback?.Invoke(this, actionName, args, result, Tag);
            });
        }

        private object invokeRemote(string actionName, UPnPArgument[] args)
        {
            if (ParentDevice == null || ParentDevice.BaseURL == null || ControlURL == null)
                throw new UPnPInvokeException(actionName, args, "the service has no control URL");

            XNamespace u = ServiceURN;
            XDocument envelope = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(SOAP_ENV + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", SOAP_ENV),
                    new XAttribute(SOAP_ENV + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                    new XElement(SOAP_ENV + "Body",
                        new XElement(u + actionName, new XAttribute(XNamespace.Xmlns + "u", u),
                            args.Select(a => new XElement(a.Name, toText(a.DataValue)))))));
            byte[] body = new UTF8Encoding(false).GetBytes(envelope.Declaration + envelope.ToString(SaveOptions.DisableFormatting));

            Uri url = new Uri(ParentDevice.BaseURL, ControlURL);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=\"utf-8\"";
                req.Headers["SOAPACTION"] = "\"" + ServiceURN + "#" + actionName + "\"";
                req.Timeout = 30000;
                req.Proxy = null;
                using (Stream s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);

                using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                using (Stream s = rsp.GetResponseStream())
                {
                    XElement response = XDocument.Load(s).Root.Element(SOAP_ENV + "Body").Elements().First();
                    XElement result = response.Elements().FirstOrDefault();
                    return result == null ? null : result.Value;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                UPnPCustomException upnp = readFault(ex.Response);
                throw new UPnPInvokeException(actionName, args, upnp != null ? upnp.ErrorDescription : ex.Message, upnp, ex);
            }
            catch (UPnPInvokeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UPnPInvokeException(actionName, args, ex.Message, null, ex);
            }
        }

        private static UPnPCustomException readFault(WebResponse response)
        {
            try
            {
                using (Stream s = response.GetResponseStream())
                {
                    XElement error = XDocument.Load(s).Descendants(CONTROL + "UPnPError").FirstOrDefault();
                    if (error == null) return null;
                    int code;
                    int.TryParse((string)error.Element(CONTROL + "errorCode"), out code);
                    return new UPnPCustomException(code, (string)error.Element(CONTROL + "errorDescription"));
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Device side: calls the action's method with the arguments matched by parameter name
        /// (text converted to the parameter type). Exceptions from the method reach the caller.
        /// </summary>
        internal object invokeLocal(string actionName, IDictionary<string, object> args, IPEndPoint caller, IPEndPoint receiver)
        {
            if (GetAction(actionName) == null)
                throw new UPnPCustomException(401, "Invalid Action");
            MethodInfo method = findMethod(actionName);
            object[] values = method.GetParameters().Select(p =>
            {
                object v;
                if (!args.TryGetValue(p.Name, out v))
                    throw new UPnPCustomException(402, "Invalid Args");
                return v is string && p.ParameterType != typeof(string) ? CreateObjectInstance(p.ParameterType, (string)v) : v;
            }).ToArray();

            IPEndPoint oldCaller = currentCaller, oldReceiver = currentReceiver;
            currentCaller = caller;
            currentReceiver = receiver;
            try
            {
                return method.Invoke(serviceObject, values);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            finally
            {
                currentCaller = oldCaller;
                currentReceiver = oldReceiver;
            }
        }

        internal string returnArgumentNameOf(string actionName)
        {
            MethodInfo method = findMethod(actionName);
            return method == null ? "ReturnValue" : returnArgumentName(method);
        }

        private MethodInfo findMethod(string name)
        {
            return serviceObject?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == name);
        }

        private static string returnArgumentName(MethodInfo method)
        {
            ReturnArgumentAttribute attr = (ReturnArgumentAttribute)method.GetCustomAttributes(typeof(ReturnArgumentAttribute), false).FirstOrDefault()
                ?? (ReturnArgumentAttribute)method.ReturnParameter.GetCustomAttributes(typeof(ReturnArgumentAttribute), false).FirstOrDefault();
            return attr != null ? attr.Name : "ReturnValue";
        }

        #endregion

        /// <summary>
        /// A value of the given type from its UPnP text form; null text gives the type's default
        /// (an empty string for strings).
        /// </summary>
        public static object CreateObjectInstance(Type type, string value)
        {
            if (type == typeof(string))
                return value ?? string.Empty;
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(bool))
                return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(value);
            if (type == typeof(Uri))
                return new Uri(value);
            if (type == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        internal static string toText(object value)
        {
            if (value == null) return string.Empty;
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            if (value is DateTime) return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
