/*
 * Runs a quiz-bee host over Bluetooth Classic RFCOMM. Phones connect, join teams and answer
 * questions, while this window drives questions, a countdown, audio cues and an optional second
 * display. Starting a session stores a cancellation source in lifetime, registers the RFCOMM
 * service and listener, creates the game with a random six-digit code, and then advertises.
 * StopBluetooth tears all of that down. Each incoming connection runs its own read loop and
 * marshals join, rename and submit calls onto the dispatcher. UpdateDisplay is the shared refresh
 * that rebuilds queue, status, presentation and clock text from game state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyreDor.QuizBee;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Radios;
using Windows.Networking.Sockets;

namespace CyreDor.UI.Views;

public partial class QuizBeeWindow
{
    /// <summary>
    /// Starts as an empty set so the queue and presentation code can run before any question is
    /// added.
    /// </summary>
    private QuizBeeQuestionSet questionSet = new("Untitled quiz", []);
    /// <summary>
    /// Non-null from the moment a start click begins until StopBluetooth, so most checks treat it
    /// as meaning that a session is active.
    /// </summary>
    private CancellationTokenSource? lifetime;
    private RfcommServiceProvider? provider;
    private StreamSocketListener? listener;
    private QuizBeeGame? game;
    /// <summary>
    /// Caps concurrent phone handlers at 12. A slot is held for the whole life of a connection, not
    /// just its handshake, and waiting for one counts against the 30-second handshake deadline.
    /// </summary>
    private readonly SemaphoreSlim connectionSlots = new(12);
    /// <summary>
    /// Ticks at 200 ms so the ceiling-rounded seconds change promptly and each tick sound lands
    /// close to its whole-second boundary.
    /// </summary>
    private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly QuizBeeAudio audio = new("quiz-bee-audio.json");
    /// <summary>
    /// Restarts background music after a reveal. HoldMusicForReveal overwrites this interval each
    /// time.
    /// </summary>
    private readonly DispatcherTimer musicResume = new() { Interval = TimeSpan.FromSeconds(3) };
    private QuizBeeDisplayWindow? presentation;
    /// <summary>
    /// Set on close so async handlers and StopBluetooth stop touching controls.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Marks a question that was closed by the countdown rather than by the host, which changes the
    /// status text.
    /// </summary>
    private bool timeExpired;
    /// <summary>
    /// Remembers the last whole second (5 down to 1) that played a tick, so each second sounds once
    /// even though the timer fires five times per second.
    /// </summary>
    private int lastTickSecond;
    /// <summary>
    /// Setting IsChecked and Value in the constructor raises the audio handlers, and this flag
    /// stops them from writing those loaded values straight back.
    /// </summary>
    private bool audioControlsReady;

    public QuizBeeWindow()
    {
        InitializeComponent();
        // Range(2, 7) yields team counts 2 through 8.
        TeamCount.ItemsSource = Enumerable.Range(2, 7);
        TeamCount.SelectedItem = 4;
        countdown.Tick += OnCountdownTick;
        musicResume.Tick += (_, _) => { musicResume.Stop(); UpdateMusic(); };
        // Sets closed first so the StopBluetooth call below returns before touching controls and
        // pending connection handlers skip UI work.
        Closed += (_, _) =>
        {
            closed = true;
            countdown.Stop();
            musicResume.Stop();
            StopBluetooth();
            audio.Dispose();
        };
        MusicToggle.IsChecked = audio.MusicEnabled;
        SoundToggle.IsChecked = audio.EffectsEnabled;
        // Volume is stored as 0 to 1 and the slider runs 0 to 100, so 0.35 becomes 35.
        VolumeSlider.Value = Math.Round(audio.Volume * 100);
        audioControlsReady = true;
        UpdateQuestionQueue();
    }

    private void OnMusicToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady) audio.SetMusicEnabled(MusicToggle.IsChecked == true);
    }

    private void OnSoundToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady) audio.SetEffectsEnabled(SoundToggle.IsChecked == true);
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (audioControlsReady) audio.SetVolume(e.NewValue / 100);
    }

    /// <summary>
    /// Picks no music without a session, countdown music while a question is open, and lobby music
    /// otherwise.
    /// </summary>
    private void UpdateMusic()
    {
        if (!closed)
            audio.SetMusic(lifetime is null ? QuizBeeMusic.None : game?.IsOpen == true ? QuizBeeMusic.QuestionCountdown : QuizBeeMusic.Lobby);
    }

    /// <summary>
    /// Silences music and restarts musicResume with the given length. Its Tick then stops the timer
    /// and calls UpdateMusic, so the music resumes to match whatever state exists by then.
    /// </summary>
    private void HoldMusicForReveal(TimeSpan hold)
    {
        audio.SetMusic(QuizBeeMusic.None);
        musicResume.Stop();
        musicResume.Interval = hold;
        musicResume.Start();
    }

    /// <summary>
    /// A click with a session running stops it. Otherwise the button stays disabled during startup
    /// so a second click cannot start a parallel session.
    /// </summary>
    private async void OnBluetoothClick(object sender, RoutedEventArgs e)
    {
        if (lifetime is not null)
        {
            StopBluetooth();
            return;
        }
        if (TeamCount.SelectedItem is not int teams) return;

        BluetoothButton.IsEnabled = false;
        // Cleared so that a failed start leaves no old team list behind.
        game = null;
        var session = new CancellationTokenSource();
        lifetime = session;
        // Linked to the session so StopBluetooth aborts startup too, and it adds a 12-second
        // startup timeout. Only this linked source is disposed here, while session lives on as
        // lifetime.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        try
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            var adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(deadline.Token);
            if (adapter is null || !adapter.IsClassicSupported)
                throw new InvalidOperationException("This PC needs a Bluetooth Classic adapter.");
            var radio = await adapter.GetRadioAsync().AsTask(deadline.Token);
            if (radio is null || radio.State != RadioState.On)
                throw new InvalidOperationException("Turn on Bluetooth in Windows settings.");

            provider = await RfcommServiceProvider.CreateAsync(
                RfcommServiceId.FromUuid(Guid.Parse("d8cc8856-7457-4593-9ee4-ecfc303c613b"))).AsTask(deadline.Token);
            // An await that has already completed does not observe a cancellation that arrived
            // meanwhile, so this check rejects a result that came in after the timeout.
            deadline.Token.ThrowIfCancellationRequested();
            if (provider is null)
                throw new InvalidOperationException("Windows could not create the Quiz Bee Bluetooth service.");

            listener = new StreamSocketListener();
            listener.ConnectionReceived += OnPhoneConnected;
            await listener.BindServiceNameAsync(
                provider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionWithAuthentication).AsTask(deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            // The join code is six digits from 100000 to 999999, since the upper bound is
            // exclusive.
            game = new QuizBeeGame(teams,
                RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString());
            // Advertising starts only after the game exists, so connection handlers find a game
            // when they snapshot it.
            provider.StartAdvertising(listener, false);
            TeamCount.IsEnabled = false;
            BluetoothButton.Content = "Stop Bluetooth";
            UpdateDisplay();
            UpdateMusic();
        }
        catch (Exception ex)
        {
            // Any failure undoes partial setup. A cancellation is reported as a timeout, and the
            // message is skipped if the window has already closed.
            StopBluetooth();
            if (!closed) ConnectionStatus.Text = ex is OperationCanceledException
                ? "Bluetooth startup timed out. Try again." : ex.Message;
        }
        finally
        {
            if (!closed) BluetoothButton.IsEnabled = true;
        }
    }

    private void StopBluetooth()
    {
        // The field is cleared before Cancel so that code running during cancellation already sees
        // no session. Cancel ends the connection loops whose token came from this source.
        var lifetime = this.lifetime;
        this.lifetime = null;
        lifetime?.Cancel();
        lifetime?.Dispose();
        // Errors from StopAdvertising are ignored so the rest of the teardown still runs.
        if (provider is not null) { try { provider.StopAdvertising(); } catch (Exception) { } provider = null; }
        if (listener is not null) { listener.ConnectionReceived -= OnPhoneConnected; listener.Dispose(); listener = null; }
        countdown.Stop();
        timeExpired = false;
        musicResume.Stop();
        audio.StopAll();
        // The game object is kept so scores stay visible after stopping. Only its open question is
        // closed and its teams are marked offline.
        if (game is not null)
        {
            game.CloseQuestion();
            foreach (var team in game.Teams)
                team.Connected = false;
        }
        if (closed) return;
        BluetoothButton.Content = "Start Bluetooth";
        TeamCount.IsEnabled = true;
        UpdateDisplay();
    }

    /// <summary>
    /// Handles one phone from the listener's event. The handshake phase, covering the slot wait,
    /// join request, device lookup, join and reply, is bounded by 30 seconds. After that a request
    /// loop runs on the session token, with a fresh 30-second deadline for each reply.
    /// </summary>
    private async void OnPhoneConnected(
        StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        QuizBeeGame? current = null;
        QuizBeeGame.Team? team = null;
        CancellationTokenSource handshake;
        try
        {
            // With no session, CancellationToken.None is used and only the 30-second timeout
            // applies. Linking can throw ObjectDisposedException if StopBluetooth disposed the
            // source between the read and the link.
            handshake = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime?.Token ?? CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
            // The session was stopped while the phone connected, so the handshake starts cancelled.
            handshake = CancellationTokenSource.CreateLinkedTokenSource(new CancellationToken(true));
        }
        handshake.CancelAfter(TimeSpan.FromSeconds(30));
        using var socket = args.Socket;
        using var input = socket.InputStream.AsStreamForRead();
        using var output = socket.OutputStream.AsStreamForWrite();
        try
        {
            // The try whose finally releases the slot begins only after this wait succeeds, so a
            // connection that never got a slot never releases one.
            await connectionSlots.WaitAsync(handshake.Token);
            try
            {
                handshake.Token.ThrowIfCancellationRequested();
                var join = await QuizBeeProtocol.ReadAsync<QuizBeeRequest>(input, handshake.Token);
                handshake.Token.ThrowIfCancellationRequested();
                // A null join ends the connection without any reply.
                if (join is null) return;
                // The device's Bluetooth address is passed to Join along with the request.
                var device = await BluetoothDevice.FromHostNameAsync(args.Socket.Information.RemoteHostName)
                    .AsTask(handshake.Token);

                (current, var token) = await Dispatcher.InvokeAsync(() => sender == listener && lifetime is not null
                    ? (game, lifetime.Token)
                    : ((QuizBeeGame?)null, CancellationToken.None));
                // The dispatcher snapshot yields a game only if this listener is still current and
                // a session is active, so a connection from a stopped session is dropped. The
                // token returned with it drives the request loop.
                if (current is null) return;
                // The handshake check inside the dispatcher call prevents a join after the
                // timeout. A rejected join leaves team null and sends the error in the reply.
                await QuizBeeProtocol.WriteAsync(output, await Dispatcher.InvokeAsync(() =>
                {
                    handshake.Token.ThrowIfCancellationRequested();
                    var error = current.Join(join, device.BluetoothAddress);
                    if (error is null)
                    {
                        // Team numbers are 1-based, so team 1 maps to Teams[0].
                        team = current.Teams[join.Team - 1];
                        UpdateDisplay();
                        audio.Play(QuizBeeSound.TeamJoined);
                    }
                    return current.Reply(team, error);
                }), handshake.Token);

                // The loop ends when a read returns null. A cancelled token throws, and the outer
                // catch swallows that to end the connection.
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    var request = await QuizBeeProtocol.ReadAsync<QuizBeeRequest>(input, token);
                    token.ThrowIfCancellationRequested();
                    if (request is null) break;
                    // A phone whose join was rejected keeps its connection, but its requests get
                    // no reply.
                    if (team is null) continue;

                    // If a reply is not processed and written within 30 seconds, the registration
                    // disposes the socket, which aborts the stalled write and ends the connection.
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(30));
                    using var socketClosed = deadline.Token.Register(socket.Dispose);
                    byte[]? frame = null;
                    try
                    {
                        var reply = await Dispatcher.InvokeAsync(() =>
                        {
                            deadline.Token.ThrowIfCancellationRequested();
                            // Captured before Submit so the lock-in sound plays only on a team's
                            // first answer, not when it changes an answer.
                            var wasLocked = team.Answer is not null;
                            // "status" only replies and "rename" renames. Every other action, not
                            // just "answer", is sent to Submit.
                            var error = request.Action switch
                            {
                                "status" => null,
                                "rename" => current.Rename(team, request.Name),
                                _ => current.Submit(team, request)
                            };
                            if (request.Action is "answer" or "rename" && error is null) UpdateDisplay();
                            if (request.Action == "answer" && error is null && !wasLocked && team.Answer is not null)
                                audio.Play(QuizBeeSound.AnswerLocked);
                            return current.Reply(team, error);
                        });
                        frame = JsonSerializer.SerializeToUtf8Bytes(reply);
                    }
                    catch (Exception) when (token.IsCancellationRequested || deadline.Token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        // Unlike the normal path, this Reply runs on the handler's thread rather
                        // than through the dispatcher.
                        frame = JsonSerializer.SerializeToUtf8Bytes(current.Reply(team, "The host could not process that request."));
                    }
                    await QuizBeeProtocol.WriteBytesAsync(output, frame, deadline.Token);
                }
            }
            finally { connectionSlots.Release(); }
        }
        catch (Exception)
        {
        }
        // When the connection ends, the team is marked offline on the dispatcher. The display
        // refreshes only if the same game is still current.
        if (closed || team is null) return;
        Dispatcher.InvokeAsync(() =>
        {
            team.Connected = false;
            if (!closed && ReferenceEquals(game, current)) UpdateDisplay();
        });
    }

    private void OnAddQuestion(object sender, RoutedEventArgs e)
    {
        // The second argument is true when no session is running or when no question has been
        // started yet.
        var editor = new QuizBeeQuestionEditorWindow(questionSet,
            lifetime is null || game?.Round == 0) { Owner = this };
        if (editor.ShowDialog() != true) return;
        // The set is replaced only when the editor returns true.
        questionSet = editor.QuestionSet;
        UpdateQuestionQueue();
    }

    private void OnStartQuestion(object sender, RoutedEventArgs e)
    {
        // Questions are asked in order, with game.Round counting those already started, so it
        // indexes the next one: Round 0 takes Questions[0].
        if (game is null || lifetime is null || game.Round >= questionSet.Questions.Length) return;
        var question = questionSet.Questions[game.Round];
        // If StartQuestion returns false, nothing else changes and no sound plays.
        if (!game.StartQuestion(question.Text, question.Choices,
            question.CorrectChoice, question.Points, question.TimeLimitSeconds)) return;
        timeExpired = false;
        lastTickSecond = 0;
        // A time limit of 0 means none, so the countdown stays stopped.
        if (game.TimeLimitSeconds > 0) countdown.Start();
        musicResume.Stop();
        audio.Play(QuizBeeSound.QuestionStart);
        UpdateDisplay();
        UpdateMusic();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnToggleDisplay(object sender, RoutedEventArgs e)
    {
        if (presentation is not null)
        {
            presentation.Close();
            return;
        }
        var window = new QuizBeeDisplayWindow { Owner = this };
        presentation = window;
        // Clearing the field on close lets a later click open a fresh window.
        window.Closed += (_, _) =>
        {
            presentation = null;
            DisplayButton.Content = "Open display";
        };
        UpdatePresentation();
        UpdateClock();
        PowerPointStandalonePresentationWindow.ShowOnPresentationDisplay(window);
        // Checked again because the window may have been closed while it was being shown.
        if (presentation == window) DisplayButton.Content = "Close display";
    }

    private void OnCloseQuestion(object sender, RoutedEventArgs e)
    {
        countdown.Stop();
        timeExpired = false;
        // The reveal sound and the music pause happen only if a question was actually open.
        var wasOpen = game?.IsOpen == true;
        game?.CloseQuestion();
        UpdateDisplay();
        if (!wasOpen) return;
        audio.Play(QuizBeeSound.Reveal);
        HoldMusicForReveal(TimeSpan.FromSeconds(2.8));
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        var current = game;
        // Stops when no game exists, when the question is closed, or when Remaining is null,
        // meaning there is no limit.
        if (current is not { IsOpen: true, Remaining: { } remaining })
        {
            countdown.Stop();
            return;
        }
        if (remaining > TimeSpan.Zero)
        {
            // Rounding up means 4.2 s shows as 5. Ticks play for 5 down to 2, and second 1 plays
            // the final tick.
            var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
            if (seconds <= 5 && seconds != lastTickSecond)
            {
                lastTickSecond = seconds;
                audio.Play(seconds == 1 ? QuizBeeSound.FinalTick : QuizBeeSound.Tick);
            }
            UpdateClock();
            return;
        }
        // On expiry the question closes, Times Up plays and Reveal follows 0.9 s later. The 3.6 s
        // music hold covers both sounds.
        countdown.Stop();
        timeExpired = true;
        current.CloseQuestion();
        UpdateDisplay();
        audio.Play(QuizBeeSound.TimesUp);
        audio.PlayAfter(QuizBeeSound.Reveal, TimeSpan.FromSeconds(.9));
        HoldMusicForReveal(TimeSpan.FromSeconds(3.6));
    }

    private static string Plural(int count, string word) => $"{count} {word}{(count == 1 ? "" : "s")}";

    /// <summary>
    /// For example 0 gives "no time limit", 60 gives "1 minute", 120 gives "2 minutes", 45 gives
    /// "45 s" and 90 gives "1 min 30 s".
    /// </summary>
    private static string DescribeTimeLimit(int seconds) => seconds == 0 ? "no time limit"
        : seconds % 60 == 0 ? Plural(seconds / 60, "minute")
        : seconds <= 60 ? $"{seconds} s" : $"{seconds / 60} min {seconds % 60} s";

    private void UpdateClock()
    {
        var current = game;
        var remaining = current?.Remaining;
        // Seconds round up and clamp at 0. The clock reads m:ss from 60 upward (75 gives "1:15"),
        // plain seconds below that, and stays empty when there is no limit.
        var seconds = remaining is { } r ? Math.Max(0, (int)Math.Ceiling(r.TotalSeconds)) : 0;
        var clock = remaining is null ? "" : seconds >= 60 ? $"{seconds / 60}:{seconds % 60:00}" : seconds.ToString();
        RoundTimer.Text = current is null || current.Round <= 0 ? ""
            : current.IsOpen ? $"Question {current.Round} is live · worth {Plural(current.Points, "point")} · {(remaining is null ? "no time limit" : (seconds >= 60 ? clock : Plural(seconds, "second")) + " left")}"
            : timeExpired ? $"Time's up. Question {current.Round} has been scored."
            : $"Question {current.Round} has been scored.";
        ShowStakesOnDisplay(clock, seconds);
    }

    private void ShowStakesOnDisplay(string clock, int secondsLeft)
    {
        if (presentation is null) return;
        var current = game;
        // Progress is remaining over the limit, clamped to 0 to 1, so 15 of 30 seconds gives 0.5,
        // and 0 when there is no limit. The urgent flag needs a visible clock at 5 seconds or
        // less.
        var points = current is { Round: > 0 } ? Plural(current.Points, "POINT").ToUpperInvariant() : "";
        var progress = current is { TimeLimitSeconds: > 0, Remaining: { } remaining }
            ? Math.Clamp(remaining.TotalSeconds / current.TimeLimitSeconds, 0, 1) : 0;
        presentation.ShowStakes(points, clock, progress,
            clock.Length > 0 && secondsLeft <= 5);
    }

    private void UpdateQuestionQueue()
    {
        // Asked questions count only while a session runs, so after stopping the queue starts
        // again from the first question.
        var asked = lifetime is not null && game is not null ? game.Round : 0;
        var queued = questionSet.Questions.Length - asked;
        QuestionSetTitle.Text = questionSet.Title;
        // For example, 5 questions at Round 2 show "3 queued", and the next question is
        // Questions[2].
        QueueStatus.Text = queued <= 0 ? "No questions queued."
            : $"{queued} queued · next: {Plural(questionSet.Questions[asked].Points, "point")}, {DescribeTimeLimit(questionSet.Questions[asked].TimeLimitSeconds)}";
        // Start needs a session, a closed question and questions left. Adding is blocked only
        // while a question is open.
        StartQuestionButton.IsEnabled = lifetime is not null && game is { IsOpen: false } && queued > 0;
        AddQuestionButton.IsEnabled = game?.IsOpen != true;
    }

    /// <summary>
    /// The shared refresh called after every state change. It updates the queue, connection count,
    /// buttons, presentation and clock in turn.
    /// </summary>
    private void UpdateDisplay()
    {
        UpdateQuestionQueue();
        ConnectionStatus.Text = lifetime is null ? "Bluetooth is off."
            : $"{game?.Teams.Count(team => team.Connected) ?? 0} of {game?.Teams.Length ?? 0} teams connected.";
        CloseQuestionButton.IsEnabled = game?.IsOpen == true;
        UpdatePresentation();
        UpdateClock();
    }

    private void UpdatePresentation()
    {
        if (presentation is null) return;
        var current = game;
        var code = lifetime is null ? "—" : current?.Code ?? "—";
        var status = current is null || current.Round == 0 ? "Ready for the first question."
            : current.IsOpen ? "Accepting answers." : timeExpired ? "Time's up." : "Question closed.";
        var question = current is null || current.Round == 0 ? "Waiting for the first question." : current.Question;
        // Taking the larger of Round and the set length avoids text such as "QUESTION 4 OF 3" when
        // the set shrinks mid-game.
        var round = current is null || current.Round == 0 ? "" : $"QUESTION {current.Round} OF {Math.Max(current.Round, questionSet.Questions.Length)}";
        // The answer shows only after a question has been asked and closed. Letters come from the
        // index, so 0 is A and 2 is C.
        var answer = current is not { Round: > 0, IsOpen: false } ? "Revealed after scoring"
            : $"{(char)('A' + current.CorrectChoice)}. {current.Choices[current.CorrectChoice]}";
        var revealed = current is { Round: > 0, IsOpen: false };
        var choices = current?.Choices.Select((choice, i) => new ChoiceResult(
            ((char)('A' + i)).ToString(), choice, revealed && i == current.CorrectChoice, revealed)).ToArray();
        // A team is flagged as leader only when the top score is above zero, so nobody is
        // highlighted at 0–0 and tied teams all lead.
        var topScore = current?.Teams.Max(team => team.Score) ?? 0;
        var teams = current?.Teams.Select((team, i) => {
            // Before the reveal only lock-in status shows. After it, each team's chosen letter and
            // text or "No answer" appears.
            var choice = !revealed ? team.Answer is not null ? "Answer locked in" : current.IsOpen ? "Thinking..." : "Ready"
                : team.Answer is not { } selected ? "No answer" : $"{(char)('A' + selected)}. {current.Choices[selected]}";
            return new TeamResult(i + 1, team.Name, team.Connected ? "Connected" : "Offline",
                choice, team.Score, team.Connected, team.Answer is not null, revealed,
                revealed && team.Answer == current.CorrectChoice, topScore > 0 && team.Score == topScore);
        }).ToArray();
        presentation.ShowRound(code, status, round, question!, answer, choices, teams);
    }

    /// <summary>
    /// One row per team for the display, with the number 1-based.
    /// </summary>
    private sealed record TeamResult(int Number, string Name, string Connection,
        string Answer, int Points, bool Connected, bool Answered, bool Revealed,
        bool IsCorrect, bool IsLeader);

    private sealed record ChoiceResult(string Letter, string Text, bool IsCorrect, bool Revealed);

}
