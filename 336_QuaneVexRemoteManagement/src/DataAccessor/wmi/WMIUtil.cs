/*
 * Reads typed property values from WMI objects and runs WMI queries that yield a single object.
 * Every failure becomes a logged error plus a fallback value instead of an exception. Each typed
 * accessor goes through accessPropertyAsObject, which returns null for a null object or an
 * unreadable property. The accessor then keeps the caller's default for null and tries a direct
 * cast otherwise. getFirstObjectFromWMIClass returns null when the query fails or matches nothing,
 * so its result can be passed straight to the accessors, which then return their defaults.
 */
using NLog;
using System;
using System.Management;
using System.Security;

namespace QuaneVex.RemoteManagement.DataAccessor.wmi
{
    public class WMIUtil
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null object and a property lookup that throws both give null. The catch is only
        /// reached with a non-null obj, because a null obj skips the lookup.
        /// </summary>
        private static object accessPropertyAsObject(ManagementBaseObject obj, string propertyName)
        {
            object result = null;
            try
            {
                if (obj != null)
                {
                    result = obj.GetPropertyValue(propertyName);
                }
            }
            catch (Exception e)
            {
                log.Error("WMI-->Reading of property " + propertyName + "failed on class " + obj.ClassPath.Path);
            }
            return result;
        }
        /// <summary>
        /// The cast is an unboxing, so it succeeds only when WMI boxed exactly a UInt64. A boxed
        /// UInt32 such as 5 throws InvalidCastException, which is logged, and the default is
        /// returned instead of 5.
        /// </summary>
        public static UInt64 accessPropertyAsUInt64(ManagementBaseObject obj, string propertyName, ulong defaultValue)
        {
            UInt64 result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (UInt64)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a UInt64", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Same pattern as accessPropertyAsUInt64, but the boxed value must be exactly a UInt32.
        /// </summary>
        public static UInt32 accessPropertyAsUInt32(ManagementBaseObject obj, string propertyName, uint defaultValue)
        {
            UInt32 result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (UInt32)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a UInt32", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Unboxes to Int64; an unsigned or 32-bit value is logged and replaced by the default.
        /// </summary>
        public static Int64 accessPropertyAsLong(ManagementBaseObject obj, string propertyName, long defaultValue)
        {
            Int64 result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (Int64)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a long", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Performs the same UInt64 unboxing as accessPropertyAsUInt64; its error text calls the
        /// type long.
        /// </summary>
        public static UInt64 accessPropertyAsULong(ManagementBaseObject obj, string propertyName, ulong defaultValue)
        {
            UInt64 result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (UInt64)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a long", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Unboxes to Int32; a boxed UInt32, even 0, fails the cast and yields the default.
        /// </summary>
        public static int accessPropertyAsInt(ManagementBaseObject obj, string propertyName, int defaultValue)
        {
            int result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (int)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a int", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Unboxes to Boolean; anything else, including a string such as "true", returns the
        /// default.
        /// </summary>
        public static bool accessPropertyAsBool(ManagementBaseObject obj, string propertyName, bool defaultValue)
        {
            bool result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (Boolean)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a Bool", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Unboxes to Double; a Single or integer value returns the default.
        /// </summary>
        public static double accessPropertyAsDouble(ManagementBaseObject obj, string propertyName, double defaultValue)
        {
            double result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = (double)val;
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a Double", propertyName, val);
                }
            }

            return result;
        }
        /// <summary>
        /// Uses ToString, so any non-null value of any type converts. The default applies only when
        /// the property is null or unreadable.
        /// </summary>
        public static string accessPropertyAsString(ManagementBaseObject obj, string propertyName, string defaultValue)
        {
            string result = defaultValue;

            object val = accessPropertyAsObject(obj, propertyName);
            if (val != null)
            {
                try
                {
                    result = val.ToString();
                }
                catch (Exception)
                {
                    log.Error("Property {prop} with value {val} does not seem to be a string", propertyName, val);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first matching object, or null when the query throws or returns no rows.
        /// Callers in CpuDataProvider wrap the result in using, which accepts null.
        /// </summary>
        public static ManagementBaseObject getFirstObjectFromWMIClass(string query)
        {
            ManagementBaseObject result = null;
            ManagementObjectCollection wmiObjectCollection = null;

            try
            {
                using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(query))
                {
                    wmiObjectCollection = moSearcher.Get();
                    // The loop exits after the first element, so the remaining results are never
                    // enumerated.
                    foreach (ManagementBaseObject o1 in wmiObjectCollection)
                    {
                        result = o1;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e, "WMI-->query failed:" + query);
            }
            finally
            {
                // Disposing the collection in finally runs on both success and failure; any error
                // from Dispose itself is ignored.
                try
                {
                    if (wmiObjectCollection != null)
                    {
                        wmiObjectCollection.Dispose();
                        wmiObjectCollection = null;
                    }
                }
                catch (Exception)
                {

                }
            }

            return result;
        }
    }
}
