/*
 * Lets the starting program tell a separate splash process that a loading stage has finished, by
 * setting a named event built from the splash's base event name and the stage number. Report(int)
 * reads the base name from the command line, EventName checks it and builds the per-stage name,
 * and Label supplies the stage text in Russian or English.
 */
using System;
using System.Threading;

namespace Lynx.Startup {
    /// <summary>
    /// Signals the splash screen's named events as each startup stage completes and supplies the
    /// text shown for every stage.
    /// </summary>
    public static class StartupResourceProgress {
        /// <summary>
        /// Stage numbers 0 to Count - 1 also index Label's arrays, so their order must match those
        /// arrays.
        /// </summary>
        public const int Engine = 0;
        public const int Settings = 1;
        public const int Charts = 2;
        public const int Connections = 3;
        public const int Interface = 4;
        public const int Account = 5;
        public const int Workspace = 6;
        public const int Count = 7;
        private const string Prefix = "Local\\LynxSplash-";

        public static string EventName(string splashEvent, int stage) {
            Guid token;
            // Yields null unless the stage is in range and the base is Prefix followed by a Guid
            // in 32-digit "N" form; for a valid base, stage 2 gives the base plus "-resource-2".
            if (stage < 0 || stage >= Count || string.IsNullOrEmpty(splashEvent) ||
                !splashEvent.StartsWith(Prefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(splashEvent.Substring(Prefix.Length), "N", out token)) return null;
            return splashEvent + "-resource-" + stage;
        }

        public static void Report(int stage) {
            string[] args = Environment.GetCommandLineArgs();
            // The bound i + 1 < args.Length ignores the flag when it is the last argument, and
            // only the first occurrence is used.
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--lynx-splash-event") { Report(args[i + 1], stage); return; }
            }
        }

        public static void Report(string splashEvent, int stage) {
            string name = EventName(splashEvent, stage);
            if (name == null) return;
            try {
                // Only an event the splash already created is opened, so with no splash running
                // nothing happens; the caught failures are swallowed so startup continues.
                using (EventWaitHandle signal = EventWaitHandle.OpenExisting(name)) signal.Set();
            } catch (WaitHandleCannotBeOpenedException) {}
            catch (UnauthorizedAccessException) {}
            catch (PlatformNotSupportedException) {}
        }

        public static string Label(int stage, bool russian) {
            string[] ru = {
                "> Загрузка ядра...", "> Чтение системных настроек...", "> Построение рыночных графиков...",
                "> Подготовка данных бирж...", "> Сборка рабочего интерфейса...", "> Проверка доступа...",
                "> Открытие торгового пространства..."
            };
            string[] en = {
                "> Loading core...", "> Reading system settings...", "> Building market charts...",
                "> Preparing exchange data...", "> Assembling workspace...", "> Checking access...",
                "> Opening trading workspace..."
            };
            // A stage outside the arrays gets a generic wake-up label instead of an index error.
            if (stage < 0 || stage >= Count) return russian ? "> Пробуждение Lynx..." : "> Waking up Lynx...";
            return (russian ? ru : en)[stage];
        }
    }
}
