/*
 * Looks up localized strings from the QuickControls.Strings.Resources resource set, using a
 * culture held in static state. Setting CurrentCulture also switches the calling thread's culture
 * and UI culture. The first set also creates the resource manager, so CurrentCulture must be set
 * before any call to GetLocalString.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;

using Serilog;

namespace QuickControls.Strings
{
    public abstract class Locales
    {
        private static CultureInfo currentCulture;

        private static System.Lazy<Serilog.ILogger> LazyAnotarLogger = new System.Lazy<Serilog.ILogger>(() => Serilog.Log.ForContext<Locales>(), LazyThreadSafetyMode.PublicationOnly);

        static ResourceManager ResourceManager;
        public static string GetLocalString(string DID)
        {
            if (ResourceManager == null)
            {
                // Reached when CurrentCulture has never been set, or when the assembly lookup
                // returned null.
                throw new Exception("Resource manager not initialized");
            }
            // ResourceManager.GetString returns null for a key it cannot find.
            return ResourceManager.GetString(DID, CurrentCulture);
        }

        public static CultureInfo CurrentCulture
        {
            get
            {
                return currentCulture;
            }
            set
            {
                currentCulture = value;
                // Only the thread running the setter switches cultures; other threads keep their
                // own.
                Thread.CurrentThread.CurrentCulture = value;
                Thread.CurrentThread.CurrentUICulture = value;
                // The resource manager is created once and reused by every later culture change.
                if (ResourceManager == null)
                {
                    System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    if (executingAssembly != null)
                    {
                        ResourceManager = new ResourceManager("QuickControls.Strings.Resources", executingAssembly);
                    }
                    else
                    {
                        LazyAnotarLogger.Value.ForContext(propertyName: "MethodName", value: "Void set_CurrentCulture(CultureInfo)", destructureObjects: false).ForContext(propertyName: "LineNumber", value: 40, destructureObjects: false).Error("Assembly execution returned null");
                    }
                }
            }
        }
    }
}
