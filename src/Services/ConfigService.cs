/*
 * Persists a Config object as JSON in config.json inside a MultiTables folder under the user's
 * application-data directory. The folder and file are created on demand.
 */
using MultiTables.Models;
using System;
using System.IO;
using System.Text.Json;

namespace MultiTables.Services
{
        public class ConfigService : IConfigService
        {
            static readonly string Directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiTables");

            private readonly string _filepath = Path.Combine(Directory, "config.json");

            public void SaveConfig(Config config)
            {
                // Only the folder is ensured here; WriteAllText creates the file or overwrites it.
                EnsurePath(Directory);
                var json = JsonSerializer.Serialize(config);
                File.WriteAllText(_filepath, json);
            }

            public Config LoadConfig()
            {
                // Loading first creates the folder and a "{}" file if they are absent, so a first
                // run reads default values instead of throwing.
                EnsurePath(_filepath);
                var json = File.ReadAllText(_filepath);
                // A blank file is treated as an empty object. A literal null deserializes to null
                // and falls back to a new Config.
                if (string.IsNullOrWhiteSpace(json)) json = "{}";
                return JsonSerializer.Deserialize<Config>(json) ?? new Config();
            }


            private void EnsurePath(string path)
            {
                // Если путь ведёт к файлу — убедиться, что папка существует
                if (Path.HasExtension(path))
                {
                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                        System.IO.Directory.CreateDirectory(directory);

                    // Если файла нет — создать пустой
                    if (!File.Exists(path))
                        File.WriteAllText(path, "{}");
                }
                // Иначе — это папка
                else
                {
                    if (!System.IO.Directory.Exists(path))
                        System.IO.Directory.CreateDirectory(path);
                }
            }
        }
}
