/*
 * Plays the picker's wheel sounds and stage music through one QuizBeeAudio instance. The spin code
 * calls OnSpinStarted, then PlayTickIfSlicePassed on every animation frame, then OnSpinFinished.
 * Music starts once the window has loaded and is silenced for a spin. The one-shot musicResume
 * timer brings it back 4.5 seconds after a pick. The toggle and slider handlers reach the audio
 * object only after InitializeAudio has seeded the controls.
 */
using System;
using CyreDor.QuizBee;

namespace CyreDor.UI.Views;

public partial class StudentRandomPickerWindow
{
    private readonly QuizBeeAudio audio = new(
        "spin-wheel-audio.json",
        [QuizBeeSound.WheelTick, QuizBeeSound.WheelSpinStart, QuizBeeSound.WheelPick],
        [QuizBeeMusic.SpinWheel]);

    private readonly System.Windows.Threading.DispatcherTimer musicResume = new()
    {
        Interval = TimeSpan.FromSeconds(4.5)
    };

    /// <summary>
    /// False until the controls are seeded. Change events raised by that seeding therefore do not
    /// write the same settings back to audio.
    /// </summary>
    private bool audioControlsReady;
    private bool stageMusicReady;
    private int lastTickIndex = -1;
    private DateTime lastTickUtc = DateTime.MinValue;
    private static readonly TimeSpan MinimumWheelTickGap = TimeSpan.FromMilliseconds(55);

    private void InitializeAudio()
    {
        MusicToggle.IsChecked = audio.MusicEnabled;
        SoundToggle.IsChecked = audio.EffectsEnabled;
        var volume = Math.Round(audio.Volume * 100);
        SpinPanelMusicVolumeSlider.Value = volume;
        SpinMusicVolumeSlider.Value = volume;
        audioControlsReady = true;
        musicResume.Tick += (_, _) => ResumeStageMusic();
        Loaded += (_, _) =>
        {
            stageMusicReady = true;
            ResumeStageMusic();
        };
    }

    private void ResumeStageMusic()
    {
        // Stopping here makes the timer one-shot: after its first Tick the music is set and the
        // timer stays off.
        musicResume.Stop();
        if (stageMusicReady)
            audio.SetMusic(QuizBeeMusic.SpinWheel);
    }

    private void OnSpinStarted()
    {
        musicResume.Stop();
        audio.SetMusic(QuizBeeMusic.None);
        audio.Play(QuizBeeSound.WheelSpinStart);
        // Starting from the slice already under the pointer keeps the first frame from playing a
        // tick.
        lastTickIndex = GetPointerIndex(WheelRotate.Angle);
    }

    private void PlayTickIfSlicePassed()
    {
        var index = GetPointerIndex(WheelRotate.Angle);
        if (index == lastTickIndex)
            return;

        // The index advances even when the sound is skipped, so that slice is not replayed on the
        // next frame. With the 55 ms gap, a wheel crossing a slice every 20 ms sounds on about
        // every third slice.
        lastTickIndex = index;
        var now = DateTime.UtcNow;
        if (now - lastTickUtc < MinimumWheelTickGap)
            return;

        lastTickUtc = now;
        audio.Play(QuizBeeSound.WheelTick);
    }

    private void OnSpinFinished()
    {
        audio.Play(QuizBeeSound.WheelPick);
        musicResume.Stop();
        // Stop before Start restarts the 4.5 s wait, so music returns 4.5 s after the latest pick
        // rather than the first.
        musicResume.Start();
    }

    private void OnMusicToggled(object sender, System.Windows.RoutedEventArgs e)
    {
        if (audioControlsReady)
            audio.SetMusicEnabled(MusicToggle.IsChecked == true);
    }

    private void OnSoundToggled(object sender, System.Windows.RoutedEventArgs e)
    {
        if (audioControlsReady)
            audio.SetEffectsEnabled(SoundToggle.IsChecked == true);
    }

    private void OnSpinMusicVolumeChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (audioControlsReady)
            audio.SetVolume(e.NewValue / 100d);
    }

    private void DisposeAudio()
    {
        musicResume.Stop();
        audio.Dispose();
    }
}
