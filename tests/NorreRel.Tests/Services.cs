using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorreRel.Tests
{
    /// <summary>
    /// Composes the service assemblies as the module scan gives them. The tests run from their
    /// output folder, as the program does from its own (NLog writes there), with no AudioFiles
    /// left from an earlier run.
    /// </summary>
    public static class Services
    {
        static Services()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists("AudioFiles"))
                Directory.Delete("AudioFiles", true);
        }

        public static CompositionContainer Compose(params Type[] parts)
        {
            return new CompositionContainer(new AggregateCatalog(
                new TypeCatalog(parts),
                new AssemblyCatalog(typeof(global::RecordingService.RecordingService).Assembly),
                new AssemblyCatalog(typeof(global::LoggingService.LoggingService).Assembly),
                new AssemblyCatalog(typeof(global::TTLService.TTLService).Assembly),
                new AssemblyCatalog(typeof(global::YinPitchDetectionService.YinPitchDetectionService).Assembly)));
        }

        /// <summary>
        /// Lines of a session file, read while the logger may still hold it open.
        /// </summary>
        public static string[] Lines(int subject, string file)
        {
            using (var stream = new FileStream($"AudioFiles/{subject}/{file}", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The messages of a subject's first events file, without its header and times.
        /// </summary>
        public static string[] Events(int subject)
        {
            return Lines(subject, "1-events.csv").Skip(1).Select(line => line.Substring(line.IndexOf(", ") + 2)).ToArray();
        }

        public static float[] Tone(double hertz, int sampleRate, int count)
        {
            return Enumerable.Range(0, count).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hertz * i / sampleRate))).ToArray();
        }
    }
}
