/*
 * Defines quiz questions and question sets, and loads and stores a set as indented JSON. Read caps
 * the file size, then validates the title and each question through QuizBeeGame. It turns zero
 * points into one, checks scoring, and returns a copy with the changed questions. Save builds the
 * JSON in memory, applies the same cap, and writes through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreDor.QuizBee;

internal sealed record QuizBeeQuestion(
    string Text,
    string[] Choices,
    [property: JsonRequired] int CorrectChoice,
    int Points = QuizBeeQuestion.DefaultPoints,
    int TimeLimitSeconds = 0)
{
    internal const int DefaultPoints = 1;
}

internal sealed record QuizBeeQuestionSet(string Title, QuizBeeQuestion[] Questions)
{
    private const int MaxFileBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    internal static QuizBeeQuestionSet Read(string path)
    {
        using var stream = File.OpenRead(path);
        // The length is checked before any parsing, so an oversized file is rejected without being
        // read.
        if (stream.Length > MaxFileBytes)
            throw new InvalidDataException("This Quiz Bee file is too large.");
        var set = JsonSerializer.Deserialize<QuizBeeQuestionSet>(stream, FileJson);
        if (set == null ||
            string.IsNullOrWhiteSpace(set.Title) ||
            set.Title.Length > 120 ||
            set.Questions == null ||
            set.Questions.Any(question => question == null ||
                !QuizBeeGame.IsValidQuestion(question.Text, question.Choices, question.CorrectChoice)))
            throw new InvalidDataException("The file contains an invalid quiz title or question.");

        // A points value of zero falls back to the default of one point per question.
        var questions = set.Questions.Select(question => question.Points == 0
            ? question with { Points = QuizBeeQuestion.DefaultPoints }
            : question).ToArray();
        // Scoring is checked only after the zero-to-one step, so a stored zero points value passes
        // as one.
        if (questions.Any(question => !QuizBeeGame.IsValidScoring(question.Points, question.TimeLimitSeconds)))
            throw new InvalidDataException("The file contains a question with an invalid time limit or points value.");
        return set with { Questions = questions };
    }

    internal void Save(string path)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(this, FileJson);
        if (data.Length > MaxFileBytes)
            throw new InvalidDataException("This Quiz Bee file is too large.");
        // The temporary file sits beside the target, so a failed write leaves any existing file at
        // path untouched.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, data);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // The temporary file is still here only when the write or the move failed, and this
            // removes it.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
