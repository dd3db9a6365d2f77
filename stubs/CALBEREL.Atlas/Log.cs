// Stand-in for the Atlas server's log (CALBEREL.Atlas.Log): a log category that writes one line
// with time, level, category, source and text to the console.
using System;

namespace CALBEREL.Atlas.Log
{
    /// <summary>
    /// Kind of a log entry.
    /// </summary>
    public enum ATLogEventType
    {
        Error,
        Warning,
        Information,
        Debug,
        Exception
    }

    /// <summary>
    /// The log of one category.
    /// </summary>
    public class ATLogCategory
    {
        private readonly string m_category;

        public ATLogCategory(string a_category)
        {
            m_category = a_category;
        }

        /// <summary>
        /// Logs an error; a_text is a text, a format or resource string, or an exception.
        /// </summary>
        public void LOG_ERROR(string a_source, object a_text)
        {
            Write(ATLogEventType.Error, a_source, a_text);
        }

        public void LOG_ERROR(ATLogEventType a_type, string a_source, string a_text)
        {
            Write(a_type, a_source, a_text);
        }

        public void LOG_WARNING(string a_source, object a_text)
        {
            Write(ATLogEventType.Warning, a_source, a_text);
        }

        public void LOG_INFO(string a_source, object a_text)
        {
            Write(ATLogEventType.Information, a_source, a_text);
        }

        public void LOG_DEBUG(string a_source, string a_format, params object[] a_args)
        {
            Write(ATLogEventType.Debug, a_source, a_args.Length == 0 ? a_format : string.Format(a_format, a_args));
        }

        private void Write(ATLogEventType a_type, string a_source, object a_text)
        {
            var exception = a_text as Exception;
            string text = exception != null ? exception.GetType().FullName + ": " + exception.Message : Convert.ToString(a_text);
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}: {4}", DateTime.Now, a_type, m_category, a_source, text);
        }
    }
}
