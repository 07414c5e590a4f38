using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client
{
    ///<summary>Helper class that wraps PlaySound, which supports playing sounds asynchronously.</summary>
    public static class SoundPlayerAsync
    {
        ///<summary>Prevents a .wav stream from being garbage collected before it is done playing.</summary>
        private static GCHandle? gcHandle = null;

        ///<summary>Stores the callback for when a sound is finished playing, so that the Stop method can call this if the user toggles.</summary>
        private static Action stoppedCallback = null;

        ///<summary>Stores the instance of the current playing process.</summary>
        private static Guid currentPlayInstance;

        ///<summary>PlaySound supports playing a sound from memory.</summary>
        ///<param name="ptrToSound">The wave data to play.</param>
        ///<param name="hmod">Not usually used.</param>
        ///<param name="fdwSound">The play style.</param>
        ///<returns>True if successful, false otherwise.</returns>
        [DllImport("winmm.dll", SetLastError = true)]
        public static extern bool PlaySound(byte[] ptrToSound, UIntPtr hmod, uint fdwSound);

        ///<summary>PlaySound supports playing a sound from memory.</summary>
        ///<param name="ptrToSound">The wave data to play.</param>
        ///<param name="hmod">Not usually used.</param>
        ///<param name="fdwSound">The play style.</param>
        ///<returns>True if successful, false otherwise.</returns>
        [DllImport("winmm.dll", SetLastError = true)]
        public static extern bool PlaySound(IntPtr ptrToSound, UIntPtr hmod, uint fdwSound);

        ///<summary>Stops a sound that is being played.</summary>
        public static void Stop()
        {
            // A handle is present only between a play and its stop. Otherwise Stop does nothing,
            // so calling it twice is harmless.
            if (gcHandle.HasValue)
            {
                // Passing null stops the current sound. This must happen before the buffer is
                // unpinned, because asynchronous playback reads from it.
                PlaySound(null, UIntPtr.Zero, (uint)SoundFlags.SND_SYNC);

                gcHandle.Value.Free();
                gcHandle = null;

                if (stoppedCallback != null)
                {
                    // The callback is cleared before it is invoked, so it runs at most once per
                    // play, and a sound it starts keeps its own callback.
                    var callback = stoppedCallback;
                    stoppedCallback = null;
                    callback();
                }
            }
        }

        ///<summary>Plays a .wav sound.</summary>
        ///<param name="waveFile">The wave file to play.</param>
        ///<param name="stoppedCallback">The callback after the sound stopped being played.</param>
        public static void PlaySound(WaveFile waveFile, Action stoppedCallback)
        {
            PlaySound(waveFile.GetPcmWaveData(16), stoppedCallback, waveFile.Duration);
        }

        ///<summary>Plays an in-memory .wav image.</summary>
        ///<param name="immutableBytesToPlay">The immutable bytes to play.</param>
        ///<param name="stoppedCallback">The callback after the sound stopped being played.</param>
        ///<param name="duration">The sound duration.</param>
        ///<remarks>The sound plays asynchronously from the given buffer, so the caller should create a defensive copy of mutable wave data.</remarks>
        public static void PlaySound(byte[] immutableBytesToPlay, Action stoppedCallback, TimeSpan duration)
        {
            // The previous sound is stopped and its callback fired first. For null or empty input,
            // playback still stops, and the new callback is never called.
            Stop();
            if (immutableBytesToPlay == null || immutableBytesToPlay.Length == 0)
            {
                return;
            }

            // the GCHandle prevents the .wav buffer from being garbage collected before the sound is done playing.
            gcHandle = GCHandle.Alloc(immutableBytesToPlay, GCHandleType.Pinned);
            SoundPlayerAsync.stoppedCallback = stoppedCallback;

            // SND_MEMORY treats the pointer as a whole in-memory WAV image. SND_ASYNC returns at
            // once, so the buffer stays pinned until Stop.
            PlaySound(gcHandle.Value.AddrOfPinnedObject(), UIntPtr.Zero, (uint)(SoundFlags.SND_ASYNC | SoundFlags.SND_MEMORY));

            // PlaySound is hanging the entire UI thread, got multiple crash reports for this.
            // I begrudgingly changed to use async with a timeout to deal with this -- it stinks
            // but it's something.
            var timeoutInstanceDetector = Guid.NewGuid();
            // Each play gets a new id, so an older timeout cannot stop a newer sound.
            currentPlayInstance = timeoutInstanceDetector;
            // The timeout is the duration plus one second; a 3-second clip is stopped after 4
            // seconds. The continuation runs off the UI thread, so Stop is marshalled to the
            // dispatcher.
            Task.Delay(duration.Add(TimeSpan.FromSeconds(1))).ContinueWith(t =>
            {
                App.AppWindow.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // If the user already stopped this sound, the id still matches, but Stop finds
                    // no handle and does nothing.
                    if (currentPlayInstance == timeoutInstanceDetector)
                    {
                        Stop();
                    }
                }));
            });
        }

        ///<summary>SoundFlags</summary>
        [Flags]
        private enum SoundFlags
        {
            ///<summary>The play synchronously (default).</summary>
            SND_SYNC = 0x0000,

            ///<summary>The play asynchronously.</summary>
            SND_ASYNC = 0x0001,

            ///<summary>Silence not default, if sound not found.</summary>
            SND_NODEFAULT = 0x0002,

            ///<summary>pszSound points to a memory file.</summary>
            SND_MEMORY = 0x0004,

            ///<summary>Loop the sound until next sndPlaySound.</summary>
            SND_LOOP = 0x0008,

            ///<summary>Don't stop any currently playing sound.</summary>
            SND_NOSTOP = 0x0010,

            ///<summary>Don't wait if the driver is busy.</summary>
            SND_NOWAIT = 0x00002000,

            ///<summary>Name is a registry alias.</summary>
            SND_ALIAS = 0x00010000,

            ///<summary>Alias is a predefined ID.</summary>
            SND_ALIAS_ID = 0x00110000,

            ///<summary>Name is file name.</summary>
            SND_FILENAME = 0x00020000
        }
    }
}
