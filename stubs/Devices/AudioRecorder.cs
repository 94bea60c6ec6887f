// Stand-in for the microphone recorder, which can't be had here: there is no microphone, so it
// records silence. stopAudioRecording writes a valid PCM WAV (8 kHz, mono, 16-bit) as long as the
// span between start and stop.
using System;
using System.IO;
using System.Text;

namespace MelmeRen
{
    public class AudioRecorder
    {
        private const int SampleRate = 8000;

        private string wavFilePath;
        private DateTime startTime;

        public AudioRecorder()
        {
        }

        public void startAudioRecording(string wavFilePath)
        {
            this.wavFilePath = wavFilePath;
            startTime = DateTime.Now;
        }

        /// <summary>
        /// Writes the recording started last; does nothing when none is running.
        /// </summary>
        public void stopAudioRecording()
        {
            if (wavFilePath == null)
                return;

            int dataBytes = (int)(DateTime.Now.Subtract(startTime).TotalSeconds * SampleRate) * 2;
            using (BinaryWriter writer = new BinaryWriter(new FileStream(wavFilePath, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + dataBytes);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);              // PCM
                writer.Write((short)1);              // mono
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);        // bytes per second
                writer.Write((short)2);              // bytes per sample frame
                writer.Write((short)16);             // bits per sample
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataBytes);
                writer.Write(new byte[dataBytes]);
            }
            wavFilePath = null;
        }
    }
}
