/*
 * Runs a copy of the built program in a temporary folder with a given appsettings.json and checks
 * which log it writes. RunProgram copies the build output, adds the settings and any pre-existing
 * files, starts the program, waits for the server-start line on standard output, stops it with
 * SIGTERM and requires exit code 0. Each test then reads the resulting log, checks the expected
 * lines appear in order with AssertInOrder, and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SMEVService.Tests
{
    /// <summary>
    /// Запуск и остановка программы, как её запускает пользователь.
    /// </summary>
    public class ApplicationTests
    {
        /// <summary>
        /// Настройки по умолчанию: дневной лог в папке LogPath, где остаются только 7 новых логов.
        /// </summary>
        [Fact]
        public void StartsAndStopsWithDefaultSinks()
        {
            DateTime today = DateTime.Now;
            string[] oldLogs = new string[7];
            for (int i = 0; i < oldLogs.Length; i++)
            {
                // With i from 0 to 6, the dates run from 7 days ago to yesterday, so oldLogs[0] is
                // the oldest.
                oldLogs[i] = Path.Combine("MyLogs", $"Log_{today.AddDays(i - 7):yyyyMMdd}.log");
            }

            string folder = RunProgram("{ \"SmevConfig\": { \"LogPath\": \"MyLogs\" } }", oldLogs);

            string log = File.ReadAllText(Path.Combine(folder, "MyLogs", $"Log_{today:yyyyMMdd}.log"));
            AssertInOrder(log, "Для логирования используются настройки по-умолчанию.",
                "Сервер обмена СМЭВ запущен.", "Сервер обмена СМЭВ остановлен.");
            // The 7 old logs plus today's make 8 files, so exactly one must have been removed.
            Assert.Equal(7, Directory.GetFiles(Path.Combine(folder, "MyLogs")).Length);
            // The removed file must be the oldest one, dated 7 days ago.
            Assert.False(File.Exists(Path.Combine(folder, oldLogs[0])));
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Раздел Serilog заменяет приёмники по умолчанию.
        /// </summary>
        [Fact]
        public void SerilogSectionReplacesDefaultSinks()
        {
            string folder = RunProgram(
                "{ \"Serilog\": { \"WriteTo\": [ { \"Name\": \"File\", \"Args\": { \"path\": \"serilog.log\" } } ] } }");

            AssertInOrder(File.ReadAllText(Path.Combine(folder, "serilog.log")),
                "Для логирования используется конфигурационный файл.",
                "Сервер обмена СМЭВ запущен.", "Сервер обмена СМЭВ остановлен.");
            // The default sink would have created a Logs folder, so its absence shows the Serilog
            // section replaced it.
            Assert.False(Directory.Exists(Path.Combine(folder, "Logs")));
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Запуск копии программы с заданным appsettings.json, ожидание запуска сервера и остановка по SIGTERM.
        /// </summary>
        /// <param name="appsettings">Содержимое appsettings.json.</param>
        /// <param name="oldFiles">Файлы, которые уже есть в папке программы до запуска.</param>
        /// <returns>Папка программы.</returns>
        private static string RunProgram(string appsettings, params string[] oldFiles)
        {
            string folder = Directory.CreateTempSubdirectory("smev").FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // Written after the copy, so it overrides any appsettings.json from the build output.
            File.WriteAllText(Path.Combine(folder, "appsettings.json"), appsettings);
            foreach (string file in oldFiles)
            {
                // Creates subfolders such as MyLogs that the file path names.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), "");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "SMEVService.dll")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            using Process process = Process.Start(startInfo);
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            using CancellationTokenRegistration killer = timeout.Token.Register(() => process.Kill());
            // If the process is killed after the one-minute timeout, its output closes and
            // ReadLine returns null, ending the loop.
            string line;
            do
            {
                line = process.StandardOutput.ReadLine();
            }
            while (line != null && !line.Contains("Сервер обмена СМЭВ запущен."));

            // A null line means output ended before the server reported it had started.
            Assert.NotNull(line);
            // Relies on the kill utility, so this stop path needs a Unix-like system.
            Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
            // Reads the remaining output until the process closes it, so the child cannot block on
            // a full pipe.
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
            return folder;
        }

        /// <summary>
        /// Проверка, что строки стоят в тексте в заданном порядке.
        /// </summary>
        /// <param name="text">Текст.</param>
        /// <param name="lines">Строки.</param>
        private static void AssertInOrder(string text, params string[] lines)
        {
            int position = 0;
            foreach (string line in lines)
            {
                // The search resumes at the previous match, so each line must appear at or after
                // the line before it.
                position = text.IndexOf(line, position, StringComparison.Ordinal);
                Assert.True(position >= 0, $"Нет «{line}» в нужном месте:\n{text}");
            }
        }
    }
}
