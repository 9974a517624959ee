using System;

namespace HydraFlash.Diagnostics
{
    /// <summary>
    /// This static class shares its name with System.Diagnostics.EventLog, so calls to the
    /// framework class must be fully qualified.
    /// </summary>
    static class EventLog
    {
        /// <summary>
        /// Fuente de las entradas del Registro de aplicación.
        /// </summary>
        const string source = "HydraFlash";

        /// <summary>
        /// Crea la fuente de aplicaciones si aún no existe.
        /// </summary>
        static void CreateSource()
        {
            // The source is registered under the Application log the first time only. Later calls
            // find it already present and skip creation.
            if (!System.Diagnostics.EventLog.SourceExists(source))
                System.Diagnostics.EventLog.CreateEventSource(source, "Application");
        }

        /// <summary>
        /// Escribe una entrada en el registro de aplicación.
        /// </summary>
        /// <param name="message">Mensaje de la entrada.</param>
        public static void WriteEntry(string message)
        {
            // Any failure, whether in registering the source or in writing, is caught so that
            // logging never throws back into the caller.
            try
            {
                CreateSource();
                System.Diagnostics.EventLog.WriteEntry(source, message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Escribe una entrada en el registro de aplicación.
        /// </summary>
        /// <param name="message">Mensaje de la entrada.</param>
        /// <param name="type">Tipo de la entrada en el registro.</param>
        public static void WriteEntry(string message, System.Diagnostics.EventLogEntryType type)
        {
            // This overload behaves like the one above but also sets the entry type.
            try
            {
                CreateSource();
                System.Diagnostics.EventLog.WriteEntry(source, message, type);
            }
            catch (Exception) { }
        }
    }
}
