// Stand-in for the speech generation asset (SpeechGenerationSystem), not the asset itself: an
// engine whose Init succeeds when the model file exists, and whose own GenerateSpeech has no
// voice and returns false. PcmData reads the WAV bytes that the native sgs stand-in makes.
using System;
using System.IO;

namespace SpeechGenerationSystem
{
    public enum InitResult { Success, ModelNotFound, ConfigNotFound, Failed }

    public sealed class PcmData
    {
        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        public float[] Samples { get; private set; }

        public static PcmData FromBytes(byte[] wav)
        {
            int channels = BitConverter.ToInt16(wav, 22), bits = BitConverter.ToInt16(wav, 34);
            float[] samples = new float[(wav.Length - 44) / (bits / 8)];
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wav, 44 + i * 2) / 32768f;
            return new PcmData { SampleRate = BitConverter.ToInt32(wav, 24), Channels = channels, Samples = samples };
        }
    }

    public sealed class SgsApi : IDisposable
    {
        private IntPtr _voice;
        public PcmData PcmData { get; private set; }
        public string ModelPath { get; private set; }

        public InitResult Init(string dataPath, string modelPath, string configPath)
        {
            if (!File.Exists(modelPath)) return InitResult.ModelNotFound;
            if (!File.Exists(configPath)) return InitResult.ConfigNotFound;
            ModelPath = modelPath;
            _voice = new IntPtr(1);
            return InitResult.Success;
        }

        public bool GenerateSpeech(string text) { return false; }

        public void Dispose() { _voice = IntPtr.Zero; }
    }
}
