/*
 * Records one session for a subject: it picks the next free number under that subject's audio
 * folder, opens a WAV writer with that number, and sends four NLog loggers to CSV files that share
 * it. InitializeLoggingService must run before any logging or SaveAudio call, because it creates
 * the writer and loggers. DisposeWaveFile and DisposeLogs close the audio file and shut NLog down.
 * One shared instance is exported through MEF.
 */
using Infrastructure;
using NAudio.Wave;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.ComponentModel.Composition;
using System.IO;

namespace LoggingService
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILoggingService))]
    public class LoggingService : ILoggingService
    {
        private Logger Logger1;
        private Logger Logger2;
        private Logger Logger3;
        private Logger Logger4;
        private WaveFileWriter AudioFileWriter;

        public LoggingService()
        {
        }

        public void InitializeLoggingService(int SubjectID, WaveFormat waveFormat)
        {
            var folder = $"./AudioFiles/{SubjectID}/";
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Only the WAV name is checked; if 1.wav and 2.wav exist, i ends at 3 and the CSVs
            // become 3-pitch.csv and so on.
            int i = 1;
            while (File.Exists($"{folder}{i}.wav"))
            {
                i++;
            }
            AudioFileWriter = new WaveFileWriter($"{folder}{i}.wav", waveFormat);

            var config = new LoggingConfiguration();

            // A bare message layout writes each entry as a plain CSV row with no timestamp or
            // level.
            var target1 = new FileTarget("target1") { FileName = $"{folder}{i}-pitch.csv", Layout = "${message}" };
            var target2 = new FileTarget("target2") { FileName = $"{folder}{i}-events.csv", Layout = "${message}" };
            var target3 = new FileTarget("target3") { FileName = $"{folder}{i}-TargetPitch.csv", Layout = "${message}" };
            var target4 = new FileTarget("target4") { FileName = $"{folder}{i}-TargetContour.csv", Layout = "${message}" };

            config.AddTarget(target1);
            config.AddTarget(target2);
            config.AddTarget(target3);
            config.AddTarget(target4);

            // Each rule binds one logger name to one file for Info through Fatal, so these names
            // must match the GetLogger calls below.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target1, "Logger1");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target2, "Logger2");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target3, "Logger3");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target4, "Logger4");

            // Assigning replaces any earlier configuration, so a second initialization moves all
            // four loggers to the new session's files.
            LogManager.Configuration = config;
            Logger1 = LogManager.GetLogger("Logger1");
            Logger2 = LogManager.GetLogger("Logger2");
            Logger3 = LogManager.GetLogger("Logger3");
            Logger4 = LogManager.GetLogger("Logger4");

            // These first entries are the column headers of each CSV.
            Logger1.Info("Ellpsed Time, Pitch");
            Logger2.Info("Ellpsed Time, Events");
            Logger3.Info("Ellpsed Time, BasePitch, PitchUp, PitchDown");
            Logger4.Info("TaskNumber, Target Contour");
        }


        /// <summary>
        /// A logger value of 1 goes to the pitch file, 2 to the events file, and any other value to
        /// the TargetPitch file.
        /// </summary>
        public void LogMessage(int logger, double milliseconds, string message) {
            if (logger == 1)
            {
                Logger1?.Info($"{milliseconds}, {message}");
            }
            else if(logger == 2)
            {
                Logger2?.Info($"{milliseconds}, {message}");
            }
            else
            {
                Logger3?.Info($"{milliseconds}, {message}");
            }
        }

        public void LogTargetContour(string message)
        {
            Logger4.Info(message);
        }

        public void DisposeWaveFile()
        {
            if (AudioFileWriter != null)
            {
                AudioFileWriter.Dispose();
                // Clearing the field makes a repeated call do nothing.
                AudioFileWriter = null;
            }
        }

        public void DisposeLogs()
        {
            LogManager.Shutdown();
        }

        public void SaveAudio(byte[] buffer)
        {
            AudioFileWriter.Write(buffer, 0, buffer.Length);
            // Flushing after every buffer pushes the audio recorded so far to disk.
            AudioFileWriter.Flush();
        }
    }


}
