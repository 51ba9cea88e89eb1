/*
 * Writes method entry and exit trace lines through a log4net logger, each carrying the entry
 * assembly name, the current user, the declaring class and method, and a timestamp. Callers pass
 * the MethodBase and the times themselves. Entry logs at Info, and Exit logs at Debug with the
 * time elapsed between the start and exit values supplied. The logger and its XML configuration
 * are set up once in the static constructor, and the assembly name is cached on first use.
 * GetUserName prefers a Windows user name claim from a WCF security context and otherwise falls
 * back to the thread principal.
 */
using System.IdentityModel.Policy;
using System.ServiceModel;
using log4net;

namespace MinoTia.Tracing
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    public class CaldeRel
    {
        /// <summary>
        /// Both templates are filled by position with string.Format, and the Exit template has a
        /// sixth slot for the duration, so argument arrays must keep these orders.
        /// </summary>
        private const string ENTRY_METHOD_TEMPLATE_LOG = "Action#Entry,Application#{0},UserName#{1},Class#{2},Method#{3},Time#{4}";
        private const string EXIT_METHOD_TEMPLATE_LOG = "Action#Exit,Application#{0},UserName#{1},Class#{2},Method#{3},Time#{4},Duration#{5}";
        /// <summary>
        /// Produces an eight-digit year-month-day date, a 24-hour time and milliseconds.
        /// </summary>
        private const string ISODateFormat = "yyyyMMdd HH:mm:ss.fff";
        private static readonly ILog log;

        /// <summary>
        /// An empty value means the name has not been resolved yet; once set, it is reused for
        /// every later line.
        /// </summary>
        static string m_entryAssemblyName = string.Empty;
        private static string EntryAssemblyName
        {
            get
            {
                if (string.IsNullOrEmpty(m_entryAssemblyName))
                {
                    Assembly assembly = Assembly.GetEntryAssembly();

                    // GetEntryAssembly returns null when the process was started from unmanaged
                    // code, as in an IIS worker process, so the worker's process name is used
                    // instead.
                    if (assembly != null && assembly.GetName() != null)
                    {
                        m_entryAssemblyName = assembly.GetName().Name;
                    }
                    else
                    {
                        // IIS.
                        m_entryAssemblyName = "w3wp";
                    }
                }

                return m_entryAssemblyName;
            }
        }

        public static bool IsInfoEnable
        {
            get
            {
                return log.IsInfoEnabled;
            }
        }

        /// <summary>
        /// Entry writes at Info level, so this mirrors the Info check.
        /// </summary>
        public static bool IsEntryEnabled
        {
            get
            {
                return log.IsInfoEnabled;
            }
        }

        /// <summary>
        /// Exit writes at Debug level, so this follows the Debug check.
        /// </summary>
        public static bool IsExitEnabled
        {
            get
            {
                return log.IsDebugEnabled;
            }
        }
        /// <summary>
        /// Runs once before first use; a failing XML configuration is swallowed so the type still
        /// loads.
        /// </summary>
        static CaldeRel()
        {
            log = LogManager.GetLogger(typeof(Trace).Name);
            try
            {
                log4net.Config.XmlConfigurator.Configure();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The caller supplies the timestamp, and a line is written only when Info is enabled and a
        /// method is given. Any exception, such as one from a method with no declaring type, is
        /// swallowed so tracing never interrupts the traced code.
        /// </summary>
        public static void Entry(MethodBase currentMethod, DateTime entryDate)
        {
            //Log default trace
            try
            {
                //Not log out when it not enable
                if (!log.IsInfoEnabled)
                {
                    return;
                }

                if (currentMethod == null)
                {
                    return;
                }

                var currentMethodName = currentMethod.Name;

                var currentTypeName = currentMethod.DeclaringType.Name;

                var winUser = GetUserName();

                var logMessage = new object[] { EntryAssemblyName, winUser, currentTypeName, currentMethodName, entryDate.ToString(ISODateFormat) };
                log.Info(string.Format(ENTRY_METHOD_TEMPLATE_LOG, logMessage));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passing the same start time that was used around Entry makes the duration cover the
        /// traced call. This only writes when Debug is enabled.
        /// </summary>
        public static void Exit(MethodBase currentMethod, DateTime exitDate, DateTime startTime)
        {
            //Log default trace
            try
            {
                //Not log out when it not enable
                if (!log.IsDebugEnabled)
                {
                    return;
                }

                if (currentMethod == null)
                {
                    return;
                }

                var currentMethodName = currentMethod.Name;

                var currentTypeName = currentMethod.DeclaringType.Name;

                var winUser = GetUserName();

                var duration = exitDate - startTime;

                // Only the hours, minutes, seconds and milliseconds parts are printed, so a span
                // of 1 h 2 min 3.004 s gives 01:02:03.004.
                var durationString = string.Format("{0:00}:{1:00}:{2:00}.{3:000}", duration.Hours, duration.Minutes, duration.Seconds, duration.Milliseconds);

                var logMessage = new object[] { EntryAssemblyName, winUser, currentTypeName, currentMethodName, exitDate.ToString(ISODateFormat), durationString };
                log.Debug(string.Format(EXIT_METHOD_TEMPLATE_LOG, logMessage));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// get current login user name, work for Desktop app, web appt and WCF service
        /// </summary>
        /// <returns></returns>
        private static string GetUserName()
        {
            try
            {
                // The thread principal's name is the result for desktop and web callers, and
                // whenever any piece of the WCF context is missing.
                string userId = Thread.CurrentPrincipal.Identity.Name;

                //Desktop app or Web app
                if (OperationContext.Current == null)
                {
                    return userId;
                }

                //WCF in Winform - windows service, Windows native app, console exe
                ServiceSecurityContext securityContext = OperationContext.Current.ServiceSecurityContext;

                if (securityContext == null)
                {
                    return userId;
                }

                AuthorizationContext authorizationContext = securityContext.AuthorizationContext;

                if (authorizationContext == null)
                {
                    return userId;
                }

                if (authorizationContext.ClaimSets == null)
                {
                    return userId;
                }

                // Collects the resources of claims whose type contains the Windows
                // domain-qualified user name segment, across all claim sets; the query runs lazily
                // when it is counted below.
                var windowsUserNames = from set in authorizationContext.ClaimSets
                                       from claim in set
                                       where claim.ClaimType.Contains("WindowsDomainQualifiedName/UserName")
                                       select claim.Resource;

                if (windowsUserNames==null)
                {
                    return userId;
                }
                
                // The first matching claim wins; with none, the thread principal's name is kept.
                var windowsUserName = windowsUserNames.Count()>0 ? windowsUserNames.First() : null;

                if (windowsUserName != null)
                {
                    userId = windowsUserName.ToString();
                }

                return userId;
            }
            catch (Exception)
            {
                // Any failure, such as a missing principal, yields this fixed name instead of
                // throwing.
                return "Anonymous";
            }
        }
    }
}
