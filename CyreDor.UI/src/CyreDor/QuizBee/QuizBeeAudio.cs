using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreDor.QuizBee;

/// <summary>
/// The background tracks of the classroom games. None stops the music.
/// </summary>
internal enum QuizBeeMusic
{
    None,
    Lobby,
    QuestionCountdown,
    Thinking,
    Intermission,
    OralRecitation,
    SpinWheel,
    Treasure,
}

/// <summary>
/// Sound effects and background music for one classroom tool. The music and effect switches and
/// the volume (0 to 1) are kept per tool in %AppData%\CyreDor\&lt;settingsFileName&gt;. The sounds are
/// short synthesized tones and the tracks short synthesized loops, written once as WAV files
/// under the temporary folder; only the sounds and tracks the tool names are prepared, or all of
/// them when it names none.
/// </summary>
internal sealed class QuizBeeAudio : IDisposable
{
    private const int SampleRate = 22050;
    private static readonly string CacheDirectory = Path.Combine(Path.GetTempPath(), "CyreDor", "QuizBeeAudio");

    private readonly string settingsPath;
    private readonly Dictionary<QuizBeeSound, Uri> soundFiles = [];
    private readonly Dictionary<QuizBeeMusic, Uri> musicFiles = [];
    private readonly List<MediaPlayer> effectPlayers = [];
    private readonly List<DispatcherTimer> pendingEffects = [];
    private MediaPlayer? musicPlayer;
    private QuizBeeMusic currentMusic = QuizBeeMusic.None;
    private bool disposed;

    public QuizBeeAudio(
        string settingsFileName,
        IEnumerable<QuizBeeSound>? sounds = null,
        IEnumerable<QuizBeeMusic>? music = null)
    {
        settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor", settingsFileName);
        var settings = LoadSettings(settingsPath);
        MusicEnabled = settings.MusicEnabled;
        EffectsEnabled = settings.EffectsEnabled;
        Volume = Math.Clamp(settings.Volume, 0, 1);

        foreach (var sound in sounds ?? Enum.GetValues<QuizBeeSound>())
            soundFiles[sound] = EnsureWaveFile("sound-" + sound, () => SynthesizeSound(sound));
        foreach (var track in (music ?? Enum.GetValues<QuizBeeMusic>()).Where(track => track != QuizBeeMusic.None))
            musicFiles[track] = EnsureWaveFile("music-" + track, () => SynthesizeMusic(track));
    }

    public bool MusicEnabled { get; private set; }
    public bool EffectsEnabled { get; private set; }
    public double Volume { get; private set; }

    public void Play(QuizBeeSound sound)
    {
        if (disposed || !EffectsEnabled)
            return;

        if (!soundFiles.TryGetValue(sound, out var file))
            soundFiles[sound] = file = EnsureWaveFile("sound-" + sound, () => SynthesizeSound(sound));

        var player = new MediaPlayer { Volume = Volume };
        // Each effect has its own player, so effects overlap; a player is let go once it ends.
        player.MediaEnded += (_, _) =>
        {
            player.Close();
            effectPlayers.Remove(player);
        };
        player.Open(file);
        player.Play();
        effectPlayers.Add(player);
    }

