/*
 * Records a one-time acknowledgement as a marker file under the user's application data folder,
 * and reports it by checking whether that file exists.
 */
using System;
using System.IO;
namespace CyreDor.Application.Services;
public static class InstallerAccessNoticeService
{
    private const string AcknowledgementFileName = "installer-access-acknowledged.txt";
    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");
    private static string AcknowledgementFilePath =>
        Path.Combine(SettingsDirectory, AcknowledgementFileName);
    /// <summary>
    /// Only the file's presence counts; its contents are never read.
    /// </summary>
    public static bool HasAcknowledged() => File.Exists(AcknowledgementFilePath);
    public static void MarkAcknowledged()
    {
        // WriteAllText does not create missing folders, so this must run first.
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(AcknowledgementFilePath, DateTime.UtcNow.ToString("O"));
    }
}
