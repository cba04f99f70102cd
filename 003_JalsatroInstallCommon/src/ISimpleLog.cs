/*
 * Logging contract with two implementations: SimpleLog appends to a shared file and LogWrapper
 * forwards to log4net. The Format, AppEvent and AppEventDetail methods take a composite format
 * string plus args.
 */
using System;

namespace Jalsatro.Install.Common
{
    public interface ISimpleLog
    {
        void AppEvent(string message, params object[] args);
        void AppEventDetail(string message, params object[] args);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Warn(string message, Exception ex);
        void Error(string message, Exception ex);
        void Debug(string message);
        void DebugFormat(string message, params object[] args);
        void InfoFormat(string message, params object[] args);
        void ExceptionHandled(Exception ex);
        void ExceptionHandled(string errorDetail, Exception ex);
    }
}
