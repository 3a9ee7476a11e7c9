// Stand-in for NAudio.WinMM's WaveOutEvent where there is no sound card: a speaker with no one
// listening, which takes what Init hands it and plays it nowhere.
namespace NAudio.Wave
{
    public class WaveOutEvent
    {
        private IWaveProvider source;

        public void Init(IWaveProvider waveProvider)
        {
            source = waveProvider;
        }

        public void Play() { }

        public void Stop() { }

        public void Dispose() { }
    }
}
