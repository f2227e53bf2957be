/*
 * Provides a static facade over one log4net logger named after this class, at Debug, Info, Warn,
 * Error and Fatal levels, each with and without an exception. The static constructor fetches the
 * logger once. Every method copies it, does nothing when it is null, and catches any exception
 * raised while logging, passing an exception on to Error.
 */
namespace Belrotor.PcPos.Core.Common {
    using log4net;
    using System;
    using System.Reflection;

    public static class Logger {
        /// <summary>
        /// Stays null if the lookup in the static constructor fails, so every method checks for
        /// null before using it.
        /// </summary>
        private static readonly log4net.ILog log;

        static Logger() {
            try {
                // GetCurrentMethod here returns the static constructor, so DeclaringType is Logger
                // and the log4net logger is named after this class.
                Logger.log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            } catch (Exception ex) {
                // The field is still null at this point, so this call stops at the null check in
                // Error and writes nothing.
                Logger.Error(ex);
            }
        }

        public static void Debug(object message) {
            try {
                // Reading the field into a local means the null check and the call use the same
                // reference.
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Debug(message);
                }
            } catch (Exception ex) {
                Logger.Error(ex);
            }
        }

        public static void Debug(object message, Exception ex) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Debug(message, ex);
                }
            } catch {
                // This catch declares no variable, so ex is the caller's exception argument and
                // not the one log4net threw. The same holds for every overload that takes an
                // exception.
                Logger.Error(ex);
            }
        }

        public static void Error(object message) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Error(message);
                }
            } catch (Exception ex) {
                // Here ex is the exception thrown while logging, because this catch declares its
                // own variable.
                Logger.Error(ex);
            }
        }

        public static void Error(object message, Exception ex) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Error(message, ex);
                }
            } catch {
                Logger.Error(ex);
            }
        }

        public static void Fatal(object message) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Fatal(message);
                }
            } catch (Exception ex) {
                Logger.Error(ex);
            }
        }

        public static void Fatal(object message, Exception ex) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Fatal(message, ex);
                }
            } catch {
                Logger.Error(ex);
            }
        }

        public static void Info(object message) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Info(message);
                }
            } catch (Exception ex) {
                Logger.Error(ex);
            }
        }

        public static void Info(object message, Exception ex) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Info(message, ex);
                }
            } catch {
                Logger.Error(ex);
            }
        }

        public static void Warn(object message) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Warn(message);
                }
            } catch (Exception ex) {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Follows the same pattern as the Debug overload that takes an exception; only the log
        /// level differs.
        /// </summary>
        public static void Warn(object message, Exception ex) {
            try {
                log4net.ILog log = Logger.log;
                if(log != null) {
                    log.Warn(message, ex);
                }
            } catch {
                Logger.Error(ex);
            }
        }
    }
}
