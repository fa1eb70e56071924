/*
 * Tells the launcher which startup stages have finished by setting named events. The launcher's
 * event name has the form Local\LynxSplash- followed by a GUID, and stage n is signalled on that
 * name with -resource-n appended. Events are only opened, never created, so a missing event means
 * nothing happens. Label supplies the matching splash text in either language.
 */
using System;
using System.Threading;

namespace Lynx.Startup
{
    /// <summary>Internal stage events sent from runtime infrastructure to the launcher protocol writer.</summary>
    public static class StartupResourceProgress
    {
        public const int Engine = 0;
        public const int Settings = 1;
        public const int Charts = 2;
        public const int Connections = 3;
        public const int Interface = 4;
        public const int Account = 5;
        public const int Workspace = 6;
        public const int Count = 7;
        const string Prefix = "Local\\LynxSplash-";

        public static string EventName(string splashEvent, int stage)
        {
            Guid sessionId;
            if (stage < 0 || stage >= Count || string.IsNullOrEmpty(splashEvent) ||
                !splashEvent.StartsWith(Prefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(splashEvent.Substring(Prefix.Length), "N", out sessionId))
                return null;
            return splashEvent + "-resource-" + stage.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Compatibility path: a forged event cannot emit output or create resources.</summary>
        public static void Report(int stage)
        {
            // Uses the value after the first --lynx-splash-event argument; with no such argument,
            // nothing is reported.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--lynx-splash-event") { Report(args[i + 1], stage); return; }
        }

        /// <summary>Report a completed stage only through the exact launcher-generated event.</summary>
        public static void Report(string splashEvent, int stage)
        {
            string name = EventName(splashEvent, stage);
            if (name == null) return;
            try
            {
                // Failures to open the event are swallowed, so progress reporting cannot interrupt
                // startup.
                using (EventWaitHandle evt = EventWaitHandle.OpenExisting(name)) evt.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            catch (UnauthorizedAccessException) { }
            catch (PlatformNotSupportedException) { }
        }

        public static string Label(int stage, bool russian)
        {
            // Both arrays are indexed by the stage constants and must hold Count entries in the
            // same order. An out-of-range stage gets the generic waking text instead.
            string[] english =
            {
                "> Loading core...",
                "> Reading system settings...",
                "> Building market charts...",
                "> Preparing exchange data...",
                "> Assembling workspace...",
                "> Checking access...",
                "> Opening trading workspace..."
            };
            string[] local =
            {
                "> Загрузка ядра...",
                "> Чтение системных настроек...",
                "> Построение рыночных графиков...",
                "> Подготовка данных бирж...",
                "> Сборка рабочего интерфейса...",
                "> Проверка доступа...",
                "> Открытие торгового пространства..."
            };
            if (stage < 0 || stage >= Count) return russian ? "> Пробуждение Lynx..." : "> Waking up Lynx...";
            return russian ? local[stage] : english[stage];
        }
    }
}
