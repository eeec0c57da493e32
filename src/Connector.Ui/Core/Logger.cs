/*
 * Routes application messages to named NLog loggers chosen by an ExchangePlatform value, and keeps
 * two e-mail targets in step with the configured mail settings. The Write overloads pick a logger
 * pair per platform: Info messages go to one logger, while errors go to both a main and an error
 * logger, with the full exception then logged at Trace. UpdateMailTarget is the entry point for
 * mail settings. It does nothing when no host is set; otherwise it updates or creates the buffered
 * error-mail target and the "updateMail" target, both in the running LogManager.Configuration and,
 * by XML edits, in NLog.config under the root path. The running configuration is shared state, and
 * changes to it reach existing loggers only after ReconfigExistingLoggers.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Connector.Common;
using Connector.Common.Settings;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using File = System.IO.File;
using LogLevel = NLog.LogLevel;

namespace Connector.UI.Core
{
    /// <summary>
    /// Holds no state of its own: every logger is fetched from LogManager once, when the type is
    /// initialised, and all target changes go through the global NLog configuration.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Each platform has a main and an error logger; which outputs they reach depends on the
        /// rules in the loaded configuration, and the "*" rules added below match all of them.
        /// </summary>
        private static readonly NLog.Logger CourierLogger = LogManager.GetLogger("CourierLogger");
        private static readonly NLog.Logger CourierLoggerError = LogManager.GetLogger("CourierLoggerError");
        private static readonly NLog.Logger SferaEdiLogger = LogManager.GetLogger("SferaEdiLogger");
        private static readonly NLog.Logger SferaEdiLoggerError = LogManager.GetLogger("SferaEdiLoggerError");
        /// <summary>
        /// Serves the System platform and also any platform value that no case matches.
        /// </summary>
        private static readonly NLog.Logger SystemLogger = LogManager.GetLogger("System");

        /// <summary>
        /// Info-level write to the single main logger of the platform; the error loggers are not
        /// used here.
        /// </summary>
        public static void Write(string message,ExchangePlatform platform)
        {
            switch (platform)
            {
                case ExchangePlatform.Courier:
                    CourierLogger.Info(message);
                    return;

                case ExchangePlatform.SferaEdi:
                    SferaEdiLogger.Info(message);
                    return;

                case ExchangePlatform.System:
                    SystemLogger.Info(message);
                    return;
                // Reached only by a value outside the three named members, for example an integer
                // cast to the enum; a fixed notice is logged before the message so the unknown
                // type is visible.
                default:
                    SystemLogger.Info("Тип сервеса не найден.");
                    SystemLogger.Info(message);
                    return;
            }
        }

        /// <summary>
        /// The text is the message followed by ex.Message. For Courier and SferaEdi there is no
        /// separator, so "Send failed: " and "Timeout" give "Send failed: Timeout", while System
        /// and default insert a space. ex is read in every branch, so it must not be null.
        /// </summary>
        public static void Write(string message, Exception ex,ExchangePlatform platform)
        {
            switch (platform)
            {
                case ExchangePlatform.Courier:
                    // A null or empty message falls back to the exception message alone.
                    if (!string.IsNullOrEmpty(message))
                    {
                        CourierLogger.Error(message + ex.Message, platform);
                        // The same text goes to the error logger so that errors can be routed to
                        // an output of their own.
                        CourierLoggerError.Error(message + ex.Message, platform);
                    }
                    else 
                    {
                        CourierLogger.Error(ex.Message, platform);
                        CourierLoggerError.Error(ex.Message, platform);
                    }
                    // Only the main logger gets the exception object, and only at Trace level, so
                    // the stack detail appears only where Trace is enabled.
                    CourierLogger.Trace(ex);
                    return;

                case ExchangePlatform.SferaEdi:
                    if (!string.IsNullOrEmpty(message))
                    {
                        SferaEdiLogger.Error(message + ex.Message, platform);
                        SferaEdiLoggerError.Error(message + ex.Message, platform);
                    }
                    else 
                    {
                        SferaEdiLogger.Error(ex.Message, platform);
                        SferaEdiLoggerError.Error(ex.Message, platform);
                    }
                    SferaEdiLogger.Trace(ex);
                    return;

                case ExchangePlatform.System:
                    SystemLogger.Error(!string.IsNullOrEmpty(message) ? message + " " + ex.Message : ex.Message, platform);
                    SystemLogger.Trace(ex);
                    return;

                default:
                    SystemLogger.Info("Тип сервеса не найден.");
                    // Unlike the named cases, the platform is not passed as an extra argument
                    // here.
                    SystemLogger.Error(!string.IsNullOrEmpty(message) ? message + " " + ex.Message:ex.Message);
                    SystemLogger.Trace(ex);
                    return;
            }
        }

        /// <summary>
        /// Обновить конфиг для отправки всех ошибок пользователям
        /// </summary>
        /// <param name="noticesSettings">настройки</param>
        internal static void UpdateMailTarget(ConnectorSettings noticesSettings)
        {
            var cs = noticesSettings.MailSetting;

            // From here on both update methods see a non-empty Host.
            if (string.IsNullOrEmpty(cs.Host))
            {
                //почтовый сервер не задан, обновлять не нужно
                return;
            }

            // The error target is updated before the update target. Any exception from either,
            // such as file I/O, XML parsing or a null value, is caught and logged on the System
            // logger. In that case the remaining steps, including the reconfiguration, are
            // skipped.
            try
            {
                UpdateErrorMailTarget(cs);
                UpdateUpdateMailTarget(cs);

                // Переинициализация сервиса доставки логов
                LogManager.ReconfigExistingLoggers();
            }
            catch (Exception ex)
            {
                Write("Ошибка обновления настроек отправки емейлов", ex,ExchangePlatform.System);
            }
        }

        /// <summary>
        /// If no "BufferingMailTarget" wrapper exists, this builds a MailTarget inside a buffering
        /// wrapper and adds it with a "*" Error rule to the running configuration only, leaving
        /// NLog.config unchanged. If the wrapper exists, it updates the wrapped MailTarget in
        /// memory and mirrors the values into the file target named "mail".
        /// </summary>
        private static void UpdateErrorMailTarget(Syletro.SFERAConnector.Settings.MailCredentials cs)
        {
            var config = LogManager.Configuration;

            // Ищем мейл таргет
            var wrapper = LogManager.Configuration.FindTargetByName("BufferingMailTarget") as BufferingTargetWrapper;

            if (wrapper == null)
            {
                // Устанавливаем настройки таргета
                var mailTarget = new MailTarget
                {
                    SmtpServer = NLog.Layouts.Layout.FromString(cs.Host),
                    SmtpPort = (int)cs.Port,
                    EnableSsl = cs.EnableSsl,
                    UseSystemNetMailSettings = cs.UseAd,
                    SmtpAuthentication = string.IsNullOrEmpty(cs.Username) ? SmtpAuthenticationMode.None : SmtpAuthenticationMode.Basic,
                    SmtpUserName = NLog.Layouts.Layout.FromString(cs.Username),
                    SmtpPassword = NLog.Layouts.Layout.FromString(cs.Password),
                    From = NLog.Layouts.Layout.FromString(cs.Username)
                };

                // Each recipient is followed by a semicolon, so ["a", "b"] gives "a;b;" and an
                // empty list gives an empty string.
                var to = cs.NoticesErrorsRecipients.Aggregate(string.Empty, (current, recipient) => current + recipient + ";");

                mailTarget.To = NLog.Layouts.Layout.FromString(to);

                // Collects up to 100 events and sends them together. FlushTimeout is in
                // milliseconds, so a partly filled buffer is sent once 19 seconds pass with no new
                // writes.
                wrapper = new BufferingTargetWrapper
                {
                    Name = "BufferingMailTarget",
                    BufferSize = 100,
                    FlushTimeout = 19000,
                    WrappedTarget = mailTarget
                };

                config.AddTarget(wrapper);

                var rule = new LoggingRule("*", wrapper);
                // Only the Error level is enabled by this rule.
                rule.EnableLoggingForLevel(LogLevel.Error);

                config.LoggingRules.Add(rule);

                // Переинициализация сервиса доставки логов
                LogManager.ReconfigExistingLoggers();
            }
            else
            {
                // A wrapper holding some other target type is left unchanged, and the file is not
                // touched.
                var mailTarget = wrapper.WrappedTarget as MailTarget;

                if (mailTarget == null)
                {
                    return;
                }

                // A null Username, Password or Host keeps the earlier value, while an empty string
                // overwrites it.
                if (cs.Username != null)
                {
                    mailTarget.SmtpUserName = NLog.Layouts.Layout.FromString(cs.Username);
                }

                if (cs.Password != null)
                {
                    mailTarget.SmtpPassword = NLog.Layouts.Layout.FromString(cs.Password);
                }

                if (cs.Host != null)
                {
                    mailTarget.SmtpServer = NLog.Layouts.Layout.FromString(cs.Host);
                }

                mailTarget.SmtpPort = (int)cs.Port;
                mailTarget.EnableSsl = cs.EnableSsl;
                mailTarget.UseSystemNetMailSettings = cs.UseAd;
                // Authentication follows the username: null or empty gives None, anything else
                // gives Basic. This holds even when a null username left the stored name
                // unchanged.
                mailTarget.SmtpAuthentication = string.IsNullOrEmpty(cs.Username) ? SmtpAuthenticationMode.None : SmtpAuthenticationMode.Basic;
                if (cs.Username != null)
                {
                    mailTarget.From = NLog.Layouts.Layout.FromString(cs.Username);
                }

                var to = cs.NoticesErrorsRecipients.Aggregate(string.Empty, (current, recipient) => current + recipient + ";");

                mailTarget.To = NLog.Layouts.Layout.FromString(to);

                // The in-memory target is already updated; the file is edited so that the next
                // load of NLog.config carries the same values.
                var filePath = Path.Combine(StaticSettings.Paths.Root, "NLog.config");

                // создаем xml файл с нагрной разбора
                var doc = System.Xml.Linq.XDocument.Load(filePath);

                // обявляем неймспейс
                System.Xml.Linq.XNamespace nLog = doc.Root?.GetDefaultNamespace();

                var node =
                    doc.Descendants(nLog + "target")
                        .FirstOrDefault(t => (string)t.Attribute("name") == "mail");

                // If the file has no target named "mail", the in-memory changes stay but nothing
                // is saved.
                if (node == null)
                {
                    return;
                }

                // The null-conditional calls update only attributes already in the file; missing
                // ones are not added.
                if (cs.Username != null)
                {
                    node.Attribute("smtpUserName")?.SetValue(cs.Username);
                }

                if (cs.Password != null)
                {
                    node.Attribute("smtpPassword")?.SetValue(cs.Password);
                }

                if (cs.Host != null)
                {
                    node.Attribute("smtpServer")?.SetValue(cs.Host);
                }

                // These values are read back from the MailTarget just set, so the file and memory
                // agree.
                node.Attribute("smtpPort")?.SetValue(mailTarget.SmtpPort);
                node.Attribute("enableSsl")?.SetValue(mailTarget.EnableSsl);
                node.Attribute("useSystemNetMailSettings")?.SetValue(cs.UseAd);
                node.Attribute("smtpAuthentication")?.SetValue(mailTarget.SmtpAuthentication);

                if (cs.Username != null)
                {
                    node.Attribute("from")?.SetValue(cs.Username);
                }

                node.Attribute("to")?.SetValue(to);

                doc.Save(filePath);
            }
        }

        /// <summary>
        /// Handles the "updateMail" target with a "*" Warn rule. If it is absent, the target is
        /// created in memory and both a target element and a logger element are appended to
        /// NLog.config. If it is present, memory and the file's existing attributes are updated the
        /// same way as for the error target.
        /// </summary>
        private static void UpdateUpdateMailTarget(Syletro.SFERAConnector.Settings.MailCredentials cs)
        {
            var config = LogManager.Configuration;

            // Ищем мейл таргет
            var mailTarget = LogManager.Configuration.FindTargetByName("updateMail") as MailTarget;

            if (mailTarget == null)
            {
                // Устанавливаем настройки таргета
                mailTarget = new MailTarget
                {
                    Name = "updateMail",
                    SmtpServer = NLog.Layouts.Layout.FromString(cs.Host),
                    SmtpPort = (int)cs.Port,
                    EnableSsl = cs.EnableSsl,
                    UseSystemNetMailSettings = cs.UseAd,
                    SmtpAuthentication = string.IsNullOrEmpty(cs.Username) ? SmtpAuthenticationMode.None : SmtpAuthenticationMode.Basic,
                    SmtpUserName = NLog.Layouts.Layout.FromString(cs.Username),
                    SmtpPassword = NLog.Layouts.Layout.FromString(cs.Password),
                    From = NLog.Layouts.Layout.FromString(cs.Username)
                };

                // Uses the same recipient list and joining as the error target, for example
                // "a;b;".
                var to = cs.NoticesErrorsRecipients.Aggregate(string.Empty, (current, recipient) => current + recipient + ";");

                mailTarget.To = NLog.Layouts.Layout.FromString(to);

                // The new rule reaches existing loggers only when UpdateMailTarget later calls
                // ReconfigExistingLoggers.
                config.AddTarget(mailTarget);

                var rule = new LoggingRule("*", mailTarget);
                // Only Warn is enabled, so Error and Info events are not sent to this target.
                rule.EnableLoggingForLevel(LogLevel.Warn);

                config.LoggingRules.Add(rule);

                // меняем конфиг тоже
                var filePath = Path.Combine(StaticSettings.Paths.Root, "NLog.config");

                var newDoc = System.Xml.Linq.XDocument.Load(filePath);

                // обявляем неймспейс
                System.Xml.Linq.XNamespace nLog = newDoc.Root?.GetDefaultNamespace();
                // Needed for the xsi:type attribute, which names the NLog target type as Mail.
                System.Xml.Linq.XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

                var newTarget = new System.Xml.Linq.XElement(nLog + "target");
                newTarget.Add(new System.Xml.Linq.XAttribute("name", "updateMail"));
                newTarget.Add(new System.Xml.Linq.XAttribute(xsi + "type", "Mail"));
                // The backslashes escape the colons in the time format, so NLog does not read them
                // as parameter separators; the output looks like "14:05:09.123|WARN : text".
                newTarget.Add(new System.Xml.Linq.XAttribute("layout", "${date:format=HH\\:mm\\:ss.fff}|${level:uppercase=true} : ${message}"));
                newTarget.Add(new System.Xml.Linq.XAttribute("useSystemNetMailSettings", cs.UseAd));
                newTarget.Add(new System.Xml.Linq.XAttribute("smtpServer", cs.Host));
                newTarget.Add(new System.Xml.Linq.XAttribute("smtpPort", cs.Port));
                newTarget.Add(new System.Xml.Linq.XAttribute("smtpAuthentication", mailTarget.SmtpAuthentication));
                // XAttribute rejects a null value. A null Username or Password throws here after
                // the in-memory target and rule were already added, and UpdateMailTarget catches
                // the exception.
                newTarget.Add(new System.Xml.Linq.XAttribute("smtpUserName", cs.Username));
                newTarget.Add(new System.Xml.Linq.XAttribute("smtpPassword", cs.Password));
                newTarget.Add(new System.Xml.Linq.XAttribute("enableSsl", mailTarget.EnableSsl));
                newTarget.Add(new System.Xml.Linq.XAttribute("from", cs.Username));
                newTarget.Add(new System.Xml.Linq.XAttribute("to", to));
                newTarget.Add(new System.Xml.Linq.XAttribute("subject", "Новая версия СФЕРА Коннектор"));
                newTarget.Add(new System.Xml.Linq.XAttribute("encoding", "utf-8"));
                newTarget.Add(new System.Xml.Linq.XAttribute("addNewLines", "true"));

                // будем вставлять новый таргет
                ((System.Xml.Linq.XContainer)((System.Xml.Linq.XContainer)newDoc.FirstNode).FirstNode).LastNode.AddAfterSelf(newTarget);

                var newNode = new System.Xml.Linq.XElement(nLog + "logger");
                newNode.Add(new System.Xml.Linq.XAttribute("name", "*"));
                newNode.Add(new System.Xml.Linq.XAttribute("levels", "Warn"));
                newNode.Add(new System.Xml.Linq.XAttribute("writeTo", "updateMail"));

                // будем вставлять новый хэндлер
                ((System.Xml.Linq.XContainer)((System.Xml.Linq.XContainer)newDoc.FirstNode).LastNode).LastNode.AddAfterSelf(newNode);

                newDoc.Save(filePath);
            }
            else
            {
                if (cs.Username != null)
                {
                    mailTarget.SmtpUserName = NLog.Layouts.Layout.FromString(cs.Username);
                }

                if (cs.Password != null)
                {
                    mailTarget.SmtpPassword = NLog.Layouts.Layout.FromString(cs.Password);
                }

                if (cs.Host != null)
                {
                    mailTarget.SmtpServer = NLog.Layouts.Layout.FromString(cs.Host);
                }

                mailTarget.SmtpPort = (int)cs.Port;
                mailTarget.EnableSsl = cs.EnableSsl;
                mailTarget.UseSystemNetMailSettings = cs.UseAd;
                // As with the error target, a null or empty username switches authentication to
                // None.
                mailTarget.SmtpAuthentication = string.IsNullOrEmpty(cs.Username) ? SmtpAuthenticationMode.None : SmtpAuthenticationMode.Basic;
                if (cs.Username != null)
                {
                    mailTarget.From = NLog.Layouts.Layout.FromString(cs.Username);
                }

                var to = cs.NoticesErrorsRecipients.Aggregate(string.Empty, (current, recipient) => current + recipient + ";");

                mailTarget.To = NLog.Layouts.Layout.FromString(to);

                var filePath = Path.Combine(StaticSettings.Paths.Root, "NLog.config");

                // создаем xml файл с нагрной разбора
                var doc = System.Xml.Linq.XDocument.Load(filePath);

                // обявляем неймспейс
                System.Xml.Linq.XNamespace nLog = doc.Root?.GetDefaultNamespace();

                // Here the file target is looked up by the same name as the in-memory target.
                var node =
                    doc.Descendants(nLog + "target")
                        .FirstOrDefault(t => (string)t.Attribute("name") == "updateMail");

                if (node == null)
                {
                    // If the file lacks this target, the in-memory changes stay and the file is
                    // left as it is.
                    return;
                }

                if (cs.Username != null)
                {
                    node.Attribute("smtpUserName")?.SetValue(cs.Username);
                }

                if (cs.Password != null)
                {
                    node.Attribute("smtpPassword")?.SetValue(cs.Password);
                }

                if (cs.Host != null)
                {
                    node.Attribute("smtpServer")?.SetValue(cs.Host);
                }

                // Written from the updated MailTarget so that the file matches memory; only
                // attributes already present change.
                node.Attribute("smtpPort")?.SetValue(mailTarget.SmtpPort);
                node.Attribute("enableSsl")?.SetValue(mailTarget.EnableSsl);
                node.Attribute("useSystemNetMailSettings")?.SetValue(cs.UseAd);
                node.Attribute("smtpAuthentication")?.SetValue(mailTarget.SmtpAuthentication);
                if (cs.Username != null)
                {
                    node.Attribute("from")?.SetValue(cs.Username);
                }

                node.Attribute("to")?.SetValue(to);

                // Overwrites NLog.config with the edited document.
                doc.Save(filePath);
            }
        }
    }
}
