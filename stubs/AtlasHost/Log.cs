// Stand-in for the host's logging (CALBEREL.Atlas.Log): writes one line per message with level,
// log name and text to a writer the host names (stderr by default), filtered by a minimum level.
using System;
using System.IO;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Log
{
    public enum ATLogLevel
    {
        DebugHigh = 1,
        DEBUGHIGH = DebugHigh,
        Narrative = 2,
        DebugLow = 3,
        Info = 4,
        Warning = 5,
        Error = 6,
    }

    public enum ATLogEventType
    {
        Normal,
        Information,
        Initialize,
        Module,
        WorkFlow,
        Trace,
        Other,
        Error,
    }

    public interface IATLog
    {
    }

    public interface IATLoggingEx
    {
        bool IsDebugEnabled { get; }
        bool IsLogEnabled(ATLogLevel a_level);

        void LOG_DEBUGHIGH(string a_function, string a_format, params object[] a_args);
        void LOG_DEBUGHIGH(ATLogEventType a_type, string a_function, string a_format, params object[] a_args);
        void LOG_DEBUGHIGH(string a_function, ATFormatString a_text);
        void LOG_DEBUG(string a_function, string a_format, params object[] a_args);
        void LOG_DEBUG(string a_function, ATFormatString a_text);
        void LOG_INFO(string a_function, ATFormatString a_text);
        void LOG_WARNING(string a_function, ATFormatString a_text);
        void LOG_WARNING(string a_function, Exception a_error);
        void LOG_ERROR(string a_function, ATFormatString a_text);
        void LOG_ERROR(string a_function, Exception a_error);
        void LOG_ERROR(ATLogEventType a_type, string a_function, string a_format, params object[] a_args);

        void WriteLine(string a_function, string a_format, params object[] a_args);
        void WriteLineIf(bool a_condition, string a_function, string a_format, params object[] a_args);

        void INFO(string a_format, params object[] a_args);
        void WARNING(string a_format, params object[] a_args);
        void WARNING(Exception a_error);
        void WARNING(Func<string> a_text, ATLogLevel a_level = ATLogLevel.Warning);
        void ERROR(string a_format, params object[] a_args);
        void ERROR(Exception a_error);
        void ERROR(Func<string> a_text);
        void TRACE(Func<string> a_text, ATLogEventType a_type = ATLogEventType.Trace, ATLogLevel a_level = ATLogLevel.DebugLow);
        void TRACE(Exception a_error);

        void Fail(string a_function, string a_text);
        void Fail(string a_function, Exception a_error);
        void Assert(bool a_condition, string a_function);
        void Assert(bool a_condition, Func<string> a_text);
        void ASSERT(string a_format, object[] a_args, bool a_condition);
    }

    public class ATLoggingEx : IATLoggingEx
    {
        /// <summary>Where all log lines go; the host may point it at a file.</summary>
        public static TextWriter Output { get; set; } = Console.Error;

        /// <summary>Messages below this level are dropped.</summary>
        public static ATLogLevel MinLevel { get; set; } = ATLogLevel.Info;

        readonly string m_name;

        public ATLoggingEx(string a_module, string a_category)
        {
            m_name = a_module + "/" + a_category;
        }

        public bool IsDebugEnabled => IsLogEnabled(ATLogLevel.DebugLow);
        public bool IsLogEnabled(ATLogLevel a_level) => a_level >= MinLevel;

        void Write(ATLogLevel a_level, string a_function, Func<string> a_text)
        {
            if (!IsLogEnabled(a_level))
                return;
            string text;
            try
            {
                text = a_text();
            }
            catch (Exception ex)
            {
                text = "(log text failed: " + ex.Message + ")";
            }
            var writer = Output;
            lock (writer)
                writer.WriteLine("{0,-9} {1} {2}: {3}", a_level, m_name, a_function, text);
        }

        static string Format(string a_format, object[] a_args) => a_args == null || a_args.Length == 0 ? a_format : string.Format(a_format, a_args);

        public void LOG_DEBUGHIGH(string a_function, string a_format, params object[] a_args) => Write(ATLogLevel.DebugHigh, a_function, () => Format(a_format, a_args));
        public void LOG_DEBUGHIGH(ATLogEventType a_type, string a_function, string a_format, params object[] a_args) => Write(ATLogLevel.DebugHigh, a_function, () => Format(a_format, a_args));
        public void LOG_DEBUGHIGH(string a_function, ATFormatString a_text) => Write(ATLogLevel.DebugHigh, a_function, a_text.ToString);
        public void LOG_DEBUG(string a_function, string a_format, params object[] a_args) => Write(ATLogLevel.DebugLow, a_function, () => Format(a_format, a_args));
        public void LOG_DEBUG(string a_function, ATFormatString a_text) => Write(ATLogLevel.DebugLow, a_function, a_text.ToString);
        public void LOG_INFO(string a_function, ATFormatString a_text) => Write(ATLogLevel.Info, a_function, a_text.ToString);
        public void LOG_WARNING(string a_function, ATFormatString a_text) => Write(ATLogLevel.Warning, a_function, a_text.ToString);
        public void LOG_WARNING(string a_function, Exception a_error) => Write(ATLogLevel.Warning, a_function, a_error.ToString);
        public void LOG_ERROR(string a_function, ATFormatString a_text) => Write(ATLogLevel.Error, a_function, a_text.ToString);
        public void LOG_ERROR(string a_function, Exception a_error) => Write(ATLogLevel.Error, a_function, a_error.ToString);
        public void LOG_ERROR(ATLogEventType a_type, string a_function, string a_format, params object[] a_args) => Write(ATLogLevel.Error, a_function, () => Format(a_format, a_args));

        public void WriteLine(string a_function, string a_format, params object[] a_args) => Write(ATLogLevel.Info, a_function, () => Format(a_format, a_args));

        public void WriteLineIf(bool a_condition, string a_function, string a_format, params object[] a_args)
        {
            if (a_condition)
                WriteLine(a_function, a_format, a_args);
        }

        public void INFO(string a_format, params object[] a_args) => Write(ATLogLevel.Info, "", () => Format(a_format, a_args));
        public void WARNING(string a_format, params object[] a_args) => Write(ATLogLevel.Warning, "", () => Format(a_format, a_args));
        public void WARNING(Exception a_error) => Write(ATLogLevel.Warning, "", a_error.ToString);
        public void WARNING(Func<string> a_text, ATLogLevel a_level = ATLogLevel.Warning) => Write(a_level, "", a_text);
        public void ERROR(string a_format, params object[] a_args) => Write(ATLogLevel.Error, "", () => Format(a_format, a_args));
        public void ERROR(Exception a_error) => Write(ATLogLevel.Error, "", a_error.ToString);
        public void ERROR(Func<string> a_text) => Write(ATLogLevel.Error, "", a_text);
        public void TRACE(Func<string> a_text, ATLogEventType a_type = ATLogEventType.Trace, ATLogLevel a_level = ATLogLevel.DebugLow) => Write(a_level, "", a_text);
        public void TRACE(Exception a_error) => Write(ATLogLevel.DebugLow, "", a_error.ToString);

        public void Fail(string a_function, string a_text) => Write(ATLogLevel.Error, a_function, () => "FAIL: " + a_text);
        public void Fail(string a_function, Exception a_error) => Write(ATLogLevel.Error, a_function, () => "FAIL: " + a_error);

        public void Assert(bool a_condition, string a_function)
        {
            if (!a_condition)
                Write(ATLogLevel.Error, a_function, () => "ASSERT failed");
        }

        public void Assert(bool a_condition, Func<string> a_text)
        {
            if (!a_condition)
                Write(ATLogLevel.Error, "", () => "ASSERT failed: " + a_text());
        }

        public void ASSERT(string a_format, object[] a_args, bool a_condition)
        {
            if (!a_condition)
                Write(ATLogLevel.Error, "", () => "ASSERT failed: " + Format(a_format, a_args));
        }
    }
}
