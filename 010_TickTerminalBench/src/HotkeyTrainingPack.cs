/*
 * Generates the built-in hotkey practice pack: four synthetic clips covering entry and exit, each
 * in guided and recall mode. The clips, their hashes and a pack.json manifest are written to a
 * staging folder, which is then moved into place in one step. Create builds each clip from a
 * seeded generator, so every call yields the same price tape.
 */
using System;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public static class HotkeyTrainingPack
    {
        public const string PackId = "lynx-hotkeys-v2";

        /// <summary>
        /// Does nothing once the pack folder exists, so it can run at every start; an existing pack
        /// is never rebuilt or updated here.
        /// </summary>
        public static void Ensure(string library)
        {
            string target = Path.Combine(library, "packs", PackId);
            if (Directory.Exists(target))
            {
                return;
            }
            // Building under a unique hidden name and moving it last means the packs folder never
            // holds a half-written pack.
            string staging = Path.Combine(library, ".hotkeys-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            TrainerPack pack = new TrainerPack
            {
                Id = PackId,
                Title = "Hotkey practice",
                Publisher = "Lynx",
                DifficultyMethod = "hotkeys-v2",
                Description = "Separate entry and exit practice: 30 state-aware commands each. Guided hints or Recall. Moving simulated chart.",
                Episodes = new TrainerPackEpisode[4]
            };
            for (int index = 0; index < 4; index++)
            {
                // Indexes 0 to 3 give Entry-Guided, Entry-Recall, Exit-Guided and Exit-Recall. For
                // example, index 1 writes entry-recall.lynxclip titled "02 · Hotkeys | Entry |
                // Recall".
                HotkeyMode mode = index % 2 == 0 ? HotkeyMode.Guided : HotkeyMode.Recall;
                HotkeyScenario scenario = index < 2 ? HotkeyScenario.Entry : HotkeyScenario.Exit;
                TrainingClip clip = Create(mode, scenario);
                string file = scenario.ToString().ToLowerInvariant() + "-" + mode.ToString().ToLowerInvariant() + ".lynxclip";
                string path = Path.Combine(staging, file);
                File.WriteAllText(path, JsonUtility.ToJson(clip));
                // The checksum is taken from the file as written, using the same
                // TrainingCatalog.HashFile that the importer uses to check episodes.
                pack.Episodes[index] = new TrainerPackEpisode
                {
                    Id = clip.Id,
                    File = file,
                    Sha256 = TrainingCatalog.HashFile(path),
                    Title = (index + 1).ToString("00") + " · Hotkeys | " + scenario + " | " + mode,
                    Difficulty = "Foundation",
                    Scenario = scenario + " practice. "
                        + (mode == HotkeyMode.Guided ? "Shortcut hints enabled." : "Commands only, no hints.")
                        + (scenario == HotkeyScenario.Entry ? " Positions reset automatically between entries." : " A paper position is opened automatically before exit practice.")
                };
            }
            File.WriteAllText(Path.Combine(staging, "pack.json"), JsonUtility.ToJson(pack));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try
            {
                // If the move fails because another run already put the pack in place, that copy
                // is kept and the error is ignored; any other failure is rethrown.
                Directory.Move(staging, target);
            }
            catch (IOException)
            {
                if (!Directory.Exists(target))
                {
                    throw;
                }
            }
        }

        public static TrainingClip Create(HotkeyMode mode, HotkeyScenario scenario = HotkeyScenario.Mixed)
        {
            TrainingClip clip = new TrainingClip
            {
                Id = "hotkeys-" + scenario.ToString().ToLowerInvariant() + "-" + mode.ToString().ToLowerInvariant() + "-v2",
                Symbol = "PRACTICEUSDT",
                HotkeyMode = mode.ToString(),
                HotkeyScenario = scenario.ToString(),
                StartMs = 1767225600000L,
                TriggerMs = 1767225660000L,
                EndMs = 1767226860000L,
                Complete = true,
                Signal = "HOTKEY PRACTICE",
                Warning = "Simulated price tape for controls practice; not recorded market data."
            };
            // The fixed seed makes the tick sequence identical on every call.
            System.Random random = new System.Random(42017);
            double drift = 0d;
            // 6301 ticks, 200 ms apart, span 1,260,000 ms, which is exactly EndMs minus StartMs.
            // TriggerMs falls 60,000 ms in, at tick 300.
            for (int index = 0; index <= 6300; index++)
            {
                // Drift keeps 97% of its value each tick and adds noise within ±0.006, so it stays
                // within ±0.2. Together with the two sine waves, the price stays within 100 ±
                // 0.64.
                drift = drift * 0.97 + (random.NextDouble() - 0.5) * 0.012;
                float price = (float)(100d + 0.32 * Math.Sin(index * 0.007) + 0.12 * Math.Sin(index * 0.041) + drift);
                long time = 1767225600000L + index * 200;
                clip.Ticks.Add(new TrainingTick
                {
                    ExchangeMs = time,
                    ReceiveMs = time,
                    ArrivalMs = time,
                    Price = price,
                    Size = 0.1f + (float)random.NextDouble(),
                    Buy = random.Next(2) == 0,
                    Id = index.ToString()
                });
            }
            clip.Validate();
            return clip;
        }
    }
}