    /// <summary>Plays the sound once the delay has passed, unless StopAll or Dispose comes first.</summary>
    public void PlayAfter(QuizBeeSound sound, TimeSpan delay)
    {
        if (disposed)
            return;

        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            pendingEffects.Remove(timer);
            Play(sound);
        };
        pendingEffects.Add(timer);
        timer.Start();
    }

    /// <summary>
    /// Switches the background track. The chosen track is remembered while music is switched off
    /// and starts when it is switched on again.
    /// </summary>
    public void SetMusic(QuizBeeMusic music)
    {
        if (disposed || (music == currentMusic && (musicPlayer is not null || !MusicEnabled)))
            return;

        currentMusic = music;
        StopMusicPlayer();
        StartMusicIfWanted();
    }

    public void SetMusicEnabled(bool enabled)
    {
        MusicEnabled = enabled;
        SaveSettings();
        if (enabled)
            StartMusicIfWanted();
        else
            StopMusicPlayer();
    }

    public void SetEffectsEnabled(bool enabled)
    {
        EffectsEnabled = enabled;
        SaveSettings();
    }

    public void SetVolume(double volume)
    {
        Volume = Math.Clamp(volume, 0, 1);
        if (musicPlayer is not null)
            musicPlayer.Volume = Volume;
        SaveSettings();
    }

    /// <summary>Stops the music, every sound still playing and every sound still waiting.</summary>
    public void StopAll()
    {
        foreach (var timer in pendingEffects)
            timer.Stop();
        pendingEffects.Clear();
        foreach (var player in effectPlayers)
        {
            player.Stop();
            player.Close();
        }

        effectPlayers.Clear();
        currentMusic = QuizBeeMusic.None;
        StopMusicPlayer();
    }

    public void Dispose()
    {
        if (disposed)
            return;

        StopAll();
        disposed = true;
    }

    private void StartMusicIfWanted()
    {
        if (!MusicEnabled || currentMusic == QuizBeeMusic.None || musicPlayer is not null)
            return;

        if (!musicFiles.TryGetValue(currentMusic, out var file))
            musicFiles[currentMusic] = file = EnsureWaveFile("music-" + currentMusic, () => SynthesizeMusic(currentMusic));

        var player = new MediaPlayer { Volume = Volume };
        // The track loops until it is changed or stopped.
        player.MediaEnded += (_, _) =>
        {
            player.Position = TimeSpan.Zero;
            player.Play();
        };
        player.Open(file);
        player.Play();
        musicPlayer = player;
    }

    private void StopMusicPlayer()
    {
        if (musicPlayer is null)
            return;

        musicPlayer.Stop();
        musicPlayer.Close();
        musicPlayer = null;
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(new AudioSettings(MusicEnabled, EffectsEnabled, Volume)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The settings are a convenience: a folder that cannot be written keeps them for this session only.
        }
    }

    private static AudioSettings LoadSettings(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AudioSettings>(File.ReadAllText(path)) ?? new AudioSettings()
                : new AudioSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AudioSettings();
        }
    }

    private static Uri EnsureWaveFile(string name, Func<short[]> synthesize)
    {
        var path = Path.Combine(CacheDirectory, name + ".wav");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(CacheDirectory);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            WriteWave(temporaryPath, synthesize());
            File.Move(temporaryPath, path, overwrite: true);
        }

        return new Uri(path, UriKind.Absolute);
    }

    /// <summary>Writes 16-bit mono PCM samples as a WAV file.</summary>
    private static void WriteWave(string path, short[] samples)
    {
        using var writer = new BinaryWriter(File.Create(path));
        var dataLength = samples.Length * 2;
        writer.Write("RIFF"u8);
        writer.Write(36 + dataLength);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataLength);
        foreach (var sample in samples)
            writer.Write(sample);
    }

    /// <summary>Each sound is a short run of notes: (frequencies in Hz, length of each note in ms).</summary>
    private static short[] SynthesizeSound(QuizBeeSound sound)
    {
        var (notes, noteMilliseconds) = sound switch
        {
            QuizBeeSound.TeamJoined => (new[] { 660d, 880 }, 90),
            QuizBeeSound.QuestionStart => ([523, 659, 784], 90),
            QuizBeeSound.AnswerLocked => ([880], 120),
            QuizBeeSound.Tick => ([1000], 40),
            QuizBeeSound.FinalTick => ([1320], 90),
            QuizBeeSound.TimesUp => ([440, 330], 220),
            QuizBeeSound.Reveal => ([523, 659, 784, 1047], 90),
            QuizBeeSound.TileFlip => ([700], 50),
            QuizBeeSound.TreasureFound => ([784, 988, 1175, 1568], 90),
            QuizBeeSound.TrapHit => ([220, 165], 180),
            QuizBeeSound.EmptySpot => ([330], 120),
            QuizBeeSound.TeamSelected => ([587, 880], 80),
            QuizBeeSound.MapComplete => ([523, 659, 784, 1047, 1319], 120),
            QuizBeeSound.BingoClaim1 => ([523, 659], 90),
            QuizBeeSound.BingoClaim2 => ([587, 740], 90),
            QuizBeeSound.BingoClaim3 => ([659, 831], 90),
            QuizBeeSound.BingoClaim4 => ([698, 880], 90),
            QuizBeeSound.BingoClaim5 => ([784, 988], 90),
            QuizBeeSound.BingoUnclaim => ([400, 300], 90),
            QuizBeeSound.BingoNewRound => ([440, 554, 659], 100),
            QuizBeeSound.BingoLine => ([659, 880, 1047, 1319], 110),
            QuizBeeSound.OralPickTick => ([900], 35),
            QuizBeeSound.OralStudentPicked => ([659, 988], 120),
            QuizBeeSound.OralQuestionOpen => ([523, 784], 90),
            QuizBeeSound.OralAnswerReveal => ([587, 740, 880], 90),
            QuizBeeSound.OralCorrect => ([784, 1047], 120),
            QuizBeeSound.OralWrong => ([247, 196], 180),
            QuizBeeSound.OralShuffle => ([500, 600, 700, 800], 40),
            QuizBeeSound.WheelTick => ([1100], 25),
            QuizBeeSound.WheelSpinStart => ([392, 523, 659], 70),
            QuizBeeSound.WheelPick => ([523, 659, 784, 1047], 110),
            _ => ([660], 80),
        };

        return Synthesize(notes, noteMilliseconds, 0.45);
    }

    /// <summary>Each track is a soft loop of sixteen notes over a few chords, at its own pace.</summary>
    private static short[] SynthesizeMusic(QuizBeeMusic music)
    {
        var (roots, noteMilliseconds) = music switch
        {
            QuizBeeMusic.Lobby => (new[] { 262d, 349, 392, 330 }, 220),
            QuizBeeMusic.QuestionCountdown => ([220, 220, 247, 262], 150),
            QuizBeeMusic.Thinking => ([196, 247, 220, 175], 300),
            QuizBeeMusic.Intermission => ([294, 370, 330, 247], 260),
            QuizBeeMusic.OralRecitation => ([262, 330, 294, 392], 240),
            QuizBeeMusic.SpinWheel => ([349, 392, 440, 392], 170),
            QuizBeeMusic.Treasure => ([220, 262, 196, 247], 230),
            _ => ([262], 250),
        };

        // Every chord root gives an arpeggio of root, third, fifth and octave.
        var notes = roots.SelectMany(root => new[] { root, root * 1.26, root * 1.5, root * 2 }).ToArray();
        return Synthesize(notes, noteMilliseconds, 0.18);
    }

    private static short[] Synthesize(IReadOnlyList<double> notes, int noteMilliseconds, double amplitude)
    {
        var noteSamples = SampleRate * noteMilliseconds / 1000;
        var fadeSamples = Math.Max(1, noteSamples / 8);
        var samples = new short[notes.Count * noteSamples];
        for (var note = 0; note < notes.Count; note++)
        {
            for (var index = 0; index < noteSamples; index++)
            {
                // A short fade at both ends of each note keeps the joins from clicking.
                var envelope = Math.Min(1d, Math.Min(index, noteSamples - 1 - index) / (double)fadeSamples);
                var value = Math.Sin(2 * Math.PI * notes[note] * index / SampleRate) * amplitude * envelope;
                samples[note * noteSamples + index] = (short)(value * short.MaxValue);
            }
        }

        return samples;
    }

    private sealed record AudioSettings(bool MusicEnabled = true, bool EffectsEnabled = true, double Volume = 0.65);
}
